using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using SybeTix.Data;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// Steam library metadata through the app's own <c>/steam/catalog</c> proxy.
/// Requests are debounced and batched; each answered entry is written to the
/// owned-game row and the on-disk cache, appids the answer leaves out are
/// remembered as absent for the process, and failed batches are held off before
/// their ids may be retried.
/// </summary>
public static class SteamCatalogService
{
    private const string Tag = "[SteamCatalog]";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Coalesces closely spaced requests into one batch.</summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Pending, InFlight, RetryAfter, Absent and _scheduled are only touched under this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly HashSet<string> Pending = new(StringComparer.Ordinal);
    private static readonly HashSet<string> InFlight = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, DateTime> RetryAfter = new(StringComparer.Ordinal);
    private static bool _scheduled;

    /// <summary>
    /// Appids the catalog answered without for this process — remembered in
    /// memory only, so they are asked again after a restart.
    /// </summary>
    private static readonly HashSet<string> Absent = new(StringComparer.Ordinal);

    /// <summary>
    /// How long a failed batch stays held off before its ids may be retried.
    /// </summary>
    public static readonly TimeSpan RetryBackoff = TimeSpan.FromMinutes(5);


    /// <summary>
    /// Test double replacing the live HTTP fetch only — the enqueue, debounce,
    /// batching, in-flight, hold-off and application paths still run unchanged.
    /// </summary>
    public static Func<List<string>, Task<string?>>? FetchOverride { get; set; }

    /// <summary>Raised after a batch that <see cref="SteamCatalogSignal"/> reports as a change.</summary>
    public static event Action? Changed;

    /// <summary>Raised after a batch that <see cref="SteamCatalogSignal"/> reports as answered.</summary>
    public static event Action? Answered;

    /// <summary>
    /// Lifts every hold-off after a session change. The <see cref="Absent"/> set
    /// survives.
    /// </summary>
    public static void ClearRetryBackoff()
    {
        int cleared;
        lock (Gate)
        {
            cleared = RetryAfter.Count;
            RetryAfter.Clear();
        }
        if (cleared > 0)
            Logger.Instance.Log($"{Tag} cleared {cleared} hold-off(s) after a session change");
    }

    /// <summary>
    /// Raises <see cref="Changed"/> and <see cref="Answered"/> for one batch
    /// outcome, each independently as <see cref="SteamCatalogSignal"/> decides.
    /// </summary>
    private static void RaiseFor(SteamCatalogBatchOutcome outcome)
    {
        if (SteamCatalogSignal.Changed(outcome)) Changed?.Invoke();
        if (SteamCatalogSignal.Answered(outcome)) Answered?.Invoke();
    }

    /// <summary>
    /// Holds <paramref name="appIds"/> back from retries for
    /// <see cref="RetryBackoff"/>.
    /// </summary>
    private static void HoldOff(IEnumerable<string> appIds)
    {
        // The deadline is taken once so every id in a failed batch becomes retryable at the same
        // moment.
        var until = DateTime.UtcNow + RetryBackoff;
        lock (Gate)
        {
            foreach (var id in appIds)
                RetryAfter[id] = until;
        }
    }

    /// <summary>
    /// Whether the catalog answered without <paramref name="appId"/> in this process.
    /// </summary>
    public static bool IsAbsent(string appId)
    {
        lock (Gate) { return Absent.Contains(appId); }
    }

    /// <summary>
    /// Whether nothing more is to be asked for <paramref name="appId"/>: it is
    /// blank, cached, absent, held off, or its catalog stamp is still fresh.
    /// </summary>
    /// <param name="catalogFetchedAt">The owner's UTC <c>CatalogFetchedAt</c> stamp,
    /// or null when the catalog has never applied.</param>
    public static bool HasAnswered(string appId, DateTime? catalogFetchedAt = null)
    {
        if (string.IsNullOrWhiteSpace(appId)) return true;
        // The cache is checked outside the lock; it has its own thread-safe store.
        if (SteamCatalogCache.Read(appId) is not null) return true;
        lock (Gate)
        {
            if (Absent.Contains(appId)) return true;
            if (RetryAfter.TryGetValue(appId, out var until) && DateTime.UtcNow < until)
                return true;
        }
        // A fresh stamp counts as answered even with no cached entry, so rows applied recently are
        // not asked again.
        return !SteamCatalogResponse.NeedsRefresh(catalogFetchedAt, DateTime.UtcNow);
    }

