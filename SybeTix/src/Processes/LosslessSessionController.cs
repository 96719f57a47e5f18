using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRITEZA.PlatformControl.Lossless;
using BRITEZA.PlatformControl.Models;
using BRITEZA.PlatformControl.Settings;
using BRITEZA.PlatformControl.Settings.Profiles;
using ObdaVel.Notifications;
using SybeTix.Util;
using NativeMethods = SybeTix.Util.NativeMethods;
using WpfApplication = System.Windows.Application;

namespace SybeTix.Processes
{
    /// <summary>
    /// ObdaVel's Lossless Scaling session on top of the embedded engine
    /// (<see cref="LosslessManager"/>). It decides WHEN a session runs;
    /// <see cref="LosslessViewComposer"/> composes what the overlay shows of it.
    ///
    /// Two switches govern the session: the profile's <c>Lossless</c> block (WHAT) and the
    /// EnabledLossless toggle (WHETHER). A ObdaVel exit stops the engine.
    ///
    ///   * Game launch - <see cref="RequestStart"/> and <see cref="MarkProfileApplied"/>: automatic start once the game window is ready
    ///   * Pad - <see cref="ApplyFromWidget"/>: reapply or stop a live session, start one for the game window, or store the request
    ///   * Profile revert - <see cref="ReapplyAfterRevert"/>: follows the restored block or toggle
    ///   * Display change - <see cref="ReapplyAfterDisplayChange"/>: reapplies the configuration the engine runs
    /// </summary>
    internal sealed class LosslessSessionController
    {
        public static LosslessSessionController Instance { get; } = new LosslessSessionController();

        const string _tag = "LosslessSession";

        private const int WindowWaitSeconds = 30;
        private const int WindowReadySamples = 3;
        private const int WindowReadyIntervalMs = 250;
        private const double WindowReadyMinFraction = 0.5;
        private const int WindowReadyCapSeconds = 10;
        private const double WatchFullFraction = 0.9;
        private const int WatchNoisePx = 16;
        private const int WatchMaxRestarts = 3;
        public const int StopBatchBudgetMs = 11000;

        private LosslessSessionController() { }

        // ===== Session state =====

        private readonly object _stateLock = new();
        private readonly object _opGate = new();

        private int _generation;          // bumped on a new session and on exit
        private int _gamePid = -1;        // the pid a session targets
        private int _startedPid = -1;     // pid StartFor succeeded for
        private string _gameTitle = "";   // process file name, for logs
        private bool _profileApplied;     // profile switch ran to completion for this session
        private bool _startRequested;     // a game launch asked for an automatic start
        private DateTime _waitingSince = DateTime.MinValue;

        private LosslessScalingSettings? _appliedConfig;   // the config the current session applied
        private volatile bool _engineTouched;           // engine start/reapply/stop ran, so the early work ended
        private long _engineOpSeq;   // bumped under _opGate each time an explicit engine operation is in flight; an automatic start skips when it moved
        private volatile bool _pollState;               // engine live, session type armed, not exiting

        // ===== Window-watch state (game focus exit/re-entry) =====
        private sealed class WindowWatch
        {
            public WindowWatch(int generation, int pid, DateTime armedAt)
            {
                Generation = generation;
                Pid = pid;
                ArmedAt = armedAt;
            }
            public int Generation { get; }
            public int Pid { get; }
            public DateTime ArmedAt { get; }
            public nint Root { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int Restarts { get; set; }
            public bool RestartInFlight { get; set; }
            public bool DeferredForMeasurement { get; set; }
            public long CallbacksAtBaseline { get; set; }
            // RestartFor came back Unknown: the watch keeps polling past its duration for a confirming callback.
            public bool Unconfirmed { get; set; }
            public DateTime UnconfirmedSince { get; set; }
            public long CallbacksAtUnknown { get; set; }
            public int WindowsAtUnknown { get; set; }
        }

        private WindowWatch? _watch;
        private bool _captureWindowOpen;         // a measured session is open: game launch ... game exit/quit
        private string? _lastViewJson;           // canonical string of the last view pushed to the runtime layer
        private bool _measuring;                 // a game measurement is running: Game launch .. Game exit/quit
        private bool _measureRequiresLs;         // effective profile asked for Lossless at the start
        private string? _disruption;             // first disruption in the measurement, null while there is none
        // ===== settings page push rate limiter =====
        private readonly object _pushLock = new();
        private DateTime _lastPushAt = DateTime.MinValue;

        private Action? _reloadWidget;
        private static readonly TimeSpan MinPushInterval = TimeSpan.FromSeconds(2);
        private readonly object _viewGate = new();

        /// <summary>
        /// The window watch's budget, counted from arming; it also ends at the restart cap.
        /// An unconfirmed watch gets the same budget from the Unknown answer.
        /// </summary>
        private static readonly TimeSpan WatchDuration = TimeSpan.FromMinutes(5);

        const string SupersededOutcome = "Superseded";

        /// <summary>Registers the widget reload trigger.</summary>
        public void Attach(Action reloadWidget) => _reloadWidget = reloadWidget;

        public int CurrentGeneration { get { lock (_stateLock) return _generation; } }

        // ===== Session lifecycle hooks =====

        /// <summary>Arms a new session for a process that just appeared matching the profile.</summary>
        public void BeginSession(string title)
        {
            lock (_stateLock)
            {
                _generation++;
                _profileApplied = false;
                _startRequested = false;
                _gamePid = -1;
                _startedPid = -1;
                _gameTitle = title ?? "";
                _waitingSince = DateTime.MinValue;
                _watch = null;
            }

            _pollState = false;
        }

        /// <summary>
        /// Push the no-session Lossless view once at startup, so the overlay has a view
        /// even before any game launches.
        /// </summary>
        public void InitializeForView()
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var inited = LosslessManager.EnsureInitialized();
                var avail = LosslessManager.GetAvailability();
                
                var logInit = Logger.Instance;
                logInit.Log($"[{_tag}] - InitializeForView - ok:{inited} availability:'{(avail.IsAvailable ? "available" : avail.Reason)}' in {sw.ElapsedMilliseconds}ms");
                PublishView(reload: true);
            }
            catch (Exception ex) { Logger.Instance.LogError($"[LosslessSession] - InitializeForView - {ex.Message}"); }
        }
        /// <summary>
        /// The session waits for this. The profile switch must have had its chance
        /// first, otherwise a same-tick window would race the layer it is about to alter.
        /// </summary>
        public void MarkProfileApplied(int generation)
        {
            lock (_stateLock)
            {
                if (generation != _generation) return;

                _profileApplied = true;
                
            }
            TryDispatchStart();
            PublishView(reload: true);
        }

        /// <summary>
        /// A game launch requests an automatic start for its process. A process Lossless
        /// already scales is not claimed again, so the claim compares pids.
        /// </summary>
        public void RequestStart(Process? game)
        {
            if (game == null) return;

            int pid;
            try { pid = game.Id; }
            catch { return; }

            lock (_stateLock)
            {
                if (pid == _startedPid) return; // Lossless already scaling this very process
                _gamePid = pid;
                _startRequested = true;
                _waitingSince = DateTime.MinValue;
            }

            TryDispatchStart();
        }

        /// <summary>
        /// Per monitor tick: dispatches a pending start, pushes the view, checks the
        /// measurement and the window watch.
        /// </summary>
        public void OnMonitorTick()
        {
            
            try
            {
                TryDispatchStart();
                PublishViewIfChanged();
                CheckMeasuredSession();
                CheckWindowWatch();
            }
            catch (Exception ex) { Logger.Instance.LogError($"[LosslessSession] - OnMonitorTick - {ex.Message}"); }
        }

        /// <summary>
        /// Profile switch or its revert changed only a Lossless block, with no game launch yet:
        /// the request must follow the profile layer, not outlive it.
        /// </summary>
        public void CancelPending(string why)
        {
            bool had;
            lock (_stateLock)
            {
                _generation++;
                had = _startRequested;
                _startRequested = false;
                _gamePid = -1;
            }

            if (had) Logger.Instance.Log($"[{_tag}] - CancelPending - pending start dropped ({why})");
            
        }

        /// <summary>ObdaVel exit: the game falls back to its own scaling.</summary>
        public void StopForExit()
        {
            try
            {
                lock (_stateLock)
                {
                    _generation++;
                    _startRequested = false;
                    _gamePid = -1;
                    _startedPid = -1;
                    _watch = null;
                }
                if (!_engineTouched) return;
                var sw = Stopwatch.StartNew();
                bool ok;
                lock (_opGate)
                {
                    _pollState = false;
                    ok = LosslessManager.Stop();
                    if (ok)
                        lock (_stateLock) _appliedConfig = null;
                }
                Logger.Instance.Log($"[{_tag}] - StopForExit - ok:{ok} in {sw.ElapsedMilliseconds}ms");
                PublishView(reload: true);

            }
            catch (Exception ex) { Logger.Instance.LogError($"[LosslessSession] - StopForExit - {ex.Message}"); }
        }

       

        /// <summary>
        /// Applies the pad's Lossless settings and toggle: reapplies or stops a live session,
        /// starts one for the game window, or stores the request.
        /// </summary>
        public string ApplyFromWidget(LosslessScalingSettings config, bool enabled, out string decision,
                                      out bool engineOp)
        {
            var outcome = ApplyFromWidgetCore(config, enabled, StartOrigin.LosslessApply,
                                              expectedGeneration: null, out decision, out engineOp,
                                              out var gateWaitMs);
            decision = $"{decision} (engine gate wait {gateWaitMs}ms)";
            if (outcome != "NoChange")
                NoteDisruption($"widget apply during the measurement ({outcome}: {decision})");
            return outcome;
        }

