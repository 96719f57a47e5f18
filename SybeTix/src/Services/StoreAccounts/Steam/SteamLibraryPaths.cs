using System;
using System.IO;

namespace SybeTix.Services.StoreAccounts.Steam
{
    /// <summary>
    /// Library-path normalisation — the two shapes a "selected folder" arrives in (the bare Steam
    /// library root, or the library's own <c>steamapps</c> child) reduced to one pair, and the
    /// drive-root comparison.
    /// </summary>
    public static class SteamLibraryPaths
    {
        public const string SteamApps = "steamapps";

        /// <summary>
        /// Splits a selected folder into the library root and its steamapps folder. Ending at
        /// "steamapps" (case-insensitive) means the folder is the child → the parent is the root;
        /// anything else is the root → steamapps appended.
        /// </summary>
        public static (string Root, string SteamAppsPath) Split(string path)
        {
            string trimmed = (path ?? string.Empty).Trim();
            if (trimmed.Length == 0) return (string.Empty, string.Empty);
            // Forward slashes are made backslashes, and trailing separators are dropped so the
            // tail test sees the last segment; "D:\Steam\" becomes "D:\Steam".
            string normalized = trimmed.Replace('/', '\\').TrimEnd('\\');
            // A bare drive letter keeps its separator so it stays the drive root, not drive-relative.
            if (normalized.Length == 2 && normalized[1] == ':') normalized += "\\";
            // A path made only of separators leaves nothing, and is treated like an empty input.
            if (normalized.Length == 0) return (string.Empty, string.Empty);
            if (EndsWithSteamApps(normalized))
            {
                string parent = Path.GetDirectoryName(normalized);
                // A bare "steamapps" has no parent, and then falls through to be treated as a root
                // with steamapps appended.
                if (!string.IsNullOrEmpty(parent))
                    return (parent, normalized);
            }
            // For example, "D:\Games" gives ("D:\Games", "D:\Games\steamapps").
            return (normalized, Path.Combine(normalized, SteamApps));
        }

        public static bool EndsWithSteamApps(string path)
        {
            string normalized = (path ?? string.Empty).Replace('/', '\\').TrimEnd('\\');
            if (normalized.Length == 0) return false;
            int sep = normalized.LastIndexOf('\\');
            string tail = sep >= 0 ? normalized.Substring(sep + 1) : normalized;
            return tail.Equals(SteamApps, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The drive root ("C:\") of a path, backslash-normalized, or <c>null</c> when it has
        /// none.</summary>
        public static string DriveRootOf(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // GetPathRoot can throw on invalid paths; the catch turns that into null.
                string root = Path.GetPathRoot(path.Replace('/', '\\'));
                return string.IsNullOrWhiteSpace(root) ? null : root;
            }
            catch
            {
                return null;
            }
        }

        public static bool SameDrive(string a, string b)
        {
            string ra = DriveRootOf(a);
            string rb = DriveRootOf(b);
            // A path without a root never matches, not even another rootless path. Trailing
            // separators are dropped, so "c:" and "C:\" compare equal.
            return ra != null && rb != null && ra.TrimEnd('\\').Equals(rb.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
