using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.Store.Preview.InstallControl;
using SybeTix.Data;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;
using Windows.Management.Deployment;
using DownloadControlResult = SybeTix.Services.DownloadQueue.DownloadControlResult;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// Download progress for Xbox/Game Pass installs, read from two places: the store's install
/// queue items and the HKLM StreamingCheckpoints records kept by Gaming Services, which carry
/// the bytes so far and the package total.
///
/// The records sit in an ACL-locked key, so the read needs elevation. When they can't be read
/// the surface simply stays off.
public static class XboxInstallProgressService
{
    private const string Tag = "[XboxInstallProgress]";
    private const string GamingServices = @"SOFTWARE\Microsoft\GamingServices";
    private const string CheckpointsKey = GamingServices + @"\StreamingCheckpoints";

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    // How often live queue items are read directly.
    private static readonly TimeSpan ItemPollInterval = TimeSpan.FromSeconds(1);
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> UnmatchedLogged = new(StringComparer.OrdinalIgnoreCase);
    /// Packages the catalog reported installed, keyed by PackageFamilyName, until their entry ends.
    private static readonly HashSet<string> CompletedPfns = new(StringComparer.OrdinalIgnoreCase);
    // Installs put away in this session; later sightings of them are ignored until cleared.
    private static readonly InstallSuppression Cancelled = new();

    private static readonly StartExpectations Expected = new();

    /// Where ended installs came from, by pfn and product id, kept after their entry is gone.
    private static readonly Dictionary<string, string> EndedOrigins = new(StringComparer.OrdinalIgnoreCase);

    /// How ended installs ended, by pfn and product id. Read back with EndingOf.
    private static readonly Dictionary<string, XboxInstallEnding> EndedEndings = new(StringComparer.OrdinalIgnoreCase);

    /// A test file standing in for the checkpoint records.
    private static readonly string? FakeSourcePath = ReadFakeSourcePath();

    private static bool _started;
    private static bool _available;
    private static System.Windows.Threading.DispatcherTimer? _uiTimer;
    private static AppInstallManager? _manager;
    private static System.Threading.Timer? _itemPoll;
    private static int _itemPollBusy;
    internal static AppInstallManager Manager
    {
        get
        {
            lock (Gate)
                return _manager ??= new AppInstallManager();
        }
    }

    /// Raised on the UI thread when any tracked install's numbers move, so a page can refresh
    /// itself instead of polling.
    public static event Action? Changed;

    /// Raised, off the UI thread, once per install that ended this session; Completed is true
    /// when the title is on disk, false when the install vanished without finishing (cancelled).
    public static event Action<XboxInstallFinished>? Finished;

    internal static void ExpectStart(string productId)
    {
        lock (Gate)
            Expected.Expect(productId, DateTime.UtcNow);
    }

    internal static void ForgetExpectedStart(string productId)
    {
        lock (Gate)
            Expected.Forget(productId);
    }

    /// FindLocked for a checkpoint reading: by the record's key, then by the key it was joined
    /// under, then by the store id it carries.
    private static Entry? FindForCheckpointLocked(string instanceId, string? storeId)
    {
        if (Entries.TryGetValue(instanceId, out var byInstance))
            return byInstance;
        var joined = Entries.Values.FirstOrDefault(e =>
            string.Equals(e.CheckpointInstanceId, instanceId, StringComparison.Ordinal));
        if (joined != null)
            return joined;
        return string.IsNullOrEmpty(storeId) ? null : FindLocked(null, storeId);
    }

    /// Where an install came from: the tracked entry's origin, or, once it has ended, the one
    /// remembered under its pfn or product id.
    public static string? OriginOf(string? pfn, string? productId)
    {
        lock (Gate)
        {
            var entry = FindLocked(pfn, productId);
            if (entry?.Origin != null)
                return entry.Origin;
            return (!string.IsNullOrEmpty(pfn) && EndedOrigins.TryGetValue(pfn, out var byPfn)) ? byPfn
                : (!string.IsNullOrEmpty(productId) && EndedOrigins.TryGetValue(productId, out var byIdThen)) ? byIdThen
                : null;
        }
    }

    /// How an install that ended in this process ended, keyed the way the page knows the
    /// install (package family name or store id): null when no ending is recorded.
    public static XboxInstallEnding? EndingOf(string? pfnOrProductId)
    {
        if (string.IsNullOrEmpty(pfnOrProductId)) return null;
        lock (Gate)
            return EndedEndings.TryGetValue(pfnOrProductId, out var ending) ? ending : null;
    }

    private static void RecordEndingLocked(string? pfn, string? productId, XboxInstallEnding ending)
    {
        if (!string.IsNullOrEmpty(pfn)) EndedEndings[pfn] = ending;
        if (!string.IsNullOrEmpty(productId)) EndedEndings[productId] = ending;
    }

    private static void RememberEndedLocked(Entry entry)
    {
        if (entry.Origin == null)
            return;
        if (!string.IsNullOrEmpty(entry.Pfn))
            EndedOrigins[entry.Pfn] = entry.Origin;
        if (!string.IsNullOrEmpty(entry.ProductId))
            EndedOrigins[entry.ProductId] = entry.Origin;
    }

    /// Starts watching if not already started and the account can read the records.
    public static void Start()
    {
        lock (Gate)
        {
            // Start runs once per process; the flag is set before the slow registry checks, so a
            // second caller returns instead of starting a second watcher.
            if (_started) return;
            _started = true;
        }

        var elevated = IsElevated();
        // When the records cannot be read nothing is wired up: no watcher event, no queue
        // re-attach and no polling.
        _available = CanRead();
        if (!_available)
        {
            Logger.Instance.Log($"[XboxInstallProgress] not watching (elevated={elevated.ToString().ToLowerInvariant()}, checkpoints unreadable); install progress stays off");
            return;
        }

        // Subscribed before the queue re-attach and the first Refresh, so a package finishing
        // during startup still reaches CompletedPfns.
        XboxPackageWatcher.InstallCompleted += OnPackageInstallCompleted;
        // Installs that outlived the previous process are picked up from the install queue.
        ReattachQueue();
        var notifying = TryStartNotifications();
        var ep = elevated.ToString().ToLowerInvariant();
        Logger.Instance.Log($"{Tag} watching ({(notifying ? "notify" : "poll")}) elevated={ep}");
        // Polling only backs up a failed notification start; the notification thread also falls
        // back to polling if it stops later.
        if (!notifying) StartPolling();
        Refresh();
    }

    /// An install this process has just handed to the store. Attaching keeps the item's
    /// status and completion events coming.
    public static void AttachStartedItem(AppInstallItem item, OwnedGame? owned) =>
        Attach(item, "started here", owned);