        private string ApplyFromWidgetCore(LosslessScalingSettings config, bool enabled, StartOrigin origin,
                                           int? expectedGeneration, out string decision,
                                           out bool engineOp, out long engineGateWaitMs)
        {
            engineOp = false;
            // The pad is the user's control, never gated by what the profile says: with a live
            // engine the request is reapplied or the session stopped; without one it is stored,
            // or a session is started for the game window.

            int generation, pid;
            long engineOpSeqSnapshot;
            var sw = Stopwatch.StartNew();
            // The decision and the engine call share one critical section, so the live/requested
            // reading cannot go stale before the reapply or stop acts on it.
            lock (_opGate)
            {
                engineGateWaitMs = sw.ElapsedMilliseconds;
                // Only revert-driven calls pass a generation; a pad call never supersedes, since
                // the user's action applies to whatever session is current.
                if (expectedGeneration is int gen && gen != CurrentGeneration)
                {
                    decision = "superseded (game exited or a new launch began)";
                    return SupersededOutcome;
                }
                var state = LosslessManager.GetState();
                // A suspended session counts as live: it is reapplied or stopped, never started a
                // second time.
                var live = state.IsScaling || state.IsSuspended;
                var requested = IsRequested(enabled, config);
                var sw2 = Stopwatch.StartNew();

                if (live && requested)
                {
                    // Pad adjustment during a live session
                    _engineTouched = true;
                    engineOp = true;
                    Interlocked.Increment(ref _engineOpSeq);
                    var result = LosslessManager.ReapplyPending(config);
                    // RejectedSameConfig still means the engine runs this block, so the recorded
                    // applied config is updated just as for Applied; other results keep the
                    // previous record.
                    if (result == LosslessReapplyResult.Applied || result == LosslessReapplyResult.RejectedSameConfig)
                        lock (_stateLock) _appliedConfig = LosslessViewComposer.CloneBlock(config);
                    decision = $"live session, LS requested -> ReapplyPending={result} in {sw2.ElapsedMilliseconds}ms";
                    return result.ToString();
                }

                if (live)
                {
                    engineOp = true;
                    Interlocked.Increment(ref _engineOpSeq);
                    var ok = LosslessManager.Stop();
                    if (ok) lock (_stateLock) _appliedConfig = null;
                    // STOPPED, not "queued": the engine is not scaling while this game runs.
                    decision = $"live session, LS not requested ({Describe(enabled, config)}) -> Stop ok:{ok} in {sw2.ElapsedMilliseconds}ms";
                    // A successful stop reports "Rescaled" because the outcome string is what
                    // triggers NoteDisruption and the caller's handling; only NoChange skips both.
                    return ok ? "Rescaled" : "Failed";
                }

                if (!requested)
                {
                    // Nothing live and nothing asked for: the request just becomes stored state, the
                    // engine stays untouched.
                    decision = $"no session, LS not requested ({Describe(enabled, config)}) -> stored only";
                    return "NoChange";
                }

                // No live session but LS is requested: start one for the claimed game's window.
                var (gameWindow, pidRead) = GameWindow();
                if (gameWindow == IntPtr.Zero)
                {
                    decision = $"no session, LS requested, no game window -> stored only, takes effect when scaling starts";
                    return "AppliedPending";
                }
                // The generation is captured while _opGate is still held, so StartAfterWindowReady
                // can detect any launch or exit that happens during the wait.
                lock (_stateLock)
                {
                    generation = _generation;
                }
                pid = pidRead;
                // Snapshot of the engine op counter, taken under _opGate, compared again after the
                // window wait.
                engineOpSeqSnapshot = Interlocked.Read(ref _engineOpSeq);
            }

            // Outside _opGate: the window wait must not hold the gate; the start takes it again
            // once the window is ready.
            return StartAfterWindowReady(origin, config, enabled, generation, engineOpSeqSnapshot, pid,
                out decision, out engineOp);
        }

        /// <summary>
        /// Waits for the window to reach its final size, then starts the engine - under the
        /// opGate, on a claim that is still standing, and only when no other engine operation
        /// ran during the wait.
        /// </summary>
        private string StartAfterWindowReady(StartOrigin origin, LosslessScalingSettings config, bool enabled,
            int generation, long opSeq, int pid, out string decision, out bool engineOp)
        {
            engineOp = false;
            string titleNow;
            lock (_stateLock) titleNow = _gameTitle;
            var label = OriginLabel(origin);
            var wait = WaitForWindowReadyAsync(generation, titleNow, pid, origin).GetAwaiter().GetResult();
            if (wait.Root == IntPtr.Zero)
            {
                decision = $"no session, LS requested ({label}), no usable game window after the wait ({wait.Outcome}, {wait.WaitedMs}ms, {wait.Samples} samples) -> stored only, takes effect when scaling starts";
                return "AppliedPending";
            }

            var sw = Stopwatch.StartNew();
            lock (_opGate)
            {
                var gateMs = sw.ElapsedMilliseconds;
                bool claimGone;
                // The claim is re-read under _opGate because the window wait ran without it; a new
                // launch or re-hunt during the wait moves the generation or the pid.
                lock (_stateLock) claimGone = generation != _generation || _gamePid != pid;
                if (claimGone)
                {
                    decision = $"no session, LS requested ({label}), superseded before the engine was called (game exited, re-hunted or a new launch began) -> stored only";
                    return "AppliedPending";
                }
                // The snapshot was taken under _opGate before the wait, so a pad apply, revert or
                // restart that reached the engine during the wait has moved it and its outcome
                // stands.
                if (Interlocked.Read(ref _engineOpSeq) != opSeq)
                {
                    // Another engine operation ran while this one waited - its outcome stands.
                    decision = $"no session, LS requested ({label}), another engine operation ran during the window wait: its outcome stands, this start skipped";
                    return "Failed";
                }
                // For a revert start, Effective is compared again here, since a second revert or a
                // pad change can land during the up-to-10s window wait.
                if (!RequestStillCurrent(origin, config, enabled, out var why))
                {
                    decision = $"no session ({label}), request no longer current after the window wait ({why}) -> not started";
                    return "NoChange";
                }
                _engineTouched = true;
                _pollState = true;
                engineOp = true;
                // The counter is bumped before the engine call, so an automatic start or watch
                // restart still waiting for its window stands down instead of overriding this
                // start.
                Interlocked.Increment(ref _engineOpSeq);
                var before = LosslessManager.GetState().CallbackCount;
                var ok = LosslessManager.StartFor(wait.Root, config);
                if (ok)
                {
                    lock (_stateLock)
                    {
                        _appliedConfig = LosslessViewComposer.CloneBlock(config);
                        _startedPid = pid;
                    }
                    ArmWindowWatch(generation, pid, wait.Root, origin, continuing: null, callbacksBeforeStart: before);
                }
                var elapsed = sw.ElapsedMilliseconds - gateMs;
                decision = $"no session, LS requested ({label}), window {wait.Outcome} after {wait.WaitedMs}ms, pid:{pid} hwnd:0x{wait.Root.ToInt64():X} -> StartFor ok:{ok} in {elapsed}ms (engine gate wait {gateMs}ms)";
                return ok ? "Rescaled" : "Failed";
            }
        }

        /// <summary>
        /// A start still stands after the window wait: the request asks for something, and -
        /// after a revert - <see cref="ProfileRuntime.Effective"/> still carries exactly the
        /// settings that dispatched it.
        /// </summary>
        private static bool RequestStillCurrent(StartOrigin origin, LosslessScalingSettings config, bool enabled,
                                                out string why)
        {
            why = "";
            if (!IsRequested(enabled, config))
            {
                why = $"the request asks for nothing ({Describe(enabled, config)})";
                return false;
            }
            if (origin != StartOrigin.Revert) return true;

            var eff = ProfileRuntime.Effective;
            var enabledNow = eff?.EnabledLossless ?? false;
            if (enabledNow != enabled || !LosslessViewComposer.SameBlock(eff?.LosslessScaling, config))
            {
                why = $"Effective moved during the wait, now {Describe(enabledNow, eff?.LosslessScaling)}";
                return false;
            }
            return true;
        }

