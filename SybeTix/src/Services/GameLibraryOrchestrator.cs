using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.ZDCard;
using SybeTix.Processes;
using SybeTix.Services.Containers;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts;
using SybeTix.Util;

namespace SybeTix.Services
{
    /// <summary>
    /// Orchestrates game library scanning and metadata enrichment as a dual-layer pipeline.
    /// Layer 1 (Scan): detects installed games locally, populates DB, notifies UI immediately.
    /// Layer 2 (Enrichment): fetches server metadata in background from an in-memory job queue.
    /// Pause for GameMonitor — suspends processing while a game is running.
    /// </summary>
    public sealed class GameLibraryOrchestrator
    {
        /// <summary>
        /// Lazy creates the instance once, thread-safely, on first access to Instance.
        /// </summary>
        private static readonly Lazy<GameLibraryOrchestrator> _instance =
            new(() => new GameLibraryOrchestrator());

        public static GameLibraryOrchestrator Instance => _instance.Value;

        private readonly string _tag = "GameLibraryOrchestrator";

        // === STATE ===
        private readonly GameScanner _enricher = new(false);

        // === PIPELINE COORDINATION ===
        /// <summary>Gates enrichment processing while a game is running.</summary>
        private readonly ManualResetEventSlim _gate = new(initialState: true);

        /// <summary>Cancelled on app shutdown to interrupt all background work.</summary>
        private readonly CancellationTokenSource _appCts = new();

        /// <summary>Priority queue — processed first, up to <see cref="PriorityParallelism"/> concurrently.</summary>
        private readonly LinkedList<Game> _priorityQueue = new();

        /// <summary>Background queue — processed one-at-a-time after priority queue is empty.</summary>
        private readonly LinkedList<Game> _backgroundQueue = new();

        private readonly object _queueLock = new();

        /// <summary>Prevents the scan pipelines from running concurrently.</summary>
        private readonly SemaphoreSlim _pipelineLock = new(1, 1);

        private Task? _workerTask;

        /// <summary>
        /// Number of games placed in the priority queue per scan; the rest go to the background queue.
        /// </summary>
        private const int PriorityCount = 8;
        /// <summary>
        /// This is the concurrency limit for the priority burst. Background games are always
        /// enriched one at a time.
        /// </summary>
        private const int PriorityParallelism = 3;

        // === PUBLIC EVENTS ===

        /// <summary>Raised after Layer 1 scan completes and DB is updated.</summary>
        public event Action? LibraryChanged;

        /// <summary>Raised after Layer 2 enriches a game with server metadata.</summary>
        public event Action<Game>? GameEnriched;

        /// <summary>
        /// Raised when a game is taken out of the library — enrichment found it is not a
        /// library title, or the server answered Add=0 for it.
        /// </summary>
        public event Action<Game>? GameRemoved;

        /// <summary>Raised when Layer 2 queue is fully drained.</summary>
        public event Action? EnrichmentCompleted;

        /// <summary>Raises LibraryChanged for callers outside the scan pipelines.</summary>
        public void NotifyLibraryChanged()
        {
            LibraryChanged?.Invoke();
        }

        public DateTime LastScanCompletedAt { get; private set; } = DateTime.MinValue;

        // === CONSTRUCTOR ===
        private GameLibraryOrchestrator()
        {
            // EnrichmentCompleted runs its handlers in subscription order. The install reconcile
            // is requested first, and the container sync runs afterwards on the pool.
            EnrichmentCompleted += () => InstallReconciler.Request("enrichment completed");
            // After every enrichment drain, re-attach container children whose containers
            // just received metadata; the library is refreshed only when something changed.
            EnrichmentCompleted += () => Task.Run(async () =>
            {
                // Passing null lets ContainerSync work without a scan list. The UI is notified
                // only when it reports a change above 0.
                if (await ContainerSync.RunAsync(null, "enrichment completed") > 0)
                    LibraryChanged?.Invoke();
            });
            GameMonitor.Instance.GameFound += (_, _) =>
            {
                Logger.Instance.Log($"[{_tag}] Game running — enrichment paused");
                // Reset closes the gate. Enrichment that is already running finishes, and the next
                // game waits at _gate.Wait.
                _gate.Reset();
            };
            GameMonitor.Instance.GameExited += (_, _) =>
            {
                Logger.Instance.Log($"[{_tag}] Game exited — enrichment resumed");
                // Set reopens the gate and releases every waiting enrichment at once.
                _gate.Set();
            };

            BRITEZA.PlatformControl.Managers.AppStatusManager.OnAppClose += (_) =>
            {
                // Cancelling the app token stops waits, queued work and pending scan-lock waits
                // everywhere in this class.
                _appCts.Cancel();
            };
        }

        // === ONE-SHOT STARTUP SCAN GUARD ===

        /// <summary>1 once the boot scan was requested, in memory — never reset at runtime.</summary>
        private int _startedOnce;

        /// <summary>
        /// Boot-scan entry point: only the first call ever starts the scan; every later
        /// call is a no-op. Callers that want later scans call RunScanPipelineAsync directly.
        /// The start is claimed atomically, so concurrent first calls cannot both start it.
        /// </summary>
        public Task EnsureStartedAsync()
        {
            // Exchange sets the flag and returns the old value in one step. Only the caller that
            // sees 0 starts the boot scan, even if several callers arrive at once.
            if (Interlocked.Exchange(ref _startedOnce, 1) == 1)
            {
                Logger.Instance.Log($"[{_tag}] EnsureStartedAsync - already started this session, no-op");
                return Task.CompletedTask;
            }
            return RunScanPipelineAsync(force: true);
        }

        // === RESULT OF THE MOST RECENT SCAN ===

        /// <summary>whId → install folder it was detected in, from the most recent scan.
        /// Populated by RunScanPipelineAsync/RunCardScanPipelineAsync/RefreshLibraryLightAsync;
        /// null until the first scan has run.</summary>
        private volatile ScannedInstallFolders? _scannedFolders;

