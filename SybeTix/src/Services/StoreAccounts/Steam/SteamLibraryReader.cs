using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SybeTix.Services.Computer;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam
{
    /// <summary>A registered Steam library, with everything the install surface needs to judge it —
    /// its path in both shapes, the drive behind it, and whether its steamapps folder is there.</summary>
    /// <param name="Path">The registered path (the bare library root normally).</param>
    /// <param name="SteamAppsPath">The library's steamapps folder.</param>
    /// <param name="Mount">The drive root ("D:\").</param>
    /// <param name="Kind">The kind of drive behind the library.</param>
    /// <param name="DriveReady">Whether the drive was ready.</param>
    /// <param name="SteamAppsExists">Whether the steamapps folder exists on a ready drive.</param>
    /// <param name="ReadError">The error type when the probe could not decide — <c>null</c> on a
    /// clean answer.</param>
    /// <param name="FreeBytes">The library drive's free space (0 when unknown).</param>
    /// <param name="TotalBytes">The library drive's total size (0 when unknown).</param>
    public sealed record SteamLibraryTarget(
        string Path,
        string SteamAppsPath,
        string Mount,
        DiskKind Kind,
        bool DriveReady,
        bool SteamAppsExists,
        string ReadError,
        long FreeBytes,
        long TotalBytes);

    /// <summary>
    /// Reads the registered Steam libraries, judged against the drives, for the user's next Steam
    /// install.
    /// </summary>
    public static class SteamLibraryReader
    {
        private const string Tag = "[SteamInstall]";

        /// <summary>Test hook: the registered library paths (otherwise <c>GameScanner</c>'s read).</summary>
        public static Func<List<string>> LibraryPathsProbe { get; set; }

        /// <summary>Test hook: the disk map (otherwise <see cref="DiskSpaceReader.ReadAsync"/>).</summary>
        public static Func<List<DiskInfo>> DrivesProbe { get; set; }

        /// <summary>
        /// Reads the registered libraries with their drive judgment. Nothing is created here —
        /// reading only.
        /// </summary>
        public static async Task<List<SteamLibraryTarget>> ReadAsync()
        {
            // The test hook replaces the scanner entirely when set; a hook returning null falls
            // back to the scanner.
            var paths = LibraryPathsProbe?.Invoke()
                        ?? new GameScanner(isSilentMode: true).GetSteamLibraryPaths();
            List<DiskInfo> drives;
            var probe = DrivesProbe;
            if (probe != null)
            {
                drives = probe();
            }
            else
            {
                try
                {
                    drives = await DiskSpaceReader.ReadAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"{Tag} could not read the drives: {ex.GetType().Name}: {ex.Message}");
                    // When the drives cannot be read, an empty disk map is used instead of
                    // failing, so the libraries are still built, each judged without drive
                    // information.
                    drives = new List<DiskInfo>();
                }
            }
            return SteamLibraryTargets.Build(paths, drives);
        }
    }
}
