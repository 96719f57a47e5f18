using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SybeTix.Services.DiskInspection;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// Checks that decide whether a library may be offered for an install; Eligible and the chooser
/// only ever see libraries that pass.
/// </summary>
public static class SteamLibraryRules
{
    /// <summary>
    /// Returns the first failing reason, or null when the library is eligible. The read error is
    /// checked first so a failed folder probe is reported as such rather than as a missing
    /// steamapps folder.
    /// </summary>
    public static string? Ineligible(SteamLibraryTarget library)
    {
        if (!string.IsNullOrEmpty(library.ReadError))
        {
            return "unreadable (" + library.ReadError + ")";
        }
        if (!library.DriveReady)
        {
            return "drive not present";
        }
        if (string.IsNullOrWhiteSpace(library.SteamAppsPath))
        {
            return "no steamapps path";
        }
        if (!library.SteamAppsExists)
        {
            return "steamapps folder missing";
        }
        return null;
    }

    // The drives that can take a Steam install right now, ordered so it is
    // obvious which to take: the boot drive, then cards, then the rest, each
    // group ordered by its mount.
    public static List<SteamLibraryTarget> Eligible(IEnumerable<SteamLibraryTarget> libraries)
    {
        // Lower rank sorts first, so the boot drive leads; any kind other than System or Card
        // ranks last.
        int Rank(SteamLibraryTarget library) => library.Kind switch
        {
            DiskKind.System => 0,
            DiskKind.Card => 1,
            _ => 2,
        };
        return libraries.Where(library => Ineligible(library) is null)
            .OrderBy(Rank)
            .ThenBy(library => library.Mount, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // The drive an open should open on: the one last used for a Steam install
    // if it is still offered, else the one with the most free space.
    public static SteamLibraryTarget? DefaultChoice(
        IReadOnlyList<SteamLibraryTarget> offered,
        string? lastPath)
    {
        if (offered.Count == 0)
        {
            return null;
        }
        if (!string.IsNullOrWhiteSpace(lastPath))
        {
            var remembered = offered.FirstOrDefault(library =>
                string.Equals(Normalize(library.Path), Normalize(lastPath), StringComparison.OrdinalIgnoreCase));
            if (remembered is not null)
            {
                return remembered;
            }
        }
        // Ties on free space keep the offered order, because OrderByDescending is stable.
        return offered.OrderByDescending(library => library.FreeBytes).First();
    }

    /// <summary>
    /// The userChose flag wins over the count, so a single offered library picked by the user still
    /// reports "user".
    /// </summary>
    public static string Reason(int offeredCount, bool userChose) => userChose
        ? "user"
        : offeredCount == 1
            ? "only one library"
            : offeredCount == 0
                ? "none offered"
                : "default";

    public static string Normalize(string path) => path.TrimEnd('\\', '/');
}
