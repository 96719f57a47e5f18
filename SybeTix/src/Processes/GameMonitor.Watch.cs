using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Managers;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Processes
{
    /// <summary>
    /// Watches one launched game: finds its process, follows launcher handoffs, reports its exit.
    /// The launch overlay calls StartMonitoring after it has started the game, and CancelMonitoring
    /// on a user cancel. GameFound and GameExited are raised on the UI thread; CurrentGame stays set
    /// while GameExited is raised. The game's session row (play time, last played) is opened when it is
    /// found and closed before GameExited.
    /// </summary>
    public sealed partial class GameMonitor
    {
        private static readonly Lazy<GameMonitor> _instance = new Lazy<GameMonitor>(() => new GameMonitor());
        public static GameMonitor Instance => _instance.Value;

        /// <summary>How long a launch may search before the watch gives up.</summary>
        public static readonly TimeSpan LaunchTimeout = TimeSpan.FromSeconds(120);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        public event EventHandler GameStarted;
        public event EventHandler<GameFoundEventArgs> GameFound;
        public event EventHandler<GameExitedEventArgs> GameExited;
        public event EventHandler<MonitoringCancelledEventArgs> MonitoringCancelled;
        /// <summary>Each poll while the found game runs, on the monitor's thread.</summary>
        public event EventHandler MonitorTick;

        private readonly LaunchSession _session = new LaunchSession();
        private readonly object _gate = new object();
        private CancellationTokenSource _cts;
        private volatile bool _running;
        private volatile ProcessExitWatch _exitWatch;
        private Game _watchedGame;
        private DateTime _launchedAt;
        private Process _started;
        // The open GameSessions row of this launch; 0 when none.
        private long _sessionRow;
        private GameProcessChoice.FrameSwitchWatch _frames = new GameProcessChoice.FrameSwitchWatch();

        private GameMonitor() { }

        public Game CurrentGame { get; private set; }

        public int CurrentGameWhId => CurrentGame?.whId ?? 0;

        /// <summary>The found game process, or -1 before one is found.</summary>
        public int CurrentGamePid => _session.DetectedPid;

        /// <summary>True from StartMonitoring until the session ends.</summary>
        public bool MonitoringStarted() => _running;

        public GameActivity ActivityFor(Game game)
        {
            bool current = game != null && Same(game, CurrentGame);
            bool watched = game != null && Same(game, _watchedGame);
            GameActivity activity = _session.ActivityFor(current, _running, watched);
            // Started becomes Running once the found process has an exit watch on it.
            return activity == GameActivity.Started && _exitWatch != null ? GameActivity.Running : activity;
        }

        private static bool Same(Game a, Game b)
            => b != null && GameIdentityRule.Same(ReferenceEquals(a, b),
                   new GameIdentityRule.Ids(a.whId, a.dbId, a.LibrarySource, a.gameId),
                   new GameIdentityRule.Ids(b.whId, b.dbId, b.LibrarySource, b.gameId));

        /// <summary>
        /// Starts watching <paramref name="game"/>, which the caller has just launched.
        /// <paramref name="started"/> is the process the launch returned, when there is one.
        /// </summary>
        public void StartMonitoring(Game game, Process started = null)
        {
            if (game == null) return;
            CancellationTokenSource cts;
            lock (_gate)
            {
                _cts?.Cancel();
                _cts = cts = new CancellationTokenSource();
                DisposeWatch();
                EndWatchLocked("new launch");
                CurrentGame = game;
                _started = started;
                _launchedAt = DateTime.Now;
                // A row an earlier launch left open is swept as an orphan when this one opens its own.
                Interlocked.Exchange(ref _sessionRow, 0);
                _frames = new GameProcessChoice.FrameSwitchWatch();
                _session.Begin();
                _running = true;
            }
            AppStatusManager.AppStatus = AppStatusManager.GameState.StartGame;
            Logger.Instance.Log($"[GameMonitor] monitoring '{game.Title}' whId={game.whId} source={game.LibrarySource} started pid={(started == null ? "none" : SafePid(started).ToString())}");
            GameStarted?.Invoke(this, EventArgs.Empty);
            _ = Task.Run(() => WatchAsync(game, cts.Token));
        }

        /// <summary>
        /// The user's cancel. A running game is asked to close (the session ends when it exits);
        /// otherwise the session ends now and the post-cancel watch catches a late start.
        /// </summary>
        public void CancelMonitoring()
        {
            Game game = CurrentGame;
            CancelRoute route = LaunchSession.RouteCancel(_running && _cts != null && !_cts.IsCancellationRequested,
                                                           _session.Ended, game != null);
            Logger.Instance.Log($"[GameMonitor] cancel for '{game?.Title}' -> {route}");
            if (route == CancelRoute.Nothing || game == null) return;

            int pid = _session.DetectedPid;
            if (route == CancelRoute.EvaluateNow && _session.CancelFindsGame(false) && pid > 0)
            {
                string line = _session.CancelWithClose(pid);
                if (line != null)
                {
                    Logger.Instance.Log(line);
                    _ = Task.Run(() => CloseAndReport(pid, caseA: true));
                }
                return;
            }

            lock (_gate)
            {
                _cts?.Cancel();
                _cts = null;
            }
            EndSession(LaunchSession.Cancelled, game, raiseExited: false);
            string watchLine = _session.StartPostCancelWatch(false, DateTime.Now, game.Title);
            if (watchLine == null) return;
            Logger.Instance.Log(watchLine);
            lock (_gate) _watchedGame = game;
            var cts = new CancellationTokenSource();
            lock (_gate) _cts = cts;
            _ = Task.Run(() => PostCancelWatchAsync(game, cts.Token));
        }

        private async Task WatchAsync(Game game, CancellationToken ct)
        {
            try
            {
                Process last = null;
                while (!ct.IsCancellationRequested)
                {
                    Process found = FindGameProcess(game, out Process candidate);
                    if (candidate != null) last = candidate;
                    if (found != null)
                    {
                        await TrackAsync(game, found, ct);
                        return;
                    }
                    if (DateTime.Now - _launchedAt >= LaunchTimeout)
                    {
                        Logger.Instance.Log($"[GameMonitor] '{game.Title}' not found within {LaunchTimeout.TotalSeconds:0} s");
                        EndSession(LaunchSession.Timeout, game, raiseExited: false);
                        MonitoringCancelled?.Invoke(this, new MonitoringCancelledEventArgs(last));
                        return;
                    }
                    await Task.Delay(PollInterval, ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[GameMonitor] watch failed: {ex.Message}");
                EndSession(LaunchSession.Failed, game, raiseExited: true);
            }
        }

        /// <summary>
        /// Follows the found process, its handoffs and frame switches, until the game is gone. A
        /// process that exits with no successor is searched again for the re-search window, unless
        /// it drew the game's frames or a cancel asked it to close.
        /// </summary>
        private async Task TrackAsync(Game game, Process process, CancellationToken ct)
        {
            int pid = SafePid(process);
            string name = SafeName(process);
            int handoffs = 0;
            bool announce = true;
            while (!ct.IsCancellationRequested)
            {
                bool isNew = _session.TryFind(pid, out string researchEnded);
                if (researchEnded != null) Logger.Instance.Log(researchEnded);
                if (!isNew) Logger.Instance.Log(LaunchSession.DuplicateFindLine(pid));

                var failures = new List<string>();
                ProcessExitWatch watch = ProcessExitWatch.Open(process, pid, failures, out bool alreadyExited);
                foreach (string f in failures) Logger.Instance.Log($"[GameMonitor] exit watch for {pid}: {f}");
                if (watch == null && !alreadyExited)
                {
                    // No probe can observe the exit, so the game is taken as gone.
                    EndSession(LaunchSession.Failed, game, raiseExited: true);
                    return;
                }
                // Set before GameFound, so a listener asking ActivityFor sees the game running.
                _exitWatch = watch;
                if (isNew && announce && watch != null)
                {
                    AppStatusManager.AppStatus = AppStatusManager.GameState.Running;
                    Logger.Instance.Log($"[GameMonitor] '{game.Title}' found pid={pid} ({name})");
                    if (Interlocked.Read(ref _sessionRow) == 0) OpenSessionRow(game);
                    int foundPid = pid;
                    OnUiThread(() => GameFound?.Invoke(this, new GameFoundEventArgs(foundPid)));
                }
                announce = true;
                Process switchTo = null;
                while (watch != null && !watch.HasExited && switchTo == null)
                {
                    MonitorTick?.Invoke(this, EventArgs.Empty);
                    switchTo = FrameSwitch(game, pid);
                    if (switchTo == null) await Task.Delay(PollInterval, ct);
                }
                DisposeWatch();
                if (switchTo != null)
                {
                    // RTSS sees the launch drawing in another process: the watch moves, the session goes on.
                    Logger.Instance.Log(GameProcessChoice.SwitchLine(pid, name, SafePid(switchTo), SafeName(switchTo), _frames.Switches));
                    process = switchTo;
                    pid = SafePid(switchTo);
                    name = SafeName(switchTo);
                    announce = false;
                    continue;
                }

                // A launcher may hand the game on to another process before it exits.
                if (handoffs >= GameHandoff.MaxPerSession)
                {
                    Logger.Instance.Log(GameHandoff.CapLine(pid));
                    break;
                }
                GameHandoff.Successor? next = GameHandoff.Pick(Candidates(), pid, Environment.ProcessId,
                    AppContext.BaseDirectory, InstallRoots(game), game.PackageFamilyId, game.LibrarySource == "Xbox", out int examined);
                if (next != null)
                {
                    try { process = Process.GetProcessById(next.Value.Pid); }
                    catch (ArgumentException) { Logger.Instance.Log(GameHandoff.DroppedLine(next.Value, true)); next = null; }
                }
                if (next == null)
                {
                    Logger.Instance.Log(GameHandoff.NothingLine(pid, name, examined));
                    if (_frames.IsLatched(pid) || _session.CloseRequestedOnCancel) break;
                    Process again = null;
                    int found = await ResearchAsync(_session, pid,
                        () => (again = FindGameProcess(game, out _)) == null ? -1 : SafePid(again),
                        () => DateTime.Now, () => Task.Delay(PollInterval, ct));
                    if (found <= 0) break;
                    process = again;
                    pid = found;
                    name = SafeName(again);
                    continue;
                }
                handoffs++;
                Logger.Instance.Log(GameHandoff.HandoffLine(pid, name, next.Value, "open"));
                pid = next.Value.Pid;
                name = next.Value.Name;
            }
            if (!ct.IsCancellationRequested)
                EndSession(LaunchSession.Exited, game, raiseExited: true);
        }

        /// <summary>
        /// One sample of RTSS's hooked apps: the process to move to once another process of this
        /// launch has drawn frames for <see cref="GameProcessChoice.FrameSwitchWatch.SamplesNeeded"/>
        /// samples while the tracked one drew none; null otherwise.
        /// </summary>
        private Process FrameSwitch(Game game, int pid)
        {
            if (_frames.Exhausted) return null;
            var apps = RTSSController.Instance.GetHookableApps()
                .Select(a => new GameProcessChoice.RtssApp(a.ProcessId, a.Name, (uint)a.InstantaneousFrameTime.Ticks, (uint)a.InstantaneousFrames))
                .ToList();
            if (apps.Count == 0) return null;
            List<string> roots = InstallRoots(game);
            int? to = _frames.Observe(pid, apps, Array.Empty<string>(), p => Origin(p, roots));
            if (to is not int target) return null;
            try { return Process.GetProcessById(target); }
            catch (ArgumentException)
            {
                Logger.Instance.Log(GameProcessChoice.SwitchDroppedLine(target, apps.First(a => a.Pid == target).Name, "exited"));
                return null;
            }
        }

        /// <summary>Where a process drawing frames comes from: before the launch, this launch (its folder or the started process's tree), or elsewhere.</summary>
        private GameProcessChoice.Origin Origin(int pid, List<string> roots)
        {
            try
            {
                using Process p = Process.GetProcessById(pid);
                if (!StartedAfterLaunch(p)) return GameProcessChoice.Origin.PreExisting;
            }
            catch (ArgumentException) { return GameProcessChoice.Origin.Unrelated; }
            Process started = _started;
            bool sameLaunch = GameProcessChoice.InsideInstallFolder(ImagePath(pid), roots)
                || (started != null && Util.Power.SystemPowerNotifications.ProcessTree(SafePid(started)).Contains(pid));
            return sameLaunch ? GameProcessChoice.Origin.SameLaunch : GameProcessChoice.Origin.Unrelated;
        }

        /// <summary>After a cancel: a game that still appears is closed or attached.</summary>
        private async Task PostCancelWatchAsync(Game game, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && !_session.WatchElapsed(DateTime.Now))
                {
                    Process found = FindGameProcess(game, out _);
                    if (found != null)
                    {
                        int pid = SafePid(found);
                        LaunchSession.WatchMatch? match = _session.MatchDuringWatch(pid);
                        if (match is { } m)
                        {
                            if (m.Line != null) Logger.Instance.Log(m.Line);
                            if (m.Action == PostCancelAction.Ended)
                            {
                                lock (_gate) { CurrentGame = game; _watchedGame = null; _running = true; }
                                await TrackAsync(game, found, ct);
                                return;
                            }
                            if (m.RequestClose) await CloseAndReport(pid, caseA: false);
                        }
                    }
                    await Task.Delay(PollInterval, ct);
                }
            }
            catch (OperationCanceledException) { }
            lock (_gate) EndWatchLocked(ct.IsCancellationRequested ? "replaced" : "window elapsed");
        }

        private async Task CloseAndReport(int pid, bool caseA)
        {
            var sw = Stopwatch.StartNew();
            bool exited = false;
            try
            {
                using Process p = Process.GetProcessById(pid);
                p.CloseMainWindow();
                exited = await Task.Run(() => p.WaitForExit((int)LaunchSession.CloseWait.TotalMilliseconds));
            }
            catch (ArgumentException) { exited = true; }
            catch (Exception ex) { Logger.Instance.LogError($"[GameMonitor] close pid={pid}: {ex.Message}"); }
            Logger.Instance.Log(LaunchSession.CloseOutcomeLine(pid, exited, sw.ElapsedMilliseconds, caseA));
        }

        private void EndSession(string reason, Game game, bool raiseExited)
        {
            string line = _session.End(reason);
            DisposeWatch();
            _running = false;
            if (line == null) return;
            Logger.Instance.Log(line);
            AppStatusManager.AppStatus = AppStatusManager.GameState.NoActiveGame;
            long? played = CloseSessionRow(game, null);
            if (raiseExited)
            {
                OnUiThread(() =>
                {
                    if (played is long seconds)
                    {
                        game.TimePlayed += TimeSpan.FromSeconds(seconds);
                        game.LastPlayed = DateTime.Now;
                    }
                    GameExited?.Invoke(this, new GameExitedEventArgs());
                });
                lock (_gate) if (ReferenceEquals(CurrentGame, game)) CurrentGame = null;
            }
        }

        /// <summary>
        /// ObdaVel is closing: the session row of a game still playing ends now (reason app-closing)
        /// with its play time, so the next start finds nothing left open.
        /// </summary>
        public void AppClosing() => CloseSessionRow(CurrentGame, GameSessionRules.ReasonAppClosing);

        private void OpenSessionRow(Game game)
        {
            try { Interlocked.Exchange(ref _sessionRow, DatabaseHelper.StartGameSession(game.dbId, game.whId, Unix(DateTime.Now))); }
            catch (Exception ex) { Logger.Instance.LogError($"[GameMonitor] session row for '{game.Title}' not opened: {ex.Message}"); }
        }

        /// <summary>The seconds the launch's open row added to the game, or null when none was open.</summary>
        private long? CloseSessionRow(Game game, string reason)
        {
            long row = Interlocked.Exchange(ref _sessionRow, 0);
            if (row <= 0 || game == null) return null;
            try { return DatabaseHelper.EndGameSession(row, game.dbId, game.whId, Unix(_launchedAt), Unix(DateTime.Now), reason); }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[GameMonitor] session row {row} of '{game.Title}' not closed: {ex.Message}");
                return null;
            }
        }

        private static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeSeconds();

        /// <summary>
        /// Runs <paramref name="raise"/> on the UI thread and waits for it: the listeners touch bound
        /// collections and read CurrentGame, which is cleared only after GameExited has returned.
        /// </summary>
        private static void OnUiThread(Action raise)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) raise();
            else dispatcher.Invoke(raise);
        }

        private void EndWatchLocked(string how)
        {
            string line = _session.EndWatch(how);
            if (line != null) Logger.Instance.Log(line);
            _watchedGame = null;
        }

        private void DisposeWatch()
        {
            _exitWatch?.Dispose();
            _exitWatch = null;
        }

        // -----------------------------------------------------------------------------------------
        // Finding the game's process
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// The game's process: the started process itself when the launch options say so, else the
        /// one chosen among it and its children; one that belongs to the game by package or install
        /// folder and shows a window, largest first; else the best-scoring new window by title. <paramref name="candidate"/> is the last plausible one.
        /// </summary>
        private Process FindGameProcess(Game game, out Process candidate)
        {
            candidate = null;
            var options = LaunchOptionsCodec.Decode(game.Path ?? string.Empty);
            Process started = _started;
            List<string> roots = InstallRoots(game);
            if (started != null && !HasExited(started))
            {
                if (options.TreatLaunchedAsGame) return started;
                Process chosen = FromStarted(game, started, roots, options.ExePath);
                if (chosen != null) return chosen;
            }

            int ownPid = Environment.ProcessId;
            var belonging = new List<Process>();
            var fresh = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                int pid = SafePid(p);
                if (pid == ownPid || pid <= 4) continue;
                string name = SafeName(p);
                if (GameProcessChoice.IsHelper(name) || GameProcessIdentity.IsStoreHelper(name)) continue;
                string image = ImagePath(pid);
                string pfn = PackageFamily(pid);
                if (GameProcessIdentity.Belongs(image, name, pfn, roots, game.PackageFamilyId)
                    || GameProcessIdentity.AcceptLauncherNamedProcess(game.LibrarySource, pfn, game.PackageFamilyId, SafeWorkingSet(p)))
                    belonging.Add(p);
                else if (StartedAfterLaunch(p))
                    fresh.Add(p);
            }

            Process best = belonging.OrderByDescending(SafeWorkingSet).FirstOrDefault(HasWindow);
            candidate = best ?? belonging.FirstOrDefault();
            if (best != null) return best;
            if (roots.Count > 0 && !options.TrackSpawnedGame) return null;

            // Nothing to match by folder or package (a protocol launch): rank the windows opened
            // since the launch by the game's title.
            var excluded = new List<string>(GameProcessChoice.Helpers);
            excluded.AddRange(GameProcessIdentity.StoreHelpers);
            Process scored = GameProcessScorer.FindBestCandidate(fresh, game.Title ?? string.Empty, excluded);
            candidate ??= scored;
            return scored;
        }

        /// <summary>
        /// The game among the process the launch returned and its children (<see cref="PickFromStarted"/>);
        /// null while nothing is chosen.
        /// </summary>
        private Process FromStarted(Game game, Process started, List<string> roots, string gamePath)
        {
            int startedPid = SafePid(started);
            var excluded = new List<string>(GameProcessIdentity.StoreHelpers);
            var children = new List<GameProcessChoice.Child>();
            foreach (int pid in Util.Power.SystemPowerNotifications.ProcessTree(startedPid).Skip(1))
            {
                try
                {
                    using Process p = Process.GetProcessById(pid);
                    if (!StartedAfterLaunch(p)) continue;
                    children.Add(new GameProcessChoice.Child(pid, SafeName(p), SafeWorkingSet(p),
                        GameProcessScorer.CalculateScore(p, game.Title ?? string.Empty, excluded),
                        GameProcessChoice.InsideInstallFolder(ImagePath(pid), roots)));
                }
                catch (ArgumentException) { }
            }
            TimeSpan since = DateTime.Now - _launchedAt;
            int chosen = PickFromStarted(startedPid, ImagePath(startedPid), HasWindow(started), gamePath, roots, children, since,
                out GameProcessChoice.ChildReason reason);
            if (chosen < 0 && reason == GameProcessChoice.ChildReason.WaitingForStarted)
                Logger.Instance.Log(GameProcessChoice.ChildWaitLine(startedPid, children.Count(c => !GameProcessChoice.IsHelper(c.Name)), since));
            if (chosen < 0) return null;
            if (chosen == startedPid) return started;
            try { return Process.GetProcessById(chosen); }
            catch (ArgumentException) { return null; }
        }

        private static List<string> InstallRoots(Game game)
        {
            var roots = new List<string>();
            if (!string.IsNullOrWhiteSpace(game.InstallFolder)) roots.Add(game.InstallFolder);
            string exe = LaunchOptionsCodec.Decode(game.Path ?? string.Empty).ExePath;
            try
            {
                if (!string.IsNullOrWhiteSpace(exe) && System.IO.Path.IsPathFullyQualified(exe))
                {
                    string dir = System.IO.Path.GetDirectoryName(exe);
                    if (!string.IsNullOrEmpty(dir) && !roots.Contains(dir, StringComparer.OrdinalIgnoreCase)) roots.Add(dir);
                }
            }
            catch (ArgumentException) { }
            return roots;
        }

        private IEnumerable<GameHandoff.Candidate> Candidates()
        {
            foreach (Process p in Process.GetProcesses())
            {
                int pid = SafePid(p);
                yield return new GameHandoff.Candidate(pid, SafeName(p), ImagePath(pid), PackageFamily(pid),
                    false, false, HasWindow(p));
            }
        }

        private bool StartedAfterLaunch(Process p)
        {
            try { return p.StartTime >= _launchedAt; }
            catch { return false; }
        }

        private static bool HasWindow(Process p)
        {
            try { return p.MainWindowHandle != IntPtr.Zero; }
            catch { return false; }
        }

        private static bool HasExited(Process p)
        {
            try { return p.HasExited; }
            catch { return true; }
        }

        private static int SafePid(Process p)
        {
            try { return p.Id; } catch { return -1; }
        }

        private static string SafeName(Process p)
        {
            try { return p.ProcessName; } catch { return string.Empty; }
        }

        private static long SafeWorkingSet(Process p)
        {
            try { return p.WorkingSet64; } catch { return 0; }
        }

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPackageFamilyName(IntPtr process, ref uint length, StringBuilder name);

        /// <summary>The process's image path, or empty when it cannot be read.</summary>
        private static string ImagePath(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return string.Empty;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : string.Empty;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>The package family of a packaged process; empty for a desktop one.</summary>
        private static string PackageFamily(int pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return string.Empty;
            try
            {
                uint length = 256;
                var sb = new StringBuilder((int)length);
                return GetPackageFamilyName(h, ref length, sb) == 0 ? sb.ToString() : string.Empty;
            }
            finally { CloseHandle(h); }
        }
    }
}
