using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SybeTix.Util;

/// <summary>
/// Timing instrumentation for the launch-detection path. Records, per
/// game launch, when each detection path noticed the game:
///
///   1. the Process.Start process leaving / presenting a window
///   2. the child-process enumeration scorer's pick (childWinner)
///   3. RTSS's first frame report
///   4. the PID the tracking window actually latches onto (finalPid)
///
/// The summary is written to the log as one "[LaunchProfile]" line per session,
/// plus an "[XboxSplash]" summary line for Xbox launches.
///
/// Try/catch everywhere: this must never throw into the launch path it observes.
/// </summary>
internal static class LaunchDiagnostics
{
    // ── Value constants ──────────────────────────────────────────────────────

    private const string Unset = "none";
    /// <summary>
    /// Sentinel for "not yet observed"; every timing field starts here and the summary prints it as
    /// -1, so 0 ms stays a real reading.
    /// </summary>
    private const long NoMs = -1L;

    // ── Session state ────────────────────────────────────────────────────────

    private sealed class Session
    {
        /// <summary>
        /// Assigned in BeginSession before the session is published, so every later reader sees a
        /// running stopwatch.
        /// </summary>
        public Stopwatch Sw = null!;
        public string Source = "none";
        public bool HadArgs;
        public bool FlagFoundGame;
        public bool FlagFindWindow;

        // Process.Start side
        public int LaunchedPid;
        public Process? Launched;
        public long ExitedAtMs = NoMs;
        public long WindowAtMs = NoMs;
        public bool LaunchedExited;
        public bool LaunchedHadWindow;

        // Child path
        public int ChildCount;
        public string ChildWinner = "none";

        // Latches and timings discovered during session
        public long PromotedAtMs = NoMs;
        public string PromotedReason = "none";
        public string ResolvedBy = "none";
        public long FoundAtMs = NoMs;
        public bool DetectionTimedOut;
        /// <summary>
        /// -1 means the session was never resolved; NoteResolved copies LastOfferedCount into it.
        /// </summary>
        public int CandidatesSeen = -1;
        public int LastOfferedCount;

        // RTSS side
        public long RtssFramesAtMs = NoMs;
        /// <summary>
        /// Starting far below zero makes the first gate check pass at once: 0 - (-100000) is at
        /// least 1000.
        /// </summary>
        public long RtssLastSampleMs = -100_000L;   // primes first sample to sample on tick 1
        public string RtssFramesName = "none";
        public string RtssFramesIsLaunched = "unknown";
        public string RtssFirstFrameRejected = "unknown";
        public string RtssPostHookOthers = "unknown";
        public bool RtssUnavailable;            // SharedMemory open failed
        public bool RtssFramesRecorded;
        public bool RtssHookRequested;
        public bool RtssStopped;                // post-hook sample target reached, stop sampling

        // Xbox splash instrumentation
        public int SplashOnlyTicks;
        public long PackageProcessAtMs = NoMs;
        public string PackageProcessName = "none";
        public int RtssPostHookCount;

        // Outcome
        public int FinalPid = -1;
        public string FinalName = "none";
        public string? EndingReasonPending;
        public int HandoffCount;
    }

    // ── Public API ───────────────────────────────────────────────────────────

    /// <summary>Master switch.</summary>
    public static bool Enabled = true;

    /// <summary>
    /// Every read and write of _cur and its fields goes through this lock, since callers may sit on
    /// different threads.
    /// </summary>
    private static readonly object _lock = new();
    private static Session? _cur;

    public static void BeginSession(string source, string? path, int launchedPid, Process? launched,
        bool flagFoundGame, bool flagFindWindow)
    {
        try
        {
            lock (_lock)
            {
                // A session left open is emitted as "superseded" before being replaced, so no
                // summary line is lost.
                if (_cur != null) EmitLocked("superseded");
                _cur = new Session
                {
                    Sw = Stopwatch.StartNew(),
                    Source = source ?? Unset,
                    HadArgs = path != null && path.Contains("?args=", StringComparison.OrdinalIgnoreCase),
                    FlagFoundGame = flagFoundGame,
                    FlagFindWindow = flagFindWindow,
                    LaunchedPid = launchedPid,
                    Launched = launched,
                };
            }
        }
        catch { /* never throw into the launch path */ }
    }