    /// At launch the install queue is read once, for any installs that outlived the previous
    /// process. Only items XboxProgressJoin.ShouldAdopt accepts are attached.
    private static void ReattachQueue()
    {
        try
        {
            // AppInstallManager is created lazily under Gate and shared by all callers.
            var items = Manager.AppInstallItems;
            if (items.Count == 0)
                return;
            List<OwnedGame> owned;
            HashSet<string> installedIds;
            try
            {
                owned = DatabaseHelper.GetOwnedGamesIndexed(StoreProvider.Xbox).Values.ToList();
                installedIds = DatabaseHelper.GetKnownXboxPackageFamilyIds();
            }
            catch (Exception fe)
            {
                // A library read failure adopts nothing rather than attaching items without
                // knowing whose they are.
                Logger.Instance.LogError("[XboxInstallProgress] could not read the library for the queue re-attach; nothing adopted: " + fe.Message);
                return;
            }
            // The store ids of all owned Xbox games and every owned game's package family are
            // passed to ShouldAdopt, which decides which queue items belong to this library.
            var queued = new HashSet<string>(
                owned.Where(o => !string.IsNullOrEmpty(o.StoreProductId)).Select(o => o.StoreProductId!),
                StringComparer.OrdinalIgnoreCase);
            foreach (var o in owned)
                if (!string.IsNullOrEmpty(o.ProviderGameId)) installedIds.Add(o.ProviderGameId);
            foreach (var item in items)
            {
                var productId = item.ProductId;
                var pfn = item.PackageFamilyName;
                if (!XboxProgressJoin.ShouldAdopt(productId, pfn, queued, installedIds))
                    continue;
                // The owner is matched by package family first or by product id; a null owner
                // still attaches, and the title is then resolved from the snapshot.
                var owner = owned.FirstOrDefault(o =>
                    (!string.IsNullOrEmpty(pfn) && string.Equals(o.ProviderGameId, pfn, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrEmpty(productId) && string.Equals(o.StoreProductId, productId, StringComparison.OrdinalIgnoreCase)));
                Attach(item, "re-attached after restart", owner);
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[XboxInstallProgress] could not read the install queue: " + ex.Message);
        }
    }

    private static void Attach(AppInstallItem item, string why, OwnedGame? owned)
    {
        try
        {
            var productId = item.ProductId ?? string.Empty;
            // With no family on the item, the owned row's ProviderGameId is used, and the key
            // falls back to "product:" plus the id, which may be "product:" alone.
            var pfn = !string.IsNullOrEmpty(item.PackageFamilyName) ? item.PackageFamilyName : owned?.ProviderGameId ?? string.Empty;
            var key = !string.IsNullOrEmpty(pfn) ? "pfn:" + pfn
                : "product:" + productId;
            var status = item.GetCurrentStatus();
            var now = DateTime.UtcNow;
            string name;
            lock (Gate)
            {
                // Attaching lifts any cancel suppression for this title, so a reinstall after a
                // cancel is tracked again.
                ClearSuppressionLocked(pfn, productId);
                var entry = FindLocked(pfn, productId);
                // An existing entry keeps its checkpoint instance id as the snapshot key, so the
                // queue and checkpoint readings of one install share a key.
                var snapshot = SnapshotOf(status, entry?.CheckpointInstanceId ?? key, item.ProductId);
                if (entry == null)
                {
                    entry = new Entry { Tracker = new XboxInstallProgressTracker(snapshot, now) };
                    Entries[key] = entry;
                }
                // Only the "started here" reason sets "started-here"; any other attach keeps an
                // existing origin and otherwise records "re-attached".
                entry.Origin = why == "started here" ? "started-here" : (entry.Origin ?? "re-attached");
                // The item is here, so its start is no longer only expected.
                Expected.Forget(productId);
                entry.Failed = status.InstallState == AppInstallState.Error;
                // An error status without an error code records 0.
                entry.FailedError = entry.Failed ? status.ErrorCode?.HResult ?? 0 : 0;
                if (entry.Failed)
                    Logger.Instance.Log(DownloadFlow.FailedLine(owned?.Title ?? entry.Name, entry.FailedError) + $" ({why})");
                entry.Item = item;
                // The counters and the handoff flag start over, so a re-attached item first drives
                // the bar from the queue.
                entry.ItemEnded = false;
                entry.ItemEvents = 0;
                entry.CheckpointDriving = false;
                entry.Pfn = string.IsNullOrEmpty(pfn) ? entry.Pfn : pfn;
                entry.ProductId = string.IsNullOrEmpty(productId) ? entry.ProductId : productId;
                RememberKeyPairLocked(entry);
                entry.VanishedUtc = null;
                if (owned != null)
                    UseOwnedRow(entry, owned);
                else if (entry.Title == null)
                    Resolve(entry, snapshot);
                entry.ItemLast = snapshot;
                entry.ItemLastDataUtc = now;
                entry.Tracker.Apply(snapshot, now);
                name = entry.Name;
                LogItemStatusLocked(entry, snapshot, status.InstallState, "attach", status.ErrorCode?.HResult ?? 0);
            }
            // The handlers are removed before they are added, so a second attach does not double them.
            item.StatusChanged -= OnItemStatusChanged;
            item.StatusChanged += OnItemStatusChanged;
            item.Completed -= OnItemCompleted;
            item.Completed += OnItemCompleted;
            Logger.Instance.Log($"{Tag} tracking '{name}' productId={item.ProductId} through the install queue ({why})");
            // The UI refresh, timer and item poll run outside the lock, since RaiseChanged and
            // UpdateTimer post to the dispatcher.
            RaiseChanged();
            UpdateTimer();
            EnsureItemPoll();
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[XboxInstallProgress] could not attach to an install item: " + ex.Message);
        }
    }

    private static void OnItemStatusChanged(AppInstallItem item, object _) => ApplyItem(item, "event");
    private static void OnItemCompleted(AppInstallItem item, object _) => ApplyItem(item, "event");

    private static void ApplyItem(AppInstallItem item, string via)
    {
        try
        {
            var pfn = item.PackageFamilyName ?? string.Empty;
            var productId = item.ProductId ?? string.Empty;
            AppInstallStatus status;
            try { status = item.GetCurrentStatus(); }
            catch (Exception ex) { EndItem(pfn, productId, "status unreadable (" + ex.GetType().Name + ")"); return; }
            var now = DateTime.UtcNow;
            var raiseUi = false;
            var publish = false;
            string? failedLog = null;
            lock (Gate)
            {
                var entry = FindLocked(pfn, productId);
                // Events from items no longer held, or for entries already failed, are ignored, so
                // a failed tile keeps its failed state.
                if (entry == null || entry.Item == null)
                    return;
                if (entry.Failed)
                    return;
                if (via == "event")
                    entry.ItemEvents++;
                var s = SnapshotOf(status, entry.CheckpointInstanceId ?? entry.Tracker.Last.InstanceId, item.ProductId);
                // Snapshot equality decides "moved"; only a changed reading refreshes
                // ItemLastDataUtc, so an item that keeps repeating the same numbers becomes
                // silent.
                var moved = entry.ItemLast != s;
                if (moved)
                {
                    entry.ItemLast = s;
                    entry.ItemLastDataUtc = now;
                    LogItemStatusLocked(entry, s, status.InstallState, via, status.ErrorCode?.HResult ?? 0);
                }
                // DownloadFlow.OnError decides whether an error state ends the install; otherwise
                // the state falls through to the branches below.
                if (status.InstallState == AppInstallState.Error
                    && DownloadFlow.OnError(atStart: false) == InstallErrorAction.MarkFailed)
                {
                    // The install is marked failed and the checkpoint no longer drives its bar.
                    entry.Failed = true;
                    entry.FailedError = status.ErrorCode?.HResult ?? 0;
                    entry.CheckpointDriving = false;
                    failedLog = DownloadFlow.FailedLine(entry.Name, entry.FailedError);
                    raiseUi = true;
                }
                else if (status.InstallState is AppInstallState.Completed or AppInstallState.Canceled)
                {
                    entry.Item = null;
                    entry.ItemEnded = true;
                    entry.CheckpointDriving = false;
                    // One last reading on completion.
                    if (status.InstallState == AppInstallState.Completed)
                        entry.Tracker.Apply(s, now);
                    publish = true;
                }
                else if (DriveLocked(entry, now, moved ? s : null))
                {
                    raiseUi = true;
                }
            }
            // Refresh runs outside the lock and settles the released entry into Completed or
            // Cancelled.
            if (publish) Refresh();
            if (raiseUi || publish) RaiseChanged();
            if (raiseUi) UpdateTimer();
            if (failedLog != null) Logger.Instance.Log(failedLog);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[XboxInstallProgress] install item update failed: " + ex.Message);
        }
    }

    /// Which source drives the bar right now: the queue item while XboxProgressJoin.Driver
    /// says so, the checkpoint otherwise. The handoff is logged once per item, not per tick.
    private static bool DriveLocked(Entry entry, DateTime now, XboxInstallSnapshot? itemReading)
    {
        // XboxProgressJoin.Driver picks the source from whether an item is held, when its data
        // last changed and whether a checkpoint exists.
        if (XboxProgressJoin.Driver(entry.Item != null, entry.ItemLastDataUtc, entry.Checkpoint != null, now) == ProgressSource.Queue)
        {
            if (entry.CheckpointDriving)
            {
                entry.CheckpointDriving = false;
                Logger.Instance.Log($"{Tag} '{entry.Name}' queue item moving again; the queue drives the bar");
            }
            // With the queue driving, only a fresh item reading moves the tracker; a null reading
            // returns false.
            return itemReading.HasValue && entry.Tracker.Apply(itemReading.Value, now);
        }
        var raised = false;
        // The handoff to the checkpoint is logged and raised once; CheckpointDriving stays set
        // until the queue moves again.
        if (entry.Item != null && !entry.CheckpointDriving)
        {
            entry.CheckpointDriving = true;
            Logger.Instance.Log($"{Tag} '{entry.Name}' queue item silent for {XboxProgressJoin.ItemSilence.TotalSeconds:0}s " +
                $"(last state={entry.ItemLast?.State.ToString() ?? "?"}, events={entry.ItemEvents}); the checkpoint drives the bar");
            raised = true;
        }
        if (entry.Checkpoint is { } snap)
        {
            raised |= entry.Tracker.Apply(snap, now);
            if (raised)
                Announce(entry, snap);
        }
        return raised;
    }

    /// One diagnostic line per state change or ten-point band, as XboxProgressJoin decides.
    private static void LogItemStatusLocked(Entry entry, XboxInstallSnapshot snapshot,
        AppInstallState raw, string via, int error = 0)
    {
        // ShouldLogItemStatus returns the next band through out, which is stored so the same band
        // is not logged twice.
        if (!XboxProgressJoin.ShouldLogItemStatus(
                entry.LoggedState, entry.LoggedDecile, snapshot.State,
                snapshot.HasProgress, snapshot.Percent, out var nextDecile))
            return;
        entry.LoggedState = snapshot.State;
        entry.LoggedDecile = nextDecile;
        var bytes = snapshot.HasProgress
            ? $"{XboxPackageOperations.FormatSize(snapshot.StreamedBytes)}/{XboxPackageOperations.FormatSize(snapshot.TotalBytes)} ({snapshot.Percent:0.0}%)"
            : "(no size yet)";
        // A reading that regresses after the tracker reached its end is logged with a note, as the
        // tracker is expected to keep its last state.
        var clamped = XboxInstallProgressTracker.IsRegressionAfterEnd(entry.Tracker.ReachedEnd, snapshot)
            ? "; ignored, the tile keeps its last state until Completed" : string.Empty;
        Logger.Instance.Log($"{Tag} '{entry.Name}' queue item state={snapshot.State} (queue={raw}) {bytes} via={via} events={entry.ItemEvents}"
            + (error != 0 ? $" err=0x{error:X8}" : string.Empty) + clamped);
    }

    /// An item that can no longer be read or is no longer queued: the entry lets go of it and
    /// the checkpoint pass decides how the install ended.
    private static void EndItem(string pfn, string productId, string why)
    {
        lock (Gate)
        {
            var entry = FindLocked(pfn, productId);
            // Only an entry that still holds an item is ended, so a second call for the same title
            // does nothing.
            if (entry?.Item == null)
                return;
            entry.Item = null;
            entry.ItemEnded = true;
            entry.CheckpointDriving = false;
            Logger.Instance.Log($"{Tag} '{entry.Name}' left the install queue: {why}");
        }
        RaiseChanged();
        // Refresh runs outside the lock, after the entry has dropped its item.
        Refresh(); // the checkpoint pass turns the vanish into Completed or Cancelled
    }

    private static XboxInstallSnapshot SnapshotOf(AppInstallStatus status, string key, string? productId)
    {
        var total = (long)status.DownloadSizeInBytes;
        var bytes = (long)status.BytesDownloaded;
        // DownloadSizeInBytes is unsigned and is cast to long, so hasSize needs more than one
        // byte; a total of 0 or 1 yields a zero-sized snapshot with HasProgress false, and
        // StreamedBytes is then 0 whatever BytesDownloaded said.
        var hasSize = total > 1; // 1 and 0 both mean "the install plan has no size yet"
        // Anything unfamiliar lands on Queued.
        var state = status.InstallState switch
        {
            AppInstallState.Starting or AppInstallState.Downloading or AppInstallState.RestoringData or AppInstallState.Installing
                => XboxInstallState.Downloading,
            AppInstallState.Paused or AppInstallState.PausedLowBattery or AppInstallState.PausedWiFiRecommended
                or AppInstallState.PausedWiFiRequired or AppInstallState.ReadyToDownload
                => XboxInstallState.Paused,
            AppInstallState.Completed => XboxInstallState.Completed,
            _ => XboxInstallState.Queued
        };
        // Downloading without a size yet reads as queued.
        if (!hasSize && state == XboxInstallState.Downloading)
            state = XboxInstallState.Queued;
        // Bytes are clamped into [0, total], so a reading of 5,200 against a total of 5,000 is
        // reported as 5,000 and a bar can never pass 100%. The percent slot is passed as 0, and
        // the key, not the item, names the snapshot's instance id.
        return new XboxInstallSnapshot(key, productId, state,
            hasSize ? Math.Clamp(bytes, 0L, total) : 0L, hasSize ? total : 0L, 0d, hasSize, null);
    }

    /// Once per second while any item is tracked: GetCurrentStatus() read directly, so an item
    /// whose events stopped still gets read.
    private static void EnsureItemPoll()
    {
        lock (Gate)
        {
            if (_itemPoll != null) return;
            _itemPoll = new System.Threading.Timer(_ => PollItems(), null, ItemPollInterval, ItemPollInterval);
        }
    }

    /// One pass: a silent item is first checked against the queue and ended if the queue no
    /// longer lists it; every other live item gets a status read.
    private static void PollItems()
    {
        // Only one pass runs at a time; a tick that fires while the previous pass is still reading
        // statuses returns at once instead of stacking up behind it.
        if (Interlocked.Exchange(ref _itemPollBusy, 1) == 1) return;
        try
        {
            var now = DateTime.UtcNow;
            List<(AppInstallItem Item, bool Silent)> snapshot;
            lock (Gate)
            {
                // The live items are copied out under the lock and read outside it, because
                // GetCurrentStatus, EndItem and ApplyItem each take Gate themselves.
                snapshot = Entries.Values
                    .Where(e => e.Item != null && !e.Failed)
                    .Select(e => (e.Item!, Silent: now - (e.ItemLastDataUtc ?? DateTime.MinValue) >= XboxProgressJoin.ItemSilence))
                    .ToList();
                // The timer disposes itself only when no entries at all remain; entries held only
                // by checkpoints keep it alive so the empty-snapshot branch below can still call
                // Refresh.
                if (Entries.Count == 0) { _itemPoll?.Dispose(); _itemPoll = null; return; }
            }
            HashSet<string>? queued = null; // read at most once, and only if something is silent
            foreach (var (item, silent) in snapshot)
            {
                if (silent)
                {
                    // The queue is listed at most once per pass, and only when some item is
                    // silent. A null result means the queue could not be read, and then no item is
                    // ended on that ground.
                    queued ??= QueuedProductIds();
                    // An item without a product id cannot be matched against the queue, so it is
                    // never ended here and only gets a status read.
                    if (queued != null && !string.IsNullOrEmpty(item.ProductId) && !queued.Contains(item.ProductId))
                    {
                        EndItem(item.PackageFamilyName ?? string.Empty, item.ProductId, "no longer in the queue");
                        continue;
                    }
                }
                ApplyItem(item, "poll");
            }
            if (snapshot.Count == 0)
                Refresh(); // nothing live: still let the checkpoint pass settle the work out
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[XboxInstallProgress] item poll failed: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _itemPollBusy, 0);
        }
    }

    /// The product ids the install queue still lists, or null when it cannot be read.
    private static HashSet<string>? QueuedProductIds()
    {
        try
        {
            return new HashSet<string>(Manager.AppInstallItems.Select(i => i.ProductId).Where(id => !string.IsNullOrEmpty(id))!, StringComparer.OrdinalIgnoreCase);
        }
        catch { return null; }
    }

    /// Entry whose checkpoint or install item is for this title. (pfn, productId).
    private static Entry? FindLocked(string? pfn, string? productId)
    {
        // A package family match wins over a product id match; product ids are compared with both
        // the entry's id and the tracker's last store id.
        if (!string.IsNullOrEmpty(pfn))
        {
            var byPfn = Entries.Values.FirstOrDefault(e =>
                string.Equals(e.Pfn, pfn, StringComparison.OrdinalIgnoreCase));
            if (byPfn != null)
                return byPfn;
        }
        if (!string.IsNullOrEmpty(productId))
            return Entries.Values.FirstOrDefault(e =>
                string.Equals(e.ProductId, productId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.Tracker.Last.StoreId, productId, StringComparison.OrdinalIgnoreCase));
        return null;
    }

    /// Whether there is a live, unfailed queue item for this title to cancel.
    public static bool CanCancel(string? pfn, string? productId = null)
    {
        if (string.IsNullOrEmpty(pfn) && string.IsNullOrEmpty(productId)) return false;
        lock (Gate)
        {
            var entry = FindLocked(pfn, productId);
            // A failed entry still holding an item cannot be cancelled through this path;
            // DismissFailed handles it.
            return entry != null && entry.Item != null && !entry.Failed;
        }
    }

    /// Whether this install is the one that ended in an error.
    public static bool IsFailed(string? pfn, string? productId = null)
    {
        if (string.IsNullOrEmpty(pfn) && string.IsNullOrEmpty(productId)) return false;
        lock (Gate) return FindLocked(pfn, productId)?.Failed ?? false;
    }

    /// Drops the failed state and cancels the item the store still holds for it.
    /// Returns whether there was a live item to cancel.
    public static bool DismissFailed(string? pfn, string? productId)
    {
        AppInstallItem? item;
        Entry? entry;
        lock (Gate)
        {
            entry = FindLocked(pfn, productId);
            if (entry == null || !entry.Failed) return false;
            item = entry.Item;
            // Every key pointing at this entry is removed, since one entry can be stored under
            // more than one key.
            foreach (var (key, e) in Entries.ToList())
                if (ReferenceEquals(e, entry)) Entries.Remove(key);
            // Suppression and the Cancelled ending are recorded before the item is cancelled, so a
            // Refresh in between cannot bring the entry back.
            Cancelled.Add(entry.Pfn, entry.ProductId, entry.CheckpointInstanceId, DateTime.UtcNow);
            RecordEndingLocked(entry.Pfn, entry.ProductId, XboxInstallEnding.Cancelled);
        }
        var cancelled = false;
        if (item != null)
            try { item.Cancel(); cancelled = true; }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} could not cancel the failed item for '{entry.Name}': {ex.Message}"); }
        RaiseChanged();
        UpdateTimer();
        return cancelled;
    }

