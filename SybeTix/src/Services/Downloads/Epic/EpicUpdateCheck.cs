using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// Decides whether the games on this machine have an Epic build newer than the one
/// installed, and keeps the answers in <see cref="EpicUpdateStore"/>.
/// If a request fails nothing is shown.
/// </summary>
public static class EpicUpdateCheck
{
    private const string Tag = "[EpicUpdates]";

    /// <summary>
    /// Startup check, one request for the whole local library: the asset list.
    /// <c>null</c> means the list could not be read and no icon was decided this
    /// round; the store then keeps the answers it already had, and the next start
    /// reads the list again.
    /// </summary>
    public static async Task<EpicUpdateCounts?> CheckAllAsync(
        IReadOnlyList<EpicInstalledBuild> installed, Func<Task<byte[]>> assetList,
        EpicUpdateStore store, Action<string> log)
    {
        // Excluded apps are never compared and never set or cleared in the store; they only add to
        // the excluded count.
        var candidates = installed.Where(b => !EpicUpdateRules.IsExcluded(b.AppName)).ToList();
        var excluded = installed.Count - candidates.Count;
        if (candidates.Count == 0)
        {
            log($"{Tag} startup: no installed Epic game to check" +
                (excluded > 0 ? $" ({excluded} excluded)" : "") + "; no request");
            return new EpicUpdateCounts(0, 0, 0, 0, 0, excluded);
        }

        // One request whatever the library holds. A failed request hides nothing.
        Dictionary<string, string> builds;
        // A list that cannot be parsed throws and is handled like a failed request. The return
        // happens before any store change, so every earlier answer stands.
        try { builds = EpicUpdateRules.ParseAssetList(await assetList().ConfigureAwait(false)); }
        catch (Exception ex) when (IsCallFailure(ex))
        {
            log($"{Tag} startup: {EpicUpdateRules.AssetListForLog} not read ({Describe(ex)}); " +
                "no update shown, the next start tries again");
            return null;
        }

        int upToDate = 0, updateAvailable = 0, notInList = 0, unreadable = 0;
        foreach (var g in candidates)
        {
            // A game missing from the list leaves live null, and Compare is given that null. Every
            // outcome except UpdateAvailable clears the game's stored answer.
            builds.TryGetValue(g.AppName, out var live);
            switch (EpicUpdateRules.Compare(g.Build, live))
            {
                case EpicUpdateStatus.UpToDate: upToDate++; store.Clear(g.AppName); break;
                case EpicUpdateStatus.UpdateAvailable:
                    // The null-forgiving live! relies on UpdateAvailable being reported only when
                    // a live build exists.
                    updateAvailable++; store.Set(new EpicUpdateInfo(g.AppName, g.Build, live!, g.ByLauncher)); break;
                case EpicUpdateStatus.NotInList: notInList++; store.Clear(g.AppName); break;
                default: unreadable++; store.Clear(g.AppName); break;
            }
        }

        var counts = new EpicUpdateCounts(candidates.Count, upToDate, updateAvailable, notInList,
            unreadable, excluded);
        // This reads back from the store after the pass. Each candidate was just set or cleared,
        // so the list names exactly the games counted as update available.
        var which = updateAvailable == 0 ? "" :
            " [" + string.Join(", ", candidates.Where(b => store.For(b.AppName) != null)
                .Select(b => $"{b.AppName} {b.Build} -> {store.For(b.AppName)!.LiveBuild}")) + "]";
        log($"{Tag} startup: {counts.Checked} checked, {counts.UpToDate} up to date, " +
            $"{counts.UpdateAvailable} update available, {counts.NotInList} not in the list" +
            $"{(unreadable > 0 ? $", {unreadable} unreadable" : "")}" +
            $"{(excluded > 0 ? $", {excluded} excluded" : "")} " +
            $"({builds.Count} live apps){which}");
        return counts;
    }

    /// <summary>
    /// The check for one game: one request for the game's live build location,
    /// compared against the installed build. An install that states no build or no
    /// catalog ids is not checked. <c>null</c> from a failed request means the store
    /// keeps whatever it had and its answer is returned; an up-to-date or unknown
    /// build clears whatever could have been shown for the game.
    /// </summary>
    public static async Task<EpicUpdateInfo?> CheckOneAsync(EpicInstalledBuild installed,
        Func<Task<byte[]>> location, EpicUpdateStore store, Action<string> log,
        CancellationToken ct = default)
    {
        if (EpicUpdateRules.IsExcluded(installed.AppName)) return null;
        if (string.IsNullOrWhiteSpace(installed.Build) || installed.Namespace.Length == 0
            || installed.CatalogItemId.Length == 0)
        {
            log($"{Tag} {installed.AppName}: the install states no build or catalog ids; not checked");
            return null;
        }
        string? live;
        try { live = EpicUpdateRules.ParseLocationBuild(await location().ConfigureAwait(false)); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (IsCallFailure(ex))
        {
            var stood = store.For(installed.AppName);
            log($"{Tag} {installed.AppName}: {EpicUpdateRules.LocationForLog} not read ({Describe(ex)}); " +
                $"{(stood != null ? "the startup answer stands (" + stood.LiveBuild + ")" : "no update shown")}");
            // The returned answer may come from the startup check, so a failed per-game request
            // does not hide an update that is already known.
            return store.For(installed.AppName);
        }
        // A cancel that arrives after a successful read still stops before the store is touched.
        ct.ThrowIfCancellationRequested();

        var status = EpicUpdateRules.Compare(installed.Build, live);
        log($"{Tag} {installed.AppName}: installed {installed.Build}, live {live ?? "none"} -> {status}" +
            $"{(installed.ByLauncher ? " (Epic launcher install)" : "")}");
        if (status == EpicUpdateStatus.UpdateAvailable)
        {
            var info = new EpicUpdateInfo(installed.AppName, installed.Build, live!, installed.ByLauncher);
            store.Set(info);
            return info;
        }
        store.Clear(installed.AppName);
        return null;
    }

    /// <summary>
    /// The failures that mean Epic could not be reached or did not give a readable answer.
    /// </summary>
    private static bool IsCallFailure(Exception ex) =>
        ex is HttpRequestException or IOException or OperationCanceledException or JsonException ||
        ex is IEpicRequestFailure;

    /// <summary>
    /// A rejected credential is reported first, even when the failure is also marked transient.
    /// </summary>
    private static string Describe(Exception ex) => ex is IEpicRequestFailure f
        ? (f.CredentialsRejected ? "credentials rejected" : f.IsTransient ? "unreachable" : "rejected")
        : ex.GetType().Name;
}