        /// <summary>The root window of the claimed game process, with its pid.</summary>
        private (IntPtr Window, int Pid) GameWindow()
        {
            int pid;
            lock (_stateLock) pid = _gamePid;
            if (pid <= 0) return (IntPtr.Zero, pid);
            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.HasExited) return (IntPtr.Zero, pid);
                return (RootOf(p.MainWindowHandle), pid);
            }
            catch { return (IntPtr.Zero, pid); }
        }

        /// <summary>
        /// The profile revert changed the Lossless block or toggle: a live session follows it.
        /// </summary>
        public void ReapplyAfterRevert(LosslessScalingSettings before, bool enabledBefore,
                                              LosslessScalingSettings after, bool enabledAfter)
        {
            try
            {
                if (enabledBefore != enabledAfter)
                {
                    ApplyToggleAfterRevert(after, enabledAfter);
                    return;
                }

                if (LosslessViewComposer.SameBlock(before, after))
                {
                    Logger.Instance.Log("[LosslessSession] - ReapplyAfterRevert - Lossless unchanged by the revert: no rescale");
                    return;
                }

                if (!_engineTouched)
                {
                    Logger.Instance.Log("[LosslessSession] - ReapplyAfterRevert - Lossless changed but no session was started: nothing to rescale");
                    PublishView(reload: true);
                    return;
                }

                var state = LosslessManager.GetState();
                if (!state.IsScaling && !state.IsSuspended)
                {
                    // Nothing is scaled: the next start reads Effective.
                    Logger.Instance.Log("[LosslessSession] - ReapplyAfterRevert - Lossless changed but no live session: the next start reads Effective");
                    PublishView(reload: true);
                    return;
                }

                var generation = CurrentGeneration;
                _ = Task.Run(() =>
                {
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        string action;
                        lock (_opGate)
                        {
                            if (generation != CurrentGeneration)
                            {
                                Logger.Instance.Log("[LosslessSession] - ReapplyAfterRevert - superseded (game exited or a new launch began)");
                                return;
                            }
                            Interlocked.Increment(ref _engineOpSeq);
                            if (IsRequested(enabledAfter, after))
                            {
                                var result = LosslessManager.ReapplyPending(after);
                                if (result == LosslessReapplyResult.Applied ||
                                    result == LosslessReapplyResult.RejectedSameConfig)
                                {
                                    lock (_stateLock)
                                        _appliedConfig = LosslessViewComposer.CloneBlock(after);
                                }
                                action = $"ReapplyPending={result}";
                            }
                            else
                            {
                                var ok = LosslessManager.Stop();
                                if (ok)
                                    lock (_stateLock) _appliedConfig = null;
                                action = $"Stop ok:{ok}";
                            }
                        }
                        Logger.Instance.Log($"[{_tag}] - ReapplyAfterRevert - {action} ({Describe(enabledAfter, after)}) in {sw.ElapsedMilliseconds}ms");
                        if (!action.EndsWith("NoChange", StringComparison.Ordinal))
                            NoteDisruption($"revert to the profile during the measurement ({action})");
                        PublishView(reload: true);
                    }
                    catch (Exception ex) { Logger.Instance.LogError($"[LosslessSession] - ReapplyAfterRevert - {ex.Message}"); }
                });
            }
            catch (Exception ex) { Logger.Instance.LogError($"[LosslessSession] - ReapplyAfterRevert - {ex.Message}"); }
        }

        /// <summary>
        /// The revert changed whether Lossless should run at all: applied like a pad toggle,
        /// unless a new launch superseded it meanwhile.
        /// </summary>
        private void ApplyToggleAfterRevert(LosslessScalingSettings after, bool enabledAfter)
        {
            var generation = CurrentGeneration;
            _ = Task.Run(() =>
            {
                try
                {
                    var outcome = ApplyFromWidgetCore(after, enabledAfter, StartOrigin.Revert,
                        generation, out var decision, out var engineOp, out var gateWaitMs);
                    decision = $"{decision} (engine gate wait {gateWaitMs}ms)";
                    if (outcome == SupersededOutcome)
                    {
                        Logger.Instance.Log("[LosslessSession] - ReapplyAfterRevert - EnabledLossless change superseded (game exited or a new launch began)");
                        return;
                    }
                    Logger.Instance.Log($"[{_tag}] - ReapplyAfterRevert - EnabledLossless restored to {enabledAfter}: {outcome} - {decision}");
                    if (outcome != "NoChange")
                        NoteDisruption($"revert to the profile during the measurement ({outcome}: {decision})");
                    PublishView(reload: true);
                }
                catch (Exception ex) { Logger.Instance.LogError($"[LosslessSession] - ReapplyAfterRevert - {ex.Message}"); }
            });
        }

        /// <summary>
        /// A live session a display mode change may need to reapply to, with the generation
        /// it belongs to.
        /// </summary>
        public bool TryGetLiveSessionForDisplayChange(out int generation)
        {
            generation = 0;
            if (!_engineTouched) return false;
            var state = LosslessManager.GetState();
            if (!state.IsScaling && !state.IsSuspended) return false;
            generation = CurrentGeneration;
            return true;
        }

        public string ReapplyAfterDisplayChange(int generation, out string decision)
        {
            string outcome;
            lock (_opGate)
            {
                if (generation != CurrentGeneration)
                {
                    decision = "superseded while queued (game exited or a new launch began)";
                    return SupersededOutcome;
                }

                var state = LosslessManager.GetState();
                if (!state.IsScaling && !state.IsSuspended)
                {
                    decision = "no live session anymore: nothing to reapply";
                    return "Skipped";
                }

                LosslessScalingSettings? config;
                lock (_stateLock) config = _appliedConfig;
                if (config == null)
                {
                    decision = "live session but no applied configuration recorded: nothing to reapply";
                    return "Skipped";
                }

                Interlocked.Increment(ref _engineOpSeq);
                outcome = LosslessManager.ReapplyPending(config).ToString();
                decision = $"ReapplyPending with the configuration the engine runs ({Describe(config)})";
            }

            if (outcome != "NoChange")
                NoteDisruption($"display mode change during the measurement ({outcome})");
            PublishView(reload: true);
            return outcome;
        }

        /// <summary>
        /// Requested only by BOTH switches (see the class summary): the profile's Lossless
        /// block must ask for scaling, and the EnabledLossless toggle must be on.
        /// </summary>
        private static bool IsRequested(bool enabled, LosslessScalingSettings? s)
            => enabled && AsksForLossless(s);

        /// <summary>
        /// The block asks for Lossless scaling if it names a scaling type or a frame
        /// generation count. An empty <c>Lossless</c> block is NOT a request.
        /// </summary>
        private static bool AsksForLossless(LosslessScalingSettings? s)
        {
            if (s == null) return false;
            return s.ScalingType != LosslessScalingTypeValue.Off
                || s.FrameGeneration != 0;
        }

        private static string Describe(LosslessScalingSettings? s)
        {
            if (s == null) return "no Lossless block";
            return $"ScalingType={s.ScalingType} FrameGeneration={s.FrameGeneration}";
        }

        private static string Describe(bool enabled, LosslessScalingSettings? s)
            => $"EnabledLossless={enabled} {Describe(s)}";
        

        private void TryDispatchStart()
        {
            int generation;
            string title;
            int pid;

            lock (_stateLock)
            {
                // A start needs both the game-launch request and the completed profile switch;
                // whichever arrives second dispatches it, the first only records its flag.
                if (!_startRequested || !_profileApplied) return;
                pid = _gamePid;
                title = _gameTitle;
            }

            // The request is read from Effective on each attempt, so a block changed between
            // launch and window readiness is the one used.
            var eff = ProfileRuntime.Effective;
            // The request is the effective profile's Lossless block and toggle.
            var profileConfig = eff?.LosslessScaling;
            var requestedEnabled = eff?.EnabledLossless ?? false;
            if (!IsRequested(requestedEnabled, profileConfig))
            {
                // No request for this launch: the session is over without touching the engine.
                //
                // Claimed before the log line, so a later tick cannot write the line again.
                if (Claim(pid))
                    Logger.Instance.Log($"[{_tag}] - '{title}' has no Lossless request ({Describe(requestedEnabled, profileConfig)}): no engine session");
                return;
            }

            // A process is not a window: MainWindowHandle is zero until its window is up
            var hwnd = IntPtr.Zero;
            // exited is true while the process is alive and false once it is gone; the negative
            // naming is kept as written.
            bool exited = true;
            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.HasExited) exited = false;
                else hwnd = p.MainWindowHandle;
            }
            catch (ArgumentException) { exited = false; }
            catch { /* no rights on the process: keep waiting within the budget */ }

            if (!exited)
            {
                // Exited before its window was up: not started.
                if (Claim(pid))
                    Logger.Instance.Log($"[{_tag}] - '{title}' pid:{pid} exited before its window was up: not started");
                
                return;
            }

            // No main window yet: keep the request and retry on the next tick until the budget.
            if (hwnd == IntPtr.Zero)
            {
                bool retry = false, expired = false;
                lock (_stateLock)
                {
                    // The claim is re-checked under the lock: a new RequestStart or CancelPending
                    // between the first read and here owns the state now.
                    if (!_startRequested || _gamePid != pid) return;
                    if (_waitingSince == DateTime.MinValue)
                    {
                        // First sighting without a window: the budget starts NOW.
                        _waitingSince = DateTime.Now;
                        retry = true;
                    }
                    else if ((DateTime.Now - _waitingSince).TotalSeconds >= WindowWaitSeconds)
                    {
                        _startRequested = false;
                        expired = true;
                    }
                }

                if (retry)
                    Logger.Instance.Log($"[{_tag}] - '{title}' pid:{pid} MainWindowHandle is zero; retrying on the monitor tick for up to {WindowWaitSeconds}s");
                else if (expired)
                    Logger.Instance.Log($"[{_tag}] - '{title}' pid:{pid} no main window after {WindowWaitSeconds}s: not started, game runs unscaled");
                return;
            }

            lock (_stateLock)
            {
                // Clearing _startRequested here hands the start to exactly one task; _startedPid
                // is set now so a repeated RequestStart for the same pid is ignored while the
                // start is in flight.
                if (!_startRequested || _gamePid != pid) return;
                _startRequested = false;
                _startedPid = pid;
                generation = _generation;
            }

            // The op-seq snapshot is taken before the task starts, so a pad operation that begins
            // even before the window wait makes the automatic start stand down.
            var opSeq = Interlocked.Read(ref _engineOpSeq);
            // The start runs off the monitor tick because the window wait can take up to the 10s
            // cap.
            _ = Task.Run(() => StartCoreAsync(generation, opSeq, title, pid));
        }

        /// <summary>
        /// The root window of a handle. A window whose chain has no ancestor is its own root.
        /// </summary>
        private static IntPtr RootOf(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return IntPtr.Zero;
            var root = NativeMethods.GetAncestor(hwnd, NativeMethods.GA_ROOT);
            return root != IntPtr.Zero ? root : hwnd;
        }

        private enum SampleResult { Window, NoWindow, Exited }

        private enum StartOrigin { Automatic, LosslessApply, Revert, WindowWatch }

        private readonly record struct WindowSample(IntPtr MainWindow, IntPtr Root, int Width, int Height,
                                                    int MonitorWidth, int MonitorHeight);

        private static SampleResult SampleWindow(int pid, out WindowSample sample)
        {
            sample = default;
            IntPtr mainWindow;
            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.HasExited) return SampleResult.Exited;
                mainWindow = p.MainWindowHandle;
            }
            catch (ArgumentException) { return SampleResult.Exited; }
            catch { return SampleResult.NoWindow; }
            if (mainWindow == IntPtr.Zero) return SampleResult.NoWindow;

            var root = NativeMethods.GetAncestor(mainWindow, NativeMethods.GA_ROOT);

            if (!TrySampleRoot(mainWindow, root, out sample))
                return SampleResult.NoWindow;
            
            return SampleResult.Window;
        }

        /// <summary>
        /// Bounds of a root window and of the monitor it is on.
        /// </summary>
        private static bool TrySampleRoot(IntPtr mainWindow, IntPtr root, out WindowSample sample)
        {
            sample = default;
            if (root == IntPtr.Zero || !NativeMethods.GetWindowRect(root, out var r))
                return false;
            var monitor = NativeMethods.MonitorFromWindow(root, NativeMethods.MONITOR_DEFAULTTONEAREST);
            var mi = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
            if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitor, ref mi))
                return false;
            sample = new WindowSample(mainWindow, root, r.Right - r.Left, r.Bottom - r.Top,
                mi.rcMonitor.Right - mi.rcMonitor.Left, mi.rcMonitor.Bottom - mi.rcMonitor.Top);
            return true;
        }

        /// <summary>
        /// The sanity floor: the window covers at least half of its monitor on both axes.
        /// </summary>
        private static bool MeetsSizeFloor(WindowSample s)
            => s.MonitorWidth > 0 && s.MonitorHeight > 0
               && s.Width >= s.MonitorWidth * WindowReadyMinFraction
               && s.Height >= s.MonitorHeight * WindowReadyMinFraction;

        private static string OriginLabel(StartOrigin origin) => origin switch
        {
            StartOrigin.LosslessApply => "lossless:apply",
            StartOrigin.Revert => "revert",
            StartOrigin.WindowWatch => "window-watch",
            _ => "automatic",
        };

        private enum WindowWaitOutcome { Ready, ReadyAtCap, Superseded, Exited, NoWindowAtCap }

        private readonly record struct WindowWaitResult(WindowWaitOutcome Outcome, IntPtr Root,
                                                        long WaitedMs, int Samples);

        /// <summary>
        /// The start's first step: the start waits here until the game's window has its
        /// final size - samples every 250ms, 3 identical in a row, and not under the sanity
        /// floor - or the hard cap (10s) answers. The wait ends when the request is superseded
        /// (game exited, re-hunted, new launch), when the window never appears and the cap
        /// answers, or when the process exits under it. A cap that answers with a window the
        /// floor rejected still returns a root, and the log says so.
        /// </summary>
        private async Task<WindowWaitResult> WaitForWindowReadyAsync(
            int generation, string title, int pid, StartOrigin origin)
        {
            var sw = Stopwatch.StartNew();
            var cap = TimeSpan.FromSeconds(WindowReadyCapSeconds);
            var label = OriginLabel(origin);
            WindowSample? first = null;
            WindowSample? last = null;
            WindowSample? runPrev = null;
            int samples = 0;
            int run = 0;
            int hwndChanges = 0;
            bool rootDiffered = false;

            while (true)
            {
                bool gone;
                // Each sample first re-checks the claim, so a superseded wait ends within one
                // 250ms interval instead of running to the cap.
                lock (_stateLock) gone = generation != _generation || _gamePid != pid;
                if (gone)
                {
                    Logger.Instance.Log($"[{_tag}] - '{title}' pid:{pid} origin:{label} window wait superseded after {sw.ElapsedMilliseconds}ms samples:{samples} (game exited, re-hunted or a new launch began)");
                    return new WindowWaitResult(WindowWaitOutcome.Superseded, IntPtr.Zero, sw.ElapsedMilliseconds, samples);
                }

                var r = SampleWindow(pid, out var s);
                ++samples;
                switch (r)
                {
                    case SampleResult.Exited:
                        Logger.Instance.Log($"[{_tag}] - '{title}' pid:{pid} origin:{label} exited during the window wait after {sw.ElapsedMilliseconds}ms samples:{samples}: not started");
                        return new WindowWaitResult(WindowWaitOutcome.Exited, IntPtr.Zero, sw.ElapsedMilliseconds, samples);

                    case SampleResult.NoWindow:
                        // A missing window resets the stability run, so the 3 matching samples
                        // must be consecutive.
                        run = 0;
                        runPrev = null;
                        break;

                    case SampleResult.Window:
                        first ??= s;
                        if (s.Root != s.MainWindow) rootDiffered = true;
                        if (last is { } l && l.Root != s.Root) ++hwndChanges;
                        // A sample extends the run only when root, width and height all equal the
                        // previous one; any change starts a new run at 1. Example: 1280x720,
                        // 1920x1080, 1920x1080, 1920x1080 is ready on the fourth sample.
                        run = runPrev is { } rp && rp.Root == s.Root && rp.Width == s.Width && rp.Height == s.Height
                                  ? run + 1 : 1;
                        runPrev = s;
                        last = s;
                        // Both stability and the floor are required: a stable 800x600 window on a
                        // 1920x1080 monitor is 0.42 wide and keeps waiting until it grows or the
                        // cap is reached.
                        if (run >= WindowReadySamples && MeetsSizeFloor(s))
                        {
                            LogWindowReady(origin, title, pid, byCap: false, sw.ElapsedMilliseconds,
                                samples, run, first.Value, s, hwndChanges, rootDiffered);
                            return new WindowWaitResult(WindowWaitOutcome.Ready, s.Root, sw.ElapsedMilliseconds, samples);
                        }
                        break;
                }

                // The cap is checked after the sample, so the last sample still counts; a window
                // present at the cap is returned even if unstable or under the floor.
                if (sw.Elapsed >= cap)
                {
                    if (r == SampleResult.Window)
                    {
                        LogWindowReady(origin, title, pid, byCap: true, sw.ElapsedMilliseconds, samples,
                            run, first!.Value, s, hwndChanges, rootDiffered);
                        return new WindowWaitResult(WindowWaitOutcome.ReadyAtCap, s.Root, sw.ElapsedMilliseconds, samples);
                    }
                    return new WindowWaitResult(WindowWaitOutcome.NoWindowAtCap, IntPtr.Zero, sw.ElapsedMilliseconds, samples);
                }

                // ConfigureAwait(false) lets the wait continue on the thread pool; callers like
                // StartAfterWindowReady block on it synchronously, and resuming on a captured
                // context could deadlock.
                await Task.Delay(WindowReadyIntervalMs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// An automatic start whose window was not there at the 10s hard cap: the request goes
        /// back to the monitor tick within what is left of the 30-second window-wait budget;
        /// past the budget, the usual "not started" line. A superseded claim returns quietly.
        /// </summary>
        private void HandBackToTick(int generation, string title, int pid, TimeSpan waited, int samples)
        {
            bool expired = false;
            lock (_stateLock)
            {
                if (generation != _generation || _gamePid != pid) return;
                // When the tick never saw a zero handle, the budget is backdated by the time
                // already spent in the async wait, so the 30s total still holds.
                if (_waitingSince == DateTime.MinValue)
                    _waitingSince = DateTime.Now - waited;
                if ((DateTime.Now - _waitingSince).TotalSeconds >= WindowWaitSeconds)
                {
                    expired = true;
                }
                else
                {
                    _startRequested = true;
                    // _startedPid is reset so a later RequestStart for the same pid is accepted
                    // instead of being treated as already scaling.
                    _startedPid = -1;
                }
            }

            if (expired)
                Logger.Instance.Log($"[{_tag}] - '{title}' pid:{pid} window gone at the {WindowReadyCapSeconds}s cap after {samples} samples and the {WindowWaitSeconds}s budget is spent: not started, game runs unscaled");
            else
                Logger.Instance.Log($"[{_tag}] - '{title}' pid:{pid} window gone at the {WindowReadyCapSeconds}s cap after {samples} samples: handed back to the monitor tick within the {WindowWaitSeconds}s budget");
        }

        private static void LogWindowReady(StartOrigin origin, string title, int pid,
            bool byCap, long ms, int samples, int run, WindowSample first, WindowSample final,
            int hwndChanges, bool rootDiffered)
        {
            string why = byCap ? $"NOT ready, HARD CAP {WindowReadyCapSeconds}s reached: starting anyway (stable:{run >= WindowReadySamples} floor:{MeetsSizeFloor(final)})"
                               : "ready by stability + floor";
            var inv = CultureInfo.InvariantCulture;
            var fx = final.MonitorWidth > 0 ? (double)final.Width / final.MonitorWidth : 0.0;
            var fy = final.MonitorHeight > 0 ? (double)final.Height / final.MonitorHeight : 0.0;
            Logger.Instance.Log($"[{_tag}] - '{title}' pid:{pid} origin:{OriginLabel(origin)} window {why} after {ms}ms samples:{samples} run:{run}/{WindowReadySamples} "
                + $"first:{first.Width}x{first.Height} root:0x{first.Root.ToInt64():X} final:{final.Width}x{final.Height} root:0x{final.Root.ToInt64():X} "
                + $"mainWindow:0x{final.MainWindow.ToInt64():X} monitor:{final.MonitorWidth}x{final.MonitorHeight} "
                + $"fraction:{fx.ToString("0.00", inv)}x{fy.ToString("0.00", inv)} "
                + $"floor:{WindowReadyMinFraction.ToString(inv)} hwndChanges:{hwndChanges} rootDiffered:{rootDiffered} "
                + $"(interval {WindowReadyIntervalMs}ms)");
        }

        // ===== Start: first PID arms, second requests =====

        // Takes the pending request for this pid. False when the claim was superseded or
        // already taken.
        private bool Claim(int pid)
        {
            lock (_stateLock)
            {
                if (!_startRequested || _gamePid != pid) return false;
                _startRequested = false;
                return true;
            }
        }

        private async Task StartCoreAsync(int generation, long opSeq, string title, int pid)
        {
            try
            {
                // 1 + 2. Wait for the window to reach its FINAL size: samples every 250ms until
                // 3 identical samples meet the size floor, or 10s pass (hard cap).
                var wait = await WaitForWindowReadyAsync(generation, title, pid, StartOrigin.Automatic);
                if (wait.Outcome == WindowWaitOutcome.NoWindowAtCap)
                {
                    HandBackToTick(generation, title, pid, TimeSpan.FromMilliseconds(wait.WaitedMs), wait.Samples);
                    return;
                }
                if (wait.Root == IntPtr.Zero) return;
                var hwnd = wait.Root;

                // 3. Start scaling at the root window. The request is re-read HERE: it can have
                // moved during the wait.
                var eff = ProfileRuntime.Effective;
                var profileConfig = eff?.LosslessScaling;
                var requestedEnabled = eff?.EnabledLossless ?? false;
                if (!IsRequested(requestedEnabled, profileConfig))
                {
                    Logger.Instance.Log($"[{_tag}] - '{title}' no Lossless request after the window wait ({Describe(requestedEnabled, profileConfig)}): no engine session");
                    return;
                }

                var sw = Stopwatch.StartNew();
                bool started = false;
                lock (_opGate)
                {
                    bool claimOk;
                    // Both the generation and the pid must still match: the generation moves on a
                    // new session, on exit and on CancelPending, and the pid moves when
                    // RequestStart claims another process.
                    lock (_stateLock) claimOk = generation == _generation && _gamePid == pid;
                    if (!claimOk)
                    {
                        Logger.Instance.Log($"[{_tag}] - '{title}' start superseded before the engine was called (game exited, re-hunted or a new launch began)");
                        return;
                    }
                    // _engineOpSeq only grows, and each explicit engine operation bumps it under
                    // _opGate, so any difference from the snapshot taken before the window wait
                    // means one ran meanwhile.
                    if (Interlocked.Read(ref _engineOpSeq) != opSeq)
                    {
                        // The user drove the engine during the wait: the automatic start stands down.
                        Logger.Instance.Log($"[{_tag}] - '{title}' the widget drove the engine during the window wait: its outcome stands, automatic start skipped");
                        return;
                    }

                    // Set before StartFor rather than only on success, so exit, revert and
                    // display-change paths still act on an engine a failed or partial start may
                    // have touched.
                    _engineTouched = true; _pollState = true;
                    // The callback count taken before StartFor becomes the watch baseline, so
                    // callbacks from before this session never count as an output-below-input
                    // judgment.
                    var before = LosslessManager.GetState().CallbackCount;
                    // StartFor runs under _opGate, which serializes it against every pad, revert,
                    // display-change and restart operation on the engine.
                    started = LosslessManager.StartFor(hwnd, profileConfig);
                    if (started)
                    {
                        lock (_stateLock)
                            _appliedConfig = LosslessViewComposer.CloneBlock(profileConfig);

                        ArmWindowWatch(generation, pid, hwnd, StartOrigin.Automatic,
                            continuing: null, callbacksBeforeStart: before);
                    }
                }

                if (started)
                {
                    Logger.Instance.Log($"[{_tag}] - '{title}' scaling started pid:{pid} hwnd:0x{hwnd.ToInt64():X} ({Describe(profileConfig)}) in {sw.ElapsedMilliseconds}ms");
                }
                else
                {
                    ReportNotStarted(title, sw.ElapsedMilliseconds); NoteDisruption("StartFor did not bring the session up");
                }

                PublishView(reload: true);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] - StartCore - '{title}': {ex.Message}; game runs unscaled");
            }
        }

        private static string FractionText(WindowSample s)
        {
            var inv = CultureInfo.InvariantCulture;
            var fx = s.MonitorWidth > 0 ? (double)s.Width / s.MonitorWidth : 0.0;
            var fy = s.MonitorHeight > 0 ? (double)s.Height / s.MonitorHeight : 0.0;
            return fx.ToString("0.00", inv) + "x" + fy.ToString("0.00", inv);
        }

        /// <summary>
        /// Arms the window watch on the root a session was started for, or re-baselines a
        /// continuing one. Only a window under <see cref="WatchFullFraction"/> of its monitor is
        /// watched; a window at or above it, or one that cannot be sampled, ends the watch.
        /// </summary>
        private void ArmWindowWatch(int generation, int pid, IntPtr root, StartOrigin origin,
            WindowWatch? continuing, long callbacksBeforeStart)
        {
            var label = OriginLabel(origin);
            var sampled = TrySampleRoot(root, root, out var s);
            // The window is watchable when either axis is under 90% of its monitor: 1920x1000 on
            // 1920x1080 is 1.00 x 0.93, so it is not watched, while 1600x900 is.
            var watchable = sampled && s.MonitorWidth > 0 && s.MonitorHeight > 0
                && (s.Width < s.MonitorWidth * WatchFullFraction || s.Height < s.MonitorHeight * WatchFullFraction);
            DateTime armedAt;
            int restarts;
            lock (_stateLock)
            {
                // A re-baseline for a watch that has since been replaced is ignored, so it cannot
                // overwrite the newer watch.
                if (continuing != null && !ReferenceEquals(_watch, continuing)) return;
                if (generation != _generation || pid != _gamePid)
                {
                    // A continuing watch whose session has moved on is dropped; a fresh arm for a
                    // stale claim simply returns and leaves any existing watch in place.
                    if (continuing != null) _watch = null;
                    return;
                }

                if (!watchable)
                {
                    _watch = null;
                }
                else if (continuing != null)
                {
                    continuing.Root = s.Root;
                    continuing.Width = s.Width;
                    continuing.Height = s.Height;
                    // The re-baseline keeps ArmedAt and Restarts, so restarts never extend the
                    // 5-minute budget or reset the cap.
                    continuing.CallbacksAtBaseline = callbacksBeforeStart;
                    continuing.Unconfirmed = false;
                }
                else
                {
                    _watch = new WindowWatch(generation, pid, DateTime.Now)
                    {
                        Root = s.Root,
                        Width = s.Width,
                        Height = s.Height,
                        CallbacksAtBaseline = callbacksBeforeStart,
                    };
                }
                armedAt = continuing?.ArmedAt ?? _watch?.ArmedAt ?? DateTime.Now;
                restarts = continuing?.Restarts ?? 0;
            }

            var inv = CultureInfo.InvariantCulture;
            if (!sampled)
            {
                Logger.Instance.Log($"[{_tag}] - window watch {(continuing != null ? "ENDED" : "not armed")} origin:{label}: root 0x{root.ToInt64():X} could not be sampled after the start");
                return;
            }
            if (!watchable)
            {
                Logger.Instance.Log($"[{_tag}] - window watch {(continuing != null ? "ENDED" : "not armed")} origin:{label}: root 0x{s.Root.ToInt64():X} {s.Width}x{s.Height} covers {FractionText(s)} of monitor {s.MonitorWidth}x{s.MonitorHeight} (>= {WatchFullFraction.ToString(inv)})");
                return;
            }
            Logger.Instance.Log($"[{_tag}] - window watch {(continuing != null ? "re-armed" : "ARMED")} origin:{label}: root 0x{s.Root.ToInt64():X} {s.Width}x{s.Height} covers {FractionText(s)} of monitor {s.MonitorWidth}x{s.MonitorHeight} (< {WatchFullFraction.ToString(inv)}); watching until {armedAt + WatchDuration:HH:mm:ss}, restarts {restarts}/{WatchMaxRestarts}, noise {WatchNoisePx}px");
        }

        /// <summary>
        /// The window watch, per tick: ends with the session, at its duration, or - when
        /// unconfirmed - when no callback confirmed the restart within the duration.
        /// Otherwise the game's current window is compared with what the session was applied
        /// to, and a change claims a restart.
        /// </summary>
        private void CheckWindowWatch()
        {
            WindowWatch? w;
            string? ended = null;
            // Unknown confirmed off: past the duration, taking the request with it.
            bool unconfirmedEnd = false;
            long hangCallbacks = 0;
            int hangWindows = 0;
            lock (_stateLock)
            {
                w = _watch;
                // While a restart is in flight the tick neither ends nor re-checks the watch; the
                // restart task owns it until EndRestart.
                if (w == null || w.RestartInFlight) return;
                // A null applied config means a stop ran, so the watch has nothing left to watch.
                if (w.Generation != _generation || w.Pid != _gamePid || _appliedConfig == null)
                {
                    _watch = null;
                    ended = "the session ended (stop, exit or a new launch)";
                }
                else if (w.Unconfirmed)
                {
                    // An unconfirmed watch is timed from the Unknown answer, not from arming, and
                    // is not ended by the armed-at budget.
                    if (DateTime.Now - w.UnconfirmedSince >= WatchDuration)
                    {
                        // No callback in the whole window: the engine state is unknown.
                        _watch = null;
                        // After the full duration with no confirming callback, the applied config
                        // is cleared so the view no longer shows a session that cannot be
                        // confirmed.
                        _appliedConfig = null;
                        unconfirmedEnd = true;
                        hangCallbacks = w.CallbacksAtUnknown;
                        hangWindows = w.WindowsAtUnknown;
                    }
                }
                else if (DateTime.Now - w.ArmedAt >= WatchDuration)
                {
                    _watch = null;
                    ended = $"{WatchDuration.TotalMinutes:0} minutes since it was armed (restarts {w.Restarts}/{WatchMaxRestarts}{(w.DeferredForMeasurement ? ", a restart was still deferred by a measurement" : "")})";
                }
            }
            if (ended != null)
            {
                Logger.Instance.Log($"[LosslessSession] - window watch ENDED: {ended}");
                return;
            }
            if (unconfirmedEnd)
            {
                Logger.Instance.LogError($"[{_tag}] - window watch ENDED UNCONFIRMED: no callback for {WatchDuration.TotalMinutes:0} minutes after RestartFor came back Unknown (count still {hangCallbacks}){(hangWindows > 0 ? $"; the {hangWindows} output windows left by the old session were not evidence" : " and no output windows")}; the applied configuration is cleared: the engine state is unknown");
                PublishView(reload: true);
                return;
            }

            if (w.Unconfirmed)
            {
                CheckUnconfirmedWatch(w);
                return;
            }

            var state = LosslessManager.GetState();
            var change = DetectWindowChange(w, state);
            if (change == null) return;
            ClaimWatchRestart(w, change, sessionConfirmedOff: false);
        }

        /// <summary>
        /// The window's current bounds against what the session was applied to: a new root,
        /// bounds that differ by more than the noise band, or the engine scaling with its
        /// output below its input (counted only past the session's callback baseline).
        /// Null when nothing changed.
        /// </summary>
        private string? DetectWindowChange(WindowWatch w, LosslessScalingState state)
        {
            var result = SampleWindow(w.Pid, out var cur);
            // An exited process reports no change; ending the watch is left to the session-ended
            // check on a later tick.
            if (result == SampleResult.Exited) return null;

            // The root the session was applied to => its bounds, while it still belongs to the game
            var sampled = false;
            var applied = default(WindowSample);
            // The old root is measured only while it still belongs to the game's pid, so a
            // recycled handle owned by another process is not read as a resize.
            if (NativeMethods.GetWindowThreadProcessId(w.Root, out var rootPid) != 0
                && (int)rootPid == w.Pid
                && TrySampleRoot(w.Root, w.Root, out applied))
                sampled = true;

            var handleChanged = result == SampleResult.Window && cur.Root != w.Root;
            // Changes of 16px or less on each axis are ignored. Example: 1600x900 becoming
            // 1610x905 is noise; 1600x900 becoming 1640x900 is a resize.
            var resized = sampled && (Math.Abs(applied.Width - w.Width) > WatchNoisePx
                                      || Math.Abs(applied.Height - w.Height) > WatchNoisePx);
            // The engine's own judgment of the window: scaling with an output below its input,
            // counted only past the session's own callback baseline.
            var underpinned = state.CallbackCount > w.CallbacksAtBaseline && OutputBelowInput(state);
            if (!handleChanged && !resized && !underpinned) return null;

            // The reported size follows the new root when the handle changed, otherwise the
            // remeasured old root, falling back to the baseline when it could not be sampled.
            var curW = handleChanged ? cur.Width : (sampled ? applied.Width : w.Width);
            var curH = handleChanged ? cur.Height : (sampled ? applied.Height : w.Height);
            var curRoot = handleChanged ? cur.Root : w.Root;
            var detail = $"captured:{w.Width}x{w.Height} root:0x{w.Root.ToInt64():X} now:{curW}x{curH} root:0x{curRoot.ToInt64():X} handleChanged:{handleChanged} outBelowIn:{underpinned}";
            if (underpinned)
                detail += $" (engine in:{state.InputWidth}x{state.InputHeight} out:{state.OutputWidth}x{state.OutputHeight})";
            return detail;
        }

        private static bool OutputBelowInput(LosslessScalingState s)
            => (s.IsScaling || s.IsSuspended)
               && s.InputWidth > 0 && s.InputHeight > 0 && s.OutputWidth > 0 && s.OutputHeight > 0
               && (s.OutputWidth < s.InputWidth || s.OutputHeight < s.InputHeight);

        /// <summary>
        /// An UNCONFIRMED restart (RestartFor said Unknown): a callback with nothing scaling
        /// resolves it as not started and claims a retry; a callback or the engine's output
        /// windows resolve it as a late start - restarted when the window drifted, otherwise
        /// re-baselined. Silence past the duration is handled by CheckWindowWatch.
        /// </summary>
        private void CheckUnconfirmedWatch(WindowWatch w)
        {
            var state = LosslessManager.GetState();
            long callbacks;
            long baseline;
            int preCount;
            lock (_stateLock)
            {
                if (!ReferenceEquals(_watch, w) || w.RestartInFlight || !w.Unconfirmed)
                    return;
                callbacks = w.CallbacksAtUnknown;
                baseline = w.CallbacksAtBaseline;
                preCount = w.WindowsAtUnknown;
            }

            var callbackSeen = state.CallbackCount > callbacks;
            var scaling = state.IsScaling || state.IsSuspended;
            // Read only when the sample could not already resolve the question.
            var count = !callbackSeen && preCount == 0
                ? LosslessManager.GetEngineOutputWindowCount()
                : -1;
            var conditions = $"callbacks:{callbacks}->{state.CallbackCount} scaling:{scaling} outputWindows:{(count < 0 ? "not used" : count.ToString())}";
            var preNote = preCount > 0 ? $" (the Unknown left {preCount} old-session windows)" : "";
            var proof = $"{conditions}{preNote}";

            // A new callback with nothing scaling confirms the restart did not start, so the retry
            // passes sessionConfirmedOff and a capped watch then clears the config.
            if (callbackSeen && !scaling)
            {
                ClaimWatchRestart(w, $"UNCONFIRMED resolved as NotStarted: a callback arrived and nothing is scaling ({proof}); the callback corrected the library's session flag, so the retry is safe", sessionConfirmedOff: true);
                return;
            }
            // No callback and no new output windows leave the question open; the next tick checks
            // again until the duration ends it.
            if (!callbackSeen && count <= 0) return;

            var evidence = callbackSeen
                ? "a callback arrived and Lossless is scaling"
                : "no callback, but the engine's output windows exist";
            var matchChange = DetectWindowChange(w, state);
            if (matchChange != null)
            {
                ClaimWatchRestart(w, $"UNCONFIRMED resolved as a late start ({evidence}; {proof}) but {matchChange}", sessionConfirmedOff: false);
                return;
            }
            // The window matches the restart target: re-baseline.
            Logger.Instance.Log($"[{_tag}] - window watch: UNCONFIRMED resolved as a late start ({evidence}; {proof}); the window matches the restart target -> new baseline");
            // The baseline from before the restart is kept, so callbacks from the restarted
            // session count toward the output-below-input check.
            ArmWindowWatch(w.Generation, w.Pid, w.Root, StartOrigin.WindowWatch, continuing: w,
                           callbacksBeforeStart: baseline);
            PublishView(reload: true);
        }

        /// <summary>
        /// One watch restart: claims the watch for the restart attempt while the restart cap
        /// allows. While a measurement runs the restart is deferred, not taken; a watch out of
        /// restarts ENDS. <paramref name="sessionConfirmedOff"/> is the engine's own word that
        /// no session is running: the applied configuration is dropped then.
        /// </summary>
        private void ClaimWatchRestart(WindowWatch w, string change, bool sessionConfirmedOff)
        {
            bool behindMeasurement = false;
            bool capped = false;
            int attempt = 0;
            string title;
            lock (_stateLock)
            {
                title = _gameTitle;
                if (!ReferenceEquals(_watch, w) || w.RestartInFlight) return;
                // An open capture window defers the restart as well as a running measurement,
                // since both span the frames being sampled.
                if (_measuring || _captureWindowOpen)
                {
                    // Deferred, not taken: the measurement would otherwise sample a window still
                    // catching up with the restart.
                    if (w.DeferredForMeasurement) return;
                    w.DeferredForMeasurement = true;
                    behindMeasurement = true;
                }
                else if (w.Restarts >= WatchMaxRestarts)
                {
                    _watch = null; // ended
                    capped = true;
                    // Confirmed off: Lossless really is not scaling, and the widget must say so.
                    // Unknown: the requested configuration stays applied.
                    if (sessionConfirmedOff)
                        _appliedConfig = null;
                }
                else
                {
                    w.Restarts++;
                    attempt = w.Restarts;
                    // RestartInFlight stops ticks from claiming a second restart until EndRestart
                    // clears it.
                    w.RestartInFlight = true;
                    w.DeferredForMeasurement = false;
                }
            }

            if (behindMeasurement)
            {
                // The image stays wrong until the measurement closes: the deferred restart
                // is re-checked when the measurement ends.
                Logger.Instance.Log($"[{_tag}] - window watch: {change} during an open measurement -> restart DEFERRED until the measurement closes; the image stays wrong until then");
                NoteDisruption("the game window changed size under Lossless during the measurement");
                return;
            }

            if (capped)
            {
                if (sessionConfirmedOff)
                {
                    Logger.Instance.Log($"[{_tag}] - window watch ENDED: {change}, but the restart cap {WatchMaxRestarts} is reached; Lossless is off (confirmed by a callback): the applied configuration is cleared");
                    ReportNotStarted(title, 0);
                    PublishView(reload: true);
                }
                else
                {
                    Logger.Instance.Log($"[{_tag}] - window watch ENDED: {change} but the restart cap {WatchMaxRestarts} is reached; Lossless keeps its current capture");
                }
                return;
            }

            // A manual start between the claim and the restart bumps the op counter, and the
            // automatic restart then stands down.
            var restartOpSeq = Interlocked.Read(ref _engineOpSeq);
            Logger.Instance.Log($"[{_tag}] - window watch: {change} -> restart {attempt}/{WatchMaxRestarts}");
            _ = Task.Run(() => RestartForWindowChangeAsync(w, attempt, restartOpSeq, change));
        }

        /// <summary>
        /// The restart's body, off the monitor tick. The window is waited for the same way a
        /// start waits; another engine operation during the wait claims the attempt. The
        /// outcome reads honestly:
        /// Started - a new baseline is armed on the window.
        /// NotStarted with the previous session untouched - configuration and watch kept.
        /// NotStarted with the session off - configuration cleared, watch ended.
        /// Unknown - the configuration KEPT, the watch UNCONFIRMED until a callback resolves it.
        /// </summary>
        private async Task RestartForWindowChangeAsync(WindowWatch w, int attempt, long opSeq, string change)
        {
            string title;
            lock (_stateLock) title = _gameTitle;
            try
            {
                var wait = await WaitForWindowReadyAsync(w.Generation, title, w.Pid, StartOrigin.WindowWatch);
                if (wait.Root == IntPtr.Zero)
                {
                    // No usable window within the cap: the watch keeps polling only when the
                    // window never appeared
                    Logger.Instance.Log($"[{_tag}] - window watch: restart {attempt}/{WatchMaxRestarts} not done, no usable window after the wait ({wait.Outcome}); {change}");
                    // The watch keeps polling only on NoWindowAtCap; Exited or Superseded end it,
                    // since the session is gone.
                    EndRestart(w, keepWatching: wait.Outcome == WindowWaitOutcome.NoWindowAtCap);
                    return;
                }

                LosslessRestartResult? restart = null;
                long beforeState = 0, afterState = 0, gateMs = 0;
                string? abort = null;
                bool deferReported = false, keepWatching = false;
                var sw = Stopwatch.StartNew();
                lock (_opGate)
                {
                    gateMs = sw.ElapsedMilliseconds;
                    bool claimOk, claimSurvived, measuring;
                    LosslessScalingSettings? applied;
                    lock (_stateLock)
                    {
                        claimOk = w.Generation == _generation && w.Pid == _gamePid;
                        claimSurvived = ReferenceEquals(_watch, w);
                        measuring = _measuring || _captureWindowOpen;
                        applied = _appliedConfig;
                        // The deferral flag is set under the same lock that read the measurement
                        // state, so ResumeDeferredWindowWatch cannot miss it when the measurement
                        // closes.
                        if (claimOk && claimSurvived && applied != null && measuring)
                        {
                            // A measurement opened during the window wait: the restart is
                            // deferred again.
                            w.DeferredForMeasurement = true;
                        }
                    }
                    if (!claimOk)
                        abort = "superseded (game exited, re-hunted or a new launch began)";
                    else if (!claimSurvived)
                        abort = "a newer start replaced the watch";
                    else if (applied == null)
                        // A manual stop during the wait: with no session there is nothing to
                        // restart, and the watch has nothing to watch
                        abort = "no configuration applied anymore (Lossless was stopped)";
                    else if (Interlocked.Read(ref _engineOpSeq) != opSeq)
                    {
                        abort = "another engine operation ran during the window wait";
                        // Another operation during the wait keeps the watch, so a later tick
                        // compares the window against whatever that operation left running.
                        keepWatching = true;
                    }
                    else if (measuring)
                    {
                        abort = "a measurement opened during the window wait: restart deferred until it closes";
                        deferReported = true;
                        keepWatching = true;
                    }
                    // RestartFor makes a fresh decision, like a Stop+Start: arm the state gates
                    // exactly as a start would, then one call
                    else
                    {
                        _engineTouched = true; _pollState = true;
                        Interlocked.Increment(ref _engineOpSeq);
                        beforeState = LosslessManager.GetState().CallbackCount;
                        restart = LosslessManager.RestartFor(wait.Root, applied);
                        // The count after RestartFor becomes the Unknown reference; only callbacks
                        // past it are treated as confirming.
                        afterState = LosslessManager.GetState().CallbackCount;
                        var targetSampled = TrySampleRoot(wait.Root, wait.Root, out var target);
                        lock (_stateLock)
                        {
                            switch (restart.Outcome)
                            {
                                case LosslessRestartOutcome.Started:
                                    _startedPid = w.Pid;
                                    break;
                                case LosslessRestartOutcome.NotStarted:
                                    // NotStarted with the previous session untouched leaves the
                                    // old capture running, so the applied config stays; otherwise
                                    // the session is off and the record is cleared.
                                    if (!restart.PreviousSessionUntouched)
                                        _appliedConfig = null;
                                    break;
                                case LosslessRestartOutcome.Unknown:
                                    // The watch may have been replaced while RestartFor ran; only
                                    // the watch this restart belongs to is marked unconfirmed.
                                    if (ReferenceEquals(_watch, w))
                                    {
                                        w.Unconfirmed = true;
                                        w.UnconfirmedSince = DateTime.Now;
                                        w.CallbacksAtUnknown = afterState;
                                        w.CallbacksAtBaseline = beforeState;
                                        w.WindowsAtUnknown = restart.OutputWindowsAfter;
                                        // The watch takes the restart target as its reference, so
                                        // the later late-start check compares against the window
                                        // RestartFor was given.
                                        if (targetSampled)
                                        {
                                            w.Root = target.Root;
                                            w.Width = target.Width;
                                            w.Height = target.Height;
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
                if (abort != null)
                {
                    Logger.Instance.Log($"[{_tag}] - window watch: restart {attempt}/{WatchMaxRestarts} skipped: {abort}; gateWait:{gateMs}ms; {change}");
                    if (deferReported)
                        NoteDisruption("the game window changed size under Lossless during the measurement");
                    EndRestart(w, keepWatching: keepWatching);
                    return;
                }
                var r = restart!;

                var what = r.Outcome switch
                {
                    LosslessRestartOutcome.Started => "Started: new baseline on the captured window, re-evaluating the watch",
                    LosslessRestartOutcome.NotStarted => r.PreviousSessionUntouched
                        ? "NotStarted, previous session untouched: configuration and watch kept, a later tick may retry within the cap"
                        : "NotStarted, session off: configuration cleared, watch ended",
                    _ => $"Unknown: configuration KEPT, watch UNCONFIRMED until {DateTime.Now + WatchDuration:HH:mm:ss}, following callbacks past {afterState}" + (r.OutputWindowsAfter > 0 ? $" (the {r.OutputWindowsAfter} output windows left are the old session's: not evidence)" : " and the engine's output windows"),
                };
                Logger.Instance.Log($"[{_tag}] - window watch: restart {attempt}/{WatchMaxRestarts} RestartFor={r.Outcome} sessionUntouched:{r.PreviousSessionUntouched} confirmedByCallback:{r.ConfirmedByCallback} callbacks:{beforeState}->{afterState} outputWindows:{r.OutputWindowsBefore}->{r.OutputWindowsAfter} gateWait:{gateMs}ms took:{sw.ElapsedMilliseconds - gateMs}ms hwnd:0x{wait.Root.ToInt64():X} after a {wait.Outcome} wait of {wait.WaitedMs}ms -> {what}; {change}");

                switch (r.Outcome)
                {
                    case LosslessRestartOutcome.Started:
                    {
                        ArmWindowWatch(w.Generation, w.Pid, wait.Root, StartOrigin.WindowWatch,
                                       continuing: w, callbacksBeforeStart: beforeState);
                        // EndRestart follows ArmWindowWatch, so the re-baselined watch is not
                        // polled before its new bounds are stored.
                        EndRestart(w, keepWatching: true);
                        break;
                    }
                    case LosslessRestartOutcome.NotStarted:
                        // The previous session is running with the old geometry: keep the
                        // request and the watch (the next tick may retry, with the cap as its budget)
                        if (r.PreviousSessionUntouched)
                        {
                            EndRestart(w, keepWatching: true);
                        }
                        else
                        {
                            ReportNotStarted(title, sw.ElapsedMilliseconds - gateMs);
                            EndRestart(w, keepWatching: false);
                        }
                        break;
                    default:
                        EndRestart(w, keepWatching: true);
                        break;
                }
                PublishView(reload: true);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] - window watch: restart {attempt} - {ex.Message}");
                // After an exception the engine state is unknown, so the watch ends instead of
                // retrying.
                EndRestart(w, keepWatching: false);
            }
        }

        /// <summary>Ends the restart round-trip; a watch that does not keep polling ends.</summary>
        private void EndRestart(WindowWatch w, bool keepWatching)
        {
            lock (_stateLock)
            {
                if (!ReferenceEquals(_watch, w)) return;
                if (!keepWatching)
                {
                    _watch = null;
                    return;
                }
                w.RestartInFlight = false;
            }
        }

        /// <summary>
        /// Unsets DeferredForMeasurement once the measurement closes, and re-checks the
        /// restart the measurement deferred.
        /// </summary>
        private void ResumeDeferredWindowWatch()
        {
            bool resume;
            lock (_stateLock)
            {
                // A watch with a restart in flight keeps its deferral; that restart's own re-check
                // under _opGate decides whether to defer again.
                resume = _watch is { DeferredForMeasurement: true, RestartInFlight: false };
                if (resume) _watch!.DeferredForMeasurement = false;
            }
            if (!resume) return;
            Logger.Instance.Log("[LosslessSession] - window watch: measurement closed, re-checking the restart it deferred");
            CheckWindowWatch();
        }

        private static void ReportNotStarted(string title, long ms)
        {
            // Availability first: an unavailable pipeline says so
            var avail = LosslessManager.GetAvailability();
            if (!string.IsNullOrEmpty(avail.Reason))
            {
                var why = ReasonText(avail.Reason);
                Logger.Instance.Log($"[{_tag}] - '{title}' not scaled: reason={avail.Reason} ({why}); game runs unscaled");
                // Only these two reasons get a toast; the others are logged only.
                if (avail.Reason == "external_app_running"
                    || avail.Reason == "signature_unverified")
                    ShowToast(avail.Reason);
                return;
            }

            var state = LosslessManager.GetState();
            Logger.Instance.Log($"[{_tag}] - '{title}' not scaled: engine available but the session did not come up in {ms}ms (lastError:{state.LastErrorName ?? "none"}); game runs unscaled");
        }

        /// <summary>Widget text for an availability reason token.</summary>
        internal static string ReasonText(string token) => token switch
        {
            "not_installed"
                => Localized("lossless_unavailable_not_installed", "ObdaVel uses your Steam copy. None found."),
            "signature_unverified"
                => Localized("lossless_unavailable_signature_unverified", "This version isn't verified yet"),
            "windows_too_old"
                => Localized("lossless_unavailable_windows_too_old", "Needs Windows 10 version 2004 or newer"),
            "external_app_running"
                => Localized("lossless_unavailable_external_app_running", "Close the Lossless Scaling app to use it here"),
            "init_failed"
                => Localized("lossless_unavailable_init_failed", "Couldn't start. Details in the ObdaVel log"),
            _ => token,
        };

        /// <summary>Widget text for the engine's last error bucket.</summary>
        internal static string EngineErrorText()
        {
            string? bucket = null;
            try { bucket = LosslessManager.GetState().LastErrorName; } catch { /* engine not reachable: generic */ }
            return bucket switch
            {
                "CAPTURE_FAILED" => Localized("lossless_error_capture_failed", "Capture blocked. Another overlay or exclusive fullscreen may be in the way."),
                "RESIZE_FAILED" => Localized("lossless_error_resize_failed", "Couldn't resize the game window. Try turning off Resize before scaling."),
                "LARGE_OFFSET" => Localized("lossless_error_large_offset", "The game window is too far off screen to scale."),
                _ => Localized("lossless_error_generic", "Lossless Scaling didn't respond. Try again."),
            };
        }

        private static string Localized(string key, string fallback)
            => LosslessViewComposer.Loc(key) ?? fallback;

        /// <summary>
        /// One toast for a condition the user can act on: the game did not get its upscaling.
        /// Best effort, marshalled to the UI dispatcher; never throws.
        /// </summary>
        private static void ShowToast(string reason)
        {
            try
            {
                var dispatcher = WpfApplication.Current?.Dispatcher;
                if (dispatcher == null) return;

                var external = reason == "external_app_running";
                var title = external
                    ? Localized("lossless_toast_external_app_running_title", "Lossless Scaling app is open")
                    : Localized("lossless_toast_signature_unverified_title", "Lossless Scaling not verified yet");
                const string locExternalBody = "lossless_toast_external_app_running";
                const string locUnverifiedBody = "lossless_toast_signature_unverified";
                var body = external
                    ? Localized(locExternalBody, "ObdaVel won't fight it for the game window. Close the app to scale this game.")
                    : Localized(locUnverifiedBody, "ObdaVel won't configure an unverified version blindly. This is temporary.");

                dispatcher.BeginInvoke(new Action(() =>
                {
                    try { ToastManager.Show(title, body, null, 3500); }
                    catch (Exception ex) { Logger.Instance.LogError($"[LosslessSession] - ShowToast - {ex.Message}"); }
                }));
            }
            catch { /* best-effort: never break the session over a toast */ }
        }

        public void BeginMeasuredSession()
        {
            // The profile's own block, not EnabledLossless: a profile without a Lossless block
            // asked for nothing, so the flag stays false.
            var requiresLs = ProfileRuntime.ProfileLayer?.LosslessScaling != null;

            bool orphanedCapture;
            lock (_stateLock)
            {
                // A measurement that was never ended still has its capture window open; it is
                // closed before the new one is opened so the engine's capture calls stay paired.
                orphanedCapture = _measuring; // never ended: close it before replacing the state
                _measuring = true;
                _measureRequiresLs = requiresLs;
                _disruption = null;
            }
            if (orphanedCapture)
            {
                Logger.Instance.LogError($"[{_tag}] - BeginMeasuredSession - the previous measured session was never closed; closing its capture window now. This is a bug.");
                CloseCaptureWindow("orphaned by a session that never closed");
            }

            Logger.Instance.Log($"[{_tag}] - BeginMeasuredSession - profile requires Lossless:{requiresLs}");

            // Checked once, at the start of the measurement.
            if (requiresLs) CheckProfileLosslessAtStart();

            var state = LosslessManager.GetState();
            // The flag is set before BeginCapture, so a watch restart racing the call is already
            // deferred.
            lock (_stateLock) _captureWindowOpen = true;
            LosslessManager.BeginCapture();
            Logger.Instance.Log($"[{_tag}] - BeginCapture - capture window OPEN; Lossless scaling:{state.IsScaling} suspended:{state.IsSuspended}");
        }

        private void CheckProfileLosslessAtStart()
        {
            try
            {
                var avail = LosslessManager.GetAvailability();
                if (!avail.IsAvailable && !string.IsNullOrEmpty(avail.Reason))
                {
                    NoteDisruption($"Lossless unavailable ({avail.Reason})");
                    return;
                }

                var user = ProfileRuntime.UserDeviationLayer?.LosslessScaling;
                // A user deviation that IS the profile's own block is not a deviation.
                if (user != null
                    && !LosslessViewComposer.SameBlock(user, ProfileRuntime.ProfileLayer?.LosslessScaling))
                {
                    NoteDisruption("the user's Lossless deviation is active, not the profile's configuration");
                    return;
                }

                var state = LosslessManager.GetState();
                if (!state.IsScaling && !state.IsSuspended)
                    NoteDisruption($"not scaling when the measurement began (lastError:{state.LastErrorName ?? "none"})");
            }
            catch (Exception ex) { Logger.Instance.LogError($"[LosslessSession] - BeginMeasuredSession - {ex.Message}"); }
        }

        public void EndMeasuredSession()
        {
            bool wasMeasuring, requiresLs;
            string? disruption;
            lock (_stateLock)
            {
                wasMeasuring = _measuring;
                _measuring = false;
                requiresLs = _measureRequiresLs;
                disruption = _disruption;
            }

            if (!wasMeasuring)
            {
                Logger.Instance.Log("[LosslessSession] - EndMeasuredSession - no open measured session: nothing to close");
                return;
            }

            CloseCaptureWindow("capture ended");
            ResumeDeferredWindowWatch(); // the measurement is over: re-evaluate a deferred restart

            if (requiresLs)
                Logger.Instance.Log($"[{_tag}] - EndMeasuredSession - LosslessMissing:{(disruption != null ? "1 (" + disruption + ")" : "0")}");
        }

        /// <summary>
        /// Closes the capture window and logs it ONCE, here, wherever it runs: the measurement
        /// end and the orphan close when a session was never ended.
        /// </summary>
        private void CloseCaptureWindow(string why)
        {
            var state = LosslessManager.GetState();
            LosslessManager.EndCapture();
            lock (_stateLock) _captureWindowOpen = false;
            Logger.Instance.Log($"[{_tag}] - EndCapture - capture window CLOSED ({why}); Lossless scaling:{state.IsScaling} suspended:{state.IsSuspended}");
        }

        public bool MeasuredProfileRequiresLossless { get { lock (_stateLock) return _measureRequiresLs; } }

        /// <summary>Null when the measured profile did not require Lossless; otherwise 1 when a disruption was noted, else 0.</summary>
        public int? LosslessMissingForReport()
        {
            bool req;
            string? dis;
            lock (_stateLock) { req = _measureRequiresLs; dis = _disruption; }
            return req ? (dis != null ? 1 : 0) : (int?)null;
        }

        /// <summary>Once per measurement, on the first reason: the log names what flipped LosslessMissing.</summary>
        private void NoteDisruption(string reason)
        {
            bool first;
            lock (_stateLock)
            {
                // Disruptions count only while a measurement runs whose profile required Lossless;
                // at all other times they are dropped silently.
                if (!_measuring || !_measureRequiresLs) return;
                first = _disruption == null;
                if (first) _disruption = reason;
            }
            if (first) Logger.Instance.Log("[LosslessSession] - LosslessMissing RAISED for this measurement: " + reason);
            else Logger.Instance.Log("[LosslessSession] - LosslessMissing already raised; also: " + reason);
        }

        /// <summary>
        /// For the duration of a measured profile: the engine has to be scaling without an
        /// error; the first exception is noted as the disruption.
        /// </summary>
        private void CheckMeasuredSession()
        {
            lock (_stateLock)
            {
                if (!_measuring || !_measureRequiresLs || _disruption != null) return;
            }

            // Never blocks on a controller op: a read racing one would log a false disruption. The
            // apply-mid-measurement hook (ApplyFromWidget) writes the reason when it changes scaling.
            if (!Monitor.TryEnter(_opGate)) return;
            try
            {
                var state = LosslessManager.GetState();
                if (state.LastErrorName != null)
                {
                    NoteDisruption($"engine error during the measurement ({state.LastErrorName})");
                    return;
                }
                if (!state.IsScaling && !state.IsSuspended)
                    NoteDisruption("scaling stopped during the measurement");
            }
            finally { Monitor.Exit(_opGate); }
        }
        /// <summary>
        /// Push the view while a session is polled, rate limited. Cheap.
        /// </summary>
        private void PublishViewIfChanged()
        {
            
            // _pollState is volatile and read without a lock; a stale read only delays or skips
            // one rate-limited push.
            if (!_pollState) return;

            lock (_pushLock)
            {
                // At most one push every 2 seconds; a tick inside the interval skips without
                // updating the timestamp.
                if (DateTime.Now - _lastPushAt < MinPushInterval) return;
                
                _lastPushAt = DateTime.Now;
            }

            PublishView(reload: true);
        }

        // ===== Persisted view (zero-model overlay) =====

        /// <summary>
        /// Composes the Lossless view from <see cref="_appliedConfig"/> and writes it to the
        /// runtime layer only when it differs from the last push, then triggers a widget reload.
        /// Returns false when nothing changed or it failed.
        /// </summary>
        public bool PublishView(bool reload)
        {
            try
            {
                LosslessScalingSettings? applied;
                lock (_stateLock) applied = _appliedConfig;
                var view = LosslessViewComposer.Compose(applied);
                // A null view is not published, and the last-pushed JSON stays as it was.
                if (view == null) return false;

                var json = JsonSerializer.Serialize(view);
                lock (_viewGate)
                {
                    // The serialized JSON is the change test: an equal view skips the runtime
                    // write and the reload.
                    if (string.Equals(json, _lastViewJson, StringComparison.Ordinal))
                        return false;

                    // The runtime write and the cached JSON update happen under one lock, so
                    // concurrent publishers cannot leave the cache out of step with what was
                    // written.
                    ProfileRuntime.MutateRuntime(rt => rt.LosslessView = view, true);
                    _lastViewJson = json;
                }

                if (reload) _reloadWidget?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[LosslessSession] - PublishView - {ex.Message}");
                return false;
            }
        }
    }
}
