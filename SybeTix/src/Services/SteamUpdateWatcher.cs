using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Services.Steam;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Services
{
    /// <summary>
    /// Steam install/update state feed for the Gamepads install badge.
    /// Watches every discovered Steam library's steamapps folder for
    /// appmanifest_*.acf create/change/delete/rename; a 300ms per-appId debounce (5s
    /// with backoff if a manifest changes >20 times in 60s) collapses Steam's bursty
    /// writes, and a settle timer re-reads each manifest once more after the writes stop.
    /// StateFlags are read via the shared ACF parser (with retry-on-IOException
    /// because Steam can hold its write lock). A 3s live poll re-reads every appId
    /// currently in a live (downloading/updating) state.
    /// OnResume recreates the watchers and runs a full rescan (FileSystemWatcher can
    /// die across sleep). Edge state is published as SteamGameUpdateStatus via the
    /// GameUpdateStateChanged event.
    /// </summary>
    public sealed class SteamUpdateWatcher : IDisposable
    {
        /// <summary>
        /// Created only by Start and kept for the watcher's lifetime, so repeated Start calls share
        /// one live-poll timer.
        /// </summary>
        private Timer _livePoll;
        private bool _disposed;

        /// <summary>
        /// Normal per-appId debounce. Each filesystem event restarts it, so a burst of writes
        /// yields one read 300ms after the last event.
        /// </summary>
        private const int DebounceMs = 300;
        /// <summary>
        /// Added on top of the current debounce to time the forced settle re-read, e.g. 300 + 1500
        /// = 1800ms, or 6500ms once backed off.
        /// </summary>
        private const int SettleReadMs = 1500;
        private const int LivePollMs = 3000;
        /// <summary>
        /// Debounce used instead of DebounceMs once an appId passes RateMax published edges inside
        /// one RateWindowMs window.
        /// </summary>
        private const int BackoffMs = 5000;
        private const int RateWindowMs = 60_000;
        private const int RateMax = 20;
        /// <summary>
        /// TryWaitForFile, TryRead and ResolveInstallFolder all use this retry shape. At most 5
        /// sleeps of 120ms, so roughly 600ms before giving up.
        /// </summary>
        private const int ReadRetries = 5;
        private const int ReadBackoffMs = 120;

        // INSTALL-SETTLE nudge: coalesces the library refresh requested once a fresh
        // install's game folder is on disk.
        private Timer _nudgeTimer;
        private const int NudgeDebounceMs = 750;

        // Steam ACF StateFlag bit constants (SDK EAppState).
        private const int F_UpdateRequired = 0x00000002; // 2
        private const int F_FullyInstalled = 0x00000004; // 4
        private const int F_UpdateQueued = 0x00000008; // 8
        private const int F_FilesMissing = 0x00000020; // 32
        private const int F_FilesCorrupt = 0x00000080; // 0x80 (128)
        private const int F_UpdateRunning = 0x00000100; // 256 / 0x100
        private const int F_UpdatePaused = 0x00000200; // 512 / 0x200
        private const int F_UpdateStarted = 0x00000400; // 1024 / 0x400
        private const int F_Uninstalling = 0x00000800; // 2048 / 0x800


        // Instance
        private static readonly Lazy<SteamUpdateWatcher> _instance = new Lazy<SteamUpdateWatcher>(() => new SteamUpdateWatcher());
        public static SteamUpdateWatcher Instance => _instance.Value;

        /// <summary>Raised on the watcher thread on every per-game state edge.</summary>
        public event Action<SteamGameUpdateStatus> GameUpdateStateChanged;

        /// <summary>
        /// Raised (coalesced) when a fresh install's game folder appears on disk, so the
        /// library re-enumerates. Raised only on the FullyInstalled edge, never on every
        /// per-appid state change.
        /// </summary>
        public event Action LibraryRefreshRequested;

        // Private members
        private readonly string _tag = "SteamUpdateWatcher";
        private readonly GameScanner _scanner = new GameScanner(rescanAllDevices: true);
        private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SteamGameUpdateStatus> _states = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _mtime = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Timer> _debounce = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Timer> _settle = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _dirOf = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _unreadable = new(StringComparer.OrdinalIgnoreCase);
        // per-appId rate guard: (windowStartTicks, changes, debounceMs or 0)
        private readonly Dictionary<string, (long startTicks, int count, int debounceMs)> _rate = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new();
        /// <summary>
        /// Install-folder wait: 1 + 2 + 4 + 8 + 16 = 31s in total before SettleAndNudgeAsync stops
        /// waiting.
        /// </summary>
        private static readonly int[] SettleBackoffMs = { 1000, 2000, 4000, 8000, 16000 }; // ~31s horizon
        /// <summary>
        /// Group 1 is the appId digits, e.g. "appmanifest_440.acf" gives "440". Any other file name
        /// is ignored.
        /// </summary>
        private static readonly Regex AppIdFromName = new(@"^appmanifest_(\d+)\.acf$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // ---------------- construction ----------------

        private SteamUpdateWatcher()
        {
        }

        // ---------------- public api ----------------

        /// <summary>Snapshot of the last published state per appId (for consumers that missed a raise).</summary>
        public IReadOnlyList<SteamGameUpdateStatus> Snapshot()
        {
            lock (_lock)
                return _states.Values.ToList();
        }

        /// <summary>Build watchers for every discovered Steam library; safe to call repeatedly.</summary>
        public void Start()
        {
            // Watchers must be registered before the scan, because ScanAllAndPublish only walks
            // the libraries in _watchers.
            RefreshWatchers();
            // Initial full scan off-thread so startup never blocks on manifest reads.
            _ = Task.Run(() => ScanAllAndPublish(forgetMtime: false));

            // The null check keeps repeated Start calls from stacking extra 3s poll timers.
            if (_livePoll == null)
                _livePoll = new Timer(_ => PollLiveManifests(), null, LivePollMs, LivePollMs);
        }

        /// <summary>
        /// Sync FileSystemWatchers with the current discovered library set; called by
        /// the caller whenever library discovery changes (new/dropped drive library).
        /// </summary>
        public void RefreshWatchers()
        {
            if (_disposed)
                return;
            try
            {
                // Discovery and existence checks run outside the lock. Only the dictionary edit
                // below is locked.
                List<string> libs = _scanner.GetSteamLibraryPaths().Where(Directory.Exists).ToList();
                HashSet<string> wanted = new(libs, StringComparer.OrdinalIgnoreCase);

                lock (_lock)
                {
                    // drop watchers for libraries that vanished
                    foreach (KeyValuePair<string, FileSystemWatcher> w in _watchers.ToList())
                        if (!wanted.Contains(w.Key) || !Directory.Exists(w.Key))
                        {
                            try
                            {
                                w.Value.EnableRaisingEvents = false;
                                w.Value.Dispose();
                            }
                            catch { }
                            _watchers.Remove(w.Key);
                            Logger.Instance.Log($"[{_tag}] library removed from watch set: {w.Key}");
                        }

                    // add watchers for new libraries
                    foreach (string lib in libs)
                    {
                        if (_watchers.ContainsKey(lib))
                            continue;
                        // A library that cannot be watched is skipped without being recorded, so a
                        // later RefreshWatchers call tries it again.
                        FileSystemWatcher fsw = CreateWatcher(lib);
                        if (fsw == null)
                            continue;
                        _watchers[lib] = fsw;
                        Logger.Instance.Log($"[{_tag}] library added to watch set: {lib}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] RefreshWatchers: {ex.Message}");
            }
        }

        /// <summary>
        /// Suspend/resume: kill stale watchers, drop per-appId mtime memory so the
        /// first event evaluates, and run a full off-thread rescan.
        /// </summary>
        public void OnResume()
        {
            Logger.Instance.Log($"[{_tag}] OnResume - recreating watchers + full rescan");
            lock (_lock)
            {
                // Every watcher is disposed and the map cleared, so the RefreshWatchers call below
                // recreates all of them rather than keeping ones that may have died during sleep.
                foreach (KeyValuePair<string, FileSystemWatcher> w in _watchers.ToList())
                {
                    try
                    {
                        w.Value.EnableRaisingEvents = false;
                        w.Value.Dispose();
                    }
                    catch { }
                }
                _watchers.Clear();
            }

            RefreshWatchers();
            // forgetMtime clears the mtime memory, so every manifest is re-read even if it was not
            // written while suspended.
            _ = Task.Run(() => ScanAllAndPublish(forgetMtime: true));
        }

        // ---------------- watchers ----------------

        private FileSystemWatcher CreateWatcher(string dir)
        {
            try
            {
                FileSystemWatcher fsw = new FileSystemWatcher(dir)
                {
                    Filter = "appmanifest_*.acf",
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false
                };
                fsw.Changed += OnFsEvent;
                fsw.Created += OnFsEvent;
                fsw.Deleted += OnFsEvent;
                fsw.Renamed += OnFsRenamed;
                fsw.Error += OnFsError;
                fsw.EnableRaisingEvents = true;
                return fsw;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"[{_tag}] could not watch {dir}: {ex.Message}");
                return null;
            }
        }

        private void OnFsEvent(object sender, FileSystemEventArgs e)
            => ScheduleFor(e.Name, e.FullPath);

        private void OnFsRenamed(object sender, RenamedEventArgs e)
            => ScheduleFor(e.Name, e.FullPath);

        private void OnFsError(object sender, ErrorEventArgs e)
        {
            Logger.Instance.Log($"[{_tag}] FileSystemWatcher.Error ({e.GetException()?.Message}) — re-evaluating watch set");
            // RefreshWatchers only replaces entries whose library vanished. A library still
            // present keeps its existing watcher object.
            RefreshWatchers();
        }

        private void ScheduleFor(string fileName, string fullPath)
        {
            if (string.IsNullOrEmpty(fileName))
                return;
            Match m = AppIdFromName.Match(fileName);
            if (!m.Success)
                return;
            string appId = m.Groups[1].Value;
            string dir = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(dir))
                return;

            lock (_lock)
            {
                // Remembering the folder per appId lets the live poll re-read the manifest without
                // a new filesystem event.
                _dirOf[appId] = dir;
                // Uses the backed-off debounce while the rate guard has one set for this appId,
                // otherwise the 300ms default.
                int debounceMs = _rate.TryGetValue(appId, out (long startTicks, int count, int debounceMs) r) && r.debounceMs > 0
                    ? r.debounceMs
                    : DebounceMs;

                if (_debounce.TryGetValue(appId, out Timer timer))
                {
                    // Sliding debounce: a further event pushes the pending read out again instead
                    // of queuing another one.
                    timer.Change(debounceMs, Timeout.Infinite);
                }
                else
                {
                    _debounce[appId] = new Timer(_ => ProcessAppId(appId, dir), null, debounceMs, Timeout.Infinite);
                }

                // Settle timer, independent of the debounce timer: re-reads the manifest
                // ~1.5s after its last write even when the mtime is unchanged, in case the
                // debounced read caught Steam mid-write.
                int settleMs = Math.Max(debounceMs, 0) + SettleReadMs;
                if (_settle.TryGetValue(appId, out Timer settle))
                {
                    settle.Change(settleMs, Timeout.Infinite);
                }
                else
                {
                    _settle[appId] = new Timer(_ => ProcessAppId(appId, dir, forced: true), null, settleMs, Timeout.Infinite);
                }
            }
        }

        private void PollLiveManifests()
        {
            if (_disposed)
                return;

            List<(string appId, string dir)> live;
            // The list is copied under the lock and processed outside it, because ProcessAppId
            // sleeps on retries and takes the lock itself.
            lock (_lock)
            {
                live = _states.Values
                    .Where(s => IsLiveState(s.State))
                    .Select(s => (appId: s.AppId, dir: _dirOf.TryGetValue(s.AppId, out string d) ? d : null))
                    .Where(x => x.dir != null)
                    .Select(x => (x.appId, x.dir))
                    .ToList();
            }

            foreach ((string appId, string dir) in live)
            {
                try
                {
                    // forced bypasses the mtime gate, since a download in progress can change
                    // state without the poll seeing a new mtime.
                    ProcessAppId(appId, dir, forced: true);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[{_tag}] live poll for {appId}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Only these states are re-polled every 3s. Installed, None and other settled states rely
        /// on filesystem events.
        /// </summary>
        private static bool IsLiveState(GameUpdateState state)
            => state is GameUpdateState.Downloading or GameUpdateState.Updating or GameUpdateState.Paused or GameUpdateState.Staging;

        private void ProcessAppId(string appId, string dir, bool sweep = false, bool forced = false)
        {
            try
            {
                string path = Path.Combine(dir, "appmanifest_" + appId + ".acf");
                lock (_lock)
                    _dirOf[appId] = dir;

                // A missing manifest, after roughly 600ms of retries, is treated as an uninstall
                // and published as state None with an empty name.
                if (!TryWaitForFile(path))
                {
                    // manifest deleted (uninstall) - publish no state, forget its mtime
                    PublishIfChanged(new SteamGameUpdateStatus(appId, string.Empty, GameUpdateState.None, 0,
                        null, 0, DateTime.UtcNow, null, null, null, null));
                    lock (_lock)
                        _mtime.Remove(path);
                    return;
                }

                // Gate on file mtime: skip only when it is unchanged since the last
                // evaluation, and remember it on every read that evaluates.
                DateTime mtimeUtc = File.GetLastWriteTimeUtc(path);
                lock (_lock)
                {
                    // Forced callers (settle timer, live poll) re-evaluate even when mtime is unchanged.
                    if (!forced && _mtime.TryGetValue(path, out DateTime seen) && seen == mtimeUtc)
                        return; // mtime unchanged - nothing new on disk
                    _mtime[path] = mtimeUtc;
                }

                if (!TryRead(path, out SteamManifestData data) || data == null)
                {
                    bool firstFailure;
                    // _unreadable makes the log fire once per run of failures. A successful read
                    // below clears it.
                    lock (_lock)
                        firstFailure = _unreadable.Add(appId);
                    if (firstFailure)
                        Logger.Instance.Log($"[{_tag}] appid {appId} manifest unreadable after {ReadRetries} tries; no state published (logged once)");
                    return;
                }
                lock (_lock)
                    _unreadable.Remove(appId); // recovered - a later failure is news, log it again

                int flags = data.StateFlags;
                SteamGameUpdateStatus previous;
                lock (_lock)
                    _states.TryGetValue(appId, out previous);

                // No-reading guard: ignore frames Steam writes without a usable download
                // reading (see SteamStateFlags.IsNoReading).
                if (previous != null && SteamStateFlags.IsNoReading(previous.BytesToDownload, flags, data.BytesToDownload))
                {
                    if (sweep)
                        Logger.Instance.Log($"[{_tag}] sweep appid {appId} zeros-with-1026 ignored (no reading)");
                    return;
                }

                SteamGameUpdateStatus status = new SteamGameUpdateStatus(
                    AppId: appId,
                    Name: data.Name,
                    State: MapState(flags),
                    StateFlags: flags,
                    BytesToDownload: data.BytesToDownload,
                    BuildId: data.BuildId,
                    ChangedAtUtc: DateTime.UtcNow,
                    BytesDownloaded: data.BytesDownloaded,
                    BytesToStage: data.BytesToStage,
                    BytesStaged: data.BytesStaged,
                    SizeOnDisk: data.SizeOnDisk);

                bool changed = PublishIfChanged(status,
                    sweep ? (raise => Logger.Instance.Log($"[{_tag}] sweep appid {appId} state={status.State} raised={raise.ToString().ToLowerInvariant()}")) : null);

                // A FullyInstalled edge: the manifest can flip before the game folder is on
                // disk, so wait for the folder before asking the library to refresh.
                if (changed && status.State == GameUpdateState.FullyInstalled && (flags & F_FullyInstalled) != 0)
                    _ = SettleAndNudgeAsync(appId, dir);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] ProcessAppId({appId}): {ex.Message}");
            }
            finally
            {
                // Only the debounce timer is disposed here, so the next event creates a fresh one.
                // This runs for every caller, including sweep, settle and poll reads.
                lock (_lock)
                {
                    if (_debounce.TryGetValue(appId, out Timer t))
                    {
                        t.Dispose();
                        _debounce.Remove(appId);
                    }
                }
            }
        }

        /// <summary>
        /// Publish when state, bytesToDownload or StateFlags changed; a first observation
        /// in the FullyInstalled state is not an edge. Returns true when the edge was
        /// emitted (and counts toward the rate guard). An optional announce callback runs
        /// after the edge is recorded but BEFORE the event is raised, so sweep-only lines
        /// land ahead of subscriber logging.
        /// </summary>
        private bool PublishIfChanged(SteamGameUpdateStatus status, Action<bool> announce = null)
        {
            bool changed;
            SteamGameUpdateStatus previous;
            lock (_lock)
            {
                _states.TryGetValue(status.AppId, out previous);
                // A first sighting already FullyInstalled is not an edge, so a startup or resume
                // scan of an installed library raises nothing and never nudges a refresh.
                changed = previous == null
                    ? status.State != GameUpdateState.FullyInstalled
                    : previous.State != status.State
                    || previous.BytesToDownload != status.BytesToDownload
                    || previous.StateFlags != status.StateFlags;

                // Published edges count toward the per-appId rate guard.
                _states[status.AppId] = status;
                if (changed)
                    BumpRate(status.AppId);
            }

            if (changed)
                LogTransition(previous, status);

            // announce runs outside the lock and before the event is raised, so the sweep log line
            // comes ahead of subscriber logging.
            announce?.Invoke(changed);

            if (changed)
                GameUpdateStateChanged?.Invoke(status);

            return changed;
        }

        /// <summary>
        /// Logs every published edge; all publish paths funnel through PublishIfChanged.
        /// </summary>
        private void LogTransition(SteamGameUpdateStatus previous, SteamGameUpdateStatus now)
        {
            string before = previous != null ? $"{previous.State}/{previous.StateFlags}" : "none";
            Logger.Instance.Log($"[{_tag}] appid {now.AppId} {before} -> {now.State}/{now.StateFlags} " +
                $"(0x{now.StateFlags:X}) paused={SteamStateFlags.IsPaused(now.StateFlags).ToString().ToLowerInvariant()} " +
                $"bytesToDownload={(now.BytesToDownload is > 0 ? "known" : "0")}");
        }

        private void BumpRate(string appId)
        {
            long now = DateTime.UtcNow.Ticks;
            // Fixed 60s window from the first counted edge. After the window expires the entry
            // resets to count 1 with debounce 0, which also lifts any backoff.
            if (_rate.TryGetValue(appId, out (long startTicks, int count, int debounceMs) r)
                && (now - r.startTicks) <= TimeSpan.FromMilliseconds(RateWindowMs).Ticks)
            {
                r.count++;
                // The 21st published edge inside one window switches this appId to a 5000ms
                // debounce, set once per window.
                if (r.count > RateMax && r.debounceMs == 0)
                {
                    r.debounceMs = BackoffMs;
                    Logger.Instance.Log($"[{_tag}] appid {appId} exceeded {RateMax} changes/60s — debounce backed off to {BackoffMs}ms");
                }
                _rate[appId] = r;
            }
            else
            {
                _rate[appId] = (now, 1, 0);
            }
        }

        // ---------------- install settle (INSTALL-SETTLE) ----------------

        /// <summary>
        /// Manifest flipped to FullyInstalled. Manifest writes can land before the game
        /// folder exists, so don't trust FullyInstalled alone: resolve the installed game
        /// folder from the .acf installdir and wait for IT to exist (1s, 2s, 4s, 8s, 16s
        /// backoff, ~31s horizon). If it exists we nudge the library refresh; if it never
        /// shows within the budget we give up WITHOUT nudging.
        /// </summary>
        private async Task SettleAndNudgeAsync(string appId, string dir)
        {
            try
            {
                // Folder resolution re-reads the .acf, because state publishing keeps no
                // installdir.
                string installFolder = ResolveInstallFolder(appId, dir);
                if (string.IsNullOrEmpty(installFolder))
                {
                    Logger.Instance.Log($"[{_tag}] INSTALL-SETTLE appid {appId} - could not resolve install folder from .acf; not nudging.");
                    return;
                }

                if (Directory.Exists(installFolder))
                {
                    Logger.Instance.Log($"[{_tag}] INSTALL-SETTLE appid {appId} - folder present on first check ({installFolder}) - nudging refresh.");
                    RequestNudge();
                    return;
                }

                Stopwatch sw = Stopwatch.StartNew();
                foreach (int backoff in SettleBackoffMs)
                {
                    await Task.Delay(backoff);
                    if (Directory.Exists(installFolder))
                    {
                        Logger.Instance.Log($"[{_tag}] INSTALL-SETTLE appid {appId} - folder appeared after {sw.ElapsedMilliseconds}ms ({installFolder}) - nudging refresh.");
                        RequestNudge();
                        return;
                    }
                }

                // Reaching here means none of the five checks found the folder, so no refresh
                // nudge is requested.
                Logger.Instance.LogError($"[{_tag}] INSTALL-SETTLE appid {appId} - folder still absent after {sw.ElapsedMilliseconds}ms (~30s), giving up ({installFolder}); MainWindow focus refresh remains the backstop.");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] SettleAndNudgeAsync({appId}): {ex.Message}");
            }
        }

        /// <summary>
        /// steamapps\common\&lt;installdir&gt; from the appid's .acf installdir (same
        /// retry-on-IOException read discipline as ProcessAppId, so safe to call while
        /// Steam holds its manifest write lock). dir is the watched steamapps folder.
        /// </summary>
        private static string ResolveInstallFolder(string appId, string dir)
        {
            string path = Path.Combine(dir, "appmanifest_" + appId + ".acf");
            for (int attempt = 0; attempt < ReadRetries; attempt++)
            {
                try
                {
                    SteamManifestData m = SteamManifestData.FromText(File.ReadAllText(path));
                    string installDir = m?.InstallDir ?? string.Empty;
                    // An empty or absent installdir yields null, which the caller treats as "do
                    // not nudge". Otherwise the result is <dir>\common\<installdir>.
                    return string.IsNullOrEmpty(installDir) ? null : Path.Combine(dir, "common", installDir);
                }
                catch (IOException)
                {
                    Thread.Sleep(ReadBackoffMs);
                }
                catch (Exception)
                {
                    // Only IOException is retried. Any other failure, such as a parse error, gives
                    // up immediately.
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Debounced (750ms, sliding) nudge timer, mirrors the _debounce/_settle timer
        /// shape: first request arms it, subsequent requests inside the window just push
        /// the due time out, so a burst of install edges produces one refresh.
        /// </summary>
        private void RequestNudge()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
                // The first request arms a one-shot timer. Later requests inside 750ms push it
                // out, so several installs finishing together produce one LibraryRefreshRequested.
                if (_nudgeTimer == null)
                {
                    _nudgeTimer = new Timer(_ => FireNudge(), null, NudgeDebounceMs, Timeout.Infinite);
                    return;
                }
                _nudgeTimer.Change(NudgeDebounceMs, Timeout.Infinite);
            }
        }

        private void FireNudge()
        {
            Logger.Instance.Log($"[{_tag}] INSTALL-SETTLE - firing coalesced library refresh nudge.");
            LibraryRefreshRequested?.Invoke();
        }

        // ---------------- scans ----------------

        private void ScanAllAndPublish(bool forgetMtime)
        {
            try
            {
                List<string> dirs;
                lock (_lock)
                {
                    dirs = _watchers.Keys.ToList();
                    // The mtime memory is cleared under the same lock as the directory snapshot,
                    // so the sweep below evaluates every manifest.
                    if (forgetMtime)
                        _mtime.Clear(); // resume: re-evaluate every manifest
                }
                foreach (string d in dirs)
                {
                    string[] files;
                    try
                    {
                        files = Directory.GetFiles(d, "appmanifest_*.acf");
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (string f in files)
                    {
                        Match m = AppIdFromName.Match(Path.GetFileName(f));
                        if (!m.Success)
                            continue;
                        // Not forced, so the mtime gate still applies unless forgetMtime cleared
                        // it. sweep only adds log lines.
                        ProcessAppId(m.Groups[1].Value, d, sweep: true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] ScanAllAndPublish: {ex.Message}");
            }
        }

        // ---------------- manifest reading (retry on IOException) ----------------

        private static bool TryWaitForFile(string path)
        {
            for (int attempt = 0; attempt < ReadRetries; attempt++)
            {
                if (File.Exists(path))
                    return true;
                Thread.Sleep(ReadBackoffMs);
            }
            // One last check after the final sleep, so a manifest written during that sleep still
            // counts as present.
            return File.Exists(path);
        }

        private static bool TryRead(string path, out SteamManifestData manifest)
        {
            manifest = null;
            for (int attempt = 0; attempt < ReadRetries; attempt++)
            {
                try
                {
                    manifest = SteamManifestData.FromText(File.ReadAllText(path));
                    // A null parse result counts as unreadable without further retries.
                    return manifest != null;
                }
                catch (IOException)
                {
                    Thread.Sleep(ReadBackoffMs); // Steam holding its write lock
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        // ---------------- state mapping (Steam SDK EAppState) ----------------

        /// <summary>Map raw ACF StateFlags to the coarse GameUpdateState. Delegates to SteamStateFlags.</summary>
        private static GameUpdateState MapState(int flags) => SteamStateFlags.Map(flags);

        public void Dispose()
        {
            if (_disposed)
                return;
            // The flag is set before the lock, so PollLiveManifests and RefreshWatchers see it and
            // return early while teardown is under way.
            _disposed = true;
            lock (_lock)
            {
                foreach (FileSystemWatcher w in _watchers.Values)
                {
                    try
                    {
                        w.Dispose();
                    }
                    catch { }
                }
                _watchers.Clear();
                foreach (Timer t in _debounce.Values)
                {
                    try
                    {
                        t.Dispose();
                    }
                    catch { }
                }
                _debounce.Clear();
                foreach (Timer t in _settle.Values)
                {
                    try
                    {
                        t.Dispose();
                    }
                    catch { }
                }
                _settle.Clear();
                try
                {
                    _livePoll?.Dispose();
                }
                catch { }
                _livePoll = null;
                try
                {
                    _nudgeTimer?.Dispose();
                }
                catch { }
                _nudgeTimer = null;
            }
        }
    }
}
