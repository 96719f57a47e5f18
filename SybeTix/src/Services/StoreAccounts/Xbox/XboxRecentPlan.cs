/*
 * Compares current Xbox downloads with the tiles shown in the recent row and returns the steps to
 * bring the row in line, changing nothing itself. Shown tiles with no download are removed. Each
 * remaining download is skipped when it has no owned row or an installed Games row exists,
 * replaced when a new poster arrived, and added otherwise.
 */
using SybeTix.Services.StoreAccounts.Games;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts.Xbox;

public sealed record RecentAction(
    RecentStep Step,
    string Pfn,
    string Reason,
    OwnedGame? Owned = null,
    XboxDownloadArtSet? Art = null,
    DateTime StartedUtc = default,
    string? Origin = null);

public static class XboxRecentPlan
{
    public static List<RecentAction> Plan(
        IReadOnlyList<XboxInstallProgressItem> downloads,
        IReadOnlyDictionary<string, string?> present,
        Func<XboxInstallProgressItem, OwnedGame?> ownedOf,
        Func<string, bool> installedRowExists,
        Func<OwnedGame, XboxDownloadArtSet> artOf)
    {
        var actions = new List<RecentAction>();
        // Downloads are deduplicated by pfn ignoring case, keeping the first; entries with an
        // empty pfn are dropped.
        var keep = new Dictionary<string, XboxInstallProgressItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in downloads)
            if (!string.IsNullOrEmpty(d.PackageFamilyName) && !keep.ContainsKey(d.PackageFamilyName))
                keep[d.PackageFamilyName] = d;

        foreach (var pfn in present.Keys)
            if (!keep.ContainsKey(pfn))
                actions.Add(new RecentAction(RecentStep.Remove, pfn, "download ended"));

        foreach (var (pfn, d) in keep)
        {
            // The item's own Owned is preferred, and ownedOf is called only when it is null.
            var owned = d.Owned ?? ownedOf(d);
            if (owned == null)
            {
                actions.Add(new RecentAction(RecentStep.Skip, pfn, "no owned row"));
                continue;
            }
            var art = artOf(owned);
            // An Add's reason is the download's origin, defaulting to started-here, while its
            // Origin field stays null when the download had none.
            if (present.TryGetValue(pfn, out var poster))
            {
                // A shown tile with an unchanged poster, or whose art has no poster, gets no
                // action.
                if (poster != art.PosterPath && art.PosterPath is not null)
                    actions.Add(new RecentAction(RecentStep.Replace, pfn, "poster arrived", owned, art, d.FirstSeenUtc, d.Origin));
            }
            else if (installedRowExists(XboxPackageIdentity.PackageNameOf(pfn)))
                actions.Add(new RecentAction(RecentStep.Skip, pfn, "an installed Games row exists (update or repair)"));
            else
                actions.Add(new RecentAction(RecentStep.Add, pfn, d.Origin ?? InstallOrigin.StartedHere, owned, art, d.FirstSeenUtc, d.Origin));
        }
        return actions;
    }
}