    /// <summary>
    /// Queues every Steam row that needs catalog coverage and schedules a
    /// debounced drain. No-op on null input.
    /// </summary>
    public static void Request(IEnumerable<OwnedGame>? rows)
    {
        if (rows == null) return;
        var now = DateTime.UtcNow;
        var enqueued = false;
        lock (Gate)
        {
            foreach (var row in rows)
            {
                if (row.Provider != StoreProvider.Steam) continue;
                var id = row.ProviderGameId;
                if (string.IsNullOrWhiteSpace(id)) continue;
                // Fresh rows, ids already in flight, known absences and ids
                // inside their hold-off are not worth an HTTP call.
                if (!SteamCatalogResponse.NeedsRefresh(row.CatalogFetchedAt, now) ||
                    InFlight.Contains(id) || Absent.Contains(id)) continue;
                // Expired hold-offs are not removed here; an expired deadline simply no longer
                // blocks.
                if (RetryAfter.TryGetValue(id, out var until) && now < until) continue;
                // Enqueued only turns true if a genuinely new id was added, so re-requesting
                // queued ids does not reschedule.
                enqueued |= Pending.Add(id);
            }
        }
        if (enqueued) Schedule();
    }

    private static void Schedule()
    {
        lock (Gate)
        {
            // Only one delayed drain is outstanding; later requests within the debounce window
            // join its queue.
            if (_scheduled) return;
            _scheduled = true;
        }
        _ = Task.Run(async () =>
        {
            await Task.Delay(Debounce).ConfigureAwait(false);
            // The flag is cleared before draining so ids queued during the drain schedule a fresh
            // pass instead of being stranded.
            lock (Gate) _scheduled = false;
            await DrainAsync().ConfigureAwait(false);
        });
    }

    private static async Task DrainAsync()
    {
        while (true)
        {
            List<string> batch;
            lock (Gate)
            {
                // HashSet order is unspecified, so batch membership is not tied to request order.
                batch = Pending.Take(SteamCatalogResponse.MaxBatch).ToList();
                if (batch.Count == 0) break;
                foreach (var id in batch)
                {
                    Pending.Remove(id);
                    // Ids move to InFlight in the same lock that removes them from Pending, so
                    // Request and EnsureAsync never see an id in neither set mid-handoff.
                    InFlight.Add(id);
                }
            }
            try { await FetchBatchAsync(batch).ConfigureAwait(false); }
            finally
            {
                // InFlight is released even if the fetch throws, otherwise those ids could never
                // be requested again.
                lock (Gate)
                    foreach (var id in batch)
                        InFlight.Remove(id);
            }
        }
    }