    /// Cancels the item of an install that already reads as failed, before a retry.
    /// A live item is never cancelled here.
    internal static void ReleaseFailedItem(string productId)
    {
        AppInstallItem? failed;
        string name;
        lock (Gate)
        {
            var entry = FindLocked(null, productId);
            // Only an entry that is both failed and still holding an item is touched; the item is
            // detached under the lock and cancelled outside it.
            if (entry == null || !entry.Failed || entry.Item == null) return;
            failed = entry.Item;
            entry.Item = null;
            name = entry.Name;
        }
        try
        {
            failed.Cancel();
            Logger.Instance.Log($"[XboxInstallProgress] '{name}' failed item released for the retry");
        }
        catch (Exception ex) { Logger.Instance.LogError($"{Tag} could not release the failed item for '{name}': {ex.Message}"); }
    }

    /// Pause and resume for the download page's queue panel.
    public static DownloadControlResult Pause(string pfn, string title, string? productIdHint = null)
        => Control("pause", pfn, title, productIdHint, i => i.Pause());

    public static DownloadControlResult Resume(string pfn, string title, string? productIdHint = null)
        => Control("resume", pfn, title, productIdHint, i => i.Restart());

    private static DownloadControlResult Control(string what, string pfn,
        string title, string? productIdHint, Action<AppInstallItem> call)
    {
        if (string.IsNullOrEmpty(pfn) && string.IsNullOrEmpty(productIdHint))
            return DownloadControlResult.Gone;
        AppInstallItem? item;
        lock (Gate)
            item = FindLocked(pfn, productIdHint)?.Item;
        if (item == null)
        {
            Logger.Instance.Log($"{Tag} {what} '{title ?? pfn}': no live item to control");
            return DownloadControlResult.Gone;
        }
        try
        {
            call(item);
            Logger.Instance.Log($"{Tag} {what} '{title ?? pfn}' accepted by the store");
            RaiseChanged();
            UpdateTimer();
            return DownloadControlResult.Done;
        }
        catch (ArgumentOutOfRangeException)
        {
            // The item is already gone.
            Logger.Instance.Log($"{Tag} {what} '{title ?? pfn}': the item is no longer in the queue");
            return DownloadControlResult.Gone;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not {what} '{title ?? pfn}': {ex.Message}");
            return DownloadControlResult.Failed;
        }
    }

