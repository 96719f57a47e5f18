using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Services.Containers;

// Content pack rows are metadata for a child title, never the launchable app: the package
// gets ONE launchable row and its child titles are derived rows under it.
public static class ContainerSync
{
    private const string Tag = "[Containers]";

    // One sync at a time: two concurrent passes over the same packs would race on creations.
    private static readonly SemaphoreSlim Lock = new(1, 1);

    // The one-time pack row cleanup ran.
    private const string PackRowsMigratedKey = "ContainerPackRowsMigrated";

    /// <summary>
    /// One pass: every installed Store parent the container map covers gets its child
    /// titles resolved from the content packs the store reports, then container artwork is
    /// ensured. Always non-fatal.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<Game>? scanned, string reason)
    {
        // A refresh still waiting on its first network read would have nothing to search.
        await GameContainerService.WaitForRefreshAsync(TimeSpan.FromSeconds(5));

        // Taken after the map wait, so a slow refresh does not hold the lock.
        await Lock.WaitAsync();
        try
        {
            // Database work runs off the caller's thread; artwork runs after, still inside the
            // lock.
            var total = await Task.Run(() => RunCore(scanned, reason));
            total += await ContainerArtwork.EnsureAsync();
            return total;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} sync ({reason}) failed: {ex.Message}");
            return 0;
        }
        finally
        {
            // Released in finally so a thrown pass never blocks the next one.
            Lock.Release();
        }
    }

    /// <summary>
    /// A null scanned means no scan this pass: no store ids, no pack-row cleanup.
    /// </summary>
    private static int RunCore(IReadOnlyList<Game>? scanned, string reason)
    {
        var total = 0;

        // The scanned Xbox rows, one per gameId.
        var scannedXbox = (scanned ?? Array.Empty<Game>())
            .Where(g => string.Equals(g.LibrarySource, "Xbox", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(g.gameId))
            .GroupBy(g => g.gameId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Their store ids, recorded against their gameIds.
        total += DatabaseHelper.SetXboxStoreIds(scannedXbox.Values
            .Where(g => !string.IsNullOrEmpty(g.StoreId))
            .ToDictionary(g => g.gameId, g => g.StoreId, StringComparer.Ordinal));

        // The packs the store reports.
        var contentPacks = DatabaseHelper.GetXboxContentPacks(null);

        // One-time repair, on a scan only: pack rows are metadata, never library rows.
        // Recorded done once it ran.
        if (scanned != null && DatabaseHelper.GetAppSettingInt(PackRowsMigratedKey, 0) == 0)
        {
            // The packs are read first, so cleanup sees exactly the set it reports.
            var (deleted, hidden) = DatabaseHelper.RemovePackGameRows(contentPacks);
            Logger.Instance.Log($"{Tag} pack rows cleanup: {deleted} deleted, {hidden} hidden ({contentPacks.Count} pack(s) known)");
            total += deleted + hidden;
            // Recorded after cleanup; a throw before it leaves the flag at 0 and cleanup runs on
            // the next scan.
            DatabaseHelper.SetAppSettingInt(PackRowsMigratedKey, 1);
        }

        // Every Xbox parent the map covers, with its titles.
        var parents = GameContainerService.All()
            .Where(t => string.Equals(t.Platform, "xbox", StringComparison.OrdinalIgnoreCase))
            .ToList()
            .GroupBy(t => t.ParentIdentity, StringComparer.OrdinalIgnoreCase);
        foreach (var parent in parents)
        {
            var parentIdentity = parent.Key;
            var parentRow = DatabaseHelper.FindGameByStoreKey("Xbox", parentIdentity);
            // Parents that are not installed, or whose row is itself a child, are skipped.
            if (parentRow == null || parentRow.IsContainerChild) continue;
            // gameId is assumed set on an installed parent row; a scanned title wins over the
            // map's parent name.
            var ownTitle = scannedXbox.TryGetValue(parentRow.gameId!, out var own) ? own.Title : null;
            var renamed = string.IsNullOrWhiteSpace(ownTitle) ? parent.First().ParentDisplayName : ownTitle;
            // Renaming drops the parent's artwork, so it counts as a change only when the stored
            // title differed.
            if (!string.IsNullOrWhiteSpace(renamed) && DatabaseHelper.RenameContainerParent(parentRow.dbId, renamed!))
            {
                Logger.Instance.Log($"{Tag} container dbId:{parentRow.dbId} renamed '{parentRow.Title}' -> '{renamed}', artwork dropped");
                parentRow.Title = renamed!;
                total++;
            }

            // All titles are passed, not only children, so rows of titles no longer installed can
            // be hidden.
            var titles = parent.ToList();
            var detected = ContainerDerivation.DetectedKeys(contentPacks, parentIdentity);

            // A pack whose prefix names no known title is logged, never invented.
            foreach (var key in ContainerDerivation.UnknownKeys(titles, detected))
            {
                Logger.Instance.Log($"{Tag} unknown title key '{key}' under {parentIdentity}");
            }

            // What is installed gets its own row under the parent.
            var children = ContainerDerivation.Children(titles, detected);
            var sync = DatabaseHelper.SyncContainerChildren(parentRow, parentIdentity, children, titles);
            // A null result means nothing was synced for this parent and nothing is logged.
            if (sync is { } c)
            {
                total += c.Item1 + c.Item2 + c.Item3;
                var detectedList = string.Join(",", detected.OrderBy(k => k, StringComparer.Ordinal));
                var childrenList = string.Join(",", children.Select(t => t.TitleKey));
                Logger.Instance.Log($"{Tag} {parentIdentity} ({reason}): detected [{detectedList}], children [{childrenList}]; {c.Item1} added, {c.Item2} updated, {c.Item3} hidden{(GameContainerService.UsingFallback ? "; built-in map" : "")}");
            }
        }

        return total;
    }
}