    private static async Task FetchBatchAsync(List<string> appIds)
    {
        var clock = Stopwatch.StartNew();
        string? body;
        SteamCatalogPayload parsed;
        HashSet<string> answeredIds;
        int posters, heroes, textOnly, absent;
        try
        {
            body = await SendAsync(appIds).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A transport failure or timeout holds the whole batch off; none of its ids are marked
            // absent.
            HoldOff(appIds);
            Logger.Instance.Log(
                $"{Tag} batch n={appIds.Count} failed: {ex.GetType().Name}: {ex.Message} " +
                $"(retry in {RetryBackoff.TotalMinutes:F0} min)");
            RaiseFor(new SteamCatalogBatchOutcome(0, 0, true));
            return;
        }
        // No answer (no session or a non-success status): hold the ids off.
        if (body is null)
        {
            HoldOff(appIds);
            RaiseFor(new SteamCatalogBatchOutcome(0, 0, true));
            return;
        }
        parsed = SteamCatalogResponse.Parse(body);
        answeredIds = new HashSet<string>(StringComparer.Ordinal);
        posters = 0;
        heroes = 0;
        textOnly = 0;
        foreach (var entry in parsed.Games)
        {
            var id = entry.AppId.ToString();
            answeredIds.Add(id);
            if (entry.HasPoster) posters++;
            if (entry.HasHero) heroes++;
            // Counts entries with credits or synopsis, whether or not they also carry art.
            if (entry.HasCredits || entry.HasSynopsis) textOnly++;
            DatabaseHelper.UpdateOwnedCatalog(StoreProvider.Steam, id,
                entry.PosterUrl, entry.HeroUrl, null, DateTime.UtcNow, null, false);
            SteamCatalogCache.Write(entry);
            // A new poster supersedes any earlier CDN choice for this appid.
            if (entry.HasPoster) SteamArtChain.ForgetCdnWinner(id);
        }
        // Asked appids the answer left out are absent for this process.
        absent = 0;
        lock (Gate)
        {
            foreach (var id in appIds)
            {
                // Ids are compared as decimal strings of the parsed appid, so an asked id like
                // "0440" would not match 440 and is recorded absent.
                if (answeredIds.Contains(id)) continue;
                Absent.Add(id);
                absent++;
            }
            // Any successful answer lifts every hold-off, not just those for this batch's ids.
            RetryAfter.Clear();
        }
        clock.Stop();
        Logger.Instance.Log(
            $"{Tag} batch n={appIds.Count} rows={parsed.Games.Count} poster={posters} " +
            $"hero={heroes} text={textOnly} absent={absent} in {clock.ElapsedMilliseconds} ms");

        RaiseFor(new SteamCatalogBatchOutcome(parsed.Games.Count, absent, false));
    }

    private static async Task<string?> SendAsync(List<string> appIds)
    {
        // The override bypasses the token check entirely.
        if (FetchOverride is { } fetch) return await fetch(appIds).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Get,
            SteamCatalogResponse.BuildUrl(appIds));
        // The request is built before the token check but only sent once a non-blank access token
        // exists; without one, null makes the caller hold the ids off.
        if (!await App.Auth.EnsureValidTokenAsync(CancellationToken.None).ConfigureAwait(false) ||
            string.IsNullOrWhiteSpace(App.Session?.AccessToken))
        {
            Logger.Instance.Log(
                $"{Tag} skipped: no valid access token (retry in {RetryBackoff.TotalMinutes:F0} min)");
            return null;
        }
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", App.Session!.AccessToken);
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        // The body is read even on failure so its error code can be logged.
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return body;
        // Diagnostic only — a non-success status must never throw.
        var code = SteamCatalogResponse.ErrorCodeOf(body);
        Logger.Instance.Log(
            $"{Tag} http={(int)response.StatusCode}{(code is null ? "" : $" code={code}")} n={appIds.Count}");
        return null;
    }

    /// <summary>
    /// On-demand answer for a single appid: the cached entry if any, else the
    /// answer of a batch already carrying it, else a fetch of its own.
    /// </summary>
    public static async Task<SteamCatalogEntry?> EnsureAsync(string appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return null;
        if (SteamCatalogCache.Read(appId) is { } known) return known;
        lock (Gate)
        {
            if (Absent.Contains(appId)) return null;
        }
        // While a queued or in-flight batch carries this appid, wait for its
        // answer (up to 20 s) instead of sending a second request.
        var watchedUntil = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (DateTime.UtcNow < watchedUntil)
        {
            bool coalesce;
            lock (Gate) coalesce = InFlight.Contains(appId) || Pending.Contains(appId);
            if (!coalesce) break;
            await Task.Delay(100).ConfigureAwait(false);
            // The cache is polled after each wait because the batch may finish between loop
            // checks.
            if (SteamCatalogCache.Read(appId) is { } fromBatch) return fromBatch;
        }
        lock (Gate)
        {
            // A batch that finished while waiting may have marked the id absent; that answer is
            // honoured without a second fetch.
            if (Absent.Contains(appId)) return null;
        }
        // A direct fetch bypasses Pending and InFlight, so it can overlap a batch that picks the
        // same id up later.
        try { await FetchBatchAsync(new List<string> { appId }).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Logger.Instance.Log($"{Tag} ensure failed: {ex.GetType().Name}");
        }
        return SteamCatalogCache.Read(appId);
    }
}
