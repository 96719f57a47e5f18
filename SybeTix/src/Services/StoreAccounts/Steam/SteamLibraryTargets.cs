using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SybeTix.Services.DiskInspection;

namespace SybeTix.Services.StoreAccounts.Steam;

// Builds the library records from library paths and the current drive listing:
// whether the library's own drive is mounted and whether steamapps exists there
// are recorded for the eligibility rules. A root given more than once is kept
// once, with the first path given.
public static class SteamLibraryTargets
{
    public static List<SteamLibraryTarget> Build(
        IEnumerable<string>? paths,
        IReadOnlyList<DiskInfo> drives,
        Func<string, bool>? folderExists = null)
    {
        // Callers may pass a probe in place of the real disk check.
        folderExists ??= Directory.Exists;
        var targets = new List<SteamLibraryTarget>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in paths ?? Enumerable.Empty<string>())
        {
            var (root, appsPath) = SteamLibraryPaths.Split(raw);
            // An empty root is dropped. The set ignores case, so "D:\Steam" and "d:\steam" count
            // as one root and the first spelling given is kept.
            if (root.Length == 0 || !seen.Add(root))
            {
                continue;
            }
            var drive = drives.FirstOrDefault(d => SteamLibraryPaths.SameDrive(d.Root, root));
            // Disk label, for example "D:\SteamLibrary" gives "D:". When no drive root can be
            // taken, the root itself is used, upper-cased.
            var disk = (SteamLibraryPaths.DriveRootOf(root) ?? root).TrimEnd('\\', '/').ToUpperInvariant();
            bool exists = false;
            string? readError = null;
            // The folder is probed only on a mounted drive; on an unmounted one exists stays false
            // and DriveReady is false.
            if (drive is not null)
            {
                // A throwing probe becomes a ReadError holding only the exception type name, which
                // makes the library ineligible.
                try { exists = folderExists(appsPath); }
                catch (Exception ex) { readError = ex.GetType().Name; }
            }
            targets.Add(new SteamLibraryTarget(
                root, appsPath, disk,
                drive?.Kind ?? DiskKind.Fixed,
                drive is not null,
                exists,
                readError,
                drive?.FreeBytes ?? 0,
                drive?.TotalBytes ?? 0));
        }
        return targets;
    }
}