    /// <summary>
    /// Poll the launched process's exit/window state.
    /// </summary>
    public static void SampleLaunched()
    {
        if (!Enabled) return;
        try
        {
            lock (_lock)
            {
                var s = _cur;
                if (s is null || s.Launched is null) return;
                // Both facts latch one way only; once both are known, further polling has nothing
                // to learn.
                if (s.LaunchedExited && s.LaunchedHadWindow) return;
                if (!s.LaunchedExited)
                {
                    bool exited;
                    // A process that can no longer be queried is counted as exited rather than
                    // retried.
                    try { exited = s.Launched.HasExited; }
                    catch { exited = true; }
                    if (exited)
                    {
                        s.LaunchedExited = true;
                        s.ExitedAtMs = s.Sw.ElapsedMilliseconds;
                    }
                }
                if (!s.LaunchedHadWindow)
                {
                    bool has = false;
                    try
                    {
                        // Only a live process with a handle and a non-blank title counts, so a
                        // titleless helper window does not set the window time.
                        if (!s.Launched.HasExited)
                            has = s.Launched.MainWindowHandle != IntPtr.Zero
                                && !string.IsNullOrWhiteSpace(s.Launched.MainWindowTitle);
                    }
                    catch { /* dead PID — no window */ }
                    if (has)
                    {
                        s.LaunchedHadWindow = true;
                        s.WindowAtMs = s.Sw.ElapsedMilliseconds;
                    }
                }
            }
        }
        catch { /* ignore */ }
    }

    public static void NoteScorerOffered(int count)
    {
        try
        {
            lock (_lock)
            {
                // Overwritten on every call; only the value current at resolution ends up in
                // CandidatesSeen.
                if (_cur is not null) _cur.LastOfferedCount = count;
            }
        }
        catch { }
    }

    public static void NoteChildCount(int count)
    {
        // Keeps the maximum seen, so a later, smaller enumeration cannot lower the count.
        try { lock (_lock) { if (_cur is not null && count > _cur.ChildCount) _cur.ChildCount = count; } }
        catch { }
    }

    public static void NotePromotion(string reason)
    {
        try
        {
            lock (_lock)
            {
                // First promotion wins; later calls keep the original time and reason.
                if (_cur is null || _cur.PromotedAtMs != NoMs) return;
                _cur.PromotedAtMs = _cur.Sw.ElapsedMilliseconds;
                _cur.PromotedReason = reason ?? Unset;
            }
        }
        catch { }
    }

    /// <summary>
    /// Called once, at the moment a PID and name are latched for the session.
    /// path is "child" | "launched"; winnerName is the process name of the latched candidate.
    /// </summary>
    public static void NoteResolved(string path, string winnerName)
    {
        try
        {
            lock (_lock)
            {
                // ResolvedBy leaves "none" only here, so this check makes resolution record once
                // per session.
                if (_cur is null || _cur.ResolvedBy != Unset) return; // first resolution wins
                _cur.ResolvedBy = path ?? Unset;
                _cur.FoundAtMs = _cur.Sw.ElapsedMilliseconds;
                _cur.CandidatesSeen = _cur.LastOfferedCount;
                // ChildWinner is set only for the child path; a "launched" resolution leaves it
                // "none".
                if (path == "child") _cur.ChildWinner = winnerName ?? Unset;
            }
        }
        catch { /* never throw into the launch path */ }
    }

    public static void NoteTracked(int pid, string? name, bool handoff)
    {
        try
        {
            lock (_lock)
            {
                if (_cur is null) return;
                // Unlike resolution, tracking can change repeatedly; the last PID and name win and
                // handoffs are counted.
                if (handoff) _cur.HandoffCount++;
                _cur.FinalPid = pid;
                _cur.FinalName = string.IsNullOrEmpty(name) ? Unset : name;
            }
        }
        catch { /* never throw into the launch path */ }
    }

    // ── RTSS sample ──────────────────────────────────────────────────────────

    /// <summary>
    /// Once-per-second gate for RTSS sampling during a session.
    /// </summary>
    public static bool ShouldSampleRtss()
    {
        if (!Enabled) return false;
        try
        {
            lock (_lock)
            {
                var s = _cur;
                if (s is null || s.RtssStopped) return false;
                long now = s.Sw.ElapsedMilliseconds;
                // At most one sample per 1000 ms of session time; the timestamp moves only when a
                // sample is granted.
                if (now - s.RtssLastSampleMs < 1000) return false;
                s.RtssLastSampleMs = now;
                return true;
            }
        }
        catch { return false; }
    }

    public static void NoteRtssFrames(string? name, int pid, int launchedPid, bool rejected)
    {
        try
        {
            lock (_lock)
            {
                var s = _cur;
                // Only the first frame report is kept; later ones cannot move the first-frame
                // time.
                if (s is null || s.RtssFramesRecorded) return;
                s.RtssFramesAtMs = s.Sw.ElapsedMilliseconds;
                s.RtssFramesName = string.IsNullOrEmpty(name) ? Unset : name;
                // Stored as strings so the summary can tell "unknown" (never reported) from true
                // and false.
                s.RtssFramesIsLaunched = pid == launchedPid ? "true" : "false";
                s.RtssFirstFrameRejected = rejected ? "true" : "false";
                s.RtssFramesRecorded = true;
            }
        }
        catch { }
    }

