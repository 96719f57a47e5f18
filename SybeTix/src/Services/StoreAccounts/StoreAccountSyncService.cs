using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;
using SybeTix.ViewModels;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// Sync coordinator for the Store Accounts layer.
///
/// Responsibilities:
///  - registers the Xbox, Steam and Epic providers
///  - auto-syncs on app start (staleness-gated)
///  - runs at most one sync per provider at a time
///  - persists to <c>StoreAccount</c> / <c>OwnedGame</c> via DatabaseHelper
///  - fetches achievement progress for Recent games and on request.
/// </summary>
public static class StoreAccountSyncService
{
    private const string Tag = "[StoreAccountSync]";

    // A full library sync on every app start inside this window is wasted work.
    private static readonly TimeSpan StartupSyncAge = TimeSpan.FromHours(6);

    // Let the launcher finish starting and detecting games before stealing CPU/
    // network for a background library walk.
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(20);

    // Achievement progress freshness. A row fetched within this window is reused
    // rather than re-pulled, unless the game has been played since the fetch.
    private static readonly TimeSpan AchievementsTtl = TimeSpan.FromDays(7);

    // Guards _initialized and RunningSyncs.
    private static readonly object Gate = new();

    /// <summary>
    /// Maps each provider to the token of its one running sync. A provider is present only while
    /// its sync is registered, and every read or write happens under Gate.
    /// </summary>
    private static readonly Dictionary<StoreProvider, CancellationTokenSource> RunningSyncs = new();
    private static bool _initialized;
    private static volatile bool _startupDone;
    /// <summary>
    /// Written only through Interlocked.Exchange. It goes back to 0 once the delayed pass starts
    /// its walk, or when that pass fails or is cancelled.
    /// </summary>
    private static int _prefetchScheduled; // 0/1 - at most one tier-1 prefetch queued

    // Achievement fetches in flight, shared across all entry points so a game
    // is never requested twice concurrently.
    private static readonly ConcurrentDictionary<(StoreProvider Provider, string Key), Task<bool>> InFlightAchievements = new();

    // (provider, key) pairs with an on-demand request queued or running.
    private static readonly ConcurrentDictionary<(StoreProvider Provider, string Key), byte> PendingOnDemand = new();

    // App-lifetime token the tier-1 prefetch honors. Cancelled on shutdown;
    // never reset - the process is exiting.
    private static readonly CancellationTokenSource Lifetime = new();

    /// <summary>
    /// Shutdown hook: cancel the lifetime token so queued background work drains.
    /// </summary>
    public static void NotifyShutdown()
    {
        // Cancel may be called again without harm, but this check keeps repeat shutdown calls from
        // doing anything.
        if (Lifetime.IsCancellationRequested) return;
        Lifetime.Cancel();
    }

    /// <summary>
    /// Fired on the UI thread whenever a library sync changes phase
    /// (Syncing, Saving, Done, Failed, or Idle after a cancel/stop).
    /// </summary>
    public static event Action<StoreSyncProgress>? SyncProgressChanged;

    /// <summary>
    /// UI thread, when a provider's account status changes (link, unlink, a
    /// Steam session change, or a status observed during a sync).
    /// </summary>
    public static event Action<StoreProvider, AccountStatus>? StatusChanged;

    /// <summary>
    /// UI thread, when an achievement request for a game has completed. The
    /// payload is the game's store key.
    /// </summary>
    public static event Action<StoreProvider, string>? AchievementsUpdated;

    // -- Lifecycle -------------------------------------------------------------

    public static void Initialize()
    {
        // Only the flag flip is locked. Registering providers and subscribing to handlers happen
        // once, outside the lock, on whichever thread won the race.
        lock (Gate)
        {
            if (_initialized) return;
            _initialized = true;
        }
        StoreAccountManager.Register(new XboxAccountProvider());
        StoreAccountManager.Register(new SybeTix.Services.StoreAccounts.Steam.SteamAccountProvider());
        StoreAccountManager.Register(new SybeTix.Services.StoreAccounts.Epic.EpicAccountProvider());

        // Subscribing happens only when a session already exists. A session created later never
        // gets this handler.
        if (App.Session is { } session)
            session.PropertyChanged += OnSessionChanged;
        // Reconcile the Steam relationship against the current session.
        ApplySteamSessionChange(Steam.SteamSessionLink.Reconcile("startup"));
        DatabaseHelper.ClearAppSettingText("storeaccounts.xbox.achievements_fetched");

        // Re-schedule when MainViewModel publishes a fresh Recent set.
        MainViewModel.RecentGamesPublished += _ => SchedulePrefetch();

        // This is fire-and-forget. StartupAsync catches its own exceptions and always sets
        // _startupDone, so prefetch is never blocked forever.
        _ = Task.Run(StartupAsync);
    }