    // Cancels the live queue item and drops every entry of the package, suppressing
    // later sightings of it.
    public static bool Cancel(string? pfn, string title, string? productIdHint = null)
    {
        if (string.IsNullOrEmpty(pfn) && string.IsNullOrEmpty(productIdHint))
            return false;
        AppInstallItem? item;
        Entry? entry;
        string? productId, instanceId;
        lock (Gate)
        {
            entry = FindLocked(pfn, productIdHint);
            item = entry?.Item;
            // Resolved from the matched entry itself, not from the caller's hint, so the
            // suppression keys on the ids the entry was found by.
            productId = entry?.ProductId ?? entry?.Tracker.Last.StoreId ?? productIdHint;
            instanceId = entry?.CheckpointInstanceId ?? entry?.Tracker.Last.InstanceId;
            // Every entry with this package family is removed below, not only the one found.
            pfn = entry?.Pfn ?? pfn; // the seed below keys on the package the task matched
            if (item == null)
            {
                Logger.Instance.Log($"{Tag} cannot cancel '{title ?? pfn}': no live queue item for " +
                    $"pfn={pfn ?? "none"} productId={productIdHint ?? "none"} " +
                    $"(entry={(entry == null ? "not found" : "found, but the item is not held")}, {Entries.Count} tracked)");
                return false;
            }
        }
        try
        {
            // The item is cancelled outside the lock; the suppression and removal happen only when
            // Cancel did not throw.
            item.Cancel();
            // Without the suppression, later readings of the cancelled install would
            // bring its entry back.
            lock (Gate)
            {
                Cancelled.Add(pfn, productId, instanceId, DateTime.UtcNow);
                RecordEndingLocked(pfn, productId, XboxInstallEnding.Cancelled);
                foreach (var (key, e) in Entries.ToList())
                    if (ReferenceEquals(e, entry) || (pfn != null && string.Equals(e.Pfn, pfn, StringComparison.OrdinalIgnoreCase)))
                        Entries.Remove(key);
            }
            Logger.Instance.Log($"{Tag} cancelled '{title ?? pfn}' (pfn={pfn}); the partial download is discarded");
            RaiseChanged();
            UpdateTimer();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not cancel '{title ?? pfn}': {ex.Message}");
            return false;
        }
    }

