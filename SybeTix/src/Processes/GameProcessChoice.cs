using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Processes;

/// <summary>
/// What the monitor should track, given the process it just started and what is
/// actually running.
/// </summary>
public static class GameProcessChoice
{
    public const int PlausibleScore = 1;

    /// <summary>Never a game. Bare process names (no .exe), compared case-insensitively.</summary>
    public static readonly string[] Helpers =
    {
        "UnityCrashHandler64", "UnityCrashHandler32", "CrashReportClient",
        "crashpad_handler", "crs-handler", "wermgr",
        // Epic Online Services overlay renderers
        "EOSOverlayRenderer-Win64-Shipping", "EOSOverlayRenderer-Win32-Shipping",
    };

    /// <summary>
    /// Whether the started image is the game's own executable or runs from one of its install folders.
    /// </summary>
    public static bool StartsGameExecutable(string startedImage, string gamePath,
        IEnumerable<string> installRoots)
    {
        if (string.IsNullOrEmpty(startedImage)) return false;
        if (!string.IsNullOrWhiteSpace(gamePath)
            && string.Equals(startedImage, gamePath, StringComparison.OrdinalIgnoreCase))
            return true;
        return InsideInstallFolder(startedImage, installRoots);
    }

    /// <summary>Anything run out of the game's own install folder.</summary>
    public static bool InsideInstallFolder(string image, IEnumerable<string> installRoots)
        => !string.IsNullOrEmpty(image) && installRoots.Any(r => Under(image, r));