        /// <summary>Stores the scan's whId → folder map in an immutable lookup, replacing
        /// the previous one (or merging into it for a partial scan).</summary>
        private void RememberScan(List<Game> scanned, bool partial)
        {
            // A partial scan passes the current lookup as the base, and a full scan passes null so
            // old entries are dropped.
            _scannedFolders = ScannedInstallFolders.Build(
                scanned.Select(g => (g.LibrarySource, g.gameId, g.whId, g.InstallFolder)),
                partial ? _scannedFolders : null);
        }

        /// <summary>
        /// Where this game was detected by the most recent scan — looked up by its own
        /// identity only (source, source id, WHID), never by title.
        /// scanAvailable is false when no scan has run since startup, so callers can
        /// tell "not found" apart from "nothing scanned to compare against".
        /// </summary>
        public string? ScannedInstallFolderOf(Game game, out bool scanAvailable)
        {
            ScannedInstallFolders? scan = _scannedFolders;
            // A missing lookup is reported separately, so "not found" is only meaningful after a
            // scan has run.
            scanAvailable = scan != null;
            if (scan == null)
                return null;
            return scan.Find(game.LibrarySource, game.gameId, game.whId);
        }

        /// <summary>True while a scan pipeline (full, light or SD card) is running.</summary>
        public bool IsScanInFlight => _pipelineLock.CurrentCount == 0;

        /// <summary>
        /// Minimum gaps, measured from the end of the last scan. A non-forced full scan
        /// is skipped until FullScanMinIntervalSeconds have elapsed.
        /// </summary>
        public const int RescanCooldownSeconds     = 60;
        public const int FullScanMinIntervalSeconds = 120;

        // === LAYER 1: SCAN PIPELINE ===

        /// <summary>
        /// Runs the full scan pipeline: local scan → DB diff → container sync → enqueue → batch-status metadata.
        /// A non-forced call no-ops if a scan is already in-flight or if LastScanCompletedAt is within the minimum interval.
        /// force=true waits for an in-flight scan instead of skipping and bypasses the interval check.
        /// </summary>
        public async Task RunScanPipelineAsync(bool force = false)
        {
            // Forced callers wait their turn instead of being dropped;
            // other callers skip while a scan is in flight.
            if (force)
            {
                try
                {
                    // A forced scan waits for the lock rather than being dropped. It uses the app
                    // token so a wait still pending at shutdown ends instead of hanging.
                    await _pipelineLock.WaitAsync(_appCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // The lock was never taken on this path, so returning here skips the Release
                    // in the finally below.
                    return; // shutting down
                }
            }
            else if (!await _pipelineLock.WaitAsync(0))
            {
                Logger.Instance.Log($"[{_tag}] RunScanPipelineAsync skipped (in-flight)");
                return;
            }
            try
            {
                // The interval is checked only after the lock is held. A caller that waited out a
                // running scan then compares against that scan's fresh LastScanCompletedAt.
                // MinValue means no scan has finished yet, so the first non-forced call always
                // runs.
                if (!force && LastScanCompletedAt != DateTime.MinValue &&
                    (DateTime.Now - LastScanCompletedAt).TotalSeconds < FullScanMinIntervalSeconds)
                {
                    Logger.Instance.Log($"[{_tag}] RunScanPipelineAsync skipped (min interval not elapsed)");
                    return;
                }

                var ct = _appCts.Token;
                Logger.Instance.Log($"[{_tag}] RunScanPipelineAsync - scan starting");
                // A full scan rebuilds both queues from scratch. Games left over from an earlier
                // scan are either queued again below or are no longer pending.
                ClearQueues();

                var scanner = new GameScanner(preloadDb: true);
                // GetInstalledGamesAsync returns a task, and Task.Run unwraps it, so the scan runs
                // off the calling thread and this line awaits its result.
                var rawScanned = await Task.Run(() => scanner.GetInstalledGamesAsync(), ct);
                var rejected = await Task.Run(() => DatabaseHelper.GetRejectedGames(), ct);
                var scanned = rawScanned;
                if (rejected.Count > 0)
                {
                    int beforeFilter = scanned.Count;
                    // Rejections are keyed "LibrarySource:gameId". A game without a gameId cannot
                    // match any key, so it is always kept.
                    scanned = scanned.Where(g => string.IsNullOrEmpty(g.gameId) || !rejected.Contains(g.LibrarySource + ":" + g.gameId)).ToList();
                    if (beforeFilter != scanned.Count)
                        Logger.Instance.Log($"[{_tag}] RunScanPipelineAsync - {beforeFilter - scanned.Count} rejected game(s) skipped");
                }
                // The folder lookup is replaced before the DB diff. ScannedInstallFolderOf
                // reflects this scan even while the rest of the pipeline is still running.
                RememberScan(scanned, partial: false);
                await Task.Run(() => DatabaseHelper.ApplyScanResultsDiff(scanned, SDCardState.InsertedCardIds), ct);
                Logger.Instance.Log($"[{_tag}] RunScanPipelineAsync - scan + diff done ({scanned.Count} game(s) detected)");
                // Re-attach now, before the batch-status request below runs.
                await ContainerSync.RunAsync(scanned, "full scan");
                InstallReconciler.Request("full scan");
                LibraryChanged?.Invoke();

                // The DB is read again after the diff, so rows inserted by this scan are included.
                // The trailing 0 is passed through to GetGamesWithLimitAndFilter as it stands.
                var dbGames = await Task.Run(() => DatabaseHelper.GetGamesWithLimitAndFilter("WHERE InstalledDevice = 1", 0), ct);
                // Only games that already have a WHID can be sent in the batch-status request. The
                // others go through per-game enrichment instead.
                var withWhid = dbGames.Where(g => g.whId > 0).ToList();
                var dbKeys = new HashSet<string>(
                    dbGames.Where(g => !string.IsNullOrEmpty(g.gameId)).Select(g => g.LibrarySource + ":" + g.gameId),
                    StringComparer.OrdinalIgnoreCase);
                // Rows that are still unenriched (whId 0) get queued again, except those rejected
                // meanwhile. A row with no gameId is always queued.
                var newWhid = dbGames.Where(g => g.whId == 0 && (string.IsNullOrEmpty(g.gameId) || !rejected.Contains(g.LibrarySource + ":" + g.gameId)));
                // Scanned games whose key is missing from the DB are added as well. Keys are
                // compared case-insensitively, so "Steam:ABC" and "steam:abc" count as the same
                // game.
                var newGames = OrderForEnrichment(newWhid.Concat(scanned.Where(g => !string.IsNullOrEmpty(g.gameId) && !dbKeys.Contains(g.LibrarySource + ":" + g.gameId))));

                lock (_queueLock)
                {
                    // The first 8 games in enrichment order go to the priority queue and the rest
                    // to the background queue. For example, 20 new games split into 8 priority and
                    // 12 background.
                    foreach (var g in newGames.Take(PriorityCount)) _priorityQueue.AddLast(g);
                    foreach (var g in newGames.Skip(PriorityCount)) _backgroundQueue.AddLast(g);
                }

                // This timestamp is taken before the background stages start. The minimum interval
                // therefore counts from the end of the local scan, not from the end of enrichment.
                LastScanCompletedAt = DateTime.Now;
                Logger.Instance.Log($"[{_tag}] RunScanPipelineAsync - batch-status:{withWhid.Count} enrichment:{newGames.Count}");

                // The batch-status request and the enrichment worker run side by side. The scan
                // lock is released without waiting for either of them.
                var batchTask = Task.Run(() => RunBatchStatusAsync(withWhid, ct), ct);
                var workerTask = EnsureWorkerRunning();
                _ = Task.Run(async () =>
                {
                    // EnrichmentCompleted fires once both background stages have finished, even if
                    // one of them threw. It is suppressed only when shutdown cancellation was
                    // requested.
                    try { await Task.WhenAll(batchTask, workerTask); }
                    catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] Pipeline background stage: {ex.Message}"); }
                    if (!ct.IsCancellationRequested) EnrichmentCompleted?.Invoke();
                });
            }
            catch (OperationCanceledException) { /* intentional shutdown */ }
            catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] RunScanPipelineAsync: {ex.Message} StackTrace: {ex.StackTrace}"); }
            finally { _pipelineLock.Release(); }
        }

