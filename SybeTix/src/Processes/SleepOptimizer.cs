using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SybeTix.Util;

namespace SybeTix.Processes
{
    /// <summary>
    /// Manages the Windows sleep/resume cycle for the Sleeping Games feature.
    /// - Muting the game's audio sessions before sleep and restoring them on wake (with crash recovery)
    /// - Power request and sleep blocker diagnostics via powercfg
    /// - Wake detection and classification from Kernel-Power 506/507 events and the automatic-resume flag
    /// - Re-sleep on the resume circuit-break path
    /// - Critical-battery hibernate configuration
    /// </summary>
    public sealed class SleepOptimizer
    {
        // MARK: - Singleton

        private static readonly Lazy<SleepOptimizer> _instance = new Lazy<SleepOptimizer>(() => new SleepOptimizer());
        public static SleepOptimizer Instance => _instance.Value;

        // MARK: - Constants

        private readonly string _tag = "SleepOptimizer";
        private static readonly string[] _requestCategories = { "DISPLAY", "SYSTEM", "AWAYMODE", "EXECUTION", "PERFBOOST", "ACTIVELOCKSCREEN" };

        /// <summary>Markers in powercfg /requests output that point at an audio stream keeping the PC awake.</summary>
        private static readonly string[] _audioRequestMarkers = { "Audio", "Realtek", "AMD Audio", "GamingServices", "An audio stream is currently in use" };

        /// <summary>Cap for each diagnostic powercfg invocation.</summary>
        private const int PowerCfgDiagnosticTimeoutMs = 4000;

        // MARK: - State

        /// <summary>
        /// Crash-recovery write-ahead record of sessions muted by the last PrepareAudioForSleep, and
        /// the key it is persisted under in AppSettings.
        /// </summary>
        private const string MuteTraceKey = "MutedAudioSessions";

        /// <summary>
        /// COM session interfaces muted since the last PrepareAudioForSleep — unmuted on wake via
        /// ISimpleAudioVolume.SetMute(false). COM interfaces are thread-safe per the MSDN docs.
        /// </summary>
        private readonly List<ISimpleAudioVolume> _mutedByUs = new List<ISimpleAudioVolume>();

        private readonly object _muteLock = new object();

        /// <summary>
        /// Per-session (pid, processName) trace captured while muting, so the unmute paths can
        /// re-match by process NAME when a PID was reused during hibernation. Reset by
        /// <see cref="RestoreGameAudioLocked"/> and persisted to <see cref="MuteTraceKey"/> so crash
        /// recovery can do the same reconciliation.
        /// </summary>
        private readonly List<(int Pid, string ProcName)> _mutedTrace = new List<(int, string)>();

        private readonly object _wakeLock = new object();

        /// <summary>
        /// Automatic-wake accounting: the number of Windows-driven wakes absorbed this session.
        /// Count + timestamps accumulate here and are flushed to a running total in AppSettings when
        /// the user finally resumes — <see cref="OnUserResume"/>. User visibility only; no behaviour change.
        /// </summary>
        private int _automaticWakeCount;

        /// <summary>Per-session history of automatic-wake timestamps (UTC), flushed by OnUserResume
        /// alongside <see cref="_automaticWakeCount"/>. Capped so a pathological session can't grow
        /// it unbounded.</summary>
        private readonly List<DateTime> _automaticWakeTimestamps = new List<DateTime>();
        private const int MaxWakeTimestamps = 50;

        /// <summary>Running automatic-wake total across sessions (decimal text), read-added-
        /// written in <see cref="OnUserResume"/>. Distinct from MutedAudioSessions — its own key.</summary>
        private const string AutomaticWakeStatsKey = "AutomaticWakeStats";

        /// <summary>
        /// True when the most recent wake session was Windows auto-waking the PC on its own schedule.
        /// Set through <see cref="LastWakeWasAutomatic"/> and reset by <see cref="OnUserResume"/>.
        /// </summary>
        private volatile bool _lastWakeWasAutomatic;

        // MARK: - Wake-reason evidence

        // Microsoft-Windows-Kernel-Power 507 reason codes (data field "Reason").
        private const int Reason507PowerButton = 1;      // power button press and/or pen out of dock
        private const int Reason507AusterityBudget = 55;  // battery-budget digital assistant wake

        /// <summary>
        /// Live subscription to 506/507 (EventLogWatcher over the System channel). Arms once at the
        /// resume-chain entry (<see cref="ArmWakeReasonWatcher"/>) and is disarmed at the end of the
        /// resume chain (<see cref="DisarmWakeReasonWatcher"/>).
        /// </summary>
        private EventLogWatcher _wakeWatcher;
        private readonly object _watcherLock = new object();

        /// <summary>Wake-state handle: set when a 507 event is captured (and handed to the input
        /// manager as its real-input signal), so the wake-wait re-evaluates promptly.</summary>
        private ManualResetEventSlim _wakeSignal;

        /// <summary>Latest 507 reason code observed by the watcher; -1 when none received yet.</summary>
        private int _pending507Reason = -1;
        /// <summary>Time of the latest 507 event (event TimeCreated, UTC).</summary>
        private DateTime _pending507TimeUtc;
        /// <summary>Latest 506 reason code observed by the watcher; -1 when none received yet.</summary>
        private int _pending506Reason = -1;
        /// <summary>Time of the latest 506 event (event TimeCreated, UTC).</summary>
        private DateTime _pending506TimeUtc;
        /// <summary>
        /// Wake actual-start anchor: UTC time recorded by <c>NoteWakeStart</c>. 506/507 events with
        /// TimeCreated predating this anchor are STALE — left over from an earlier sleep in the same
        /// session — and are ignored for the wake decision.
        /// </summary>
        private DateTime _wakeStartUtc = DateTime.MinValue;

        /// <summary>Seconds without any real input that mark input as stale.</summary>
        private const int InputStaleSeconds = 60;

        /// <summary>When the most recent re-sleep was issued (UTC), or MinValue if none. Recorded by
        /// <see cref="ReSleep"/> and read by <see cref="ReSleepCircuitOpen"/>, so the NEXT re-sleep within
        /// <see cref="ReSleepCircuitWindow"/> fails closed instead of re-sleeping again.</summary>
        private DateTime _lastReSleepUtc = DateTime.MinValue;

        /// <summary>Window within which a second re-sleep is refused.</summary>
        private static readonly TimeSpan ReSleepCircuitWindow = TimeSpan.FromSeconds(30);

        /// <summary>Set once the first SetSuspendState result of a re-sleep has been logged.</summary>
        private int _reSleepFirstUseLogged;

        // MARK: - Battery policy

        private const int PowerActionHibernate = 2;
        private const int CriticalLevelPercent = 5;
        private const int LowLevelPercent = 10;