    private static void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        ApplySteamSessionChange(Steam.SteamSessionLink.Reconcile(
            $"session {e.PropertyName ?? "changed"}"));
        // A session change may have fixed whatever made earlier catalog calls fail, so the retry
        // backoff is cleared and the next call does not wait.
        Steam.SteamCatalogService.ClearRetryBackoff();
    }

    /// <summary>
    /// Act on a Steam link change: a new or switched link surfaces the provider
    /// as linked and resyncs its library; a sign-out marks it not linked.
    /// </summary>
    private static void ApplySteamSessionChange(Steam.SteamLinkChange change)
    {
        switch (change)
        {
            // Linked and AccountChanged both mean a new account is now linked. Its library is
            // synced in the background.
            case Steam.SteamLinkChange.Linked:
            case Steam.SteamLinkChange.AccountChanged:
                RaiseStatus(StoreProvider.Steam, AccountStatus.Linked);
                _ = SyncAsync(StoreProvider.Steam);
                break;
            case Steam.SteamLinkChange.SignedOut:
                RaiseStatus(StoreProvider.Steam, AccountStatus.NotLinked);
                break;
        }
    }

    private static async Task StartupAsync()
    {
        try
        {
            // Any delay here postpones prefetch as well, because SchedulePrefetch does nothing
            // until _startupDone is set.
            await Task.Delay(StartupDelay);
            foreach (var provider in StoreAccountManager.Providers)
            {
                var account = DatabaseHelper.GetStoreAccount(provider.Provider);
                if (account is null) continue; // not linked

                // A missing LastSyncAt counts as stale. For example, a sync done 7h ago is stale
                // against the 6h window, while one done 5h ago is skipped.
                var stale = account.LastSyncAt is null ||
                    DateTime.UtcNow - account.LastSyncAt.Value > StartupSyncAge;
                Logger.Instance.Log($"{Tag} startup - {provider.Provider} linked, last sync " +
                                    $"{(account.LastSyncAt?.ToString("u") ?? "never")}" +
                                    $"{(stale ? ", syncing" : ", fresh")}");
                if (stale)
                    await SyncAsync(provider.Provider); // serial: one provider at a time
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[StoreAccountSync] startup failed (non-fatal): {ex.Message}");
        }
        finally
        {
            // This is set in finally so that a failed or thrown startup still allows prefetch
            // later.
            _startupDone = true;
            // Prefetch requests are ignored until startup is done; catch up now.
            SchedulePrefetch();
        }
    }

    // -- Link / unlink / sync ----------------------------------------------------

    /// <summary>
    /// Run the provider's link flow and kick off the first library sync on
    /// success.
    /// </summary>
    public static async Task<LinkResult> LinkAsync(StoreProvider provider, LinkOptions options, CancellationToken ct)
    {
        var p = StoreAccountManager.Get(provider)
            ?? throw new InvalidOperationException($"No provider registered for {provider}");

        var result = await StoreAccountManager.LinkAsync(p, options, ct);
        if (result.Status == AccountStatus.Linked)
        {
            RaiseStatus(provider, AccountStatus.Linked);
            // Link returns without waiting for the sync. Progress reaches the UI through
            // SyncProgressChanged.
            _ = SyncAsync(provider); // deliberately unawaited - the user just linked, sync runs behind
        }
        return result;
    }

    /// <summary>
    /// Unlink account + clear cached data for the provider, through StoreUnlink: a provider that
    /// does not offer unlink (Steam: the ObdaVel session is its link) is left as it is, and false
    /// is returned. Cancels a running sync first. The database cleanup runs off the calling thread.
    /// </summary>
    public static async Task<bool> UnlinkAsync(StoreProvider provider)
    {
        var p = StoreAccountManager.Get(provider);
        if (p is null) return false;
        return await StoreUnlink.RunAsync(p,
            // The running sync is cancelled and its entry removed before unlinking, so a new
            // SyncAsync can register straight away. The old sync's finally then leaves the new
            // entry alone.
            () =>
            {
                lock (Gate)
                {
                    if (RunningSyncs.TryGetValue(provider, out var cts))
                    {
                        cts.Cancel();
                        RunningSyncs.Remove(provider);
                    }
                }
            },
            // Clearing the database runs after the provider unlink. A sync already past its
            // cancellation check is also caught by the account recheck in SyncCoreAsync.
            () => Task.Run(() => DatabaseHelper.ClearStoreAccountData(provider)),
            () => RaiseStatus(provider, AccountStatus.NotLinked),
            message => Logger.Instance.Log($"{Tag} {message}"));
    }

    /// <summary>
    /// Run a library sync for one provider, persisting results. Single-flight
    /// per provider. Errors are captured per provider so one failing store
    /// doesn't disturb the others.
    /// </summary>
    public static Task SyncAsync(StoreProvider provider)
    {
        var p = StoreAccountManager.Get(provider);
        // Providers that cannot list owned games finish immediately, with no progress events at
        // all.
        if (p is null || !p.Capabilities.HasFlag(StoreCapabilities.OwnedGames)) return Task.CompletedTask;
        if (provider == StoreProvider.Steam)
            // Reconcile first so this sync walks the right account even when
            // the session changed since the last reconcile.
            Steam.SteamSessionLink.Reconcile("before sync");

        CancellationTokenSource cts;
        lock (Gate)
        {
            // Only one sync per provider. A second request returns a completed Task, so callers
            // who await it do not wait for the sync that is already running.
            if (RunningSyncs.ContainsKey(provider))
            {
                Logger.Instance.Log($"{Tag} {provider} sync already running");
                return Task.CompletedTask;
            }
            cts = new CancellationTokenSource();
            RunningSyncs[provider] = cts;
        }
        return Task.Run(async () =>
        {
            try { await SyncCoreAsync(p, cts.Token); }
            finally
            {
                // A guarded remove: never evict a NEWER sync that registered
                // under this provider while this one unwound.
                lock (Gate)
                {
                    if (RunningSyncs.TryGetValue(provider, out var current) && ReferenceEquals(current, cts))
                        RunningSyncs.Remove(provider);
                }
                // The token is disposed only after the entry is removed, so UnlinkAsync never sees
                // a disposed source through the map. It could still cancel one it fetched earlier.
                cts.Dispose();
            }
        });
    }

    private static async Task SyncCoreAsync(IStoreAccountProvider p, CancellationToken ct)
    {
        var provider = p.Provider;
        var started = DateTime.UtcNow;
        RaiseProgress(new StoreSyncProgress(provider, StoreSyncPhase.Syncing, 0));

        try
        {
            // Status is checked and saved before the library walk, so an expired login shows on
            // screen even though the sync is skipped.
            var status = await p.GetStatusAsync();
            PersistStatus(provider, status);
            if (status != AccountStatus.Linked)
            {
                Logger.Instance.Log($"{Tag} {provider} sync skipped: {status}");
                RaiseProgress(new StoreSyncProgress(provider, StoreSyncPhase.Failed, 0));
                return;
            }

            // This captures the linked user id before the long fetch. It is compared after the
            // fetch to detect a switch or unlink.
            var linkedAs = DatabaseHelper.GetStoreAccount(provider)?.ProviderUserId;
            var games = await p.GetOwnedGamesAsync(ct);
            ct.ThrowIfCancellationRequested();

            // An account switch or an unlink landing mid-sync must not write
            // the previous account's catalog.
            var account = DatabaseHelper.GetStoreAccount(provider);
            // A null id before and after still counts as equal. Only a removed row or a different
            // id discards the results.
            if (account is null || account.ProviderUserId != linkedAs)
            {
                Logger.Instance.Log($"{Tag} {provider} account changed during sync; results discarded");
                lock (Gate)
                {
                    if (RunningSyncs.TryGetValue(provider, out var current) && current.Token == ct)
                        RunningSyncs.Remove(provider);
                }
                RaiseProgress(new StoreSyncProgress(provider, StoreSyncPhase.Idle, 0));
                if (account is not null)
                    _ = SyncAsync(provider);
                return;
            }

            RaiseProgress(new StoreSyncProgress(provider, StoreSyncPhase.Saving, games.Count));
            DatabaseHelper.UpsertOwnedGames(games);
            var playtimes = games
                .Where(g => g.PlaytimeMinutes is not null)
                .Select(g => (g.Provider, g.ProviderGameId, g.PlaytimeMinutes!.Value))
                .ToList();
            // Only games reporting playtime are passed on. A null playtime leaves the stored
            // minutes untouched instead of resetting them.
            DatabaseHelper.UpdateOwnedGamePlaytimes(playtimes);
            InstallReconciler.Request($"{provider} library sync");

            // LastSyncAt moves only on this success path. Failed and cancelled syncs keep the
            // earlier time, so the startup staleness check will try again.
            DatabaseHelper.SaveStoreAccount(new StoreAccount
            {
                Provider = provider,
                ProviderUserId = account.ProviderUserId,
                DisplayName = account.DisplayName,
                Status = AccountStatus.Linked,
                LinkedAt = account.LinkedAt,
                LastSyncAt = DateTime.UtcNow,
            });
            var withProgress = games.Count(g => g.SupportsAchievements);
            Logger.Instance.Log($"{Tag} {provider} synced {games.Count} games " +
                $"({playtimes.Count} with playtime, {withProgress} with achievements) in {(DateTime.UtcNow - started).TotalSeconds:F1}s");
            RaiseProgress(new StoreSyncProgress(provider, StoreSyncPhase.Done, games.Count));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Unlink or a newer sync cancelled this one: end quietly.
            Logger.Instance.Log($"{Tag} {provider} sync cancelled");
            RaiseProgress(new StoreSyncProgress(provider, StoreSyncPhase.Idle, 0));
            return;
        }
        catch (Exception ex) when (ex is IExpectedAccountState expected) // reauth needed
        {
            // Not an error: keep the stored rows and just record the new state.
            Logger.Instance.Log($"{Tag} {provider} sync stopped: {ex.Message} (stored rows and playtimes kept)");
            PersistStatus(provider, expected.Status);
            RaiseProgress(new StoreSyncProgress(provider, StoreSyncPhase.Idle, 0));
            return;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} {provider} sync failed: {ex.Message}");
            // SafeStatusAsync never throws. A status probe that fails is recorded as ProviderDown.
            var afterFailure = await SafeStatusAsync(p); // probe failure -> ProviderDown
            // Failed syncs leave LastSyncAt alone, but the observed status
            // still persists.
            PersistStatus(provider, afterFailure);
            RaiseProgress(new StoreSyncProgress(provider, StoreSyncPhase.Failed, 0));
            return;
        }

        // This is reached only after a successful sync, because every catch block and every early
        // exit returns first.
        SchedulePrefetch();
    }

    // -- Achievements -----------------------------------------------------------

    /// <summary>
    /// Request progress for a visible game, fire-and-forget. Fires
    /// <see cref="AchievementsUpdated"/> when the request completes.
    /// </summary>
    public static void RequestAchievements(Game game)
    {
        if (!StoreGameLookup.TryGetStoreKey(game, out var provider, out var key)) return;
        // The game's LastPlayed is read now, on the caller's thread, and not later on the pool
        // thread.
        var lastPlayed = game.LastPlayed; // capture: the task outlives this call's arguments
        var pendingKey = (provider, key);
        // The key is marked pending before the task is queued, so IsFetchingAchievements is
        // already true on return. Two requests for the same key share one entry, and the first to
        // finish clears it.
        PendingOnDemand[pendingKey] = 0;
        _ = Task.Run(async () =>
        {
            try
            {
                // An installed Xbox game may have no store row yet; Ensure
                // creates one and reports whether it did.
                if (provider == StoreProvider.Xbox &&
                    XboxInstalledTitleRow.Ensure(game))
                    RaiseAchievementsUpdated(provider, key);
                await EnsureAchievementsAsync(provider, key, lastPlayed, "on-demand");
            }
            finally
            {
                PendingOnDemand.TryRemove(pendingKey, out _);
                // This always fires, even when nothing was fetched, so the UI can drop its loading
                // state.
                RaiseAchievementsUpdated(provider, key);
            }
        });
    }

    /// <summary>
    /// Request progress for any store game identified by its provider and
    /// store key, fire-and-forget.
    /// </summary>
    public static void RequestAchievements(StoreProvider provider, string key, DateTime? lastPlayed)
    {
        var pendingKey = (provider, key);
        PendingOnDemand[pendingKey] = 0;
        _ = Task.Run(async () =>
        {
            try
            {
                await EnsureAchievementsAsync(provider, key, lastPlayed, "on-demand");
            }
            finally
            {
                PendingOnDemand.TryRemove(pendingKey, out _);
                RaiseAchievementsUpdated(provider, key);
            }
        });
    }

    /// <summary>
    /// True while an achievement request for this store row is queued or
    /// actively fetching.
    /// </summary>
    public static bool IsFetchingAchievements(StoreProvider provider, string key) =>
        PendingOnDemand.ContainsKey((provider, key)) ||
        InFlightAchievements.ContainsKey((provider, key));

    public static bool TryGetStoreKey(Game game, out StoreProvider provider, out string key) =>
        StoreGameLookup.TryGetStoreKey(game, out provider, out key);

    /// <summary>
    /// Fetch achievement progress for a store row unless the cached progress is
    /// still current ("MAX > fetched" gate) or the row can't be fetched.
    /// </summary>
    /// <returns>True when a fetch actually ran.</returns>
    private static Task<bool> EnsureAchievementsAsync(StoreProvider provider, string key,
        DateTime? localLastPlayed, string reason, CancellationToken ct = default)
    {
        var p = StoreAccountManager.Get(provider);
        if (p is null || !p.Capabilities.HasFlag(StoreCapabilities.Achievements))
            return Task.FromResult(false);
        var account = DatabaseHelper.GetStoreAccount(provider);
        if (account is null || account.Status != AccountStatus.Linked)
            return Task.FromResult(false);
        var row = DatabaseHelper.GetOwnedGame(provider, key);
        if (row is null)
        {
            Logger.Instance.Log($"{Tag} achievements {reason} - {provider} {key}: no store row; no request");
            return Task.FromResult(false);
        }
        if (!row.SupportsAchievements) return Task.FromResult(false);

        // Trust the cache when its fetch postdates the freshest last-played
        // signal (stored OwnedGame.LastPlayed vs the caller's local value).
        var fetchedAt = row.AchievementsFetchedAt;
        // The stored value is already UTC. The caller's local value is converted to UTC so the two
        // can be compared.
        var lastPlayed = Max(row.LastPlayed, localLastPlayed?.ToUniversalTime());
        if (IsFresh(fetchedAt, lastPlayed)) return Task.FromResult(false);

        // One fetch per game at a time.
        return InFlightAchievements.GetOrAdd((provider, key), async _ =>
        {
            // Yield makes GetOrAdd return before the fetch begins. That way the finally cannot
            // remove the entry before it has been added.
            await Task.Yield();
            try
            {
                Logger.Instance.Log($"{Tag} achievements {reason} - {provider} {key}");
                var got = await p.GetAchievementsAsync(key, ct);
                ct.ThrowIfCancellationRequested(); // cancellation shouldn't pose as success
                // Progress upsert + fetched-at marker in one off-thread write;
                // the marker only moves when the upsert changed rows. An empty
                // result writes nothing.
                if (got.Count > 0)
                {
                    await Task.Run(() =>
                    {
                        // The marker moves only when rows actually changed. An empty or unchanged
                        // result leaves the row stale, so it is fetched again next time.
                        if (DatabaseHelper.UpsertAchievements(got) > 0)
                            DatabaseHelper.SetAchievementsFetchedAt(provider, key, DateTime.UtcNow);
                    });
                }
                RaiseAchievementsUpdated(provider, key);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} achievements {reason} - {provider} {key} failed: {ex.Message}");
                return false;
            }
            finally
            {
                // Removing the entry lets a later request fetch again once this one ends, whether
                // it succeeded, failed, or was cancelled.
                InFlightAchievements.TryRemove((provider, key), out var _);
            }
        });
    }

    private static async Task<AccountStatus> SafeStatusAsync(IStoreAccountProvider p)
    {
        try { return await p.GetStatusAsync(); }
        catch { return AccountStatus.ProviderDown; }
    }

    // Persist an observed status + notify the UI, so a provider expiring
    // mid-session doesn't leave a stale Linked state on screen.
    private static void PersistStatus(StoreProvider provider, AccountStatus status)
    {
        var account = DatabaseHelper.GetStoreAccount(provider);
        // Unchanged statuses and unlinked providers cause no write and no event, so repeated syncs
        // do not flood the UI.
        if (account is null || account.Status == status) return;
        DatabaseHelper.SaveStoreAccount(new StoreAccount
        {
            Provider = provider,
            ProviderUserId = account.ProviderUserId,
            DisplayName = account.DisplayName,
            Status = status,
            LinkedAt = account.LinkedAt,
            LastSyncAt = account.LastSyncAt,
        });
        RaiseStatus(provider, status);
    }

    // The "MAX > fetched" gate's verdict: the cache is trustworthy while its
    // fetch postdates the freshest last-played signal and is younger than the
    // TTL. A missing fetch is never fresh.
    private static bool IsFresh(DateTime? fetchedAtUtc, DateTime? lastPlayedUtc)
    {
        if (fetchedAtUtc is not { } fetched) return false;
        // If the game was played after the fetch, the cache is stale even when it is inside the
        // 7-day TTL.
        if (lastPlayedUtc is { } played && played > fetched) return false;
        return DateTime.UtcNow - fetched < AchievementsTtl;
    }

    private static DateTime? Max(DateTime? a, DateTime? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        // When only one side has a value, that value wins. When both are null, the result is null.
        return a.Value > b.Value ? a : b;
    }

    private static async Task PrefetchRecentAsync(CancellationToken ct)
    {
        var recent = MainViewModel.RecentGamesSnapshot;
        var requested = 0;
        foreach (var game in recent)
        {
            ct.ThrowIfCancellationRequested();
            if (StoreGameLookup.TryGetStoreKey(game, out var provider, out var key)
                // db-first with the same "MAX > fetched" gate.
                && await EnsureAchievementsAsync(provider, key, game.LastPlayed, "tier-1 prefetch", ct))
            {
                requested++;
            }
        }

        // A shutdown cancel that lands after a complete loop throws past the
        // summary line.
        ct.ThrowIfCancellationRequested();
        if (requested > 0)
            Logger.Instance.Log($"{Tag} tier-1 prefetch - fetched {requested} of {recent.Count} Recent games");
    }

    private static void SchedulePrefetch()
    {
        // Startup walk not finished: it schedules its own pass when it ends.
        if (!_startupDone) return;
        if (Lifetime.IsCancellationRequested) return;
        // At most one pending tier-1 prefetch.
        if (Interlocked.Exchange(ref _prefetchScheduled, 1) == 1) return;
        var ct = Lifetime.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // The 3s delay merges bursts, for example several Recent publishes or sync
                // completions, into one walk.
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                // Release the flag before the walk, so a Recent set published
                // while it runs gets its own pass.
                Interlocked.Exchange(ref _prefetchScheduled, 0);
                await PrefetchRecentAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The flag is reset on every exit path. Otherwise one failure would block prefetch
                // until the process exits.
                Interlocked.Exchange(ref _prefetchScheduled, 0);
                Logger.Instance.Log($"{Tag} tier-1 prefetch cancelled (shutdown)");
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _prefetchScheduled, 0);
                Logger.Instance.LogError($"{Tag} prefetch failed (non-fatal): {ex.Message}");
            }
        });
    }

    // -- UI notifications -------------------------------------------------------

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // When there is no Application or dispatcher, such as during shutdown, events are silently
        // dropped.
        if (dispatcher is null) return;
        // BeginInvoke queues the handler without blocking. Handlers run later on the UI thread, in
        // the order they were queued.
        dispatcher.BeginInvoke(action);
    }

    private static void RaiseProgress(StoreSyncProgress progress) =>
        OnUi(() => SyncProgressChanged?.Invoke(progress));

    private static void RaiseStatus(StoreProvider provider, AccountStatus status) =>
        OnUi(() => StatusChanged?.Invoke(provider, status));

    private static void RaiseAchievementsUpdated(StoreProvider provider, string key) =>
        OnUi(() => AchievementsUpdated?.Invoke(provider, key));
}