    private static bool IsSuppressedLocked(string? instanceId, string? pfn, string? productId, DateTime now) =>
        Cancelled.IsSuppressed(instanceId, pfn, productId, now);

    private static void ClearSuppressionLocked(string? pfn, string? productId) =>
        Cancelled.Clear(pfn, productId);

    /// Whether the store still holds an unfinished install for this title, and whether
    /// its item is ours to pause. A game page's state, so a queued install cannot be
    /// re-added on top of itself.
    public static (bool Installing, bool CanPause) InstallState(string? pfn, string? productId)
    {
        if (string.IsNullOrEmpty(pfn) && string.IsNullOrEmpty(productId))
            return (false, false);
        lock (Gate)
        {
            var entry = FindLocked(pfn, productId);
            // A vanished entry reads as not installing even while it is still tracked.
            if (entry == null || entry.VanishedUtc != null)
                return (false, false);
            // A failed install does not read as installing, but can still report CanPause while
            // its item is held.
            if (entry.Failed)
                return (false, entry.Item != null);
            return (true, entry.Item != null);
        }
    }

    private static bool IsElevated()
    {
        try
        {
            var principal = new System.Security.Principal.WindowsPrincipal(
                System.Security.Principal.WindowsIdentity.GetCurrent());
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private static bool CanRead()
    {
        // With the test file set, the readability check always passes and the registry is not
        // opened.
        if (FakeSourcePath != null)
            return true;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CheckpointsKey);
            return key != null;
        }
        catch { return false; }
    }

    private static string? ReadFakeSourcePath()
    {
        var p = Environment.GetEnvironmentVariable("OBDAVEL_XBOX_PROGRESS_FAKE");
        return string.IsNullOrWhiteSpace(p) ? null : p;
    }

    private static List<(string InstanceId, string Payload)> ReadRecords()
    {
        var records = new List<(string, string)>();
        try
        {
            if (FakeSourcePath != null)
            {
                if (!File.Exists(FakeSourcePath)) return records;
                foreach (var line in File.ReadAllLines(FakeSourcePath))
                {
                    var sep = line.IndexOf('\t');
                    // Lines without a tab, or with a tab first, are skipped; the part before the
                    // first tab is the record key.
                    if (sep > 0)
                        records.Add((line[..sep], line[(sep + 1)..]));
                }
                return records;
            }

            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CheckpointsKey);
            if (key == null) return records;
            foreach (var name in key.GetValueNames())
            {
                // The default value has an empty name and is skipped; values that are not strings
                // are ignored.
                if (string.IsNullOrEmpty(name)) continue;
                if (key.GetValue(name) is string s)
                    records.Add((name, s));
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[XboxInstallProgress] could not read the checkpoints: " + ex.Message);
        }
        return records;
    }

