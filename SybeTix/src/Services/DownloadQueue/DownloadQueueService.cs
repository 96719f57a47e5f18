/*
 * Gathers download progress from the Xbox install service and the Steam update watcher into one
 * set of rows keyed "Provider:id", which the downloads page reads through Snapshot and the count
 * and signature properties. Start subscribes to both sources and to library events, then starts a
 * five-second timer. Every reading goes through Apply, which merges it with that key's stored
 * history and returns whether the visible row changed. Terminal rows are retired later by
 * AgeOutTerminalRows, which calls DropOne. Every dictionary and set here is guarded by Gate, and
 * Changed is raised only after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SybeTix.Models;
using SybeTix.Services.Downloads;
using SybeTix.Services.Steam;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Services.DownloadQueue
{
    public static class DownloadQueueService
    {
        /// <summary>
        /// Prefix that marks this service's log lines.
        /// </summary>
        private const string Tag = "[DownloadQueue]";

        /// <summary>
        /// Single lock for Rows, Histories, FirstSeen, TerminalSince, JoinDeferred, CancelledHere,
        /// ReOfferSeen, the flush holds and the library-path cache.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keys are "Provider:id" and compared ignoring case, so "steam:10" and "Steam:10" address
        /// the same row.
        /// </summary>
        private static readonly Dictionary<string, DownloadQueueRow> Rows =
            new Dictionary<string, DownloadQueueRow>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-key figures from the previous Apply pass (last bytes, last movement, first-seen
        /// time, last percent, whether it ever moved), which Derive compares against the next
        /// reading.
        /// </summary>
        private static readonly Dictionary<string, DownloadHistory> Histories =
            new Dictionary<string, DownloadHistory>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set on the first Apply for a key even when the reading is not admitted as a row, and
        /// kept until DropOne, so a row's first-seen time can predate the row itself.
        /// </summary>
        private static readonly Dictionary<string, DateTime> FirstSeen =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When a row entered a terminal state. AgeOutTerminalRows measures grace periods from it,
        /// and Apply clears it once the row goes live again.
        /// </summary>
        private static readonly Dictionary<string, DateTime> TerminalSince =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Bare Steam appids, not "Provider:id" keys, whose last decision was "not yet". Library
        /// and enrichment events re-offer each one.
        /// </summary>
        private static readonly HashSet<string> JoinDeferred =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds "Provider:id" marks from NoteCancelledHere, possibly under a package family name
        /// instead of the row id. Apply clears them when the row turns live again, and DropOne
        /// clears them when it removes the row.
        /// </summary>
        private static readonly HashSet<string> CancelledHere =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The last re-offer verdict per appid and how many identical re-offers followed it,
        /// so a repeated re-offer is logged once instead of on every pass.
        /// </summary>
        private static readonly Dictionary<string, (SteamAdmission Verdict, int Repeats)> ReOfferSeen =
            new Dictionary<string, (SteamAdmission, int)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Is this Steam appid a game the library knows, either installed or still being
        /// finalised? A test can replace it.
        /// </summary>
        public static Func<string, bool> SteamAppIsAGame { get; set; } = appId =>
            Data.DatabaseHelper.RealGameExists("Steam", appId)
            || ProvisionalInstallStore.Instance.Contains("Steam", appId);

        /// <summary>
        /// Fires after the set changed. Never fired while the gate is held.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Also checks the package family form of the key, because a cancel may have been noted
        /// under the package family name while the row is keyed by product id.
        /// </summary>
        private static bool WasCancelledHere(DownloadQueueRow row)
        {
            lock (Gate) return CancelledHere.Contains(row.Key) || (row.PackageFamilyId != null && CancelledHere.Contains(row.Provider + ":" + row.PackageFamilyId));
        }

        /// <summary>
        /// Drops the row for this game, whatever its state. The event is raised after the
        /// gate is released. Returns true when a row was removed.
        /// </summary>
        public static bool Dismiss(string provider, string providerGameId)
        {
            // Same key format as Rows, built from the raw provider string.
            string key = provider + ":" + providerGameId;

            DownloadQueueRow row;
            // The row is only read under the lock. DropOne checks again, so if another thread
            // dropped it first, removed comes back false and no event fires.
            lock (Gate) Rows.TryGetValue(key, out row);
            if (row == null) return false;

            Logger.Instance.Log($"{Tag} {row.Provider} '{row.Title}' {row.State} row dismissed by the user");

            bool removed = DropOne(key);
            if (removed) Changed?.Invoke();
            return removed;
        }

        /// <summary>
        /// The flush holds of games a download manager just finished; the queue shows from it.
        /// </summary>
        private static readonly DownloadFlushHold FlushHolds = new DownloadFlushHold();

        /// <summary>
        /// Is a game, named by any of its ids, held at "installing" until its card is flushed?
        /// </summary>
        public static bool IsHeldForFlush(string provider, params string[] ids)
        {
            // FlushHolds shares Gate, so checking it never interleaves with row updates.
            lock (Gate) return FlushHolds.IsHeld(provider, ids);
        }

        /// <summary>
        /// Does the queue hold a Completed row for the game under any of its ids? Blank ids match nothing.
        /// </summary>
        public static bool HasCompletedRow(string provider, params string[] ids)
        {
            // Blank ids are skipped before a key is built, so "Xbox:" never matches.
            lock (Gate)
                return ids.Any(id => !string.IsNullOrWhiteSpace(id)
                    && Rows.TryGetValue(provider + ":" + id, out var row) && row.State == DownloadQueueState.Completed);
        }

        /// <summary>
        /// A store's own downloader publishes one reading of one of its downloads. <paramref name="reopen"/>
        /// marks a job queued afresh: an ended row it replaces is dropped first, because an ended row
        /// never takes a live reading.
        /// </summary>
        public static void Publish(StoreProvider provider, string id, string title, DownloadReading reading,
                                   DownloadControls controls, bool reopen = false)
        {
            // Providers that StoreDownloads does not take published readings from are ignored
            // silently, as are empty ids.
            if (!StoreDownloads.AcceptsPublished(provider) || string.IsNullOrEmpty(id)) return;
            string key = provider + ":" + id;
            bool changed = false;
            // With reopen set, an ended row is removed so that Apply sees no previous row and
            // judges the reading with AdmitsNewRow. Otherwise the terminal-row guard in Apply
            // would turn away most live readings.
            if (reopen)
            {
                DownloadQueueRow old;
                lock (Gate) Rows.TryGetValue(key, out old);
                if (old != null && DownloadQueueRules.IsTerminal(old.State)) changed = DropOne(key);
            }
            // A published job is always recorded as started by ObdaVel, and it carries no queue
            // position or package family name.
            changed |= Apply(provider.ToString(), id, title, reading, controls, true, null, null, null);
            changed |= AgeOutTerminalRows();
            // Changed fires at most once for the drop, the update and any retirement together.
            if (changed) Changed?.Invoke();
        }

        /// <summary>
        /// Does the row still represent work that will finish?
        /// </summary>
        public static bool CountsAsLive(DownloadQueueRow row) => DownloadQueueRules.IsLive(row.State);

        /// <summary>
        /// The live row for a store game, or null.
        /// </summary>
        public static DownloadQueueRow LiveRowFor(string provider, string providerGameId)
        {
            // Blank provider or id returns null at once instead of looking up "Provider:" keys.
            if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(providerGameId)) return null;
            lock (Gate)
            {
                DownloadQueueRow row;
                return Rows.TryGetValue(provider + ":" + providerGameId, out row) && CountsAsLive(row) ? row : null;
            }
        }

        /// <summary>
        /// Same lookup as LiveRowFor, reduced to a yes or no.
        /// </summary>
        public static bool IsDownloading(string provider, string providerGameId)
        {
            if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(providerGameId)) return false;
            lock (Gate)
            {
                DownloadQueueRow row;
                return Rows.TryGetValue(provider + ":" + providerGameId, out row) && CountsAsLive(row);
            }
        }

        /// <summary>
        /// Counted under the lock so the total matches one moment of Rows.
        /// </summary>
        public static int LiveCount { get { lock (Gate) return Rows.Values.Count(CountsAsLive); } }
        public static int FailedCount { get { lock (Gate) return Rows.Values.Count(r => r.State == DownloadQueueState.Failed); } }

        /// <summary>How many rows the downloads page has to lay out.</summary>
        public static int RowCount { get { lock (Gate) return Rows.Count; } }

        /// <summary>A stable string of WHO is in flight. Install one and the page rebuilds; a byte ticking is not a change.</summary>
        public static string LiveSignature
        {
            // Contains only the sorted keys of live rows, so progress ticks leave it unchanged.
            // Two live games give a value such as "Steam:10|Xbox:abc", and when one finishes it
            // becomes "Steam:10".
            get
            {
                lock (Gate)
                    return string.Join("|", Rows.Where(kv => CountsAsLive(kv.Value)).Select(kv => kv.Key).OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Returns a new list in provider order, with the most recently moved rows first within
        /// each provider. Rows that never moved sort last because they count as DateTime.MinValue.
        /// </summary>
        public static IReadOnlyList<DownloadQueueRow> Snapshot()
        {
            lock (Gate)
                return Rows.Values
                    .OrderBy(r => r.Provider)
                    .ThenByDescending(r => r.LastMovedUtc ?? DateTime.MinValue)
                    .ToList();
        }

        /// <summary>
        /// Idempotent: _started is set under the lock, so a second call returns before subscribing
        /// any handler a second time.
        /// </summary>
        public static void Start()
        {
            lock (Gate)
            {
                if (_started) return;
                _started = true;
            }

            XboxInstallProgressService.Changed += OnXboxChanged;
            XboxInstallProgressService.Finished += OnXboxFinished;

            SteamUpdateWatcher.Instance.GameUpdateStateChanged += OnSteamChanged;

            SteamContentLogReader.Changed += OnContentLogChanged;

            GameLibraryOrchestrator.Instance.GameEnriched += OnGameEnriched;

            GameLibraryOrchestrator.Instance.LibraryChanged += ReconsiderDeferred;

            GameLibraryOrchestrator.Instance.EnrichmentCompleted += ReconsiderDeferred;

            // The timer retires terminal rows even when no source raises an event. An exception in
            // a tick is logged so the timer thread keeps running.
            if (_retirement == null)
                _retirement = new System.Threading.Timer(_ =>
                {
                    try { if (AgeOutTerminalRows()) Changed?.Invoke(); }
                    catch (Exception ex) { Logger.Instance.LogError("[DownloadQueue] retirement tick: " + ex.Message); }
                }, null, RetirementTickMs, RetirementTickMs);

            // One pass now loads the Xbox installs already in progress, without waiting for that
            // service's next change.
            OnXboxChanged();
            Logger.Instance.Log("[DownloadQueue] started (xbox: install queue + checkpoints, steam: appmanifest watcher)");
        }

        // ------------------------------------------------------------------ Xbox

        private static void OnXboxChanged()
        {
            try
            {
                var snapshot = XboxInstallProgressService.Snapshot();
                bool changed = false;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var item in snapshot)
                {
                    // The row id falls back from store product id to package family name to
                    // instance id, so the same install can be keyed differently if the product id
                    // shows up later.
                    var gameId = item.StoreProductId ?? item.PackageFamilyName ?? item.InstanceId;
                    var key = "Xbox:" + gameId;
                    // Collects every key this snapshot covers, so DropMissing can tell which Xbox
                    // rows the service stopped reporting.
                    seen.Add(key);

                    // Total bytes count only when positive, and the same test sets the bytes-known
                    // slot. Completed and Failed become the store's stated ending, and every other
                    // state leaves that slot null.
                    var reading = new DownloadReading(
                        item.Bytes,
                        item.TotalBytes > 0 ? item.TotalBytes : (long?)null,
                        item.State == XboxInstallState.Paused,
                        item.State == XboxInstallState.Queued,
                        false,
                        item.State == XboxInstallState.Completed ? DownloadQueueState.Completed
                            : item.State == XboxInstallState.Failed ? DownloadQueueState.Failed : (DownloadQueueState?)null,
                        item.TotalBytes > 0,
                        false,
                        null);

                    // Pause and cancel are offered only for installs whose origin stamps an
                    // install time and that the service says it can cancel. Every other install
                    // only links to the store.
                    var startedHere = InstallOrigin.StampsInstalledAt(item.Origin);
                    var controls = (startedHere && XboxInstallProgressService.CanCancel(item.PackageFamilyName, item.StoreProductId))
                        ? DownloadControls.PauseAndCancel
                        : DownloadControls.OpenInStore;

                    // Implausible queue orders become null, so Apply keeps the position the row
                    // already had.
                    changed |= Apply("Xbox", gameId, item.Title ?? gameId, reading, controls, startedHere, null, null, queuePosition: DownloadQueueRules.PlausiblePosition(item.QueueOrder), packageFamilyName: item.PackageFamilyName);
                }

                // Only Xbox rows are checked here, and a Steam row is never dropped by an Xbox
                // pass.
                changed |= DropMissing("Xbox", seen);

                changed |= AgeOutTerminalRows();

                {
                    // The order check only writes a log line and leaves the rows untouched. The
                    // rows are copied under the lock so the check runs without holding it.
                    List<(string Title, DownloadQueueState State, int? QueuePosition)> xbox;
                    lock (Gate)
                        xbox = Rows.Values.Where(r => r.Provider == "Xbox").Select(r => (r.Title, r.State, r.QueuePosition)).ToList();
                    var complaint = DownloadQueueRules.SerialOrderComplaint(xbox);
                    if (complaint != null) Logger.Instance.Log($"[DownloadQueue] queue order looks wrong: {complaint}");
                }

                // An exception anywhere above skips this line, so a failed pass raises no event.
                if (changed) Changed?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[DownloadQueue] Xbox refresh failed: {ex.Message}");
            }
        }

        private static void OnXboxFinished(XboxInstallFinished finished)
        {
            try
            {
                // A finish that is not Completed is recorded as Cancelled, never as Failed.
                var terminal = finished.Completed ? DownloadQueueState.Completed : DownloadQueueState.Cancelled;
                // The product id is tried first. The loop stops at the first id that has a row, so
                // the package family name is used only when the product id has no row.
                foreach (var id in new[] { finished.ProductId, finished.Pfn })
                {
                    if (string.IsNullOrEmpty(id)) continue;
                    var key = "Xbox:" + id;
                    DownloadQueueRow before;
                    lock (Gate) Rows.TryGetValue(key, out before);
                    if (before == null) continue;
                    // A row already in this ending ends the whole handler, so the other id is not
                    // examined and no event fires.
                    if (before.State == terminal) return;

                    // Percent is cleared so an ended row no longer shows a progress figure.
                    var after = before with { State = terminal, Percent = null };
                    lock (Gate) { Rows[key] = after; TerminalSince[key] = DateTime.UtcNow; }
                    var line = DownloadQueueRules.StateLine(before.Provider, before.Title, before.State, terminal,
                        finished.Completed ? "the store reported it completed" : "the store reported it cancelled");
                    if (line != null) Logger.Instance.Log(line);
                    // The result is ignored because Changed is raised on the next line anyway.
                    AgeOutTerminalRows();
                    Changed?.Invoke();
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[DownloadQueue] Xbox finish failed: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ Steam

        private static void OnSteamChanged(SteamGameUpdateStatus status) => HandleSteam(status, false);

        /// <summary>
        /// Returns the join decision, or null when an exception was logged. With quiet set, the
        /// status line is not logged and the re-offer log memory for this appid is left as it is.
        /// </summary>
        private static SteamAdmission? HandleSteam(SteamGameUpdateStatus status, bool quiet)
        {
            try
            {
                string key = "Steam:" + status.AppId;

                bool hadRow;
                // An existing row counts as proof the appid is a game, which lets DecideSteam
                // follow it without asking the library again.
                lock (Gate) hadRow = Rows.ContainsKey(key);

                // Bytes count as known only when both figures exist and the total is above zero.
                // For example, 0 of 0 is not known, while 0 of 500 is.
                bool mightCarryBytes = status.BytesStaged.HasValue
                    && status.BytesToStage.HasValue
                    && status.BytesToStage.Value > 0;

                // Stopping still counts as transferring, so a row stays live until Steam reports
                // the state as None.
                bool transferring = status.State == GameUpdateState.Downloading
                    || status.State == GameUpdateState.Paused
                    || status.State == GameUpdateState.Queued
                    || status.State == GameUpdateState.Stopping;

                // Steam's state flag 4 is "fully installed".
                DownloadQueueState? ended = status.State == GameUpdateState.None
                    ? (SteamStateFlags.Has(status.StateFlags, 4) ? DownloadQueueState.Completed : DownloadQueueState.Cancelled)
                    : (DownloadQueueState?)null;

                // The content log reader starts tracking only while the manifest shows a transfer,
                // and it receives the manifest's write time.
                if (transferring) SteamContentLogReader.Track(status.AppId, ManifestWrittenAt(status.AppId));
                var reading = SteamContentLogReader.ReadingFor(status.AppId);
                // The downloading folder is checked only when the content log has nothing for this
                // appid, and the source label records which evidence was used.
                bool folderEvidence = reading == null
                    && SteamContentLogReader.DownloadFolderPresent(SteamLibraryPathsOf(), status.AppId);
                string source = reading != null ? "content-log" : folderEvidence ? "downloading-folder" : "manifest";

                bool contentTransferring = reading?.State == SteamContentState.Downloading || folderEvidence;
                bool finishing = reading?.State == SteamContentState.Installing;
                // A row is paused if either the content log or the manifest flags say so.
                bool paused = reading?.State == SteamContentState.Paused || SteamStateFlags.IsPaused(status.StateFlags);

                // SteamAppIsAGame is called only for a transferring appid that has no row yet,
                // because an existing row already counts as a game.
                bool isGame = transferring && (hadRow || SteamAppIsAGame(status.AppId));
                var decision = DownloadQueueRules.DecideSteam(hadRow, transferring, ended.HasValue, isGame);

                if (!quiet)
                {
                    Logger.Instance.Log($"{Tag} Steam status appid {status.AppId} state={status.State} " +
                        $"bytesKnown={mightCarryBytes.ToString().ToLowerInvariant()} " +
                        $"transferring={contentTransferring.ToString().ToLowerInvariant()} source={source} " +
                        $"decision={DownloadQueueRules.DecisionText(decision)}");
                }

                lock (Gate)
                {
                    // Only a "not yet" decision keeps the appid waiting for a re-offer. Any other
                    // decision removes it from the waiting set.
                    if (DownloadQueueRules.IsNotYet(decision)) JoinDeferred.Add(status.AppId);
                    else JoinDeferred.Remove(status.AppId);

                    // A live status event forgets the repeat count, so the next re-offer of this
                    // appid is logged again.
                    if (!quiet) ReOfferSeen.Remove(status.AppId);
                }

                // Decisions that do not proceed still return, so ReOffer can log them.
                if (!DownloadQueueRules.ProceedsToApply(decision)) return decision;

                var downloadReading = new DownloadReading(
                    status.BytesStaged,
                    status.BytesToStage,
                    paused,
                    status.State == GameUpdateState.Queued,
                    finishing,
                    ended,
                    mightCarryBytes,
                    contentTransferring,
                    reading?.Percent);

                // Steam rows always offer only the store link and are never marked as started by
                // ObdaVel. A missing name falls back to the appid.
                if (Apply("Steam", status.AppId, string.IsNullOrEmpty(status.Name) ? status.AppId : status.Name,
                          downloadReading, DownloadControls.OpenInStore, false, null, null, null))
                    Changed?.Invoke();
                // Retirement is checked separately, so one status can raise Changed twice.
                if (AgeOutTerminalRows()) Changed?.Invoke();
                return decision;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} Steam refresh failed for {status.AppId}: {ex.Message}");
                return null;
            }
        }

        // ---------------------------------------------------------- row store

        /// <summary>Returns true when the row actually changed and the UI needs a refresh.</summary>
        private static bool Apply(string provider, string id, string title,
                                  DownloadReading reading, DownloadControls controls,
                                  bool startedByObdaVel, int? whId, int? dbId, int? queuePosition, string packageFamilyName = null)
        {
            // Same key format as every other lookup here.
            string key = provider + ":" + id;
            var nowUtc = DateTime.UtcNow;

            DownloadQueueRow before;
            DownloadHistory history;
            lock (Gate)
            {
                Rows.TryGetValue(key, out before);
                // FirstSeen is written before the admission check, so a reading that is turned
                // away still starts the clock.
                if (!FirstSeen.TryGetValue(key, out var firstSeen)) FirstSeen[key] = firstSeen = nowUtc;
                // A key with no history starts empty, except for its first-seen time.
                history = Histories.TryGetValue(key, out var h) ? h : new DownloadHistory(null, null, firstSeen, null, false);
            }

            // A reading that does not qualify as a new row leaves Rows unchanged, and its history
            // is not stored.
            if (before == null && !DownloadQueueRules.AdmitsNewRow(reading)) return false;

            // A terminal row only moves again when the store reports a new ending or the
            // bytes climb past what was last recorded.
            if (before != null && DownloadQueueRules.IsTerminal(before.State)
                && reading.StoreSaysEnded == null
                && !(reading.BytesKnown && (reading.DoneBytes ?? 0) > (history.LastBytes ?? 0)))
                return false;
            // A new ending replaces the row's state only where TerminalMayBeReplaced allows that
            // pair.
            if (before != null && reading.StoreSaysEnded != null
                && !DownloadQueueRules.TerminalMayBeReplaced(before.State, reading.StoreSaysEnded.Value)) return false;

            // Percent is worked out from bytes only for providers that ProviderRefreshesProgress
            // names. Other providers keep the estimated percent from the reading.
            bool byBytes = DownloadQueueRules.ProviderRefreshesProgress(provider);

            var d = DownloadQueueRules.Derive(reading, history, nowUtc, byBytes);

            // A caller that saw an install's own queue order passes it; one that does
            // not keeps what the shelf already read.
            queuePosition = queuePosition ?? before?.QueuePosition;

            double? percent = byBytes ? d.Percent : reading.EstimatedPercent;

            title = DownloadQueueRules.BestTitle(before?.Title, title, id);

            // When a pause has wiped the figures, the previous total is kept, and the reading's
            // total is used only if there is no previous one.
            long? totalBytes = DownloadQueueRules.PauseWipedTheNumbers(reading, history)
                ? (before?.TotalBytes ?? reading.TotalBytes)
                : reading.TotalBytes;

            // A blank package family name keeps the one already on the row, so later passes
            // without it still match cancel marks.
            string packageFamilyId = !string.IsNullOrWhiteSpace(packageFamilyName) ? packageFamilyName : before?.PackageFamilyId;

            var row = new DownloadQueueRow(
                provider,
                id,
                title,
                whId,
                dbId,
                totalBytes,
                d.DoneBytes,
                percent,
                d.State,
                startedByObdaVel,
                controls,
                d.LastMovedUtc,
                queuePosition,
                packageFamilyId);

            lock (Gate)
            {
                // The row and its history are replaced together under one lock, so a reader never
                // sees one without the other.
                Rows[key] = row;
                Histories[key] = new DownloadHistory(d.DoneBytes, d.LastMovedUtc, history.FirstSeenUtc, percent, d.HasEverMoved);
                // TerminalSince is stamped only when the row enters a terminal state, so repeated
                // terminal readings do not restart the grace period. A live row loses its
                // timestamp and its cancel marks.
                if (DownloadQueueRules.IsTerminal(row.State)) { if (before == null || !DownloadQueueRules.IsTerminal(before.State)) TerminalSince[key] = nowUtc; }
                else { TerminalSince.Remove(key); ForgetCancelMark(key); }
            }

            // A state change always counts as a change. A Steam row that goes from live to
            // Completed is also recorded as a recent install.
            if (before == null || before.State != row.State)
            {
                var line = DownloadQueueRules.StateLine(provider, title, before?.State, row.State, d.Reason);
                if (line != null) Logger.Instance.Log(line + (queuePosition is int pos ? $" position={pos}" : ""));
                if (row.State == DownloadQueueState.Completed && before != null && CountsAsLive(before) && string.Equals(provider, "Steam", StringComparison.OrdinalIgnoreCase))
                    RecentInstalls.StampSteamCompleted(id, title);
                return true;
            }

            // A position change counts only when the new position is known. Losing a position
            // leaves the row unchanged here.
            if (queuePosition != before.QueuePosition && queuePosition is int position)
            {
                Logger.Instance.Log($"{Tag} {provider} '{title}' queue position {before.QueuePosition?.ToString() ?? "unknown"} -> {position}");
                return true;
            }

            // Changes in byte count, percent or controls count. A change only in title, total
            // bytes or package family name does not raise Changed.
            return before.DoneBytes != row.DoneBytes
                || !Nullable.Equals(before.Percent, row.Percent)
                || before.Controls != row.Controls;
        }

        /// <summary>
        /// Maps the Xbox install service's recorded outcome onto the row's own ending.
        /// Other providers have none.
        /// </summary>
        private static RecordedEnd RecordedEndOf(string provider, string providerGameId)
        {
            // Only Xbox has a recorded ending. A pending ending maps to Settling, and any other
            // value maps to None.
            if (!string.Equals(provider, "Xbox", StringComparison.OrdinalIgnoreCase)) return RecordedEnd.None;
            var ending = XboxInstallProgressService.EndingOf(providerGameId);
            if (ending == XboxInstallEnding.Completed) return RecordedEnd.Completed;
            if (ending == XboxInstallEnding.Cancelled) return RecordedEnd.Cancelled;
            return ending == XboxInstallEnding.Pending ? RecordedEnd.Settling : RecordedEnd.None;
        }

        private static bool DropMissing(string provider, HashSet<string> seen)
        {
            List<string> keys;
            // The keys are collected under the lock and each one is reread later, because rows can
            // change between the two steps.
            lock (Gate) keys = Rows.Keys.Where(k => k.StartsWith(provider + ":", StringComparison.OrdinalIgnoreCase) && !seen.Contains(k)).ToList();

            bool changed = false;
            foreach (var key in keys)
            {
                DownloadQueueRow row;
                // A row dropped in the meantime is skipped.
                lock (Gate) if (!Rows.TryGetValue(key, out row)) continue;
                // Rows that have already ended keep their state when they drop out of the
                // snapshot.
                if (DownloadQueueRules.IsTerminal(row.State)) continue;
                var endedHow = RecordedEndOf(row.Provider, row.ProviderGameId);

                // A null verdict leaves the row as it is, which keeps a missing install live until
                // a later pass decides.
                var terminal = DownloadQueueRules.MissingRowVerdict(endedHow);
                if (terminal != null)
                {
                    var state = terminal.Value;
                    // The record copy changes only state and percent, so title, bytes and position
                    // stay as last read.
                    var done = row with { State = state, Percent = null };
                    // TerminalSince is stamped here directly, because this path does not go
                    // through Apply.
                    lock (Gate) { Rows[key] = done; TerminalSince[key] = DateTime.UtcNow; }
                    var line = DownloadQueueRules.StateLine(row.Provider, row.Title, row.State, state, DownloadQueueRules.MissingRowReason(endedHow));
                    if (line != null) Logger.Instance.Log(line);
                    changed = true;
                }
            }
            return changed;
        }

        // ---------------------------------------------- join deferral

        /// <summary>
        /// A Steam game just finished enriching. If this appid is one the join is holding
        /// off, ask again.
        /// </summary>
        private static void OnGameEnriched(Models.Game game)
        {
            // Only enriched Steam games with an id can match a waiting appid.
            if (!string.Equals(game.LibrarySource, "Steam", StringComparison.OrdinalIgnoreCase)) return;
            if (string.IsNullOrEmpty(game.gameId)) return;

            bool deferred;
            lock (Gate) deferred = JoinDeferred.Contains(game.gameId);
            if (deferred) ReOffer(game.gameId);
        }

        /// <summary>
        /// After the library changed, redecide every deferred appid.
        /// </summary>
        private static void ReconsiderDeferred()
        {
            List<string> deferred;
            // The set is copied first, because ReOffer goes through HandleSteam and changes
            // JoinDeferred while the loop runs.
            lock (Gate) deferred = JoinDeferred.ToList();

            foreach (var appId in deferred) ReOffer(appId);
            if (AgeOutTerminalRows()) Changed?.Invoke();
        }

        private static void OnContentLogChanged(string appId)
        {
            try
            {
                // A content log change carries only an appid, so the watcher's latest status for
                // it is fetched. When there is none, nothing happens.
                var status = SteamUpdateWatcher.Instance.Snapshot()
                    .FirstOrDefault(s => string.Equals(s.AppId, appId, StringComparison.OrdinalIgnoreCase));
                if (status == null) return;
                // Quiet, so frequent content log updates do not write a status line each time.
                HandleSteam(status, quiet: true);
            }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} content-log refresh for {appId}: {ex.Message}"); }
        }

        private static List<string> SteamLibraryPathsOf()
        {
            lock (Gate)
            {
                // The list is reused for 30 seconds, so repeated Steam events do not rescan the
                // libraries each time.
                if (_libraryPaths != null && DateTime.UtcNow - _libraryPathsAt < TimeSpan.FromSeconds(30))
                    return _libraryPaths;
            }
            List<string> paths;
            // A scan that fails gives an empty list, and the empty list is cached for the same 30
            // seconds.
            try { paths = new GameScanner(true).GetSteamLibraryPaths().ToList(); }
            catch { paths = new List<string>(); }
            lock (Gate) { _libraryPaths = paths; _libraryPathsAt = DateTime.UtcNow; }
            return paths;
        }

        private static DateTime ManifestWrittenAt(string appId)
        {
            // The first library that holds the manifest wins. A path that cannot be read is
            // skipped.
            foreach (var library in SteamLibraryPathsOf())
            {
                try
                {
                    var path = SteamManifest.PathIn(library, appId);
                    if (File.Exists(path)) return File.GetLastWriteTime(path);
                }
                catch { }
            }
            // With no manifest found, the current local time is used, in the same local time as
            // GetLastWriteTime.
            return DateTime.Now;
        }

        private static void ReOffer(string appId)
        {
            try
            {
                var latest = SteamUpdateWatcher.Instance.Snapshot()
                    .FirstOrDefault(s => string.Equals(s.AppId, appId, StringComparison.OrdinalIgnoreCase));
                // A waiting appid the watcher no longer reports is removed from both sets, so it
                // stops being re-offered.
                if (latest == null)
                {
                    // A deferred appid the watcher no longer announces has nothing left to judge.
                    lock (Gate) { JoinDeferred.Remove(appId); ReOfferSeen.Remove(appId); }
                    Logger.Instance.Log($"[DownloadQueue] Steam appid {appId} has no published status any more; not reconsidering");
                    return;
                }

                var verdict = HandleSteam(latest, quiet: true);
                // Null means HandleSteam logged an exception, and nothing else is recorded.
                if (!verdict.HasValue) return;
                var decision = verdict.Value;

                bool repeat;
                int repeats;
                lock (Gate)
                {
                    // For verdicts X, X, X, then Y: the first X is logged and stored as (X,0), the
                    // next two are silent and stored as (X,1) and (X,2), and Y is logged "after 2
                    // identical re-offer(s)" and stored as (Y,0).
                    ReOfferSeen.TryGetValue(appId, out var seen);
                    repeat = ReOfferSeen.ContainsKey(appId) && seen.Verdict == decision;
                    repeats = seen.Repeats;
                    ReOfferSeen[appId] = (decision, repeat ? repeats + 1 : 0);
                }
                if (repeat) return;

                // Uses the same test as mightCarryBytes in HandleSteam.
                bool bytesKnown = latest.BytesStaged.HasValue && latest.BytesToStage.HasValue && latest.BytesToStage.Value > 0;
                Logger.Instance.Log($"{Tag} Steam appid {appId} re-offered after the library changed " +
                    $"(status age={(DateTime.UtcNow - latest.ChangedAtUtc).TotalSeconds:0}s) state={latest.State} " +
                    $"bytesKnown={bytesKnown.ToString().ToLowerInvariant()} " +
                    $"decision={DownloadQueueRules.DecisionText(decision)}" +
                    (repeats > 0 ? $" (after {repeats} identical re-offer(s))" : ""));
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} re-offer failed for appid {appId}: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------ shared

        private static void ForgetCancelMark(string key)
        {
            // Reads the row's package family name to clear that mark too, so it must run while the
            // row is still in Rows.
            lock (Gate) { CancelledHere.Remove(key); if (Rows.TryGetValue(key, out var row) && row.PackageFamilyId != null) CancelledHere.Remove(row.Provider + ":" + row.PackageFamilyId); }
        }

        /// <summary>
        /// Removes every piece of per-key state. Steam rows also make the content log reader forget
        /// the appid.
        /// </summary>
        private static bool DropOne(string key)
        {
            lock (Gate)
            {
                if (!Rows.ContainsKey(key)) return false;
                // Comes before Rows.Remove because ForgetCancelMark looks the row up.
                ForgetCancelMark(key);
                Rows.Remove(key);
                if (key.StartsWith("Steam:", StringComparison.Ordinal)) SteamContentLogReader.Forget(key.Substring("Steam:".Length));
                Histories.Remove(key);
                FirstSeen.Remove(key);
                TerminalSince.Remove(key);
                return true;
            }
        }

        /// <summary>
        /// Created once by Start and never disposed here.
        /// </summary>
        private static System.Threading.Timer _retirement;
        /// <summary>
        /// Period of the retirement timer, in milliseconds.
        /// </summary>
        private const int RetirementTickMs = 5000;
        private static bool _started;
        /// <summary>
        /// Cached Steam library folders, refreshed by SteamLibraryPathsOf at most every 30 seconds.
        /// </summary>
        private static List<string> _libraryPaths;
        private static DateTime _libraryPathsAt;

        /// <summary>
        /// Remembers ids of installs cancelled from here, so their cancelled rows can be told
        /// apart from a cancel made outside.
        /// </summary>
        public static void NoteCancelledHere(string provider, params string[] ids)
        {
            // Blank ids are skipped. The provider string goes into the key unchanged, so it must
            // match the provider part of the row keys.
            lock (Gate) foreach (var id in ids) if (!string.IsNullOrWhiteSpace(id)) CancelledHere.Add(provider + ":" + id);
        }

        private static bool AgeOutTerminalRows()
        {
            var now = DateTime.UtcNow;
            List<(string Key, DownloadQueueRow Row, DateTime? Since)> terminal;
            // Rows with no TerminalSince entry come through with a null since, and ShouldAgeOut
            // decides what that means.
            lock (Gate)
                terminal = Rows.Where(kv => DownloadQueueRules.AgesOut(kv.Value.State))
                    .Select(kv => (kv.Key, kv.Value, TerminalSince.TryGetValue(kv.Key, out var at) ? (DateTime?)at : null)).ToList();
            var retire = new List<(string Key, DownloadQueueRow Row, bool Installed)>();
            foreach (var (key, row, since) in terminal)
            {
                // The library is checked outside the lock, and only for Completed rows. The cancel
                // mark is checked only for Cancelled rows.
                bool installed = row.State == DownloadQueueState.Completed && LibraryHasInstalled(row);
                bool cancelHere = row.State == DownloadQueueState.Cancelled && WasCancelledHere(row);
                // The flag stored with each row is whichever early reason applied, installed or
                // cancelled here, and it picks the log wording below.
                if (DownloadQueueRules.ShouldAgeOut(row.State, since, now, installed, cancelHere)) retire.Add((key, row, installed || cancelHere));
            }
            foreach (var (key, row, detail) in retire)
            {
                // Completed rows give the library or the grace period as the reason. Cancelled
                // rows give a cancel from ObdaVel or the outside-cancel grace period.
                var how = row.State == DownloadQueueState.Completed ? (detail ? "the library has the game" : $"{DownloadQueueRules.CompletedGrace.TotalSeconds:0} s grace elapsed")
                    : detail ? "cancelled from ObdaVel" : $"{DownloadQueueRules.CancelledElsewhereGrace.TotalSeconds:0} s after a cancel from outside ObdaVel";
                Logger.Instance.Log($"{Tag} {row.Provider} '{row.Title}' {row.State} row retired ({how})");
                // DropOne rechecks under the lock, so a row removed meanwhile is skipped quietly.
                DropOne(key);
            }
            // True when at least one row was chosen for retirement. Callers use it to decide
            // whether to raise Changed.
            return retire.Count > 0;
        }

        /// <summary>The installed library, consulted only for a Completed row. A Cancelled row
        /// never asks this.</summary>
        public static Func<DownloadQueueRow, bool> LibraryHasInstalled { get; set; } = DownloadRowLookup.InstalledInLibrary;
    }
}