        /// <summary>
        /// Light refresh: the same local scan and DB diff as the full pipeline, but it keeps
        /// the current queues, skips the batch-status request and only enqueues games that
        /// are not already queued. LibraryChanged is raised only when something changed.
        /// Skips if a scan is already in flight.
        /// </summary>
        public async Task RefreshLibraryLightAsync()
        {
            // A light refresh never waits. If any scan holds the lock, this call does nothing.
            if (!await _pipelineLock.WaitAsync(0))
            {
                Logger.Instance.Log($"[{_tag}] RefreshLibraryLightAsync - scan already in flight, skipping");
                return;
            }
            try
            {
                var ct = _appCts.Token;
                Logger.Instance.Log($"[{_tag}] RefreshLibraryLightAsync - light refresh starting");

                var scanner = new GameScanner(preloadDb: true);
                var scanned = await Task.Run(() => scanner.GetInstalledGamesAsync(), ct);
                var rejected = await Task.Run(() => DatabaseHelper.GetRejectedGames(), ct);
                if (rejected.Count > 0)
                    scanned = scanned.Where(g => string.IsNullOrEmpty(g.gameId) || !rejected.Contains(g.LibrarySource + ":" + g.gameId)).ToList();
                RememberScan(scanned, partial: false);
                // The diff result is the number of install changes. Container changes are added to
                // it, and the sum decides below whether the UI is notified.
                int installChanges = await Task.Run(() => DatabaseHelper.ApplyScanResultsDiff(scanned, SDCardState.InsertedCardIds), ct);
                installChanges += await ContainerSync.RunAsync(scanned, "light refresh");
                InstallReconciler.Request("light refresh");

                var dbGames = await Task.Run(() => DatabaseHelper.GetGamesWithLimitAndFilter("WHERE InstalledDevice = 1", 0), ct);
                var dbKeys = new HashSet<string>(
                    dbGames.Where(g => !string.IsNullOrEmpty(g.gameId)).Select(g => g.LibrarySource + ":" + g.gameId),
                    StringComparer.OrdinalIgnoreCase);
                var pendingInDb = dbGames.Where(g => g.whId == 0 && (string.IsNullOrEmpty(g.gameId) || !rejected.Contains(g.LibrarySource + ":" + g.gameId)));
                var notInDb = scanned.Where(g => !string.IsNullOrEmpty(g.gameId) && !dbKeys.Contains(g.LibrarySource + ":" + g.gameId));

                HashSet<string> queuedKeys;
                lock (_queueLock)
                {
                    queuedKeys = new HashSet<string>(
                        _priorityQueue.Concat(_backgroundQueue).Where(g => !string.IsNullOrEmpty(g.gameId)).Select(g => g.LibrarySource + ":" + g.gameId),
                        StringComparer.OrdinalIgnoreCase);
                }
                // Unlike the full scan, the queues are kept here. Games already queued by key are
                // skipped so they are not enriched twice. Games without a gameId cannot be
                // matched, so they are always added.
                var newGames = OrderForEnrichment(pendingInDb.Concat(notInDb)
                    .Where(g => string.IsNullOrEmpty(g.gameId) || !queuedKeys.Contains(g.LibrarySource + ":" + g.gameId)));

                LastScanCompletedAt = DateTime.Now;
                Logger.Instance.Log($"[{_tag}] RefreshLibraryLightAsync - diff changes:{installChanges} new/pending:{newGames.Count}");
                // Nothing changed and nothing is new, so no event is raised. The finally still
                // releases the lock.
                if (installChanges == 0 && newGames.Count == 0)
                    return;

                LibraryChanged?.Invoke();
                if (newGames.Count > 0)
                {
                    lock (_queueLock)
                    {
                        foreach (var g in newGames.Take(PriorityCount)) _priorityQueue.AddLast(g);
                        foreach (var g in newGames.Skip(PriorityCount)) _backgroundQueue.AddLast(g);
                    }
                    // Completion is reported only when the worker task ran to completion. A
                    // faulted or cancelled worker raises no EnrichmentCompleted from here.
                    EnsureWorkerRunning().ContinueWith(_ => EnrichmentCompleted?.Invoke(), TaskContinuationOptions.OnlyOnRanToCompletion);
                }
            }
            catch (OperationCanceledException) { /* intentional shutdown */ }
            catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] RefreshLibraryLightAsync: {ex.Message} StackTrace: {ex.StackTrace}"); }
            finally { _pipelineLock.Release(); }
        }

        /// <summary>
        /// A light refresh that waits out a scan already in flight instead of being skipped by it,
        /// so a change made while a scan ran (an install, an uninstall) is still picked up.
        /// </summary>
        public async Task RefreshAfterRunningScanAsync(string reason)
        {
            Logger.Instance.Log($"[{_tag}] RefreshAfterRunningScanAsync - {reason}");
            try
            {
                // Waiting for the lock and handing it straight back lets the running scan finish first.
                await _pipelineLock.WaitAsync(_appCts.Token);
                _pipelineLock.Release();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            await RefreshLibraryLightAsync();
        }

        /// <summary>
        /// Scan for an inserted SD card: reads the card's games, drops rejected ones,
        /// reconciles them against the DB for that card, requests an install reconcile
        /// and enqueues the card's unenriched games. LibraryChanged is not raised here;
        /// the caller refreshes the UI after this returns.
        /// Guarded behind the same _pipelineLock as the other scans — a card scan waits
        /// its turn rather than overlapping. Returns the card's CardId and whether it is a
        /// foreign-device card, or null if the card can't be read / the scan is cancelled.
        /// </summary>
        public async Task<CardScanResult?> RunCardScanPipelineAsync(string drivePath)
        {
            try
            {
                // Card scans wait for the lock like forced scans. A card inserted during a full
                // scan is scanned right after it instead of being lost.
                await _pipelineLock.WaitAsync(_appCts.Token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            try
            {
                var ct = _appCts.Token;
                var scanner = new GameScanner(preloadDb: true);
                // This scan runs directly rather than through Task.Run. Its result carries the
                // card identity along with the games.
                var result = await scanner.GetInstalledGamesForDriveAsync(drivePath);
                string cardId = result.CardId;
                bool isForeign = result.IsForeignDevice;
                var games = result.Games;
                // A card with no CardId cannot be diffed against the DB, so the scan reports it as
                // unreadable.
                if (string.IsNullOrEmpty(cardId))
                    return null;

                var rejected = await Task.Run(() => DatabaseHelper.GetRejectedGames(), ct);
                if (rejected.Count > 0)
                    games = games.Where(g => string.IsNullOrEmpty(g.gameId) || !rejected.Contains(g.LibrarySource + ":" + g.gameId)).ToList();

                // A card scan is partial. It merges into the existing folder lookup so games found
                // by the last full scan stay findable.
                RememberScan(games, partial: true);
                await Task.Run(() => DatabaseHelper.ApplyCardScanResultsDiff(cardId, games), ct);
                // A card scan also counts toward the full-scan minimum interval.
                LastScanCompletedAt = DateTime.Now;

                // The card can move install folders — same request the full pipeline makes.
                InstallReconciler.Request("SD card scan");

                // Enrichment only: the caller refreshes the UI once this returns.
                EnqueueCardGamesForEnrichment(cardId);
                return new CardScanResult(cardId, isForeign);
            }
            catch (OperationCanceledException) { return null; }
            catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] RunCardScanPipelineAsync({drivePath}): {ex.Message} StackTrace: {ex.StackTrace}"); return null; }
            finally { _pipelineLock.Release(); }
        }

        /// <summary>
        /// Enqueues a card's unenriched games at the FRONT of the background queue, in
        /// the OrderForEnrichment order, so they are handled right after what the worker
        /// is already on. Games already enriched are not repeated.
        /// </summary>
        public void EnqueueCardGamesForEnrichment(string cardId)
        {
            try
            {
                var pending = OrderForEnrichment(DatabaseHelper.GetGamesByCardId(cardId)
                    .Where(g => g.whId == 0))
                    .ToList();
                if (pending.Count == 0)
                    return;
                lock (_queueLock)
                {
                    // AddFirst is applied from the last game to the first, so the order is kept at
                    // the front. For example, pending [A, B, C] ends up with A, B, C ahead of the
                    // older background entries.
                    for (int i = pending.Count - 1; i >= 0; i--)
                        _backgroundQueue.AddFirst(pending[i]);
                }
                Logger.Instance.Log($"[{_tag}] EnqueueCardGamesForEnrichment - {pending.Count} game(s) from cardId={cardId}");
                EnsureWorkerRunning().ContinueWith(_ => EnrichmentCompleted?.Invoke(), TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] EnqueueCardGamesForEnrichment({cardId}): {ex.Message}"); }
        }

        // === WHOLE-LIBRARY REFRESH RULE ===

        // The ordinary batch-status pass sends each game's updatedAt, so a server-side
        // compatibility change that does not move updatedAt is never returned by it.
        // Whenever the server declares a capability revision that differs from the
        // recorded one, every game is asked again from zero, and the revision is
        // recorded only once the pass completed (or gave up after repeated failures).

        /// <summary>Small text file holding the last recorded capability revision, kept in
        /// the user-data folder.</summary>
        private static string AcknowledgedCapabilitiesPath =>
            System.IO.Path.Combine(AppPaths.UserDataRoot, "capabilities.acknowledged");

        /// <summary>Null when nothing has been recorded yet or the record can't be read.</summary>
        private static string? ReadCapabilityRecord()
        {
            try
            {
                string path = AcknowledgedCapabilitiesPath;
                return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim() : null;
            }
            catch (Exception ex)
            {
                // Falls back to refreshing.
                Logger.Instance.LogError($"[GameLibraryOrchestrator] could not read the acknowledged capabilities, treating as none: {ex.Message}");
                return null;
            }
        }

        private static void WriteCapabilityRecord(string record)
        {
            try { System.IO.File.WriteAllText(AcknowledgedCapabilitiesPath, record); }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[GameLibraryOrchestrator] could not record the acknowledged capabilities; the refresh repeats next scan: {ex.Message}");
            }
        }

        /// <summary>
        /// One batch-status request for all games that already have a WHID, sending each
        /// game's last sync time; the rows are applied, then the capability refresh runs.
        /// </summary>
        private async Task RunBatchStatusAsync(List<Game> games, CancellationToken ct)
        {
            // With no WHID games, neither the ordinary pass nor the capability refresh runs.
            if (games.Count == 0) return;
            try
            {
                var response = await SybeTixWebAPI.GetGamesBatchStatus(
                    games.Select(g => new BatchStatusGameRef { Whid = g.whId, UpdatedAt = g.MetadataSyncedAt ?? 0 }).ToList());

                var (_, _, failedIds) = await ApplyBatchStatusRowsAsync(games, response, capabilityOnly: false, ct);
                if (failedIds.Count > 0)
                    Logger.Instance.LogError($"[{_tag}] BatchStatus - {failedIds.Count} row(s) failed in the ordinary pass (whId: {string.Join(", ", failedIds)})");

                // Run after the ordinary pass, and awaited, so the two requests never overlap.
                if (ct.IsCancellationRequested) return;
                await RunCapabilityRefreshAsync(games, ct);
            }
            catch (OperationCanceledException) { /* intentional shutdown */ }
            catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] RunBatchStatusAsync: {ex.Message}"); }
        }

        /// <summary>
        /// Refreshes every library game's compatibility from zero while the server's
        /// declared capability revision is not recorded, then records the revision on a
        /// complete pass (or when the allowed failed passes are spent). An interrupted
        /// pass resumes on the next scan; a missing server answer leaves it pending.
        /// </summary>
        private async Task RunCapabilityRefreshAsync(List<Game> games, CancellationToken ct)
        {
            string declared = SybeTixWebAPI.DeclaredCapabilities;
            var stored = CapabilityRefreshRule.Parse(ReadCapabilityRecord());

            // The refresh runs only while the declared revision differs from what the record says
            // was acknowledged.
            if (!CapabilityRefreshRule.NeedsFullRefresh(stored, declared))
                return;

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long since = CapabilityRefreshRule.RefreshSince(stored, declared, now);
            int failedBefore = CapabilityRefreshRule.FailedPassesFor(stored, declared);
            // RefreshSince returns now for a fresh start, and the stored start time for a pass
            // still pending for the same revision. Any other value therefore means a resumed pass.
            bool resuming = since != now;
            // Games synced on or after since were already answered by this refresh. Only older
            // ones count as still to ask.
            int remaining = games.Count(g => (g.MetadataSyncedAt ?? 0) < since);
            if (!resuming)
                WriteCapabilityRecord(CapabilityRefreshRule.FormatPending(since, 0, declared));

            Logger.Instance.Log(resuming
                ? $"[{_tag}] CapabilityRefresh - RESUMING the refresh for '{declared}' that started at {since} and did not finish: {remaining} of {games.Count} game(s) still to ask from zero (passes with failed rows so far: {failedBefore})"
                : $"[{_tag}] CapabilityRefresh - capabilities changed from '{stored?.Acknowledged ?? "(none recorded)"}' to '{declared}': asking again from zero for {remaining} of {games.Count} game(s), compatibility and config path only");

            // One request for the whole library, same as the ordinary pass.
            var response = await SybeTixWebAPI.GetGamesBatchStatus(
                games.Select(g => new BatchStatusGameRef
                {
                    Whid = g.whId,
                    UpdatedAt = CapabilityRefreshRule.UpdatedAtToSend(true, since, g.MetadataSyncedAt)
                }).ToList());

            // No answer is not a failed pass: the refresh stays pending and nothing is recorded.
            if (response == null)
            {
                Logger.Instance.Log($"[{_tag}] CapabilityRefresh - no answer from the server; it stays pending and is asked again next scan");
                return;
            }

            // The stopwatch covers only applying the rows, not the network request.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var apply = await ApplyBatchStatusRowsAsync(games, response, capabilityOnly: true, ct);
            var (completed, rowsApplied, failedIds) = apply;
            int failed = failedIds.Count;
            // Complete and GaveUp both record the revision, which stops further refreshes. Any
            // other outcome leaves the pass pending with an updated failure count.
            switch (CapabilityRefreshRule.CloseOf(completed, failed, failedBefore))
            {
                case CapabilityRefreshClose.Complete:
                    WriteCapabilityRecord(CapabilityRefreshRule.FormatAcknowledged(declared));
                    Logger.Instance.Log($"[{_tag}] CapabilityRefresh - COMPLETE: {rowsApplied} row(s) written in {sw.ElapsedMilliseconds} ms, '{declared}' recorded");
                    break;
                case CapabilityRefreshClose.GaveUp:
                    WriteCapabilityRecord(CapabilityRefreshRule.FormatAcknowledged(declared));
                    Logger.Instance.LogError($"[{_tag}] CapabilityRefresh - GAVE UP after {failedBefore + 1} pass(es) with failed rows: {failed} game(s) " +
                        $"were never applied (whId: {string.Join(", ", failedIds)}). The refresh is recorded as done so it stops repeating; " +
                        "those games keep whatever compatibility they had");
                    ReportCapabilityRefreshGaveUp(failed, failedBefore + 1);
                    break;
                default:
                    // An interrupted pass does not add to the failed-pass count; only a completed
                    // pass with failed rows does.
                    int failedThisTime = CapabilityRefreshRule.FailedPassesAfter(completed, failed, failedBefore);
                    WriteCapabilityRecord(CapabilityRefreshRule.FormatPending(since, failedThisTime, declared));
                    Logger.Instance.Log(completed
                        ? $"[{_tag}] CapabilityRefresh - NOT complete: {failed} row(s) failed (whId: {string.Join(", ", failedIds)}), " +
                          $"pass {failedThisTime} of {3} with failures; it resumes on the next scan"
                        : $"[{_tag}] CapabilityRefresh - interrupted after {rowsApplied} row(s); it resumes on the next scan with the rest. " +
                          "An interruption is not counted as a failed pass");
                    break;
            }
        }

        /// <summary>
        /// Reports a given-up capability refresh as an event: sent directly first, and
        /// queued in the DB for a later send if that fails.
        /// </summary>
        private static void ReportCapabilityRefreshGaveUp(int gamesNotApplied, int pass)
        {
            string detail = $"count={gamesNotApplied} pass={pass}";
            _ = Task.Run(async () =>
            {
                bool sent = false;
                // Sending first means the event is queued in the DB only when the direct send
                // returned false or threw.
                try { sent = await SybeTixWebAPI.SendEventAsync("zd:caprefresh:gave_up", 0, "rows_failed", detail, null); }
                catch (Exception ex) { Logger.Instance.LogError($"[GameLibraryOrchestrator] event zd:caprefresh:gave_up threw: {ex.Message}"); }
                if (sent) return;
                try { DatabaseHelper.InsertPendingEvent("zd:caprefresh:gave_up", 0, "rows_failed", detail, App.AppVersion); }
                catch (Exception ex) { Logger.Instance.LogError($"[GameLibraryOrchestrator] event zd:caprefresh:gave_up could not be queued and is lost: {ex.Message}"); }
            });
        }

        /// <summary>
        /// Applies the rows of one batch_status reply.
        /// Ordinary pass: Add=0 is ignored for container children; otherwise Add=0 rejects
        /// and hides the game (never deletes it) and raises GameRemoved; every other row gets
        /// the server metadata applied and its sync time recorded.
        /// Capability pass: rows with Add=0 are skipped; the rest only get their
        /// compatibility and display config path updated.
        /// Returns whether the reply was applied in full (false when cancelled part-way),
        /// how many rows were applied, and the WHIDs of rows that failed.
        /// </summary>
        private async Task<(bool Completed, int Applied, List<int> FailedIds)> ApplyBatchStatusRowsAsync(
            List<Game> games, BatchStatusResponse? response, bool capabilityOnly, CancellationToken ct)
        {
            var failed = new List<int>();
            string what = capabilityOnly ? "CapabilityRefresh" : "BatchStatus";
            // A missing reply counts as not complete, so nothing can be recorded against it.
            if (response == null)
                return (false, 0, failed);
            if (response.Games == null || response.Games.Count == 0)
            {
                Logger.Instance.Log(capabilityOnly
                    ? $"[{_tag}] CapabilityRefresh - the server returned no rows ({games.Count} game(s) checked)"
                    : $"[{_tag}] BatchStatus - no metadata changes ({games.Count} game(s) checked)");
                // A reply with no rows counts as fully applied. For the capability pass this lets
                // the revision be recorded.
                return (true, 0, failed);
            }
            Logger.Instance.Log(capabilityOnly
                ? $"[{_tag}] CapabilityRefresh - {response.Games.Count} row(s) returned"
                : $"[{_tag}] BatchStatus - {response.Games.Count} game(s) with fresh metadata");
            int applied = 0;

            foreach (var serverGame in response.Games)
            {
                // Cancellation is checked before each row. An earlier row stays written, but the
                // reply is reported as not complete.
                if (ct.IsCancellationRequested)
                {
                    // Not complete: nothing may be recorded against a reply that was cut off part-way.
                    Logger.Instance.Log($"[{_tag}] {what} - cancelled after {applied} of {response.Games.Count} row(s)");
                    return (false, applied, failed);
                }
                // Rows are matched by WHID against the games sent. Rows for unknown WHIDs are
                // skipped and count neither as applied nor as failed.
                var local = games.FirstOrDefault(g => g.whId == serverGame.Id);
                if (local == null) continue;

                try
                {
                    if (capabilityOnly)
                    {
                        // In the capability pass Add=0 is only skipped. Removal is left to the
                        // ordinary pass.
                        if (serverGame.Add == 0) continue;
                        // The change check only decides logging and the event. The fields and the
                        // sync time are written even when nothing changed.
                        bool changed = local.AutoPilot_Plus != serverGame.AutoPilot_Plus
                            || !string.Equals(local.DisplayConfigPath ?? "", serverGame.DisplayConfigPath ?? "", StringComparison.Ordinal);
                        if (changed)
                            Logger.Instance.Log($"[{_tag}] CapabilityRefresh - '{local.Title}' (whId:{local.whId}) AutoPilot_Plus {local.AutoPilot_Plus} -> {serverGame.AutoPilot_Plus}, " +
                                $"path '{local.DisplayConfigPath}' -> '{serverGame.DisplayConfigPath}'");
                        local.AutoPilot_Plus = serverGame.AutoPilot_Plus;
                        local.DisplayConfigPath = serverGame.DisplayConfigPath;
                        // Stamping the sync time now puts this game at or after since, so a
                        // resumed pass no longer counts it as remaining.
                        local.MetadataSyncedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        await Task.Run(() => DatabaseHelper.UpdateGameMetadata(local), ct);
                        if (changed)
                            GameEnriched?.Invoke(local);
                        applied++;
                        continue;
                    }

                    // Container children stay in the library even when the server answers Add=0.
                    if (serverGame.Add == 0 && local.IsContainerChild)
                    {
                        Logger.Instance.Log($"[{_tag}] BatchStatus - '{local.Title}' (whId:{local.whId}) Add=0 ignored: container title");
                        continue;
                    }

                    if (serverGame.Add == 0)
                    {
                        Logger.Instance.Log($"[{_tag}] BatchStatus - '{local.Title}' (whId:{local.whId}) corrected to Add=0 — removing from library");
                        await Task.Run(() =>
                        {
                            // The game is rejected first so later scans filter it out. The row is
                            // then saved with libraryAdd false rather than deleted.
                            DatabaseHelper.AddRejectedGame(local.gameId!, local.LibrarySource!);
                            local.libraryAdd = false;
                            DatabaseHelper.AddGame(local);
                        }, ct);
                        GameRemoved?.Invoke(local);
                        continue;
                    }

                    // Same as EnrichGameAsync: wait for the gate before applying the server metadata.
                    await Task.Run(() => _gate.Wait(ct), ct);
                    await _enricher.ApplyServerMetadataAsync(local, serverGame);
                    local.MetadataSyncedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                    await Task.Run(() => DatabaseHelper.UpdateGameMetadata(local), ct);
                    GameEnriched?.Invoke(local);
                    applied++;
                }
                catch (OperationCanceledException)
                {
                    Logger.Instance.Log($"[{_tag}] {what} - cancelled after {applied} of {response.Games.Count} row(s)");
                    return (false, applied, failed);
                }
                catch (Exception ex)
                {
                    // A failing row is recorded and the loop goes on with the next row. Failed
                    // rows do not make the pass incomplete.
                    failed.Add(local.whId);
                    Logger.Instance.LogError($"[{_tag}] {what} update '{local.Title}': {ex.Message}");
                }
            }
            return (true, applied, failed);
        }

        public void EnrichProvisional(Game provisional)
        {
            // Runs in the background without awaiting. Failures are only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _enricher.LoadGameMetadata(provisional);
                }
                catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] EnrichProvisional('{provisional.Title}'): {ex.Message}"); }
            });
        }

        // === LAYER 2: QUEUE WORKER ===

        /// <summary>
        /// Starts the queue worker if it isn't already running. Safe to call multiple times;
        /// concurrent calls while the worker is already active return the running task.
        /// </summary>
        private Task EnsureWorkerRunning()
        {
            lock (_queueLock)
            {
                // The check and the start happen under the queue lock. Two callers cannot start
                // two workers, and a finished worker is replaced.
                if (_workerTask == null || _workerTask.IsCompleted)
                    _workerTask = Task.Run(() => WorkerLoopAsync(_appCts.Token));
                return _workerTask;
            }
        }

        /// <summary>
        /// Drains priority then background queues until both are empty.
        /// Priority: processes up to <see cref="PriorityParallelism"/> games concurrently.
        /// Background: processes one game at a time (lower priority, less network pressure).
        /// </summary>
        private async Task WorkerLoopAsync(CancellationToken ct)
        {
            // The semaphore is created per worker run, so at most 3 priority games are enriched at
            // a time within one run.
            var prioritySemaphore = new SemaphoreSlim(PriorityParallelism, PriorityParallelism);

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Drain priority queue in one parallel burst
                    List<Game> priorityBatch;
                    lock (_queueLock)
                    {
                        // The queue is copied and cleared under the lock. Games added during the
                        // burst wait for the next iteration instead of being lost or processed
                        // twice.
                        priorityBatch = _priorityQueue.ToList();
                        _priorityQueue.Clear();
                    }

                    if (priorityBatch.Count > 0)
                    {
                        await Task.WhenAll(priorityBatch.Select(async game =>
                        {
                            await prioritySemaphore.WaitAsync(ct);
                            try   { await EnrichGameAsync(game, ct); }
                            finally { prioritySemaphore.Release(); }
                        }));
                        // Priority is re-checked after every burst, so new priority arrivals go
                        // ahead of any background game.
                        continue; // Check priority queue again for new arrivals
                    }

                    // Priority empty — process one background game
                    Game? next = null;
                    lock (_queueLock)
                    {
                        if (_backgroundQueue.Count > 0)
                        {
                            next = _backgroundQueue.First!.Value;
                            _backgroundQueue.RemoveFirst();
                        }
                    }

                    // The worker ends only when both queues are empty. A later enqueue starts a
                    // new one through EnsureWorkerRunning.
                    if (next == null) break; // Both queues empty

                    await EnrichGameAsync(next, ct);
                }
            }
            catch (OperationCanceledException) { /* intentional shutdown */ }
            catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] WorkerLoopAsync: {ex.Message} StackTrace: {ex.StackTrace}"); }
        }

        /// <summary>
        /// Calls LoadGameMetadata for a single game, respecting the gate.
        /// No-ops if no WHID can be resolved — the game is enqueued again on a later scan.
        /// </summary>
        private async Task EnrichGameAsync(Game game, CancellationToken ct)
        {
            try
            {
                // Block this worker while a game is running; the wait runs on a
                // thread-pool thread so it can't block a captured UI context.
                await Task.Run(() => _gate.Wait(ct), ct);
                // Covers cancellation that was requested just as the gate opened.
                ct.ThrowIfCancellationRequested();

                Logger.Instance.Log($"[{_tag}] Enriching '{game.Title}' ({game.LibrarySource}:{game.gameId})");

                var enriched = await _enricher.LoadGameMetadata(game);

                // Without a WHID nothing is written. The game stays whId 0 in the DB and a later
                // scan queues it again.
                if (enriched == null || enriched.whId <= 0)
                {
                    Logger.Instance.Log($"[{_tag}] Enrich pending for '{game.Title}' (no WHID resolved)");
                    return;
                }

                if (PersistEnrichedGame(enriched))
                    GameEnriched?.Invoke(enriched);
                else
                    GameRemoved?.Invoke(enriched);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] EnrichGameAsync '{game.Title}': {ex.Message}"); }
        }

        /// <summary>
        /// Writes an enriched game to the DB. Returns false when the server flagged it as
        /// not a library title: the game is then rejected so later scans skip it, and its
        /// provisional row is deleted (or, without a row, it is stored as not-library).
        /// Otherwise the row is updated or merged and its sync time recorded; returns true.
        /// </summary>
        private bool PersistEnrichedGame(Game game)
        {
            // One timestamp is used for every write in this call.
            long syncedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!game.libraryAdd)
            {
                // The rejection is stored before the row is removed, so a scan running after this
                // point already skips the game.
                DatabaseHelper.AddRejectedGame(game.gameId!, game.LibrarySource!);
                if (game.dbId > 0)
                {
                    DatabaseHelper.DeleteGameByDbId(game.dbId);
                    Logger.Instance.Log($"[{_tag}] '{game.Title}' flagged as not-library by server — provisional row removed");
                }
                else
                {
                    // With no DB row, the game is stored with libraryAdd false so the not-library
                    // result is kept.
                    DatabaseHelper.AddGame(game);
                }
                return false;
            }

            if (game.dbId > 0)
            {
                // Scan-time provisional (has dbId). If this whId already exists under a
                // different dbId, AddGame merges into that row and the provisional is
                // deleted; otherwise, or when EnrichedFoldRule keeps it apart (an Epic copy
                // ObdaVel installed, held by another store's row), the provisional is updated in place.
                var existing = DatabaseHelper.GetGameByWhId(game.whId);
                // Another row already owns this WHID. AddGame merges into it, and the provisional
                // row is then deleted so the WHID appears once.
                if (existing != null && existing.dbId != game.dbId
                    && EnrichedFoldRule.Decide(game.LibrarySource, game.InstalledBy, existing.LibrarySource) != EnrichedFold.KeepApart)
                {
                    DatabaseHelper.AddGame(game);
                    DatabaseHelper.DeleteGameByDbId(game.dbId);
                    // After the merge the sync time is written by WHID, since the surviving row is
                    // the existing one, not the provisional.
                    DatabaseHelper.SetMetadataSyncedAt(game.whId, syncedAt);
                    // The in-memory game now points at the surviving row.
                    game.dbId = existing.dbId;
                }
                else
                {
                    game.MetadataSyncedAt = syncedAt;
                    DatabaseHelper.UpdateGameMetadata(game);
                }
            }
            else
            {
                // dbId == 0: AddGame inserts or merges the row; the sync time is written after.
                DatabaseHelper.AddGame(game);
                DatabaseHelper.SetMetadataSyncedAt(game.whId, syncedAt);
                game.MetadataSyncedAt = syncedAt;
            }
            return true;
        }

        private void ClearQueues()
        {
            lock (_queueLock)
            {
                _priorityQueue.Clear();
                _backgroundQueue.Clear();
            }
        }

        /// <summary>
        /// Orders games for enrichment: games played in the launcher first, then Steam
        /// games with a last-played time, then games by install folder creation time,
        /// then the rest. Within a group the most recent comes first, ties broken by title.
        /// </summary>
        public static List<Game> OrderForEnrichment(IEnumerable<Game> games)
        {
            // Group (0 = played in launcher, 1 = Steam last played,
            // 2 = install folder creation, 3 = unknown); UnixTime: Unix time within the group.
            return games
                .Select(g => (game: g, runtimeKey: GetEnrichmentSortKey(g)))
                .OrderBy(x => x.runtimeKey.Group)
                .ThenByDescending(x => x.runtimeKey.UnixTime)
                .ThenBy(x => x.game.Title ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.game)
                .ToList();
        }

        private static (int Group, long UnixTime) GetEnrichmentSortKey(Game game)
        {
            // Known row that was played in the launcher.
            if (game.dbId > 0 && game.TimePlayed > TimeSpan.Zero && game.LastPlayed.HasValue)
                return (0, ToUnixTime(game.LastPlayed.Value));

            // Steam game with a last-played time.
            if (game.LibrarySource == "Steam" && game.LastPlayed.HasValue && game.LastPlayed.Value != DateTime.MinValue)
                return (1, ToUnixTime(game.LastPlayed.Value));

            try
            {
                // Creation time is read in UTC. A folder that cannot be read drops the game to
                // group 3 instead of failing the sort.
                if (!string.IsNullOrEmpty(game.InstallFolder) && System.IO.Directory.Exists(game.InstallFolder))
                    return (2, ToUnixTime(System.IO.Directory.GetCreationTimeUtc(game.InstallFolder)));
            }
            catch (Exception) { /* unreadable folder: falls through to the last group */ }

            // Unknown games all share time 0 and are ordered by title alone.
            return (3, 0);
        }

        private static long ToUnixTime(DateTime value)
        {
            try
            {
                // Local and Unspecified values are both converted as local time.
                var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
                return new DateTimeOffset(utc).ToUnixTimeSeconds();
            }
            catch
            {
                // A value outside the range DateTimeOffset accepts becomes 0, placing the game
                // last within its group.
                return 0;
            }
        }

        /// <summary>
        /// Outcome of RunCardScanPipelineAsync: the inserted card's CardId and whether it
        /// is a foreign-device card.
        /// </summary>
        public sealed record CardScanResult(string CardId, bool IsForeignDevice);
    }
}