        // MARK: - Native

        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        private const uint WM_SYSCOMMAND = 0x0112;
        private const int SC_MONITORPOWER = 0xF170;
        private const int MONITOR_OFF = 2;
        private const uint SMTO_NORMAL = 0x0000;
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        [DllImport("kernel32.dll", EntryPoint = "IsSystemResumeAutomatic")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool IsSystemResumeAutomatic_Kernel32();

        [DllImport("powrprof.dll", EntryPoint = "IsSystemResumeAutomatic")]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool IsSystemResumeAutomatic_Powrprof();

        [DllImport("powrprof.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool SetSuspendState(
            [MarshalAs(UnmanagedType.U1)] bool hibernate,
            [MarshalAs(UnmanagedType.U1)] bool forceCritical,
            [MarshalAs(UnmanagedType.U1)] bool disableWakeEvent);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        // MARK: - Initialization

        private SleepOptimizer() { }

        // MARK: - Audio Muting (WASAPI COM flat API)

        /// <summary>
        /// Mute every current WASAPI audio session owned by the given PIDs (the whole game
        /// process tree, passed by the caller). Walks every active render endpoint's session
        /// enumerator directly — no CoreAudio library needed. Idempotent: restores anything
        /// already muted by us first. Unmuting is centralized in <see cref="RestoreGameAudio"/>.
        /// </summary>
        public void MuteGameAudio(IReadOnlyCollection<int> pids)
        {
            try
            {
                if (pids == null || pids.Count == 0) return;

                lock (_muteLock)
                {
                    // Mutes from a previous call are unmuted and released before re-enumerating.
                    // _mutedByUs then holds only this call's sessions, and no COM ref is held
                    // twice.
                    if (_mutedByUs.Count > 0)
                        RestoreGameAudioLocked(); // idempotent: re-mute only what we muted ourselves

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    HashSet<int> pidSet = new HashSet<int>(pids);
                    int matched = 0;
                    int muted = 0;

                    IMMDeviceEnumerator enumerator = null;
                    IMMDeviceCollection devices = null;
                    try
                    {
                        enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();
                        // eRender (0) + DEVICE_STATE_ACTIVE (1); eMultimedia role not needed — every active render device is walked
                        if (enumerator.EnumAudioEndpoints(0, (uint)DEVICE_STATE.ACTIVE, out devices) < 0 || devices == null)
                            return;

                        uint deviceCount;
                        devices.GetCount(out deviceCount);

                        for (uint d = 0; d < deviceCount; d++)
                        {
                            IMMDevice device = null;
                            object mgrObj = null;
                            IAudioSessionEnumerator sessionEnumerator = null;
                            try
                            {
                                if (devices.Item(d, out device) < 0 || device == null) continue;

                                Guid iid = typeof(IAudioSessionManager2).GUID;
                                if (device.Activate(ref iid, (int)CLSCTX.ALL, IntPtr.Zero, out mgrObj) < 0 || mgrObj == null) continue;

                                if (((IAudioSessionManager2)mgrObj).GetSessionEnumerator(out sessionEnumerator) < 0 || sessionEnumerator == null) continue;

                                int sessionCount;
                                sessionEnumerator.GetCount(out sessionCount);

                                for (int s = 0; s < sessionCount; s++)
                                {
                                    IAudioSessionControl2 session = null;
                                    // handed tracks ownership of the session ref. Once the volume
                                    // goes into _mutedByUs, the finally block must not release it,
                                    // because RestoreGameAudioLocked releases it later.
                                    bool handed = false; // true once the muted session COM ref moves into _mutedByUs (released on unmute)
                                    try
                                    {
                                        if (sessionEnumerator.GetSession(s, out session) < 0 || session == null) continue;

                                        uint sessionPid;
                                        if (session.GetProcessId(out sessionPid) < 0) continue;

                                        if (!pidSet.Contains((int)sessionPid)) continue; // only our game tree
                                        matched++;

                                        // The cast goes through the same COM object as session, so
                                        // releasing one releases the ref the other uses. That is
                                        // why ownership moves with handed.
                                        ISimpleAudioVolume volume = (ISimpleAudioVolume)session;
                                        bool currentlyMuted;
                                        if (volume.GetMute(out currentlyMuted) < 0) continue;
                                        // A session that was already muted is never added to
                                        // _mutedByUs or the trace. Restore therefore never unmutes
                                        // something this class did not mute.
                                        if (currentlyMuted) continue; // already muted (user or otherwise) — never claim it

                                        Guid ctx = Guid.Empty;
                                        if (volume.SetMute(true, ref ctx) < 0) continue;

                                        _mutedByUs.Add(volume); // hold the COM ref until unmuted
                                        handed = true;
                                        muted++;
                                        string traceName = "";
                                        // An exited process gives an empty name. ParseMuteTrace
                                        // drops that entry after a crash, so such a session is
                                        // only restored through its live COM ref.
                                        try { traceName = Process.GetProcessById((int)sessionPid).ProcessName; } catch { }
                                        _mutedTrace.Add(((int)sessionPid, traceName));
                                    }
                                    catch (Exception sessionEx)
                                    {
                                        Logger.Instance.LogError($"[{_tag}] MuteGameAudio - session {s}: {sessionEx.Message}");
                                    }
                                    finally
                                    {
                                        if (!handed && session != null)
                                            Marshal.ReleaseComObject(session);
                                    }
                                }
                            }
                            catch (Exception devEx)
                            {
                                Logger.Instance.LogError($"[{_tag}] MuteGameAudio - device {d}: {devEx.Message}");
                            }
                            finally
                            {
                                if (sessionEnumerator != null) Marshal.ReleaseComObject(sessionEnumerator);
                                if (mgrObj != null) Marshal.ReleaseComObject(mgrObj);
                                if (device != null) Marshal.ReleaseComObject(device);
                            }
                        }
                    }
                    finally
                    {
                        if (devices != null) Marshal.ReleaseComObject(devices);
                        if (enumerator != null) Marshal.ReleaseComObject(enumerator);
                    }

                    Logger.Instance.Log($"[{_tag}] MuteGameAudio - sessions matched:{matched} muted:{muted} ({sw.ElapsedMilliseconds} ms)");

                    // Persist the trace AFTER all enumeration COM refs are released, so that after a
                    // crash we know which (pid, name) pairs to unmute on next start.
                    if (_mutedTrace.Count > 0)
                        WriteMuteTrace();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] MuteGameAudio: {ex.Message}");
            }
        }

        /// <summary>
        /// Pre-sleep audio discipline: ensure exactly the current tree-filtered game WASAPI
        /// sessions are muted before sleep. Existing ObdaVel mutes are restored first, then
        /// sessions owned by the live game tree PIDs are re-enumerated and muted. Emits a compact
        /// session diagnostic every call: enough to tell whether WASAPI saw the game, whether the
        /// session was already muted, and which PID/process name was matched.
        /// </summary>
        public void PrepareAudioForSleep(IReadOnlyCollection<int> gameTreePids)
        {
            try
            {
                if (gameTreePids == null || gameTreePids.Count == 0)
                {
                    Logger.Instance.Log($"[{_tag}] PrepareAudioForSleep - no game tree PIDs");
                    return;
                }

                lock (_muteLock)
                {
                    // Same idempotence step as in MuteGameAudio: earlier mutes are restored and
                    // released before this pass mutes again.
                    if (_mutedByUs.Count > 0)
                        RestoreGameAudioLocked();

                    var sw = Stopwatch.StartNew();
                    HashSet<int> pidSet = new HashSet<int>(gameTreePids);
                    int seen = 0;
                    int matched = 0;
                    int alreadyMuted = 0;
                    int muted = 0;
                    int failures = 0;

                    IMMDeviceEnumerator enumerator = null;
                    IMMDeviceCollection devices = null;
                    try
                    {
                        enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();
                        if (enumerator.EnumAudioEndpoints(0, (uint)DEVICE_STATE.ACTIVE, out devices) < 0 || devices == null)
                            return;

                        uint deviceCount;
                        devices.GetCount(out deviceCount);

                        for (uint d = 0; d < deviceCount; d++)
                        {
                            IMMDevice device = null;
                            object mgrObj = null;
                            IAudioSessionEnumerator sessionEnumerator = null;
                            try
                            {
                                if (devices.Item(d, out device) < 0 || device == null) continue;

                                Guid iid = typeof(IAudioSessionManager2).GUID;
                                if (device.Activate(ref iid, (int)CLSCTX.ALL, IntPtr.Zero, out mgrObj) < 0 || mgrObj == null) continue;

                                if (((IAudioSessionManager2)mgrObj).GetSessionEnumerator(out sessionEnumerator) < 0 || sessionEnumerator == null) continue;

                                int sessionCount;
                                sessionEnumerator.GetCount(out sessionCount);

                                for (int s = 0; s < sessionCount; s++)
                                {
                                    IAudioSessionControl2 session = null;
                                    bool handed = false;
                                    try
                                    {
                                        if (sessionEnumerator.GetSession(s, out session) < 0 || session == null) continue;
                                        seen++;

                                        // -1 stands for "state unknown" when GetState throws.
                                        // FormatAudioSessionState prints it as Unknown(-1).
                                        int sessionState = -1;
                                        try { session.GetState(out sessionState); } catch { }

                                        uint sessionPid;
                                        if (session.GetProcessId(out sessionPid) < 0)
                                        {
                                            failures++;
                                            Logger.Instance.LogError($"[{_tag}] PrepareAudioForSleep - session {s}: unable to read PID");
                                            continue;
                                        }

                                        ISimpleAudioVolume volume = (ISimpleAudioVolume)session;
                                        bool mutedKnown = volume.GetMute(out bool currentlyMuted) >= 0;
                                        bool isGameTree = pidSet.Contains((int)sessionPid);
                                        string procName = GetProcessNameSafe((int)sessionPid);

                                        // Every session is logged, not only game-tree ones, so the
                                        // log shows whether WASAPI saw the game at all.
                                        Logger.Instance.Log($"[{_tag}] PrepareAudioForSleep - session device:{d} index:{s} pid:{sessionPid} name:'{procName}' state:{FormatAudioSessionState(sessionState)} muted:{(mutedKnown ? currentlyMuted.ToString() : "unknown")} gameTree:{isGameTree}");

                                        if (!isGameTree) continue;
                                        matched++;

                                        // An unreadable mute state counts as a failure and the
                                        // session is left alone rather than risking a mute that
                                        // cannot be tracked.
                                        if (!mutedKnown)
                                        {
                                            failures++;
                                            continue;
                                        }
                                        if (currentlyMuted)
                                        {
                                            alreadyMuted++;
                                            continue;
                                        }

                                        Guid ctx = Guid.Empty;
                                        if (volume.SetMute(true, ref ctx) < 0)
                                        {
                                            failures++;
                                            continue;
                                        }

                                        _mutedByUs.Add(volume);
                                        handed = true;
                                        muted++;
                                        _mutedTrace.Add(((int)sessionPid, procName));
                                    }
                                    catch (Exception sessionEx)
                                    {
                                        failures++;
                                        Logger.Instance.LogError($"[{_tag}] PrepareAudioForSleep - session {s}: {sessionEx.Message}");
                                    }
                                    finally
                                    {
                                        if (!handed && session != null)
                                            Marshal.ReleaseComObject(session);
                                    }
                                }
                            }
                            catch (Exception devEx)
                            {
                                failures++;
                                Logger.Instance.LogError($"[{_tag}] PrepareAudioForSleep - device {d}: {devEx.Message}");
                            }
                            finally
                            {
                                if (sessionEnumerator != null) Marshal.ReleaseComObject(sessionEnumerator);
                                if (mgrObj != null) Marshal.ReleaseComObject(mgrObj);
                                if (device != null) Marshal.ReleaseComObject(device);
                            }
                        }
                    }
                    finally
                    {
                        if (devices != null) Marshal.ReleaseComObject(devices);
                        if (enumerator != null) Marshal.ReleaseComObject(enumerator);
                    }

                    Logger.Instance.Log($"[{_tag}] PrepareAudioForSleep - sessions seen:{seen} gameMatched:{matched} alreadyMuted:{alreadyMuted} muted:{muted} failures:{failures} ({sw.ElapsedMilliseconds} ms)");

                    if (_mutedTrace.Count > 0)
                        WriteMuteTrace();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] PrepareAudioForSleep: {ex.Message}");
            }
        }

        /// <summary>
        /// Unmute every audio session we muted. Called on user resume and on every wake path,
        /// for every exit (success, error, pre-check fail) — this is the centralized unmute.
        /// </summary>
        public void RestoreGameAudio()
        {
            try
            {
                lock (_muteLock)
                {
                    RestoreGameAudioLocked();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] RestoreGameAudio: {ex.Message}");
            }
        }

        private void RestoreGameAudioLocked()
        {
            // Either list alone is enough to proceed. After a COM failure the trace can still hold
            // entries to reconcile.
            if (_mutedByUs.Count == 0 && _mutedTrace.Count == 0) return;

            int unmuted = 0;
            foreach (ISimpleAudioVolume volume in _mutedByUs)
            {
                try
                {
                    Guid ctx = Guid.Empty;
                    if (volume.SetMute(false, ref ctx) >= 0) unmuted++;
                }
                catch
                {
                    // Session may have expired / been released. Nothing to restore —
                    // and we never changed whatever else uses that session.
                }
                finally
                {
                    // Release this cycle's COM ref — leaving _mutedByUs to accumulate the same
                    // interface would hold one live reference per sleep/wake cycle.
                    try { Marshal.ReleaseComObject(volume); } catch { }
                }
            }

            // Reconcile by (pid, processName): unmute any session whose PID AND process name
            // match the trace. Covers sessions whose COM reference no longer answers after
            // hibernation. PID reuse refuses: a recycled PID now holds a different process name,
            // so we skip it and leave it alone.
            int recoveryUnmuted = 0;
            if (_mutedTrace.Count > 0)
                recoveryUnmuted = ReconcileMutesFromTrace(_mutedTrace, allowNameFallback: true, ctx: "RestoreGameAudio", out _);
            Logger.Instance.Log($"[{_tag}] RestoreGameAudio - unmuted {unmuted} via COM, {recoveryUnmuted} via trace-reconcile");
            _mutedByUs.Clear();
            _mutedTrace.Clear();
            // The persisted record is cleared only after both unmute passes. A crash before this
            // point leaves it for RecoverOrphanedMutes.
            ClearMuteTrace();
        }

        /// <summary>
        /// Walk every active render session and SetMute(false) on those whose (pid, processName)
        /// match a trace entry. When <paramref name="allowNameFallback"/> is true and not a single
        /// PID match was found, also unmute by name alone — the case where the tracked sessions'
        /// PIDs changed during hibernation. Skipped (PID-reused) sessions are logged. Returns the
        /// count of sessions actually unmuted.
        /// </summary>
        private int ReconcileMutesFromTrace(
            List<(int Pid, string ProcName)> trace,
            bool allowNameFallback,
            string ctx,
            out int skipped)
        {
            skipped = 0;
            if (trace == null || trace.Count == 0) return 0;

            HashSet<int> tracePids = new HashSet<int>(trace.Select(t => t.Pid));
            HashSet<int> loggedSkipPids = new HashSet<int>();

            int unmuted = 0;
            int pidHits = 0;
            int localSkipped = 0;

            EnumerateRenderSessions((int pid, string procName, int state, ISimpleAudioVolume volume) =>
            {
                // Only PIDs in the trace are considered. Sessions of unrelated processes are never
                // touched in the PID pass.
                if (!tracePids.Contains(pid)) return;

                // A PID matches only with the same process name, compared case-insensitively. A
                // recycled PID now running another program is skipped.
                if (!trace.Any(t => t.Pid == pid && string.Equals(t.ProcName, procName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Each skipped PID is counted and logged once, even when it owns several
                    // sessions.
                    if (loggedSkipPids.Add(pid))
                    {
                        localSkipped++;
                        Logger.Instance.Log($"[{_tag}] {ctx} - skipped pid {pid}: '{procName}' != recorded (PID reuse)");
                    }
                    return;
                }
                // pidHits counts PID-and-name matches even when the session is no longer muted.
                // That alone suppresses the name fallback.
                pidHits++;

                try
                {
                    if (volume.GetMute(out bool nowMuted) < 0) return;
                    // Sessions that are already unmuted are left as they are and are not counted.
                    if (!nowMuted) return;
                    Guid gu = Guid.Empty;
                    if (volume.SetMute(false, ref gu) >= 0)
                    {
                        unmuted++;
                        Logger.Instance.Log($"[{_tag}] {ctx} - unmuted '{procName}' (pid {pid})");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[{_tag}] {ctx} - unmute pid {pid}: {ex.Message}");
                }
            });

            // Name-only fallback: when none of the recorded PIDs is found any more, the tracked
            // game's sessions are matched by process name, so a session that came back under a new
            // PID after hibernation is not left muted.
            if (allowNameFallback && pidHits == 0)
            {
                HashSet<string> traceNames = new HashSet<string>(
                    trace.Select(t => t.ProcName).Where(n => !string.IsNullOrEmpty(n)),
                    StringComparer.OrdinalIgnoreCase);
                if (traceNames.Count > 0)
                {
                    EnumerateRenderSessions((int pid, string procName, int state, ISimpleAudioVolume volume) =>
                    {
                        if (string.IsNullOrEmpty(procName) || !traceNames.Contains(procName)) return;
                        try
                        {
                            if (volume.GetMute(out bool nowMuted) < 0) return;
                            if (!nowMuted) return;
                            Guid gu = Guid.Empty;
                            if (volume.SetMute(false, ref gu) >= 0)
                            {
                                unmuted++;
                                Logger.Instance.Log($"[{_tag}] {ctx} - unmuted by name '{procName}' (pid {pid}, PID changed after hibernation)");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.LogError($"[{_tag}] {ctx} - unmute by name '{procName}': {ex.Message}");
                        }
                    });
                }
            }

            skipped = localSkipped;
            return unmuted;
        }

        /// <summary>
        /// Persist the current in-memory mute trace as a write-ahead record. Each entry is
        /// coarsened to (pid, processName): unmuting never drags in another client; PID reuse is
        /// caught and refused on recovery. Caller holds _muteLock (the buffer is locked-only).
        /// </summary>
        private void WriteMuteTrace()
        {
            try
            {
                var seen = new HashSet<int>();
                var parts = new List<string>();
                foreach (var (pid, name) in _mutedTrace)
                {
                    // Only the first name per PID is kept. A process with several muted sessions
                    // is written once.
                    if (!seen.Add(pid)) continue; // de-dupe by PID
                    // ';' and '|' are removed from names because they are the entry and field
                    // separators. Example: pid 4120 with name "a|b" is stored as "4120|ab".
                    string safeName = (name ?? "").Replace(";", "").Replace("|", "");
                    parts.Add($"{pid}|{safeName}");
                }
                // Example record: "4120|game;5310|helper". This overwrites any earlier record
                // under MuteTraceKey.
                Data.DatabaseHelper.SetAppSettingText(MuteTraceKey, string.Join(";", parts));
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] WriteMuteTrace: {ex.Message}");
            }
        }

        private void ClearMuteTrace()
        {
            try
            {
                Data.DatabaseHelper.ClearAppSettingText(MuteTraceKey);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] ClearMuteTrace: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolve a PID to its process name. PID 0 maps to "System Sounds"; a negative or
        /// exited PID yields "".
        /// </summary>
        private static string GetProcessNameSafe(int pid)
        {
            try
            {
                // PID 0 is the system-sounds session. Negative values cannot be a process, so they
                // give an empty name.
                if (pid <= 0) return pid == 0 ? "System Sounds" : "";
                return Process.GetProcessById(pid).ProcessName;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Readable WASAPI session state: 0 Inactive, 1 Active, 2 Expired.</summary>
        private static string FormatAudioSessionState(int state)
        {
            switch (state)
            {
                case (int)AudioSessionState.AudioSessionStateInactive: return "Inactive(0)";
                case (int)AudioSessionState.AudioSessionStateActive: return "Active(1)";
                case (int)AudioSessionState.AudioSessionStateExpired: return "Expired(2)";
                default: return $"Unknown({state})";
            }
        }

        /// <summary>Parse the persisted trace — entries separated by ';', fields by '|'
        /// (pid|processName). Malformed entries and entries without a name are skipped rather
        /// than crashing recovery.</summary>
        private static List<(int Pid, string ProcName)> ParseMuteTrace(string trace)
        {
            var entries = new List<(int, string)>();
            foreach (string raw in trace.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var parts = raw.Split('|');
                // Exactly two fields are required. An entry such as "12|a|b" is dropped rather
                // than guessed at.
                if (parts.Length != 2) continue;
                if (!int.TryParse(parts[0].Trim(), out int pid)) continue;
                string procName = parts[1].Trim();
                // Nameless entries are dropped because recovery needs the name for its PID-reuse
                // check.
                if (procName.Length == 0) continue;
                entries.Add((pid, procName));
            }
            return entries;
        }

        /// <summary>
        /// Crash-recovery reconcile for the MutedAudioSessions write-ahead list: for each saved
        /// (pid, processName) pair whose session still exists, SetMute(false) only if BOTH the PID
        /// AND the name match (PID-reuse guard). NEVER a blanket walk: only pairs listed here.
        /// No-op when nothing is saved; the saved list is cleared afterwards.
        /// </summary>
        public void RecoverOrphanedMutes()
        {
            try
            {
                string persisted;
                try
                {
                    persisted = Data.DatabaseHelper.GetAppSettingText(MuteTraceKey);
                }
                catch (Exception dbEx)
                {
                    Logger.Instance.LogError($"[{_tag}] RecoverOrphanedMutes - read trace: {dbEx.Message}");
                    return;
                }

                // No record, or a blank one, means nothing was left muted. Nothing is cleared or
                // logged.
                if (string.IsNullOrWhiteSpace(persisted)) return;

                var trace = ParseMuteTrace(persisted);
                if (trace.Count == 0)
                {
                    Logger.Instance.Log($"[{_tag}] RecoverOrphanedMutes - trace empty/malformed, clearing");
                    // A record that yields no valid entries is cleared so it is not parsed again
                    // on every start.
                    ClearMuteTrace();
                    return;
                }

                // Name fallback is disabled here. After a crash only exact PID-and-name pairs are
                // unmuted, never every session of a name.
                int unmuted = ReconcileMutesFromTrace(trace, allowNameFallback: false, ctx: "RecoverOrphanedMutes", out int skipped);
                Logger.Instance.Log($"[{_tag}] RecoverOrphanedMutes - done (unmuted:{unmuted} skipped:{skipped} entries:{trace.Count})");
                ClearMuteTrace();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] RecoverOrphanedMutes: {ex.Message}");
            }
        }

        /// <summary>
        /// Diagnostic dump of every active render audio session: PID, the mapped process name
        /// (PID 0 reads as "System Sounds"), the session state, and the ISimpleAudioVolume mute flag.
        /// When <paramref name="filterPids"/> is provided, sessions whose PID is in that set are
        /// logged as gameTree:True.
        /// </summary>
        public void LogAudioSessions(string context, IReadOnlyCollection<int> filterPids = null)
        {
            try
            {
                // A null filter marks every session as gameTree:False.
                var pidSet = filterPids != null ? new HashSet<int>(filterPids) : null;
                int count = 0;

                EnumerateRenderSessions((int pid, string procName, int state, ISimpleAudioVolume volume) =>
                {
                    try
                    {
                        bool mutedKnown = volume.GetMute(out bool currentlyMuted) >= 0;
                        bool isGameTree = pidSet != null && pidSet.Contains(pid);
                        count++;
                        Logger.Instance.Log($"[{_tag}] AudioSession[{context}] pid:{pid} name:'{procName}' state:{FormatAudioSessionState(state)} muted:{(mutedKnown ? currentlyMuted.ToString() : "unknown")} gameTree:{isGameTree}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogError($"[{_tag}] LogAudioSessions[{context}] pid:{pid}: {ex.Message}");
                    }
                });

                Logger.Instance.Log($"[{_tag}] LogAudioSessions[{context}] - {count} render session(s)");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] LogAudioSessions[{context}]: {ex.Message}");
            }
        }

        /// <summary>
        /// Walk every active render endpoint and invoke the visitor once per audio session with
        /// the mapped process name (PID 0 maps to "System Sounds") and the session's state.
        /// </summary>
        private void EnumerateRenderSessions(Action<int, string, int, ISimpleAudioVolume> visit)
        {
            IMMDeviceEnumerator enumerator = null;
            IMMDeviceCollection devices = null;
            try
            {
                enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorComObject();
                if (enumerator.EnumAudioEndpoints(0, (uint)DEVICE_STATE.ACTIVE, out devices) < 0 || devices == null)
                    return;

                uint deviceCount;
                devices.GetCount(out deviceCount);

                for (uint d = 0; d < deviceCount; d++)
                {
                    IMMDevice device = null;
                    object mgrObj = null;
                    IAudioSessionEnumerator sessionEnumerator = null;
                    try
                    {
                        if (devices.Item(d, out device) < 0 || device == null) continue;

                        Guid iid = typeof(IAudioSessionManager2).GUID;
                        if (device.Activate(ref iid, (int)CLSCTX.ALL, IntPtr.Zero, out mgrObj) < 0 || mgrObj == null) continue;

                        if (((IAudioSessionManager2)mgrObj).GetSessionEnumerator(out sessionEnumerator) < 0 || sessionEnumerator == null) continue;

                        int sessionCount;
                        sessionEnumerator.GetCount(out sessionCount);

                        for (int s = 0; s < sessionCount; s++)
                        {
                            IAudioSessionControl2 session = null;
                            try
                            {
                                if (sessionEnumerator.GetSession(s, out session) < 0 || session == null) continue;

                                uint sessionPid;
                                if (session.GetProcessId(out sessionPid) < 0) continue;

                                int sessionState = -1;
                                try { session.GetState(out sessionState); } catch { }

                                string procName = GetProcessNameSafe((int)sessionPid);

                                ISimpleAudioVolume volume = (ISimpleAudioVolume)session;

                                // The visitor gets a borrowed volume. The finally block below
                                // releases it after the call returns, so a visitor must not keep
                                // it.
                                visit((int)sessionPid, procName, sessionState, volume);
                            }
                            catch (Exception sessionEx)
                            {
                                Logger.Instance.LogError($"[{_tag}] EnumerateRenderSessions - session {s}: {sessionEx.Message}");
                            }
                            finally
                            {
                                // The session is always released here, unlike the mute paths,
                                // because the visitor never takes ownership.
                                if (session != null) Marshal.ReleaseComObject(session);
                            }
                        }
                    }
                    catch (Exception devEx)
                    {
                        Logger.Instance.LogError($"[{_tag}] EnumerateRenderSessions - device {d}: {devEx.Message}");
                    }
                    finally
                    {
                        if (sessionEnumerator != null) Marshal.ReleaseComObject(sessionEnumerator);
                        if (mgrObj != null) Marshal.ReleaseComObject(mgrObj);
                        if (device != null) Marshal.ReleaseComObject(device);
                    }
                }
            }
            finally
            {
                if (devices != null) Marshal.ReleaseComObject(devices);
                if (enumerator != null) Marshal.ReleaseComObject(enumerator);
            }
        }

        // MARK: - Sleep Readiness / Blockers

        /// <summary>
        /// Log power requests with audio/player/display markers for live diagnostics.
        /// Synchronous by design; each powercfg call is capped at 4 s to bound the pre-sleep delay.
        /// </summary>
        public void LogPowerRequests(string context, bool includeOverrides = false)
        {
            try
            {
                var requests = RunProcessCapture("powercfg", "/requests", PowerCfgDiagnosticTimeoutMs);
                LogPowerCfgDiagnostic("requests", context, requests, scanForAudioMarkers: true);

                if (includeOverrides)
                {
                    var overrides = RunProcessCapture("powercfg", "/requestsoverride", PowerCfgDiagnosticTimeoutMs);
                    LogPowerCfgDiagnostic("requestsoverride", context, overrides, scanForAudioMarkers: false);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] LogPowerRequests[{context}]: {ex.Message}");
            }
        }

        private void LogPowerCfgDiagnostic(string commandName, string context, CommandResult result, bool scanForAudioMarkers)
        {
            string combined = CombineOutput(result);
            string summary = commandName == "requests"
                ? SummarizePowerRequests(combined)
                : TrimForLog(combined, 1200);

            string status = result.ExitCode.HasValue ? result.ExitCode.Value.ToString() : "n/a";
            string message = $"[{_tag}] powercfg/{commandName} [{context}] exit:{status} timeout:{result.TimedOut} duration:{result.DurationMs}ms summary:{summary}";
            if (result.TimedOut || (result.ExitCode.HasValue && result.ExitCode.Value != 0))
                Logger.Instance.LogError(message);
            else
                Logger.Instance.Log(message);

            if (scanForAudioMarkers)
                LogAudioRequestMarkers(context, combined);
        }

        /// <summary>
        /// Log which watched audio markers appear in the powercfg /requests output — evidence
        /// that an audio stream is holding a power request.
        /// </summary>
        private void LogAudioRequestMarkers(string context, string output)
        {
            try
            {
                // The null-conditional plus `== true` makes null output match no marker instead of
                // throwing.
                var present = _audioRequestMarkers
                    .Where(marker => output?.Contains(marker, StringComparison.OrdinalIgnoreCase) == true)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Any marker present is logged at error level so an audio stream holding a power
                // request stands out.
                if (present.Count > 0)
                    Logger.Instance.LogError($"[{_tag}] powercfg/requests [{context}] watched audio markers present: {string.Join(", ", present)}");
                else
                    Logger.Instance.Log($"[{_tag}] powercfg/requests [{context}] watched audio markers: none");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] LogAudioRequestMarkers[{context}]: {ex.Message}");
            }
        }

        /// <summary>
        /// Reduce the verbose multi-category output of powercfg /requests to a single
        /// compact line: each category kept only if it has at least one request entry.
        /// </summary>
        private static string SummarizePowerRequests(string output)
        {
            if (string.IsNullOrWhiteSpace(output))
                return "(no output)";

            var active = new System.Text.StringBuilder();
            string currentCategory = null;

            foreach (string raw in output.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;

                // Category header: "DISPLAY:" etc.
                if (line.EndsWith(":") && _requestCategories.Contains(line.TrimEnd(':').ToUpperInvariant()))
                {
                    currentCategory = line.TrimEnd(':').ToUpperInvariant();
                    continue;
                }

                // Lines before the first recognised header are ignored.
                if (currentCategory == null) continue;
                // "None." under a category means that category has no requests and is omitted from
                // the summary.
                if (line.Equals("None.", StringComparison.OrdinalIgnoreCase)) continue;

                active.Append($" | {currentCategory}: {line}");
            }

            // Example: one SYSTEM request gives " | SYSTEM: [PROCESS] x.exe", cut to 1600
            // characters plus "...".
            return active.Length > 0 ? TrimForLog(active.ToString(), 1600) : "(no active requests)";
        }

        /// <summary>
        /// Log the power request holders from powercfg /requests: requests whose line names a
        /// process of the game tree are logged as game-owned, all others as third-party sleep
        /// blockers (error level), so a blocker is named instead of slipping past silently.
        /// </summary>
        public Task LogSleepBlockersAsync(IReadOnlyCollection<int> gameTreePids)
        {
            return Task.Run(() =>
            {
                try
                {
                    HashSet<string> gameTreeProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (gameTreePids != null)
                    {
                        foreach (int pid in gameTreePids)
                        {
                            // Processes that have already exited are skipped, so their requests
                            // are reported as third-party.
                            try { gameTreeProcessNames.Add(Process.GetProcessById(pid).ProcessName); } catch { }
                        }
                    }

                    string output = RunPowerCfg("/requests");
                    if (string.IsNullOrWhiteSpace(output))
                    {
                        Logger.Instance.Log($"[{_tag}] LogSleepBlockers - no output from powercfg /requests");
                        return;
                    }

                    string currentCategory = null;
                    int thirdPartyCount = 0;

                    foreach (string raw in output.Split('\n'))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0) continue;

                        if (line.EndsWith(":") && _requestCategories.Contains(line.TrimEnd(':').ToUpperInvariant()))
                        {
                            currentCategory = line.TrimEnd(':').ToUpperInvariant();
                            continue;
                        }

                        if (currentCategory == null) continue;

                        // Only [PROCESS], [DRIVER] and [SERVICE] lines are counted. Detail lines
                        // below them are ignored.
                        if (line.StartsWith("[PROCESS]") || line.StartsWith("[DRIVER]") || line.StartsWith("[SERVICE]"))
                        {
                            int closeBracket = line.IndexOf(']');
                            // The closing bracket always exists because the line starts with one
                            // of the three prefixes. The type is the text between the brackets,
                            // for example "PROCESS".
                            string type = line.Substring(1, closeBracket - 1);
                            string requestor = line.Substring(closeBracket + 1).Trim();

                            // Matching is by substring of the whole line. A game process name
                            // found anywhere in the line marks the request as game-owned.
                            if (gameTreeProcessNames.Any(name => line.Contains(name, StringComparison.OrdinalIgnoreCase)))
                            {
                                Logger.Instance.Log($"[{_tag}] Sleep blocker (game-owned): {currentCategory} {type} request by {requestor}");
                            }
                            else
                            {
                                thirdPartyCount++;
                                Logger.Instance.LogError($"[{_tag}] Sleep blocker detected: {currentCategory} {type} request by {requestor}");
                            }
                        }
                    }

                    Logger.Instance.Log($"[{_tag}] LogSleepBlockers - {thirdPartyCount} third-party blocker(s) detected");
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[{_tag}] LogSleepBlockersAsync: {ex.Message}");
                }
            });
        }

        // MARK: - Wake Detection & Classification

        /// <summary>
        /// Diagnostic: log the last wake-source string via powercfg /lastwake.
        /// /lastwake reports hardware source only — it is NOT a wake discriminator; it cannot
        /// distinguish a scheduled wake from a user-initiated one.
        /// </summary>
        public Task LogLastWakeAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    string output = RunPowerCfg("/lastwake");
                    Logger.Instance.Log($"[{_tag}] LastWake: {output?.Trim()}");
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[{_tag}] LogLastWakeAsync: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Detect automatic (schedule-driven) wake via IsSystemResumeAutomatic: TRUE when the
        /// current resume was initiated automatically (e.g. a wake timer) rather than by user
        /// action. The kernel32 export is tried first, then the powrprof one; false on failure.
        /// </summary>
        public bool IsAutomaticResume()
        {
            try
            {
                // Primary: kernel32 export.
                return IsSystemResumeAutomatic_Kernel32();
            }
            catch
            {
                // ignored
            }

            try
            {
                // Fallback: powrprof export.
                return IsSystemResumeAutomatic_Powrprof();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] IsAutomaticResume - P/Invoke failed: {ex.Message}");
            }

            // If both calls fail the result is false, which makes the timeout path choose
            // TimeoutFailsafe over Automatic.
            return false;
        }

        /// <summary>True when the most recent wake session was automatic (scheduled) rather than
        /// user-initiated. Reset to false by OnUserResume after the per-session automatic total is
        /// logged and accumulated into AppSettings.</summary>
        public bool LastWakeWasAutomatic { get => _lastWakeWasAutomatic; set => _lastWakeWasAutomatic = value; }

        /// <summary>
        /// Count and timestamp a Windows-driven automatic wake. Increments
        /// <see cref="_automaticWakeCount"/> and records the timestamp for
        /// <see cref="OnUserResume"/> to flush.
        /// </summary>
        public void NoteAutomaticWake()
        {
            try
            {
                lock (_wakeLock)
                {
                    _automaticWakeCount++;
                    _automaticWakeTimestamps.Add(DateTime.UtcNow);
                    // Only the newest MaxWakeTimestamps (50) timestamps are kept. The count still
                    // includes every wake, so it can exceed the list length.
                    if (_automaticWakeTimestamps.Count > MaxWakeTimestamps)
                        _automaticWakeTimestamps.RemoveAt(0);
                }
            }
            catch
            {
                // logging never fatal
            }
        }

        /// <summary>
        /// Final-user-resume epilogue: log the session's automatic-wake total (count plus
        /// first/last timestamps), accumulate it into the running total in AppSettings, and reset
        /// <see cref="_lastWakeWasAutomatic"/> so the next session starts clean. A zero-count
        /// session is logged and not persisted.
        /// </summary>
        public void OnUserResume()
        {
            try
            {
                int session;
                List<DateTime> timestamps;
                lock (_wakeLock)
                {
                    session = _automaticWakeCount;
                    // Count and timestamps are copied and reset in one lock, so a wake noted
                    // meanwhile goes to the next session and is not lost.
                    timestamps = new List<DateTime>(_automaticWakeTimestamps);
                    _automaticWakeCount = 0;
                    _automaticWakeTimestamps.Clear();
                    _lastWakeWasAutomatic = false;
                }

                if (session == 0)
                {
                    Logger.Instance.Log($"[{_tag}] OnUserResume - no automatic wakes this session");
                    return;
                }

                // Accumulate into the running total in AppSettings (read-add-write, survives reboot).
                int total = session;
                try
                {
                    string existing = Data.DatabaseHelper.GetAppSettingText(AutomaticWakeStatsKey);
                    // A missing or non-numeric stored total restarts from this session's count.
                    // Example: stored "7" and session 3 give 10; stored "x" gives 3.
                    if (!string.IsNullOrWhiteSpace(existing) && int.TryParse(existing.Trim(), out int parsed))
                        total = parsed + session;
                    Data.DatabaseHelper.SetAppSettingText(AutomaticWakeStatsKey, total.ToString());
                }
                catch (Exception dbEx)
                {
                    Logger.Instance.LogError($"[{_tag}] OnUserResume - persist: {dbEx.Message}");
                }

                // First/last timestamps bound the automatic-wake burst.
                string first = timestamps.Count > 0 ? timestamps[0].ToString("o") : "n/a";
                string last = timestamps.Count > 0 ? timestamps[timestamps.Count - 1].ToString("o") : "n/a";
                Logger.Instance.Log($"[{_tag}] Session had {session} automatic wake(s) before user resume (running total {total}); first {first} last {last}");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] OnUserResume: {ex.Message}");
            }
        }

        /// <summary>
        /// Classification of the most recent wake, from the reason code of the System log's
        /// Kernel-Power 507 events.
        /// </summary>
        public enum WakeReason
        {
            /// <summary>No recent 507 event found, or the event XML could not be parsed.</summary>
            Unknown = 0,
            /// <summary>507 reason 1: power button press and/or pen out of dock — the real user wake.</summary>
            UserPowerButton = 1,
            /// <summary>507 reason 55: battery-budget digital-assistant wake, expected auto-wake.</summary>
            AusterityBudget = 2,
            /// <summary>507 with any other (documented or undocumented) reason code.</summary>
            Other = 3,
        }

        /// <summary>Maximum tolerated gap between a pending event and the wake anchor before the
        /// event is treated as stale (left over from an earlier sleep in the session).</summary>
        private static readonly TimeSpan WakeAnchorSkew = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Confirmation signals from the wake-wait. Values fixed so log telemetry
        /// is stable across revisions.
        /// </summary>
        public enum WakeConfirmation
        {
            /// <summary>Real input newly observed since the wait began — user hand on controller.</summary>
            UserGamepad = 0,
            /// <summary>Wake reason reports the power button was pressed — user wake.</summary>
            UserPowerButton = 1,
            /// <summary>A fresh 507 with a reason code other than power button or battery budget.</summary>
            UserAmbiguous = 2,
            /// <summary>Battery-budget wake or automatic resume with stale input — no user present.</summary>
            Automatic = 3,
            /// <summary>Hard failsafe timeout elapsed.</summary>
            TimeoutFailsafe = 4,
        }

        /// <summary>
        /// Read the newest Kernel-Power 507 event no older than <paramref name="maxAge"/> from the
        /// System log and classify its reason code.
        /// </summary>
        public WakeReason GetLastWakeReason(TimeSpan maxAge)
        {
            try
            {
                // A negative maxAge is clamped to 0 ms. Example: TimeSpan.FromMinutes(2) gives
                // timediff <= 120000.
                long maxAgeMs = (long)Math.Max(0, maxAge.TotalMilliseconds);
                string xpath = "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=507) " +
                    $"and TimeCreated[timediff(@SystemTime) <= {maxAgeMs}]]]";
                // Reverse order makes the first record read the newest match.
                EventLogQuery query = new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true };

                using (EventLogReader reader = new EventLogReader(query))
                using (EventRecord record = reader.ReadEvent())
                {
                    // No 507 within maxAge gives Unknown.
                    if (record == null) return WakeReason.Unknown;

                    int? reason = ParseEventReason(record);
                    if (!reason.HasValue) return WakeReason.Unknown;

                    switch (reason.Value)
                    {
                        case Reason507PowerButton: return WakeReason.UserPowerButton;
                        case Reason507AusterityBudget: return WakeReason.AusterityBudget;
                        default: return WakeReason.Other;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] GetLastWakeReason: {ex.Message}");
                return WakeReason.Unknown;
            }
        }

        /// <summary>Read the "Reason" data field of a Kernel-Power event; null when absent or not numeric.</summary>
        private int? ParseEventReason(EventRecord record)
        {
            try
            {
                string xml = record.ToXml();
                if (string.IsNullOrEmpty(xml)) return null;

                foreach (XElement data in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "Data"))
                {
                    XAttribute name = data.Attribute("Name");
                    if (name != null && string.Equals(name.Value, "Reason", StringComparison.OrdinalIgnoreCase))
                        return int.TryParse((data.Value ?? "").Trim(), out int reason) ? reason : (int?)null;
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] ParseEventReason: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Subscribe to Microsoft-Windows-Kernel-Power 506/507 (EventLogWatcher over the System
        /// channel) once — at the top of the resume chain. Clears the pending evidence and the wake
        /// anchor, resets the wake-state handle and hands it to the input manager as its real-input
        /// signal. Idempotent on a live watcher.
        /// </summary>
        public void ArmWakeReasonWatcher()
        {
            try
            {
                lock (_watcherLock)
                {
                    // Returning early on a live watcher leaves its pending evidence and anchor
                    // untouched. Only a disarm followed by a re-arm clears them.
                    if (_wakeWatcher != null) return;

                    _pending507Reason = -1;
                    _pending507TimeUtc = default(DateTime);
                    _pending506Reason = -1;
                    _pending506TimeUtc = default(DateTime);
                    _wakeStartUtc = DateTime.MinValue;

                    if (_wakeSignal == null)
                        _wakeSignal = new ManualResetEventSlim(false);
                    // The handle is reused across arms and reset here, so a Set left over from the
                    // previous resume chain cannot end the next wait at once.
                    _wakeSignal.Reset();
                    // The same handle is handed to the input manager, so real input also wakes
                    // WaitForWakeConfirmation, not only 507 events.
                    SybeTix.Input.InputManager.ArmRealInputSignal(_wakeSignal);

                    EventLogWatcher watcher = new EventLogWatcher(new EventLogQuery("System", PathType.LogName,
                        "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=506 or EventID=507)]]"));
                    watcher.EventRecordWritten += OnWakePowerEventWritten;
                    // Enabled is set before the watcher is published to _wakeWatcher. If enabling
                    // throws, the field stays null and a later call can retry arming.
                    watcher.Enabled = true;
                    _wakeWatcher = watcher;

                    Logger.Instance.Log($"[{_tag}] ArmWakeReasonWatcher - 506/507 subscription armed");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] ArmWakeReasonWatcher: {ex.Message}");
            }
        }

        /// <summary>Watcher callback — captures the reason integer and TimeCreated of 506/507 events only,
        /// and signals the wake-state handle for 507.</summary>
        private void OnWakePowerEventWritten(object sender, EventRecordWrittenEventArgs e)
        {
            try
            {
                if (e?.EventRecord == null) return;
                // The record is disposed after its reason and time are read.
                using (EventRecord record = e.EventRecord)
                {
                    int id = record.Id;
                    int? reason = ParseEventReason(record);
                    Logger.Instance.Log($"[{_tag}] 507/506 received id:{id} reason:{reason}");
                    DateTime timeUtc;
                    // If TimeCreated is missing or unreadable, the time of receipt is used
                    // instead. A current event is then still treated as fresh against the anchor.
                    try { timeUtc = record.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow; }
                    catch { timeUtc = DateTime.UtcNow; }
                    if (id == 507)
                    {
                        lock (_watcherLock)
                        {
                            // A 507 whose Reason cannot be parsed is stored as -1.
                            // EffectiveWakeReason maps -1 to Other, so the wake-wait reads it as
                            // UserAmbiguous.
                            _pending507Reason = reason ?? -1;
                            _pending507TimeUtc = timeUtc;
                        }
                        // Only 507 signals the wait. A 506 is recorded for the log description and
                        // never ends the wait.
                        _wakeSignal?.Set();
                    }
                    else if (id == 506)
                    {
                        lock (_watcherLock)
                        {
                            _pending506Reason = reason ?? -1;
                            _pending506TimeUtc = timeUtc;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] OnWakePowerEventWritten: {ex.Message}");
            }
        }

        /// <summary>
        /// Mark the wake's actual start (first call wins); later calls no-op until the watcher
        /// is re-armed.
        /// </summary>
        public void NoteWakeStart()
        {
            try
            {
                lock (_watcherLock)
                {
                    // Only the first call after arming sets the anchor. ArmWakeReasonWatcher
                    // resets it to MinValue, which starts a new wake window.
                    if (_wakeStartUtc == DateTime.MinValue)
                    {
                        _wakeStartUtc = DateTime.UtcNow;
                        Logger.Instance.Log($"[{_tag}] NoteWakeStart - wake anchor {_wakeStartUtc:o}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] NoteWakeStart: {ex.Message}");
            }
        }

        /// <summary>
        /// Current effective wake reason from the watcher's latest 507 event. Unknown when no event
        /// arrived, no anchor is set, or the event predates the wake anchor (stale).
        /// </summary>
        private WakeReason EffectiveWakeReason()
        {
            try
            {
                lock (_watcherLock)
                {
                    // default(DateTime) means no 507 has been captured since the watcher was
                    // armed.
                    if (_pending507TimeUtc == default(DateTime)) return WakeReason.Unknown;
                    // Until NoteWakeStart sets the anchor, nothing can be called fresh, so every
                    // 507 reads as Unknown.
                    if (_wakeStartUtc == DateTime.MinValue) return WakeReason.Unknown;
                    // Events older than the anchor minus WakeAnchorSkew (2 s) are treated as
                    // stale. Example: anchor 10:00:05, event 10:00:03.5 counts; event 10:00:02.9
                    // is ignored as left over from an earlier sleep.
                    if (_pending507TimeUtc < _wakeStartUtc - WakeAnchorSkew) return WakeReason.Unknown;
                    switch (_pending507Reason)
                    {
                        case Reason507PowerButton: return WakeReason.UserPowerButton;
                        case Reason507AusterityBudget: return WakeReason.AusterityBudget;
                        default: return WakeReason.Other;
                    }
                }
            }
            catch { return WakeReason.Unknown; }
        }

        /// <summary>Human-readable pending-event summary (for the wake-wait loop log line).</summary>
        public string DescribePendingWake()
        {
            try
            {
                lock (_watcherLock)
                {
                    string anchor = _wakeStartUtc == DateTime.MinValue ? "n/a" : _wakeStartUtc.ToString("o");
                    string p507;
                    if (_pending507TimeUtc == default(DateTime)) p507 = "507:none";
                    else
                    {
                        // The staleness rule here mirrors EffectiveWakeReason, so the log line
                        // marks the same events the decision ignores.
                        bool stale = _wakeStartUtc == DateTime.MinValue || _pending507TimeUtc < _wakeStartUtc - WakeAnchorSkew;
                        p507 = $"507 reason{_pending507Reason} @{_pending507TimeUtc:o}{(stale ? " STALE-ignored" : "")}";
                    }
                    string p506;
                    if (_pending506TimeUtc == default(DateTime)) p506 = "506:none";
                    else
                    {
                        bool stale = _wakeStartUtc == DateTime.MinValue || _pending506TimeUtc < _wakeStartUtc - WakeAnchorSkew;
                        p506 = $"506 reason{_pending506Reason} @{_pending506TimeUtc:o}{(stale ? " STALE-ignored" : "")}";
                    }
                    return $"{p507} | {p506} | wakeAnchor {anchor}";
                }
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Disarm the wake-reason watcher and the input manager's real-input signal, so the
        /// subscription never outlives the resume chain. Idempotent.
        /// </summary>
        public void DisarmWakeReasonWatcher()
        {
            EventLogWatcher toDisarm = null;
            try
            {
                lock (_watcherLock)
                {
                    // Disarm the real-input signal under the same lock as the watcher so the two are
                    // never observed half-torn-down.
                    try { SybeTix.Input.InputManager.DisarmRealInputSignal(); } catch { }
                    toDisarm = _wakeWatcher;
                    _wakeWatcher = null;
                }

                // The watcher is disabled and disposed outside the lock. A callback still running
                // can then take _watcherLock without deadlocking against this teardown.
                if (toDisarm != null)
                {
                    try { toDisarm.Enabled = false; } catch { }
                    // The handler is detached before Dispose, so no event written during teardown
                    // reaches OnWakePowerEventWritten.
                    try { toDisarm.EventRecordWritten -= OnWakePowerEventWritten; } catch { }
                    try { toDisarm.Dispose(); } catch { }
                    Logger.Instance.Log($"[{_tag}] DisarmWakeReasonWatcher - 506/507 subscription disarmed");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] DisarmWakeReasonWatcher: {ex.Message}");
            }
        }

        /// <summary>
        /// The wake-wait: watches for confirmation until a HARD failsafe timeout
        /// (<paramref name="timeout"/>). Real input observed since the wait began confirms the user.
        /// A fresh 507 classifies the wake: power button → user, other codes → ambiguous, battery
        /// budget → automatic when input is stale. At the timeout, stale input on an automatic
        /// resume reads as Automatic, anything else as TimeoutFailsafe.
        ///
        /// <para>Event-driven: rests on the watcher's wake-state handle plus a coarse 100 ms poll
        /// when no watcher is armed, so a confirming event stops the wait promptly.</para>
        /// </summary>
        public WakeConfirmation WaitForWakeConfirmation(TimeSpan timeout)
        {
            try
            {
                // The watcher's wake-state event handle — SET whenever a 507 event (or real input)
                // is captured. Timeout remains the failsafe, so a missed Set can never hang the
                // wake. If no watcher is armed the handle is null and we just poll coarsely.
                ManualResetEventSlim wakeSignal;
                lock (_watcherLock)
                {
                    wakeSignal = _wakeSignal;
                }

                DateTime t0 = DateTime.UtcNow;
                DateTime hardDeadline = t0 + timeout;
                while (true)
                {
                    WakeReason reason = EffectiveWakeReason();
                    // Reads the pending 507 time and wake anchor without the watcher lock, for
                    // logging only. The decision itself comes from EffectiveWakeReason, which
                    // takes the lock.
                    Logger.Instance.Log($"[{_tag}] WaitLoop iter - reason:{reason} pend507Time:{_pending507TimeUtc:O} anchor:{_wakeStartUtc:O} remaining:{(hardDeadline - DateTime.UtcNow).TotalMilliseconds}ms");

                    // Real input since the wait began = the user. Evaluated on every pass so the
                    // very first event-driven wake that carries input is credited.
                    DateTime realInput = SybeTix.Input.InputManager.LastRealInputUtc;
                    // Input is credited only when it is strictly newer than t0, the start of this
                    // wait. Input from before the sleep, or from an earlier wake, can never
                    // confirm the user.
                    if (realInput != default(DateTime) && realInput > t0)
                        return WakeConfirmation.UserGamepad;

                    switch (reason)
                    {
                        case WakeReason.UserPowerButton:
                            return WakeConfirmation.UserPowerButton;
                        case WakeReason.Other:
                            return WakeConfirmation.UserAmbiguous;
                        case WakeReason.AusterityBudget:
                            // A battery-budget wake still counts as the user when real input is no
                            // older than InputStaleSeconds (60 s). Example: input 20 s ago with
                            // reason 55 gives UserGamepad; input 90 s ago gives Automatic.
                            return IsInputStale() ? WakeConfirmation.Automatic : WakeConfirmation.UserGamepad;
                    }

                    TimeSpan remaining = hardDeadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                        return IsInputStale() && IsAutomaticResume() ? WakeConfirmation.Automatic : WakeConfirmation.TimeoutFailsafe;

                    // Sleep until the wake-state event fires or the remaining window elapses. No
                    // watcher armed (handle null): a coarse 100 ms poll covers the no-handle case
                    // without spinning.
                    if (wakeSignal != null)
                    {
                        // Wait returns early when a 507 or real input sets the handle. Otherwise
                        // it returns when the remaining window elapses, and the loop then hits the
                        // deadline check.
                        wakeSignal.Wait(remaining);
                        // The signal is reset after each wake-up so the next pass blocks again.
                        // Without the reset, one Set would leave the handle signalled and turn the
                        // loop into a busy spin until the deadline.
                        wakeSignal.Reset();
                    }
                    else
                    {
                        // The sleep is clamped to between 1 and 100 ms. Example: with 40 ms
                        // remaining it sleeps 40 ms, and with 0.3 ms remaining it sleeps 1 ms
                        // rather than 0.
                        Thread.Sleep((int)Math.Min(100, Math.Max(1, remaining.TotalMilliseconds)));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] WaitForWakeConfirmation: {ex.Message}");
                return WakeConfirmation.TimeoutFailsafe;
            }
        }

        /// <summary>
        /// True when real input is stale: either no real input has ever been observed since
        /// launch (<c>InputManager.LastRealInputUtc == default</c>), or the most recent real input
        /// is older than <see cref="InputStaleSeconds"/>.
        /// </summary>
        private static bool IsInputStale()
        {
            DateTime last = SybeTix.Input.InputManager.LastRealInputUtc;
            if (last == default(DateTime))
                return true;
            return (DateTime.UtcNow - last).TotalSeconds > InputStaleSeconds;
        }


        /// <summary>True when a re-sleep was issued within <see cref="ReSleepCircuitWindow"/> — the
        /// NEXT one must fail closed instead of re-sleeping, so a persistent false-wake signal cannot
        /// cycle sleep/wake/re-sleep. Window (not session) granularity so a single re-sleep followed
        /// by a genuine wake is unaffected.</summary>
        public bool ReSleepCircuitOpen()
        {
            try
            {
                lock (_wakeLock)
                {
                    // MinValue means no re-sleep yet this process, so the circuit is closed.
                    if (_lastReSleepUtc == DateTime.MinValue)
                        return false;
                    // Example: a re-sleep 12 s ago refuses another; one 31 s ago allows it.
                    return (DateTime.UtcNow - _lastReSleepUtc) < ReSleepCircuitWindow;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Fire-and-forget <c>powercfg /requests</c> snapshot, swallowing failures.
        /// </summary>
        public Task LogPowerRequestsAsync(string label)
        {
            return Task.Run(() =>
            {
                try { LogPowerRequests(label); } catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] LogPowerRequestsAsync({label}): {ex.Message}"); }
            });
        }

        /// <summary>
        /// Put the machine back to sleep from the resume circuit-break path. Records the re-sleep
        /// time for <see cref="ReSleepCircuitOpen"/>, turns the display off, then issues
        /// SetSuspendState off-thread so the caller returns immediately.
        /// </summary>
        public void ReSleep()
        {
            try
            {
                Logger.Instance.Log($"[{_tag}] ReSleep - init");

                lock (_wakeLock)
                {
                    // The time is recorded before the suspend is issued, so the circuit opens even
                    // if SetSuspendState later fails.
                    _lastReSleepUtc = DateTime.UtcNow;
                }

                // Display off FIRST (synchronous SendMessageTimeout, 1 s cap — hung windows
                // are skipped).
                Logger.Instance.Log($"[{_tag}] ReSleep - display off");
                try
                {
                    SendMessageTimeout(HWND_BROADCAST, WM_SYSCOMMAND, SC_MONITORPOWER,
                        MONITOR_OFF, SMTO_ABORTIFHUNG, 1000, out IntPtr monitorResult);
                }
                catch (Exception monEx) { Logger.Instance.LogError($"[{_tag}] ReSleep - monitor off: {monEx.Message}"); }

                Task.Run(() =>
                {
                    try
                    {
                        Logger.Instance.Log($"[{_tag}] ReSleep - hibernate forced...");
                        // Arguments are hibernate=false (sleep), forceCritical=true and
                        // disableWakeEvent=true.
                        bool suspended = SetSuspendState(false, true, true);
                        // The last error is read right after the call, before logging can
                        // overwrite it.
                        int error = Marshal.GetLastWin32Error();
                        // Interlocked.Exchange makes only the first re-sleep of the process log
                        // the FIRST line, even across concurrent tasks.
                        if (Interlocked.Exchange(ref _reSleepFirstUseLogged, 1) == 0)
                            Logger.Instance.Log($"[{_tag}] ReSleep - FIRST SetSuspendState returned {suspended} (err {error})");
                        if (!suspended)
                            Logger.Instance.LogError($"[{_tag}] ReSleep - SetSuspendState returned false (err {error})");
                        else
                            Logger.Instance.Log($"[{_tag}] ReSleep - re-entered standby; resumed");
                    }
                    catch (Exception suspendEx)
                    {
                        Logger.Instance.LogError($"[{_tag}] ReSleep - SetSuspendState: {suspendEx.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] ReSleep: {ex.Message}");
            }
        }

        /// <summary>
        /// Diagnostic-only resume snapshot: logs the automatic-resume flag passed by the caller and
        /// how long ago real input was last observed. It does NOT drive any decision.
        /// </summary>
        public void LogResumeInputDiagnostics(string phase, bool isAuto)
        {
            try
            {
                Logger.Instance.Log($"[{_tag}] {phase} — IsAutomaticResume:{isAuto}, {DescribeLastRealInput()}");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] LogResumeInputDiagnostics: {ex.Message}");
            }
        }

        private static string DescribeLastRealInput()
        {
            try
            {
                DateTime last = SybeTix.Input.InputManager.LastRealInputUtc;
                if (last == default(DateTime))
                    return "lastRealInput: none-since-launch";
                long seconds = (long)Math.Max(0, (DateTime.UtcNow - last).TotalSeconds);
                return $"lastRealInput {seconds}s ago";
            }
            catch { return "lastRealInput: unavailable"; }
        }

        // MARK: - Critical-Battery Hibernate Fallback

        /// <summary>
        /// Make the active power scheme hibernate on critical battery (DC), with fixed critical
        /// and low battery levels, so an expiring battery never ends in a sleep attempt.
        /// Idempotent: reads via powercfg and only writes values that differ, then reloads the
        /// current scheme when anything changed.
        /// </summary>
        public void EnsureCriticalBatteryHibernate()
        {
            bool changed = false;
            try
            {
                // The three settings are independent. Each writes only on a mismatch, and |=
                // reloads the scheme if any of them changed.
                changed |= EnsureDcValue("BATACTIONCRIT", PowerActionHibernate, "critical action");
                changed |= EnsureDcValue("BATLEVELCRIT", CriticalLevelPercent, "critical level");
                changed |= EnsureDcValue("BATLEVELLOW", LowLevelPercent, "low level");

                if (changed)
                {
                    // Reload SCHEME_CURRENT so the running scheme picks up
                    // the new values immediately — no need to wait for the next OS-driven refresh.
                    RunPowerCfg("/setactive SCHEME_CURRENT");
                    Logger.Instance.Log($"[{_tag}] EnsureCriticalBatteryHibernate - applied (DC critical=Hibernate, crit={CriticalLevelPercent}%, low={LowLevelPercent}%)");
                }
                else
                {
                    Logger.Instance.Log($"[{_tag}] EnsureCriticalBatteryHibernate - already configured, no change");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] EnsureCriticalBatteryHibernate: {ex.Message}");
            }
        }

        /// <summary>
        /// Read DCVALUEINDEX of one summary alias (e.g. BATACTIONCRIT) under
        /// SUB_BATTERY, compare against desired, write only on mismatch. Returns true
        /// when we wrote. Caller batches the scheme reload at the end.
        /// </summary>
        private bool EnsureDcValue(string settingAlias, int desired, string label)
        {
            int? current = ReadDcValue(settingAlias);
            // A failed read (null) never equals the desired value, so it leads to a write.
            if (current == desired)
            {
                Logger.Instance.Log($"[{_tag}] EnsureCriticalBatteryHibernate - {label} already {desired}");
                return false;
            }

            RunPowerCfg($"/setdcvalueindex SCHEME_CURRENT SUB_BATTERY {settingAlias} {desired}");
            Logger.Instance.Log($"[{_tag}] EnsureCriticalBatteryHibernate - {label} {(current.HasValue ? current.Value.ToString() : "?")} -> {desired}");
            return true;
        }

        /// <summary>
        /// Pull the DC value out of `powercfg /query` for a single setting alias. DCVALUEINDEX
        /// lines look like `    Current DC Power Setting Index: 0x00000002`; the last hex value
        /// in the output is taken. Returns null on read failure.
        /// </summary>
        private int? ReadDcValue(string settingAlias)
        {
            try
            {
                string output = RunPowerCfg($"/query SCHEME_CURRENT SUB_BATTERY {settingAlias}");
                if (string.IsNullOrWhiteSpace(output))
                    return null;

                // Only the last hex number in the output is used, because earlier hex values in
                // the query output are not the DC index.
                MatchCollection matches = Regex.Matches(output, @"0x[0-9A-Fa-f]+");
                if (matches.Count == 0)
                    return null;

                string hex = matches[matches.Count - 1].Value.Substring(2);
                // Parsed as Int64 first so values up to 0xFFFFFFFF do not overflow before the cast
                // to int.
                return (int)Convert.ToInt64(hex, 16);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] ReadDcValue({settingAlias}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Execute a powercfg command. Returns stdout (plus stderr, if any). Waits up to 10 s.
        /// </summary>
        private static string RunPowerCfg(string arguments)
        {
            var result = RunProcessCapture("powercfg", arguments, timeoutMs: 10000);
            return CombineOutput(result);
        }

        private static CommandResult RunProcessCapture(string fileName, string arguments, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            var result = new CommandResult
            {
                FileName = fileName,
                Arguments = arguments
            };

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (Process process = new Process { StartInfo = psi })
                {
                    if (!process.Start())
                    {
                        result.StdErr = "Process.Start returned false";
                        return result;
                    }

                    // Both streams are read asynchronously before waiting, so a full pipe cannot
                    // block the child while WaitForExit waits on it.
                    var stdoutTask = process.StandardOutput.ReadToEndAsync();
                    var stderrTask = process.StandardError.ReadToEndAsync();

                    // At least 1 ms is used, so a zero or negative timeout never means an infinite
                    // wait.
                    if (!process.WaitForExit(Math.Max(1, timeoutMs)))
                    {
                        result.TimedOut = true;
                        try
                        {
                            // The whole tree is killed on timeout. TimedOut makes
                            // LogPowerCfgDiagnostic log at error level.
                            process.Kill(entireProcessTree: true);
                        }
                        catch (Exception killEx)
                        {
                            result.StdErr = AppendLine(result.StdErr, $"Kill failed: {killEx.Message}");
                        }
                    }

                    result.StdOut = ReadTaskResult(stdoutTask);
                    result.StdErr = AppendLine(result.StdErr, ReadTaskResult(stderrTask));

                    try
                    {
                        // ExitCode is read only after exit. A process still running after the kill
                        // leaves it null, which is logged as "n/a".
                        if (process.HasExited)
                            result.ExitCode = process.ExitCode;
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                result.StdErr = AppendLine(result.StdErr, ex.Message);
            }
            finally
            {
                sw.Stop();
                result.DurationMs = sw.ElapsedMilliseconds;
            }

            return result;
        }

        private static string ReadTaskResult(Task<string> task)
        {
            try
            {
                // Output that is not finished within 250 ms is reported as "<pending>" rather than
                // blocking.
                return task.Wait(250) ? task.Result ?? "" : "<pending>";
            }
            catch (Exception ex)
            {
                return "<read failed: " + ex.Message + ">";
            }
        }

        private static string CombineOutput(CommandResult result)
        {
            if (string.IsNullOrWhiteSpace(result.StdErr))
                return result.StdOut ?? "";
            if (string.IsNullOrWhiteSpace(result.StdOut))
                return result.StdErr ?? "";
            return result.StdOut + Environment.NewLine + result.StdErr;
        }

        private static string TrimForLog(string text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            string normalized = text
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();

            // Runs of spaces are collapsed until none are left. Example: "a    b" becomes "a b".
            while (normalized.Contains("  ", StringComparison.Ordinal))
                normalized = normalized.Replace("  ", " ");

            if (normalized.Length <= maxChars)
                return normalized;

            return normalized.Substring(0, Math.Max(0, maxChars)) + "...";
        }

        private static string AppendLine(string current, string next)
        {
            if (string.IsNullOrWhiteSpace(next))
                return current ?? "";
            if (string.IsNullOrWhiteSpace(current))
                return next;
            return current + Environment.NewLine + next;
        }

        private sealed class CommandResult
        {
            public string FileName { get; init; } = "";
            public string Arguments { get; init; } = "";
            public int? ExitCode { get; set; }
            public bool TimedOut { get; set; }
            public long DurationMs { get; set; }
            public string StdOut { get; set; } = "";
            public string StdErr { get; set; } = "";
        }
    }
}