    /// <summary>
    /// A path is under a root only past a separator. Root C:\Games\Foo becomes the prefix
    /// C:\Games\Foo\, which matches C:\Games\Foo\bin\a.exe but not C:\Games\FooBar\a.exe.
    /// </summary>
    private static bool Under(string path, string root)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrWhiteSpace(root)) return false;
        var prefix = root.TrimEnd('\\', '/') + "\\";
        // Prefixes of three characters or fewer, such as a drive root C:\ or a bare separator,
        // never match, so such a root cannot claim every process on the drive. Paths written with
        // forward slashes never match either.
        return prefix.Length > 3 && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    public readonly record struct Child(int Pid, string Name, long WorkingSet, int Score,
        bool InFolder = false);

    /// <summary>
    /// Which of these is the game the user launched.
    ///
    /// Helpers are skipped and the rest ordered by working set. When the started process
    /// is not itself a candidate the largest child wins; otherwise a child in the install
    /// folder, then a plausible one, and only after <see cref="StartedProcessGrace"/> the
    /// largest.
    /// </summary>
    public static Child? PickChild(IEnumerable<Child> children, bool startedIsCandidate,
        TimeSpan sinceLaunch, out ChildReason reason)
    {
        // Helpers are dropped before sorting, so a crash handler is never returned even when it is
        // the largest. The sort is stable, so equal working sets keep their input order.
        var ordered = children
            .Where(c => !IsHelper(c.Name))
            .OrderByDescending(c => c.WorkingSet)
            .ToList();
        if (ordered.Count == 0) { reason = ChildReason.NoChild; return null; }

        // When the started process cannot be the game there is nothing to wait for, so the largest
        // child is taken at once.
        if (!startedIsCandidate) { reason = ChildReason.Largest; return ordered[0]; }

        var inFolder = ordered.FirstOrDefault(c => c.InFolder);
        // Child is a struct, so FirstOrDefault yields default(Child) with a null Name when nothing
        // matches. That null is the not-found test.
        if (inFolder.Name is not null) { reason = ChildReason.InInstallFolder; return inFolder; }

        var plausible = ordered.FirstOrDefault(c => c.Score >= PlausibleScore);
        if (plausible.Name is not null) { reason = ChildReason.Plausible; return plausible; }

        var candidate = ordered[0];
        // Within the grace period the started process is still waited for. At 4s the result is
        // null with WaitingForStarted; at 10s or later the largest child is returned.
        if (sinceLaunch < StartedProcessGrace) { reason = ChildReason.WaitingForStarted; return null; }

        reason = ChildReason.GraceOver;
        return candidate;
    }

    public static string ChildWaitLine(int startedPid, int children, TimeSpan sinceLaunch)
        => $"[GameMonitor] - FindBestChildCandidate - no child is a plausible game ({children} non-helper); " +
           $"waiting for started pid:{startedPid} ({sinceLaunch.TotalSeconds:0.0}s of {StartedProcessGrace.TotalSeconds:0}s grace)";

    public enum ChildReason { NoChild, Largest, InInstallFolder, Plausible, WaitingForStarted, GraceOver }

    /// <summary>
    /// How long the started process is waited for before the largest child is taken anyway.
    /// </summary>
    public static readonly TimeSpan StartedProcessGrace = TimeSpan.FromSeconds(10);

    public static bool IsHelper(string processName)
    {
        if (string.IsNullOrEmpty(processName)) return false;

        // The .exe suffix is stripped, so "wermgr" and "WERMGR.EXE" both match. The rest must
        // equal a helper name exactly.
        var name = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? processName.Substring(0, processName.Length - 4)
            : processName;
        return Helpers.Any(h => string.Equals(name, h, StringComparison.OrdinalIgnoreCase));
    }

    public readonly record struct RtssApp(int Pid, string Name, uint FrameTimeBufPos,
        uint InstantaneousFrames);

    /// <summary>
    /// Names a frame switch must never move onto: helpers, store helpers, launchers
    /// and anything containing one of the excluded names.
    /// </summary>
    public static bool NeverSwitchTarget(string name, IEnumerable<string> excluded)
    {
        // An unnamed process is never a target.
        if (string.IsNullOrEmpty(name)) return true;
        var bare = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - 4)
            : name;
        // Matches are substrings, so an excluded entry "Setup" also blocks "GameSetupTool". Any
        // name containing "launcher" is refused the same way.
        return IsHelper(bare) || GameProcessIdentity.IsStoreHelper(bare)
            || bare.Contains("launcher", StringComparison.OrdinalIgnoreCase)
            || excluded.Any(e => bare.Contains(e, StringComparison.OrdinalIgnoreCase));
    }

    public static string SwitchDroppedLine(int toPid, string toName, string why)
        => $"[GameMonitor] frame switch to {toPid} ({toName}) dropped: {why}";

    /// <returns>null when there is nothing to say, so the switch stays quiet for an ordinary game</returns>
    public static string? SwitchLosslessLine(int fromPid, int toPid, bool pending,
        int pendingPid, bool profileApplied, int startedPid)
    {
        // Either a pending start or a known started pid alone is enough to produce a line.
        if (!pending && startedPid <= 0) return null;
        var bits = new List<string>();
        if (pending) bits.Add($"start pending for pid:{pendingPid} (profile applied:{profileApplied})");
        if (startedPid > 0) bits.Add($"started on pid:{startedPid}");
        return $"[GameMonitor] frame switch pid:{fromPid} -> {toPid}: Lossless {string.Join(", ", bits)}; not retargeted";
    }

    public static string SwitchLine(int fromPid, string fromName, int toPid, string toName, int switches)
        => $"[GameMonitor] frame switch pid:{fromPid} ({fromName}) -> {toPid} ({toName}): RTSS frames advancing on {toPid}, never on {fromPid}, " +
           $"for {FrameSwitchWatch.SamplesNeeded} samples (switch {switches} of {FrameSwitchWatch.MaxSwitches})";

    /// <summary>
    /// Where a process that draws frames comes from, relative to the launch.
    /// </summary>
    public enum Origin
    {
        Unrelated,
        PreExisting,
        /// <summary>Launcher chain or the same folder as the process we launched.</summary>
        SameLaunch,
    }

    /// <summary>
    /// One instance follows one launch: after MaxSwitches switches it never proposes another.
    /// </summary>
    public sealed class FrameSwitchWatch
    {
        public const int MaxSwitches = 3;
        public const int SamplesNeeded = 3;
        public int Switches { get; private set; }
        public bool Exhausted => Switches >= MaxSwitches;

        /// <summary>
        /// Whether <paramref name="pid"/> is the chosen pid that was last seen advancing.
        /// </summary>
        public bool IsLatched(int pid)
            => pid > 0 && pid == _latchedPid;

        private int _streakPid = -1, _streak = 0, _latchedPid = -1;
        private Dictionary<int, (uint, uint)> _previous = new();

        /// <returns>
        /// the pid to move to, once it has advanced for three consecutive samples,
        /// or <c>null</c>. <paramref name="apps"/> is every RTSS-registered process.
        /// </returns>
        public int? Observe(int chosenPid, IReadOnlyList<RtssApp> apps,
            IEnumerable<string> excluded, Func<int, Origin> classify)
        {
            var advanced = new HashSet<int>();
            var now = new Dictionary<int, (uint, uint)>();
            foreach (var a in apps)
            {
                // Only the first entry per pid counts, and pids of zero or below are ignored.
                if (a.Pid <= 0 || now.ContainsKey(a.Pid)) continue;
                now[a.Pid] = (a.FrameTimeBufPos, a.InstantaneousFrames);
                // A pid advances when its buffer position or frame count differs from the previous
                // sample. A pid seen for the first time, or missing from the last sample, has no
                // baseline and cannot advance yet.
                if (_previous.TryGetValue(a.Pid, out var was) &&
                    (was.Item1 != a.FrameTimeBufPos || was.Item2 != a.InstantaneousFrames))
                    advanced.Add(a.Pid);
            }
            _previous = now;

            // The latch is never cleared, so once the chosen pid has drawn frames, no switch away
            // from it is proposed while it stays chosen.
            if (advanced.Contains(chosenPid)) _latchedPid = chosenPid;

            // Streak progress is dropped here, so a streak cannot carry over a sample where
            // switching was blocked.
            if (Exhausted || IsLatched(chosenPid)) { Reset(); return null; }

            int candidate = -1;
            foreach (var a in apps)
            {
                if (!advanced.Contains(a.Pid)) continue;
                if (a.Pid == chosenPid) continue;
                if (NeverSwitchTarget(a.Name, excluded)) continue;
                if (classify(a.Pid) != Origin.SameLaunch) continue;
                // The pid already on a streak wins over others advancing in the same sample.
                // Otherwise the first eligible pid in apps order is taken.
                if (a.Pid == _streakPid) { candidate = a.Pid; break; }
                if (candidate < 0) candidate = a.Pid;
            }

            // The streak must be unbroken: a sample with no eligible advancing pid starts it over.
            if (candidate < 0) { Reset(); return null; }
            if (candidate == _streakPid) _streak++;
            else { _streakPid = candidate; _streak = 1; }
            // With SamplesNeeded at 3, a pid first seen at sample 1 that advances at samples 2, 3
            // and 4 is returned at sample 4.
            if (_streak < SamplesNeeded) return null;

            Reset();
            Switches++;
            return candidate;
        }

        private void Reset() { _streakPid = -1; _streak = 0; }
    }
}
