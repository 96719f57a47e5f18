namespace SybeTix.Services.StoreAccounts.Steam
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    // The Steam branch of the game-actions Uninstall: decides which game folder may go.
    //
    // Path work here is string-based and takes the "does this folder exist" test as
    // a seam, because the thing under test is the decision: it must be dry-runnable
    // with no Steam installed.
    public static class SteamUninstallPlan
    {
        /// <summary>
        /// These strings are reason codes matched verbatim by SteamUninstallMessage.KeyFor;
        /// renaming one changes which message key the UI shows.
        /// </summary>
        public const string NotSteam           = "not a steam appid";
        public const string NotInstalled       = "no manifest in any registered library";
        public const string ManifestUnreadable = "manifest unreadable";
        public const string NoInstallDir       = "manifest has no installdir";
        public const string FolderOutsideCommon
                                               = "installdir does not resolve inside steamapps\\common";
        public const string FolderMissing      = "installdir names no folder under steamapps\\common";
        public const string FolderShared       = "another manifest in the library uses the same folder";

        // steamAppsPaths: this machine's <root>\steamapps folders; the first library
        // holding the app's manifest decides. readText / folderExists / manifestsIn are
        // the file-system seams.
        //   (SteamUninstallTarget? target, string reason)
        // exactly one side null.
        public static (SteamUninstallTarget? Target, string Reason) Build(
            string appId,
            IEnumerable<string> steamAppsPaths,
            Func<string, string?> readText,
            Func<string, bool> folderExists,
            Func<string, IEnumerable<string>> manifestsIn)
        {
            if (string.IsNullOrWhiteSpace(appId))
                return (null, NotSteam);

            // Libraries are tried in the given order, so when two libraries both hold a manifest
            // for the app, only the first one met is considered.
            foreach (var given in steamAppsPaths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(given))
                    continue;

                var (root, steamApps) = SteamLibraryPaths.Split(given);
                var manifestPath      = SteamManifest.PathIn(steamApps, appId);

                var text = readText(manifestPath);
                // An unreadable or absent manifest means "not in this library" and moves on; only
                // when no library yields one is NotInstalled returned.
                if (text == null)
                    continue;

                var installDir = SteamManifest.InstallDirOf(text);
                // Once a manifest is found, every later check ends the search with a refusal
                // instead of trying the next library.
                if (string.IsNullOrWhiteSpace(installDir))
                    return (null, NoInstallDir);

                var folder = ResolveUnder(Path.Combine(steamApps, "common"), installDir);
                if (folder == null)
                    return (null, FolderOutsideCommon);

                if (!folderExists(folder))
                    return (null, FolderMissing);

                // Checked last so the library listing is only read for a folder that already
                // resolved and exists.
                if (SharedWithAnotherApp(steamApps, manifestPath, installDir, readText, manifestsIn))
                    return (null, FolderShared);

                return (new SteamUninstallTarget(appId, root, steamApps, manifestPath, folder), null);
            }

            return (null, NotInstalled);
        }

        // <common>\<installDir>, or null when installDir is not a plain folder name.
        //
        // The manifest is text on disk, so anything containing a slash, back-slash or
        // colon, or a "." / ".." name is refused rather than resolved — nothing may
        // act on a folder the manifest did not name directly under <common>.
        public static string ResolveUnder(string common, string installDir)
        {
            var name = (installDir ?? string.Empty).Trim();
            if (name.Length == 0)
                return null;

            // A separator would let the name climb out of or reach below <common>; "a\\b" and
            // "../x" are both refused here.
            if (name.IndexOf('\\') >= 0 || name.IndexOf('/') >= 0)
                return null;

            // Windows drops trailing dots and spaces, so "..." or ". ." would name <common> itself.
            if (name.TrimEnd('.', ' ').Length == 0)
                return null;

            // A colon could carry a drive letter or an alternate data stream, so Path.Combine
            // might not stay under root.
            if (name.IndexOf(':') >= 0)
                return null;

            // Normalised the same way as the parent below so the final comparison is like for
            // like.
            var root = common.Replace('/', '\\').TrimEnd('\\');
            if (root.Length == 0)
                return null;

            var resolved = Path.Combine(root, name);

            var parent = Path.GetDirectoryName(resolved);
            // A final guard: the combined path's parent must be exactly <common>, compared
            // case-insensitively as Windows paths are.
            if (parent == null || !parent.TrimEnd('\\').Equals(root, StringComparison.OrdinalIgnoreCase))
                return null;

            return resolved;
        }

        // installDir is the SAME folder a second app's manifest names. A library
        // whose manifests cannot be listed is treated as shared.
        static bool SharedWithAnotherApp(
            string steamApps, string ourManifest, string installDir,
            Func<string, string?> readText,
            Func<string, IEnumerable<string>> manifestsIn)
        {
            IEnumerable<string> all;
            // Any failure listing manifests refuses the uninstall, since a folder not proven
            // unshared must not be deleted.
            try   { all = manifestsIn(steamApps); }
            catch { return true; }

            foreach (var other in all ?? Enumerable.Empty<string>())
            {
                // Our own manifest is skipped by path, so the app is never counted as sharing with
                // itself.
                if (string.IsNullOrWhiteSpace(other) ||
                    other.Equals(ourManifest, StringComparison.OrdinalIgnoreCase))
                    continue;

                var otherText = readText(other);
                // An unreadable neighbour manifest is not counted as a sharer.
                if (otherText == null)
                    continue;

                var otherDir = SteamManifest.InstallDirOf(otherText);
                if (!string.IsNullOrWhiteSpace(otherDir) &&
                     otherDir.Trim().TrimEnd('.', ' ').Equals(installDir.Trim().TrimEnd('.', ' '), StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
