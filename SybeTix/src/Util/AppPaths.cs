using System;
using System.IO;
using System.Linq;

namespace SybeTix.Util
{
    /// <summary>
    /// Central resolver for ObdaVel's writable user-data directories. All mutable data lives under
    /// <c>%LOCALAPPDATA%\ObdaVel</c>; the install directory is treated as read-only.
    /// </summary>
    public static class AppPaths
    {
        /// <summary><c>%LOCALAPPDATA%\ObdaVel</c> - the root of all user data. Created on first access.</summary>
        public static string UserDataRoot
        {
            get
            {
                // Creating the directory on every read means callers never need to check it
                // exists; CreateDirectory is a no-op when it already does.
                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaVel");
                Directory.CreateDirectory(root);
                return root;
            }
        }

        /// <summary><c>%LOCALAPPDATA%\ObdaVel\whdbv1.sqlite</c> - the SQLite library cache + settings store.</summary>
        public static string DatabaseFile => Path.Combine(UserDataRoot, "whdbv1.sqlite");

        /// <summary><c>%LOCALAPPDATA%\ObdaVel\imageCache</c> - Steam library/hero art.</summary>
        public static string ImageCacheDir
        {
            get { var d = Path.Combine(UserDataRoot, "imageCache"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary><c>%LOCALAPPDATA%\ObdaVel\iconCache</c> - runtime-extracted .exe icons.</summary>
        public static string IconCacheDir
        {
            get { var d = Path.Combine(UserDataRoot, "iconCache"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary><c>%LOCALAPPDATA%\ObdaVel\announcements</c> - remote announcement images.</summary>
        public static string AnnouncementCacheDir
        {
            get { var d = Path.Combine(UserDataRoot, "announcements"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary><c>%LOCALAPPDATA%\ObdaVel\avatars</c> - Steam profile avatars.</summary>
        public static string AvatarCacheDir
        {
            get { var d = Path.Combine(UserDataRoot, "avatars"); Directory.CreateDirectory(d); return d; }
        }

        // --- Store-account cache directories. One root per store family keeps names from colliding. ---

        /// <summary><c>%LOCALAPPDATA%\ObdaVel\ownedArt</c> - art ObdaVel derived from a user's library (Apps catalog).</summary>
        public static string OwnedArtCacheDir
        {
            get { var d = Path.Combine(UserDataRoot, "ownedArt"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary><c>%LOCALAPPDATA%\ObdaVel\achievementIcons</c> - badges cached by URL hash.</summary>
        public static string AchievementIconCacheDir
        {
            get { var d = Path.Combine(UserDataRoot, "achievementIcons"); Directory.CreateDirectory(d); return d; }
        }

        /// <summary>
        /// Only these two folders are recognised when shortening paths; other cache folders are
        /// handled only when they sit under the current UserDataRoot.
        /// </summary>
        private static readonly string[] CacheSubfolders = { "imageCache", "iconCache" };

        /// <summary>
        /// Resolves a stored image path to an absolute path under the live <see cref="UserDataRoot"/>.
        /// New rows store paths relative to the root; absolute paths are passed through unchanged so
        /// legacy rows and Steam/all-games cover URLs keep working untouched.
        /// </summary>
        public static string ResolveImagePath(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return stored;
            // Web cover URLs are not file paths and pass through untouched.
            if (Uri.TryCreate(stored, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return stored;
            if (Path.IsPathRooted(stored))
            {
                // Absolute and still valid - legacy rows and pre-fix exe-extracted icons (which came out fully rooted).
                if (File.Exists(stored)) return stored;

                // Absolute but broken: it points at the install dir or at a path from another machine.
                // Re-root at UserDataRoot.
                string relative = ToRelativeImagePath(stored);
                // A path with no known cache folder stays rooted after conversion and is returned
                // as stored, not re-rooted.
                return Path.IsPathRooted(relative) ? stored : Path.Combine(UserDataRoot, relative);
            }
            // Relative rows resolve against the current root, so they survive a move of the
            // profile or the user-data folder.
            return Path.Combine(UserDataRoot, stored);
        }

        /// <summary>
        /// Converts an absolute cache-file path back to its live-root-relative form so it can be
        /// persisted. Paths that are not under a known cache folder are returned unchanged.
        /// </summary>
        public static string ToRelativeImagePath(string absolute)
        {
            if (string.IsNullOrEmpty(absolute) || !Path.IsPathRooted(absolute))
                return absolute;

            foreach (string sub in CacheSubfolders)
            {
                // The trailing separator stops a match on a longer folder name that merely starts
                // with the same text.
                string marker = $"{sub}{Path.DirectorySeparatorChar}";
                int index = absolute.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                // The first match wins and the path is cut there, e.g.
                // "D:\Games\ObdaVel\imageCache\123_hero.jpg" becomes "imageCache\123_hero.jpg".
                if (index >= 0)
                    return absolute.Substring(index);
            }

            string userData = UserDataRoot;
            if (absolute.StartsWith(userData, StringComparison.OrdinalIgnoreCase))
                return absolute.Substring(userData.Length).TrimStart(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return absolute;
        }
    }
    /// <summary>
    /// One-time, non-destructive migration of ObdaVel user data from the legacy portable layout
    /// (next to the exe in the install directory) to %LOCALAPPDATA%\ObdaVel.
    /// Copies files only; never deletes the legacy data or overwrites existing destination files.
    /// </summary>
    public static class AppDataMigrator
    {
        /// <summary>Runs the migration. Safe to call on every launch - cheap no-op once data exists in AppData.</summary>
        public static void MigrateLegacyDataIfNeeded()
        {
            try
            {
                string install = AppContext.BaseDirectory;
                MigrateDatabase(install);
                MigrateCacheDir(Path.Combine(install, "imageCache"), AppPaths.ImageCacheDir, "imageCache");
                MigrateCacheDir(Path.Combine(install, "iconCache"), AppPaths.IconCacheDir, "iconCache");
            }
            catch (Exception ex)
            {
                // Defensive catch-all: the migration is best-effort and must never crash startup.
                Logger.Instance.LogError("[Migration] Aborted (non-fatal): " + ex.Message);
            }
        }

        private static void MigrateDatabase(string legacyRoot)
        {
            try
            {
                string dest = AppPaths.DatabaseFile;
                // Any existing database in user data means migration already happened or data is
                // new; it is never replaced.
                if (File.Exists(dest)) return;

                string src = Path.Combine(legacyRoot, "whdbv1.sqlite");
                if (!File.Exists(src))
                {
                    Logger.Instance.Log("[Migration] No legacy DB in {app}; starting fresh.");
                    return;
                }

                // The -wal and -shm files are copied after the main file because uncheckpointed
                // changes can still be in the write-ahead log.
                File.Copy(src, dest, false);
                Logger.Instance.Log("[Migration] Copied DB → " + dest);

                foreach (string suffix in new[] { "-wal", "-shm" })
                {
                    string side = src + suffix;
                    if (File.Exists(side))
                    {
                        File.Copy(side, dest + suffix, false);
                        Logger.Instance.Log("[Migration] Copied DB sidecar " + suffix);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[Migration] DB copy failed (non-fatal): " + ex.Message);
            }
        }

        private static void MigrateCacheDir(string legacyDir, string destDir, string label)
        {
            try
            {
                if (!Directory.Exists(legacyDir)) return;
                // A non-empty destination counts as already migrated, so a partly copied cache is
                // not topped up later.
                if (Directory.Exists(destDir) && Directory.EnumerateFileSystemEntries(destDir).Any()) return;

                int copied = CopyDirectoryContents(legacyDir, destDir);
                Logger.Instance.Log($"[Migration] Copied {label}: {copied} file(s) → {destDir}");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[Migration] " + label + " copy failed (non-fatal): " + ex.Message);
            }
        }

        /// <summary>
        /// Recursively copies files from <paramref name="sourceDir"/> to <paramref name="destDir"/>,
        /// preserving subdirectories. Existing destination files are never overwritten.
        /// Returns the number of files copied.
        /// </summary>
        private static int CopyDirectoryContents(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);
            int copied = 0;
            foreach (string srcFile in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Assumes sourceDir has no trailing separator; with one, the relative part would
                // lose its leading separator and the concatenation below would merge names.
                string relative = srcFile.Substring(sourceDir.Length); // starts with directory separator
                string destFile = destDir + relative;
                Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                // A file that already exists throws and ends the copy; the caller logs it as a
                // non-fatal failure.
                File.Copy(srcFile, destFile, false); // never overwrite
                copied++;
            }
            return copied;
        }
    }
}