    /// Registry-change notification on the checkpoint key: every change triggers a refresh,
    /// on a background thread of its own.
    private static bool TryStartNotifications()
    {
        // The test file is polled, so notifications are never set up for it.
        if (FakeSourcePath != null)
            return false; // the fake is a file, polled on purpose

        const int HKEY_LOCAL_MACHINE = unchecked((int)0x80000002);
        const int KEY_READ = 0x20019;
        const int REG_NOTIFY_CHANGE_NAME = 0x1;
        const int REG_NOTIFY_CHANGE_LAST_SET = 0x4;

        try
        {
            if (RegOpenKeyExW(new IntPtr(HKEY_LOCAL_MACHINE), CheckpointsKey, 0, KEY_READ, out var handle) != 0)
                return false;
            // The handle is owned by the thread and closed only when the wait fails; the thread is
            // a background thread, so it does not keep the process alive.
            new Thread(() =>
            {
                var key = handle;
                while (true)
                {
                    // Blocks until the subtree changes.
                    var rc = RegNotifyChangeKeyValue(key, true,
                        REG_NOTIFY_CHANGE_NAME | REG_NOTIFY_CHANGE_LAST_SET, IntPtr.Zero, false);
                    if (rc != 0)
                    {
                        RegCloseKey(key);
                        Logger.Instance.Log($"{Tag} notification stopped (win32={rc}); falling back to polling");
                        StartPolling();
                        return;
                    }
                    Refresh();
                }
            })
            { IsBackground = true, Name = "xbox-install-progress" }.Start();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} could not watch for changes ({ex.Message}); falling back to polling");
            return false;
        }
    }

    private static bool _polling;
    private static void StartPolling()
    {
        lock (Gate)
        {
            // Polling starts at most once, whether from Start or from a failed notification
            // thread.
            if (_polling) return;
            _polling = true;
        }
        new Thread(() =>
        {
            while (true)
            {
                // The first refresh comes one interval after starting, not immediately.
                Thread.Sleep(PollInterval);
                Refresh();
            }
        }) { IsBackground = true, Name = "xbox-install-progress-poll" }.Start();
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyExW(nint key, string subKey, int options, int access, out nint result);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegNotifyChangeKeyValue(
        nint key, bool watchSubtree, int filter, nint eventHandle, bool asynchronous);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegCloseKey(nint key);

    private static void Refresh()
    {
        try
        {
            var now = DateTime.UtcNow;
            var records = ReadRecords();

            var raiseUi = false;
            var seen = new HashSet<Entry>();
            foreach (var (instanceId, payload) in records)
            {
                if (!XboxInstallCheckpoint.TryParse(payload, instanceId, out var snapshot))
                    continue;
                lock (Gate)
                {
                    // A record of an install cancelled this session is skipped before any entry
                    // lookup, so it can neither create a new entry nor refresh an old one.
                    if (IsSuppressedLocked(instanceId, null, snapshot.StoreId, now))
                        continue;
                    var fresh = false;
                    var entry = FindForCheckpointLocked(instanceId, snapshot.StoreId);
                    if (entry == null)
                    {
                        // The origin is decided once, at creation, from whether ExpectStart was
                        // called for this store id; later passes keep it.
                        entry = new Entry { Tracker = new XboxInstallProgressTracker(snapshot, now), Origin = InstallOrigin.ForCheckpoint(Expected.IsExpected(snapshot.StoreId, now)) };
                        // A checkpoint-born entry is keyed by its record name, while Attach keys
                        // by "pfn:" or "product:"; FindForCheckpointLocked and FindLocked search
                        // the values, so the same install is found under either key.
                        Entries[instanceId] = entry;
                        Resolve(entry, snapshot);
                        fresh = true;
                    }
                    // Marked seen before the Failed check, so a failed entry whose record is still
                    // present does not count as vanished.
                    seen.Add(entry);
                    entry.VanishedUtc = null;
                    if (entry.Failed)
                        continue; // decided: no checkpoint of the same catalog number may drive it off
                    // The instance id is stored only after the Failed check, so a failed entry
                    // keeps the instance id it had.
                    entry.CheckpointInstanceId = instanceId;
                    entry.ProductId ??= snapshot.StoreId;
                    // Compared before overwriting: with a queue item held, DriveLocked runs only
                    // when the reading moved or the checkpoint is not yet driving, not on every
                    // notification.
                    var changed = entry.Checkpoint != snapshot;
                    entry.Checkpoint = snapshot;
                    if (fresh)
                    {
                        raiseUi = true;
                        Announce(entry, snapshot);
                    }
                    else if (entry.Item != null)
                    {
                        // While the queue item is held, DriveLocked decides which source drives the bar.
                        if (changed || !entry.CheckpointDriving)
                            raiseUi |= DriveLocked(entry, now, null);
                    }
                    else
                    {
                        var raised = entry.Tracker.Apply(snapshot, now);
                        raiseUi |= raised;
                        if (raised)
                            Announce(entry, snapshot);
                    }
                }
            }

            // An entry with no queue item and no record this pass has vanished;
            // XboxInstallLifecycle decides whether and how it ended.
            var ended = new List<(Entry Entry, XboxInstallEnding End)>();
            lock (Gate)
            {
                foreach (var (key, entry) in Entries.ToList())
                {
                    // Entries with a live queue item, a failed state or a record this pass are
                    // left alone; only the rest run through XboxInstallLifecycle.
                    if (entry.Item != null || entry.Failed || seen.Contains(entry))
                        continue; // the queue owns this item until its event says it is gone
                    // The vanish time is set once and kept across passes, so Decide measures how
                    // long the install has been gone, not the gap since the last pass.
                    entry.VanishedUtc ??= now;
                    var catalog = entry.Pfn != null && CompletedPfns.Contains(entry.Pfn);
                    var end = XboxInstallLifecycle.Decide(entry.VanishedUtc.Value, now, catalog,
                        entry.Tracker.Last.State, entry.ItemEnded);
                    if (end == XboxInstallEnding.Pending)
                        continue;
                    Entries.Remove(key);
                    RememberEndedLocked(entry);
                    // A non-completed ending is first stored as Pending; the loop below replaces
                    // it with the final ending once the package check outside the lock has run.
                    RecordEndingLocked(entry.Pfn, entry.ProductId, end == XboxInstallEnding.Completed ? XboxInstallEnding.Completed : XboxInstallEnding.Pending);
                    if (entry.Pfn != null)
                        CompletedPfns.Remove(entry.Pfn);
                    raiseUi = true;
                    ended.Add((entry, end));
                }
            }

            // This loop runs outside the lock because IsPackageInstalled queries PackageManager
            // and Finished handlers are user code.
            foreach (var (entry, ended_how) in ended)
            {
                var end = ended_how;
                // A cancelled reading is checked against what is actually installed.
                if (end == XboxInstallEnding.Cancelled)
                {
                    // A cancelled ending may be turned around by XboxProgressJoin.EndingOf when
                    // the package turns out to be installed.
                    end = XboxProgressJoin.EndingOf(end, IsPackageInstalled(entry.Pfn), entry.ItemEnded);
                }
                lock (Gate)
                    RecordEndingLocked(entry.Pfn, entry.ProductId, end);
                var how = entry.ItemEnded ? "queue item" : "checkpoint";
                Logger.Instance.Log(end == XboxInstallEnding.Completed
                    ? $"{Tag} '{entry.Name}' completed ({how})"
                    : $"{Tag} '{entry.Name}' vanished -> cancelled ({how})");
                // One failing Finished handler is logged and does not stop the others from
                // reaching later ended installs.
                try
                {
                    Finished?.Invoke(new XboxInstallFinished(entry.Pfn, entry.ProductId, entry.Name,
                        entry.Origin, end == XboxInstallEnding.Completed, DateTime.UtcNow));
                }
                catch (Exception ex) { Logger.Instance.LogError("[XboxInstallProgress] a Finished subscriber failed: " + ex.Message); }
            }

            if (raiseUi)
                RaiseChanged();
            // Called on every pass, even when nothing changed, so the one-second UI timer stops
            // once no entry is downloading.
            UpdateTimer();
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[XboxInstallProgress] refresh failed: " + ex.Message);
        }
    }

    private static bool IsPackageInstalled(string? pfn)
    {
        if (string.IsNullOrEmpty(pfn)) return false;
        // An empty user security id asks for the current user's packages; any query failure reads
        // as not installed.
        try { return new PackageManager().FindPackagesForUser(string.Empty, pfn).Any(); }
        catch { return false; }
    }

    private static void Announce(Entry entry, XboxInstallSnapshot snapshot)
    {
        var tracker = entry.Tracker;
        var title = entry.Title ?? snapshot.StoreId ?? snapshot.InstanceId;
        if (snapshot.State == XboxInstallState.Paused)
        {
            // The snap-down line is written once; SnappedDownFrom is cleared after it.
            if (tracker.SnappedDownFrom is { } before && snapshot.TotalBytes > 0)
            {
                Logger.Instance.Log($"{Tag} '{title}' paused {snapshot.Percent:0.0}% " +
                    $"({XboxPackageOperations.FormatSize(snapshot.StreamedBytes)}), was showing " +
                    $"{before * 100.0 / snapshot.TotalBytes:0.0}% ({XboxPackageOperations.FormatSize(before)}); snapped down");
                tracker.SnappedDownFrom = null;
            }
            else Logger.Instance.Log($"{Tag} '{title}' paused {snapshot.Percent:0.0}%");
            return;
        }
        if (!snapshot.HasProgress)
        {
            // A reading without a size is logged only until the entry has been announced once.
            if (entry.Announced) return;
            entry.Announced = true;
            Logger.Instance.Log($"{Tag} '{title}' productId={snapshot.StoreId ?? "?"} state={snapshot.State} (no size yet)");
            return;
        }
        entry.Announced = true;
        Logger.Instance.Log($"{Tag} '{title}' productId={snapshot.StoreId ?? "?"} state={snapshot.State} " +
            $"{XboxPackageOperations.FormatSize(snapshot.StreamedBytes)}/{XboxPackageOperations.FormatSize(snapshot.TotalBytes)} " +
            $"({snapshot.Percent:0.0}%) rate={XboxPackageOperations.FormatSize((long)tracker.BytesPerSecond)}/s");
    }

    private static void UseOwnedRow(Entry entry, OwnedGame owned)
    {
        entry.Owned = owned;
        // A blank catalog title never overwrites a known one; the poster wins over the icon for
        // art.
        entry.Title = string.IsNullOrWhiteSpace(owned.Title) ? entry.Title : owned.Title;
        entry.ArtUrl = owned.PosterUrl ?? owned.IconUrl ?? entry.ArtUrl;
        // The owned row fills Pfn and ProductId only when they are still unknown.
        entry.Pfn ??= owned.ProviderGameId;
        entry.ProductId ??= owned.StoreProductId;
    }

    /// Once per install: who this is in the library. The checkpoint carries the store's content
    /// id, the downloads list keys Xbox titles by store product id.
    private static void Resolve(Entry entry, XboxInstallSnapshot snapshot)
    {
        try
        {
            // With the test file, a key such as "x|pfn|Title" gives the family and title directly;
            // without a third part the family is also the title.
            var parts = snapshot.InstanceId.Split('|');
            if (FakeSourcePath != null && parts.Length >= 2)
            {
                entry.Pfn = parts[1];
                entry.Title = parts.Length >= 3 ? parts[2] : parts[1];
                return;
            }
            var pfn = PfnForContentId(ContentIdOf(snapshot.InstanceId));
            // A failed mapping lookup keeps a family already known.
            entry.Pfn = pfn ?? entry.Pfn;
            pfn = entry.Pfn;
            var owned = DatabaseHelper.GetOwnedGamesIndexed(null).Values
                .FirstOrDefault(o => o.Provider == StoreProvider.Xbox
                    && ((snapshot.StoreId != null && string.Equals(o.StoreProductId, snapshot.StoreId, StringComparison.OrdinalIgnoreCase))
                        || (pfn != null && string.Equals(o.ProviderGameId, pfn, StringComparison.OrdinalIgnoreCase))));
            if (owned == null)
            {
                // Each unmatched store id is logged once per process.
                if (snapshot.StoreId != null && UnmatchedLogged.Add(snapshot.StoreId))
                    Logger.Instance.Log($"[XboxInstallProgress] unmatched checkpoint storeId={snapshot.StoreId}");
                return;
            }
            UseOwnedRow(entry, owned);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[XboxInstallProgress] could not resolve a checkpoint: " + ex.Message);
        }
    }

    /// The content id after the last '#' of the checkpoint key, or null.
    private static string? ContentIdOf(string instanceId)
    {
        var sharp = instanceId.LastIndexOf('#');
        // A key with no '#' or ending in '#' has no content id, so "a#b" gives "b" and "a#" gives
        // null.
        return sharp < 0 || sharp + 1 >= instanceId.Length ? null : instanceId[(sharp + 1)..];
    }

    /// The package that answers to the store content id, or null if none does. Found through
    /// the mapping under GamingServices\Store\ContentId.
    private static string? PfnForContentId(string? contentId)
    {
        // Under the test file no mapping is read, and the content id lookup always returns null.
        if (contentId == null || FakeSourcePath != null) return null;
        try
        {
            using var map = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\GamingServices\Store\ContentId");
            if (map == null) return null;
            foreach (var pfn in map.GetValueNames())
            {
                if (string.IsNullOrEmpty(pfn)) continue;
                if (map.GetValue(pfn) is string cid && string.Equals(cid, contentId, StringComparison.OrdinalIgnoreCase))
                    return pfn;
            }
        }
        catch { }
        return null;
    }

    /// The package watcher saw this package finish installing.
    private static void OnPackageInstallCompleted(string pfn)
    {
        string? chunkedLog = null;
        lock (Gate)
        {
            // The package is recorded before any entry exists for it, so a later vanish can still
            // be decided as completed.
            CompletedPfns.Add(pfn);
            var entry = FindLocked(pfn, null);
            entry?.Tracker.MarkCatalogCompleted();
            // A package registered while its queue is still active is logged once as a chunked install.
            if (entry != null && !entry.ChunkedLogged)
            {
                var item = ToItem(entry, DateTime.UtcNow);
                // A package registered while its queue still reads as active is logged once as a
                // chunked install.
                if (ChunkedInstall.QueueIsActive(item.State))
                {
                    entry.ChunkedLogged = true;
                    chunkedLog = ChunkedInstall.RegisteredMidDownloadLine(item.Title ?? pfn, item.Percent);
                }
            }
        }
        if (chunkedLog != null) Logger.Instance.Log(Tag + " " + chunkedLog);
        // Refresh runs outside the lock to let the ending be decided now rather than on the next
        // change.
        Refresh();
    }

    /// The live installs for the download page, with the catalog's art.
    public static IReadOnlyList<XboxInstallProgressItem> Snapshot()
    {
        var now = DateTime.UtcNow;
        lock (Gate)
            return Entries.Values.Where(e => e.Title != null)
                .OrderBy(e => e.Tracker.FirstSeenUtc)
                .Select(e => ToItem(e, now))
                .ToList();
    }

    /// The package's current install state, for a game's own page. Null when nothing is installing.
    public static XboxInstallProgressItem? ForPackage(string pfn)
    {
        if (string.IsNullOrEmpty(pfn)) return null;
        var now = DateTime.UtcNow;
        lock (Gate)
        {
            var entry = Entries.Values.FirstOrDefault(e => string.Equals(e.Pfn, pfn, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : ToItem(entry, now);
        }
    }

    /// A title's state looked up by the store's product id instead of its package family.
    public static XboxInstallProgressItem? ForProduct(string? productId)
    {
        if (string.IsNullOrEmpty(productId)) return null;
        var now = DateTime.UtcNow;
        lock (Gate)
        {
            var entry = Entries.Values.FirstOrDefault(e => string.Equals(e.ProductId, productId, StringComparison.OrdinalIgnoreCase)
                                                           || string.Equals(e.Tracker.Last.StoreId, productId, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : ToItem(entry, now);
        }
    }

    /// Product ids by PackageFamilyName, as attached queue items paired them.
    private static readonly Dictionary<string, string> KeyPairs = new(StringComparer.OrdinalIgnoreCase);

    public static string? ProductIdForPackage(string pfn)
    {
        if (string.IsNullOrEmpty(pfn)) return null;
        lock (Gate) { return KeyPairs.TryGetValue(pfn, out var productId) ? productId : null; }
    }

    private static void RememberKeyPairLocked(Entry entry)
    {
        var pfn = entry.Pfn;
        if (pfn is not { Length: > 0 }) return;
        var productId = entry.ProductId;
        if (productId is not { Length: > 0 }) return;
        KeyPairs[pfn] = productId;
    }

    /// <summary>
    /// With no product id given, the one paired with the package family by an attached item is
    /// used.
    /// </summary>
    public static bool QueueIsActive(string? pfn, string? productId = null)
        => ChunkedInstall.QueueIsActive(For(pfn, productId ?? ProductIdForPackage(pfn))?.State);

    /// A live Xbox install by package family first, then by product id. Null when nothing is running.
    public static XboxInstallProgressItem? For(string? pfn, string? productId)
        => ForPackage(pfn) ?? ForProduct(productId);

    private static XboxInstallProgressItem ToItem(Entry entry, DateTime now)
    {
        // For a vanished entry with no item, time stops at the vanish, so the bar does not run on
        // while the ending is pending.
        if (entry.VanishedUtc is { } vanished && entry.Item == null)
            now = vanished;
        // A vanished install without a queue item is shown as it was when it vanished.
        return Build(entry, now);
    }

    private static XboxInstallProgressItem Build(Entry entry, DateTime now)
    {
        var key = entry.CheckpointInstanceId ?? entry.Tracker.Last.InstanceId;
        var productId = entry.ProductId ?? entry.Tracker.Last.StoreId;
        return new XboxInstallProgressItem(
            key, productId, entry.Pfn, entry.Title, entry.ArtUrl,
            entry.Failed ? XboxInstallState.Failed : entry.Tracker.Last.State,
            entry.Tracker.PercentAt(now), entry.Tracker.BytesAt(now),
            entry.Tracker.Last.TotalBytes, entry.Tracker.FirstSeenUtc, entry.Owned,
            entry.Origin, entry.Tracker.Last.QueueOrder);
    }

    private static void UpdateTimer()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        // Posted to the dispatcher so the timer is created, started and stopped on the UI thread;
        // without an application nothing runs.
        dispatcher.InvokeAsync(() =>
        {
            bool active;
            lock (Gate)
                active = Entries.Values.Any(e => e.VanishedUtc == null && e.Tracker.Last.State == XboxInstallState.Downloading);
            if (active && _uiTimer == null)
            {
                _uiTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _uiTimer.Tick += (_, _) => Changed?.Invoke();
                _uiTimer.Start();
            }
            else if (!active && _uiTimer != null)
            {
                _uiTimer.Stop();
                _uiTimer = null;
            }
        });
    }

    private static void RaiseChanged()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        // Changed is always raised on the UI thread, even when called from the notification or
        // poll threads.
        dispatcher.InvokeAsync(() => Changed?.Invoke());
    }

    private sealed class Entry
    {
        public required XboxInstallProgressTracker Tracker { get; init; }
        public string? Pfn { get; set; }
        public string? Title { get; set; }
        public string? ArtUrl { get; set; }
        public string? ProductId { get; set; }
        public DateTime? VanishedUtc { get; set; }
        /// Whether the title has already been written to the log.
        public bool Announced { get; set; }
        public OwnedGame? Owned { get; set; }
        /// Where this install came from ("started-here", "re-attached", or the checkpoint's origin).
        public string? Origin { get; set; }
        /// The install ended in an error; it no longer reads as running.
        public bool Failed { get; set; }
        /// The error the failed status named.
        public int FailedError { get; set; }
        /// The chunked-install line has been logged for this install.
        public bool ChunkedLogged { get; set; }

        /// The install item the store handed this process, if any. Held so its status and
        /// completion events keep coming; null once only the checkpoint is left.
        public AppInstallItem? Item { get; set; }
        /// The queue item's last reading and when it last changed.
        public XboxInstallSnapshot? ItemLast { get; set; }
        public DateTime? ItemLastDataUtc { get; set; }
        public int ItemEvents { get; set; }
        /// The queue item answered Completed or Canceled, or left the queue.
        public bool ItemEnded { get; set; }
        /// The newest checkpoint reading, with the key the record was found under.
        public XboxInstallSnapshot? Checkpoint { get; set; }
        public string? CheckpointInstanceId { get; set; }
        /// The checkpoint, rather than the queue item, carries this entry's bar right now.
        public bool CheckpointDriving { get; set; }
        public XboxInstallState? LoggedState { get; set; }
        /// <summary>
        /// -1 means no band has been logged yet, so the first reading with progress is always
        /// logged.
        /// </summary>
        public int LoggedDecile { get; set; } = -1;

        /// The source this entry's bar is currently driven by.
        public ProgressSource Source =>
            Item != null && !CheckpointDriving ? ProgressSource.Queue : ProgressSource.Checkpoint;

        public string Name => Title ?? ProductId ?? Pfn ?? "?";
    }
}
