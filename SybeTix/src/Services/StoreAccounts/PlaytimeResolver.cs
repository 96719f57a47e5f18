using System;
using System.Globalization;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// Combined playtime and recency across two sources: whatever ObdaVel
/// has recorded locally (PlaytimeDatabase, fed by GameStatisticsService)
/// and whatever the owning store synced. The two agree except where
/// ObdaVel counts time the store never sees - RTSS runs under a
/// different exe than the shortcut launches, Xbox is trust-the-shell
/// even though RTSS is running. The store only observes its own closed
/// sessions.
/// </summary>
public static class PlaytimeResolver
{
    /// <summary>Null means both sources are empty, not zero minutes.</summary>
    public static int? ResolveMinutes(int? obdaVelMinutes, int? storeMinutes)
    {
        if (obdaVelMinutes is null)
            return storeMinutes;
        if (storeMinutes is null)
            return obdaVelMinutes;
        // Taking the larger rather than summing keeps time both sources saw from being counted
        // twice.
        return Math.Max(obdaVelMinutes.Value, storeMinutes.Value);
    }

    /// <summary>
    /// Newer is newer: a store session logged after the last ObdaVel
    /// write wins, otherwise ObdaVel's stamp stands until the next
    /// sync. Mixed kinds normalise to UTC before comparing, so a local
    /// LastPlayed from GameStatistics and the store's DateTimeKind=Utc
    /// value compare on actual time rather than on the Kind field's
    /// integer value.
    /// </summary>
    public static DateTime? ResolveLastPlayed(DateTime? obdaVel, DateTime? store)
    {
        var local = ToUtc(obdaVel);
        var remote = ToUtc(store);
        if (local is null) return remote;
        if (remote is null) return local;
        return local > remote ? local : remote;
    }

    /// <summary>
    /// The display-time resolution both the ambient and the sort path
    /// apply, in one place - MyGamesPanel applied this inline to one
    /// but not the other, so opening the library re-sorted from the
    /// unmerged value.
    ///
    /// Only a play that actually happened counts as a source. A zero
    /// TimePlayed with a non-null LastPlayed (first sight at shell
    /// start) previously produced a displayed minute from an event with
    /// no elapsed time under it.
    /// </summary>
    public static (TimeSpan TimePlayed, DateTime? LastPlayed) ResolveForDisplay(
        TimeSpan obdaVelTimePlayed, DateTime? obdaVelLastPlayed, OwnedGame? store, TimeSpan obdaVelTimeAfterStoreFetch = default)
    {
        var zenHadPlay = obdaVelTimePlayed > TimeSpan.Zero;
        // The cast truncates, so 90 seconds gives 1 minute.
        var localMinutes = (int)obdaVelTimePlayed.TotalMinutes;
        // Store time plus ObdaVel time after the fetch. Example: store 100, 15 minutes after
        // fetch, local 110: 115 is shown.
        var minutes = ResolveMinutes(localMinutes, EffectiveStoreMinutes(store, obdaVelTimeAfterStoreFetch));
        // The same rule ResolveLastPlayed applies to times: ObdaVel can
        // time a session whose close it never saw, and the LastPlayed it
        // kept was stamped when that session opened.
        var timePlayed = minutes is { } m && m > localMinutes
            ? TimeSpan.FromMinutes(m)
            : obdaVelTimePlayed;
        // With no local play, the local stamp is dropped and only the store's stamp can win.
        var lastPlayed = ResolveLastPlayed(zenHadPlay ? obdaVelLastPlayed : null, store?.LastPlayed);
        // With no store row, the local values pass through unchanged, including a LastPlayed with
        // zero time.
        return store is null ? (obdaVelTimePlayed, obdaVelLastPlayed) : (timePlayed, lastPlayed);
    }

    /// <summary>
    /// The store's record, credited with ObdaVel time logged after the
    /// fetch. Null when the store has no playtime rather than zero minutes.
    /// </summary>
    public static int? EffectiveStoreMinutes(OwnedGame? store, TimeSpan obdaVelTimeAfterStoreFetch)
    {
        if (store?.PlaytimeMinutes is not { } minutes)
            return null;
        // Without a fetch time there is no point to credit from, so the store figure stands alone.
        if (store.PlaytimeFetchedAt is null || obdaVelTimeAfterStoreFetch <= TimeSpan.Zero)
            return minutes;
        return minutes + (int)obdaVelTimeAfterStoreFetch.TotalMinutes;
    }

    /// <summary>
    /// Logs both sources and the shown result of the merge on the play
    /// path, as two lines: the playtime and the last-played stamp.
    /// </summary>
    public static (string TimePlayed, string LastPlayed) DescribeForLog(
        string title, TimeSpan obdaVelTimePlayed, DateTime? obdaVelLastPlayed,
        OwnedGame? store, TimeSpan shownTimePlayed, DateTime? shownLastPlayed,
        TimeSpan obdaVelTimeAfterStoreFetch = default)
    {
        // The local stamp is logged as "ignored" under the same zero-time rule ResolveForDisplay
        // applies.
        var zenLast = ToUtc(obdaVelLastPlayed) is null
            ? "null"
            : obdaVelTimePlayed > TimeSpan.Zero ? Stamp(obdaVelLastPlayed) : "ignored";
        var after = store?.PlaytimeFetchedAt is not null
            ? ((int)obdaVelTimeAfterStoreFetch.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "n/a";
        var timePlayed = $"[PlaytimeResolver] '{title}' zd={(int)obdaVelTimePlayed.TotalMinutes} " +
                         $"store={store?.PlaytimeMinutes?.ToString() ?? "null"} " +
                         $"fetchedAt={Stamp(store?.PlaytimeFetchedAt)} after={after} shown={(int)shownTimePlayed.TotalMinutes}";
        var lastPlayed = $"[PlaytimeResolver]   lastPlayed zd={zenLast} store={Stamp(store?.LastPlayed)} " +
                         $"shown={Stamp(shownLastPlayed)}";
        return (timePlayed, lastPlayed);
    }

    /// <summary>
    /// Minute-resolution UTC stamp, or "null" when there is no value.
    /// </summary>
    private static string Stamp(DateTime? value) =>
        ToUtc(value) is { } d
            ? d.ToString("yyyy-MM-dd HH:mm'Z'", CultureInfo.InvariantCulture)
            : "null";

    /// <summary>
    /// default(DateTime) is treated as no value, so an unset stamp never wins a comparison. Local
    /// and Unspecified kinds both go through ToUniversalTime.
    /// </summary>
    private static DateTime? ToUtc(DateTime? value) => value is { } d && d != default ? d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime() : null;
}