    public static void NoteRtssUnavailable()
    {
        try { lock (_lock) { if (_cur is not null) _cur.RtssUnavailable = true; } }
        catch { }
    }

    /// <summary>
    /// Called after an RTSS hook request. Counting calls rather than a wall-clock grace
    /// keeps the diagnostic cost independent of how long the detection loop runs.
    /// </summary>
    public static void NoteRtssPostHook(bool othersReported)
    {
        try
        {
            lock (_lock)
            {
                var s = _cur;
                if (s is null || s.RtssStopped) return;
                // "true" sticks once any post-hook sample saw others; "false" only replaces
                // "unknown".
                if (othersReported) s.RtssPostHookOthers = "true";
                else if (s.RtssPostHookOthers == "unknown") s.RtssPostHookOthers = "false";
                // After PostHookSampleTarget (4) samples RtssStopped is set, and ShouldSampleRtss
                // then returns false.
                if (++s.RtssPostHookCount >= PostHookSampleTarget) s.RtssStopped = true;
            }
        }
        catch { }
    }

    public static void NoteRtssHookRequested()
    {
        try { lock (_lock) { if (_cur is not null) _cur.RtssHookRequested = true; } }
        catch { }
    }

    public static void NoteTimedOut()
    {
        try { lock (_lock) { if (_cur is not null) _cur.DetectionTimedOut = true; } }
        catch { }
    }

    public static void NoteEndingReason(string reason)
    {
        try { lock (_lock) { if (_cur is not null) _cur.EndingReasonPending = reason; } }
        catch { }
    }

    // ── Xbox splash instrumentation ─────────────────────────────────────────

    // Process name of the Xbox splash window.
    private const string SplashProcessName = "gamingservicesui";

    /// <summary>Number of post-hook RTSS samples after which sampling stops.</summary>
    private const int PostHookSampleTarget = 4;

    /// <summary>
    /// Records the first live process owned by the game's package and counts the
    /// passes in which the only non-excluded new window was the splash process.
    /// </summary>
    public static void SampleXboxSplash(
        System.Collections.Generic.IReadOnlyList<Process> newWindows,
        System.Collections.Generic.IReadOnlyList<string> excluded,
        string gamePfn,
        Func<Process, string> packageFamilyOf)
    {
        if (!Enabled) return;
        try
        {
            // Only the time and the latch are read under the lock; the window and process scans
            // below run unlocked so other callers are not held up.
            long now;
            bool alreadySawProcess;
            lock (_lock)
            {
                if (_cur is null) return;
                now = _cur.Sw.ElapsedMilliseconds;
                alreadySawProcess = _cur.PackageProcessAtMs != NoMs;
            }

            // Step 1a: any new HWND missing from the excluded sets?
            Process? splashCandidate = null;
            int nonExcludedCount = 0;
            foreach (var hwndInfo in newWindows)
            {
                string pn, mwt;
                // A window whose process has gone is skipped and not counted toward
                // nonExcludedCount.
                try { pn = hwndInfo.ProcessName; mwt = hwndInfo.MainWindowTitle ?? string.Empty; }
                catch { continue; }

                bool excl = false;
                foreach (var ex in excluded)
                {
                    // Substring match on either the process name or the title, ignoring case.
                    if (pn.Contains(ex, StringComparison.OrdinalIgnoreCase)
                        || mwt.Contains(ex, StringComparison.OrdinalIgnoreCase))
                    { excl = true; break; }
                }
                if (excl) continue;

                nonExcludedCount++;
                if (splashCandidate is null
                    && string.Equals(pn, SplashProcessName, StringComparison.OrdinalIgnoreCase))
                    splashCandidate = hwndInfo;
            }

            // A splash-only pass: the splash process is the one non-excluded window.
            bool qualifiesSplash = splashCandidate is not null && nonExcludedCount == 1;

            // Step 1b: any running process owned by this MSIX package?
            string xboxProc = Unset;
            int xboxPid = 0;
            // The full process scan runs only until a package process has been seen once, and
            // never with an empty package family.
            if (!alreadySawProcess && !string.IsNullOrEmpty(gamePfn))
            {
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        // After the first match the loop keeps going only so every Process object
                        // gets disposed.
                        if (xboxPid != 0) continue;
                        if (string.Equals(packageFamilyOf(p), gamePfn, StringComparison.OrdinalIgnoreCase))
                        {
                            xboxProc = p.ProcessName;
                            xboxPid = p.Id;
                        }
                    }
                    catch { /* dying process — skip */ }
                    finally { p.Dispose(); }
                }
            }

