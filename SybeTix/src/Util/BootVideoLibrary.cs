using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SybeTix.Util
{
    public static class BootVideoLibrary
    {
        /// <summary>
        /// Comparison is against lowercase entries, so every entry here must stay lowercase;
        /// callers lower the extension before checking.
        /// </summary>
        public static readonly string[] AllowedExtensions = { ".mp4", ".wmv" };

        // Managed videos live here. Selection values for this folder are bare
        // file names (no path separator); external folders are stored as full paths.
        public static string ManagedFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaVel", "BootVideos");

        private static bool IsAllowed(string extension) => AllowedExtensions.Contains(extension.ToLowerInvariant());

        /// <summary>
        /// Creates the managed folder on first use, so an empty list means no videos rather than a
        /// missing folder.
        /// </summary>
        public static List<string> EnumerateManagedVideos() =>
            EnumerateFolder(ManagedFolder, AllowedExtensions, "[BootVideoLibrary]");

        // Shared enumeration core: file names with an allowed extension, sorted.
        internal static List<string> EnumerateFolder(string folder, string[] allowed, string logTag)
        {
            try
            {
                // Creating the folder first lets a fresh install enumerate without throwing; an
                // existing folder is left untouched.
                Directory.CreateDirectory(folder);
                return new DirectoryInfo(folder)
                    .EnumerateFiles()
                    .Where(f => allowed.Contains(f.Extension.ToLowerInvariant()))
                    .Select(f => f.Name)
                    .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                // Any I/O failure, such as access denied, yields an empty list rather than an
                // exception, so callers cannot tell "empty" from "unreadable" except through the
                // log.
                Logger.Instance.LogError($"{logTag} Enumerate failed: {ex.Message}");
                return new List<string>();
            }
        }

        // Lazy full-path enumeration of a folder's playable videos.
        public static IEnumerable<string> EnumerateVideoPaths(string folder) =>
            new DirectoryInfo(folder).EnumerateFiles()
                .Where(f => IsAllowed(f.Extension))
                .Select(f => f.FullName);

        // A selection is an "external folder" iff it is a path (contains a separator
        // or is rooted) rather than a bare name or the sentinel "random".
        public static bool IsExternalFolderSelection(string? selection) =>
            !string.IsNullOrEmpty(selection) && selection != "random"
            && (selection.IndexOf(Path.DirectorySeparatorChar) >= 0
                || selection.IndexOf(Path.AltDirectorySeparatorChar) >= 0
                || Path.IsPathRooted(selection));

        // Path of the built-in intro video if the packaged file exists, else null.
        public static string? ResolveBuiltInVideo()
        {
            // The copy under "start" wins; the base-directory copy is only a fallback when the
            // first is absent.
            string built = Path.Combine(AppContext.BaseDirectory, "start", "startup-video.mp4");
            if (!File.Exists(built)) built = Path.Combine(AppContext.BaseDirectory, "startup-video.mp4");
            return File.Exists(built) ? built : null;
        }

        // Resolves a stored boot-video selection to the video PATH to play, or null to
        // use the built-in intro. Selection forms:
        //   * external folder (full path; see IsExternalFolderSelection) → random pick
        //   * "random"                                                   → random from the managed folder
        //   * any other non-empty string                                 → that file in the managed folder
        // logTag    : log prefix
        // missSuffix: per-call-site detail appended on fallback lines
        public static (string? videoPath, string decodeResult) ResolveSelection(string? selection, string logTag, string missSuffix)
        {
            try
            {
                // Null or empty means no choice was stored, which always maps to the built-in
                // intro.
                if (string.IsNullOrEmpty(selection)) return (null, "builtin");

                // The external check must come before the "random" and named-file branches,
                // because a full path passed to Path.Combine would replace the managed folder
                // entirely.
                if (IsExternalFolderSelection(selection))
                {
                    // Enumeration of a missing external folder throws, and the outer catch turns
                    // that into the built-in fallback.
                    string? picked = PickRandom(selection!);
                    if (picked != null) return (picked, "random-external");
                    Logger.Instance.Log($"{logTag} - external folder '{selection}' empty/missing{missSuffix}");
                    return (null, "builtin");
                }

                if (selection == "random")
                {
                    string? picked = PickRandom(ManagedFolder);
                    if (picked != null) return (picked, "random-managed");
                    Logger.Instance.Log($"{logTag} - managed folder has no videos{missSuffix}");
                    return (null, "builtin");
                }

                // A bare name is resolved only inside the managed folder; any form with a
                // separator has already been taken as external above.
                string namedPath = Path.Combine(ManagedFolder, selection);
                if (File.Exists(namedPath)) return (namedPath, "managed-file");
                Logger.Instance.Log($"{logTag} - managed file '{selection}' not found{missSuffix}");
                return (null, "builtin");
            }
            catch (Exception ex)
            {
                // Every failure path returns "builtin", so callers always get something playable
                // or null, never an exception.
                Logger.Instance.LogError($"{logTag} - resolution error for '{selection}': {ex.Message}{missSuffix}");
                return (null, "builtin");
            }
        }

        // One playable video from a folder, picked at random (null if the folder has none).
        private static string? PickRandom(string folder)
        {
            // The whole list is materialised so that Random can index it; with one video it is
            // always chosen.
            List<string> videos = EnumerateVideoPaths(folder).ToList();
            if (videos.Count == 0) return null;
            return videos[System.Random.Shared.Next(videos.Count)];
        }

        // True iff sourcePath lives directly in the managed folder (case-insensitive).
        public static bool IsInManagedFolder(string sourcePath) =>
            IsInFolder(sourcePath, ManagedFolder);

        // Folder-agnostic core of IsInManagedFolder.
        internal static bool IsInFolder(string sourcePath, string folder)
        {
            try
            {
                // Trailing separators are trimmed from both sides so that "X\" and "X" compare
                // equal; only the direct parent counts, not subfolders.
                string managed = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
                // A bare file name has an empty directory part, which makes GetFullPath throw; the
                // catch then reports false.
                string source = Path.GetFullPath(Path.GetDirectoryName(sourcePath) ?? string.Empty)
                    .TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(managed, source, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"[BootVideoLibrary] IsInFolder('{sourcePath}', '{folder}') failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Probes "name (1).ext", "name (2).ext" and so on until a free name is found, e.g.
        /// clip.mp4 becomes "clip (1).mp4" when clip.mp4 exists.
        /// </summary>
        private static string ResolveDestinationPath(string folder, string sourceFileName)
        {
            string nameOnly = Path.GetFileNameWithoutExtension(sourceFileName);
            string ext = Path.GetExtension(sourceFileName);
            string dest = Path.Combine(folder, sourceFileName);
            int n = 1;
            while (File.Exists(dest))
            {
                dest = Path.Combine(folder, $"{nameOnly} ({n}){ext}");
                n++;
            }
            return dest;
        }

        // Copies sourcePath into the managed folder, resolving a name collision by
        // appending " (N)" before the extension. Returns the destination FILE NAME
        // (not the path) — selections are bare file names.
        public static Task<string> CopyIntoManagedAsync(string sourcePath) =>
            CopyIntoFolderAsync(sourcePath, ManagedFolder);

        internal static async Task<string> CopyIntoFolderAsync(
            string sourcePath,
            string folder,
            // Optional replacement for the file copy.
            Action<string, string>? write = null)
        {
            // The folder must exist before probing for collisions and before copying.
            Directory.CreateDirectory(folder);
            // The name is chosen before the copy runs, so two concurrent imports of the same file
            // can pick the same destination.
            string dest = ResolveDestinationPath(folder, Path.GetFileName(sourcePath));
            try
            {
                await Task.Run(() =>
                {
                    if (write != null) write(sourcePath, dest);
                    else File.Copy(sourcePath, dest);
                });
                // Only the file name is returned, to match the bare-name selection format used for
                // managed videos.
                return Path.GetFileName(dest);
            }
            catch
            {
                // Partial-file cleanup on failure: a truncated dest would otherwise be
                // enumerated as a playable video.
                try { if (File.Exists(dest)) File.Delete(dest); }
                catch (Exception ex) { Logger.Instance.LogError($"[BootVideoLibrary] Partial-file cleanup failed '{dest}': {ex.Message}"); }
                // The original exception is rethrown after cleanup, so callers still see why the
                // import failed.
                throw;
            }
        }
    }
}