            lock (_lock)
            {
                var s = _cur;
                // The session may have ended or been replaced during the unlocked scan, so it is
                // fetched again and the first-seen time is still set only once.
                if (s is null) return;
                // The guard rechecked under the lock keeps the earliest time if two samplers
                // raced.
                if (xboxPid != 0 && s.PackageProcessAtMs == NoMs)
                {
                    s.PackageProcessAtMs = now;
                    s.PackageProcessName = xboxProc;
                }
                if (qualifiesSplash) s.SplashOnlyTicks++;
            }
        }
        catch { /* never throw into the prep loop */ }
    }

    /// <summary>
    /// A pending ending reason wins over <paramref name="reasonFallback"/>.
    /// </summary>
    public static void EndSession(string reasonFallback)
    {
        try
        {
            lock (_lock) EmitLocked(reasonFallback);
        }
        catch { /* ignored — never throw into shutdown paths */ }
    }

    private static void EmitLocked(string reasonFallback)
    {
        var s = _cur;
        if (s is null) return;
        // Clearing first means the Note* methods become no-ops and a repeated EndSession emits
        // nothing.
        _cur = null;

        // An earlier NoteEndingReason takes priority over the reason given at shutdown.
        string reason = s.EndingReasonPending ?? reasonFallback ?? Unset;
        long sessionMs = s.Sw.ElapsedMilliseconds;

        // Render-only conversions.
        string rtssFramesAt = s.RtssFramesAtMs < 0 ? NoMs.ToString(CultureInfo.InvariantCulture)
                                                   : s.RtssFramesAtMs.ToString(CultureInfo.InvariantCulture);
        // Positive means RTSS saw frames after the window appeared, e.g. window 1200, frames 1500
        // gives 300; "n/a" unless both were seen.
        string windowVsRtss = s.RtssFramesAtMs < 0 || s.WindowAtMs < 0
                                ? "n/a"
                                : (s.RtssFramesAtMs - s.WindowAtMs).ToString(CultureInfo.InvariantCulture);

        // Primary summary
        string body = string.Create(CultureInfo.InvariantCulture,
            $"source={s.Source} hadArgs={s.HadArgs} flagFoundGame={s.FlagFoundGame} flagFindWindow={s.FlagFindWindow} "
            + $"launchedExited={s.LaunchedExited} exitedAtMs={s.ExitedAtMs} launchedHadWindow={s.LaunchedHadWindow} windowAtMs={s.WindowAtMs} childCount={s.ChildCount} childWinner={s.ChildWinner} "
            + $"rtssHooked=unsampled rtssFramesAtMs={rtssFramesAt} rtssFramesIsLaunched={s.RtssFramesIsLaunched} rtssFramesName={s.RtssFramesName} rtssFirstFrameRejected={s.RtssFirstFrameRejected} "
            + $"rtssHookRequested={s.RtssHookRequested} rtssUnavailable={s.RtssUnavailable} rtssPostHookOthers={s.RtssPostHookOthers} windowVsRtssMs={windowVsRtss} "
            + $"promotedAtMs={s.PromotedAtMs} promotedReason={s.PromotedReason} resolvedBy={s.ResolvedBy} foundAtMs={s.FoundAtMs} detectionTimedOut={s.DetectionTimedOut} candidatesSeen={s.CandidatesSeen} "
            + $"handoffCount={s.HandoffCount} finalPid={s.FinalPid} finalName={s.FinalName} endReason={reason} sessionMs={sessionMs}");

        Logger.Instance.Log("[LaunchProfile] " + body);

        // Xbox-only splash summary.
        if (string.Equals(s.Source, "Xbox", StringComparison.OrdinalIgnoreCase))
        {
            // Only for sources equal to "Xbox", ignoring case; unset times print "never" instead
            // of -1.
            Logger.Instance.Log("[XboxSplash] summary: " + string.Create(CultureInfo.InvariantCulture,
                $"packageProcessAtMs={(s.PackageProcessAtMs < 0 ? "never" : s.PackageProcessAtMs.ToString(CultureInfo.InvariantCulture))} " +
                $"packageProcess={s.PackageProcessName} " +
                $"gameWindowAtMs={(s.FoundAtMs < 0 ? "never" : s.FoundAtMs.ToString(CultureInfo.InvariantCulture))} " +
                $"splashOnlyPasses={s.SplashOnlyTicks} " +
                $"endReason={reason} sessionMs={sessionMs}"));
        }
    }
}
