namespace SybeTix.Processes;

using System.Linq;

/// <summary>
/// Follows a game across the process handoffs that launchers produce. When the watched process
/// exits, this picks the running process that carries on as the game, if there is one.
/// </summary>
public static class GameHandoff
{
    // Upper bound on handoffs in one session. Once the cap is reached, the exit stands.
    public const int MaxPerSession = 3;

    // Which evidence put a process on the list. Logged on every pick.
    public const string ViaRtss  = "rtss";
    /// <summary>
    /// Each pick records exactly one of these in Successor.Via, taken from the first pass that
    /// returned it.
    /// </summary>
    public const string ViaPfn   = "pfn";
    public const string ViaPath  = "path";

    // Launch helpers, the anti-cheat bootstrapper, crash reporters and store helpers.
    // None of these can ever be a successor.
    private static readonly string[] NeverSuccessor =
        new[] { "gamelaunchhelper", AntiCheatBootstrapper, "CrashReportClient", "UnityCrashHandler64", "UnityCrashHandler32" }
            .Concat(GameProcessIdentity.StoreHelpers)
            .ToArray();

    /// <summary>
    /// The protected-launch host. It is never a successor, and its exit never leaves
    /// safeToSuspend set.
    /// </summary>
    private const string AntiCheatBootstrapper = "start_protected_game";

    /// <summary>
    /// The candidate that proves the hand moved. It is not the process that just died, not our own
    /// process, nothing under our own folder, and none of the processes that never succeed. It is
    /// matched by PFN (Xbox only, when the library entry carries one) or by install folder.
    /// </summary>
    /// <param name="processes">Running processes. Their order is not assumed.</param>
    /// <param name="installRoots">Every directory the library entry might install to.</param>
    /// <param name="gamePfn">The library entry's package full name; null or empty when it has none.</param>
    public static Successor? Pick(IEnumerable<Candidate> processes, int dyingPid, int ownPid,
        string ownRoot, IReadOnlyCollection<string> installRoots, string gamePfn, bool isXbox,
        out int examined)
    {
        // Evidence rank: a process RTSS recorded frames for is considered first.
        List<(Candidate p, bool pfn, bool path)> candidates = [];
        foreach ((int pid, string name, string image, string pfn, bool inRtss, bool rtssFrames, bool visibleWindow) in processes)
        {
            if (pid == dyingPid || pid == ownPid ||
                NeverSuccessor.Any(n => string.Equals(name, n, StringComparison.OrdinalIgnoreCase))) continue;

            // Nothing under our own folder is the game.
            if (Under(image, ownRoot)) continue;
            // PFN only counts for Xbox entries with a non-empty package name, so a null or empty
            // gamePfn can never match an equally empty process PFN.
            bool pfnMatch = isXbox
                && !string.IsNullOrEmpty(gamePfn)
                && string.Equals(pfn, gamePfn, StringComparison.OrdinalIgnoreCase);
            // A process can match by PFN and by folder at once; both flags are kept so each later
            // pass can choose which one it trusts.
            bool pathMatch = installRoots.Any(r => Under(image, r));

            candidates.Add((new Candidate(pid, name, image, pfn, inRtss, rtssFrames, visibleWindow), pfnMatch, pathMatch));
        }
        // Counts only the processes that passed the exclusions, not every running process, so
        // NothingLine reports how many were actually weighed.
        examined = candidates.Count;

        // The sort is stable, so processes with frames come first and the rest keep the order they
        // arrived in. The first match in any pass below wins.
        List<(Candidate p, bool pfn, bool path)> ranked =
            candidates.OrderByDescending(p => p.p.RtssFrames).ToList();

        // A process RTSS hooks that matches by package or by folder.
        foreach ((Candidate c, bool pfn, bool path) in ranked)
            if (c.InRtss && (pfn || path)) return new Successor(c.Pid, c.Name, ViaRtss);

        // Otherwise one that shows on screen: by package first, then by folder.
        foreach ((Candidate c, bool pfn, bool _) in ranked)
            if (pfn && Shows(c)) return new Successor(c.Pid, c.Name, ViaPfn);
        // Reached only when no shown process matched by PFN, so a package match always wins over a
        // folder match.
        foreach ((Candidate c, _, bool path) in ranked)
            if (path && Shows(c)) return new Successor(c.Pid, c.Name, ViaPath);

        // Null when nothing passes any of the three passes; the caller then logs NothingLine with
        // the examined count.
        return null;
    }

    // The game's window is on screen, or RTSS recorded frames for it. Either one is enough.
    private static bool Shows(Candidate c) => c.VisibleWindow || c.RtssFrames;

    /// <summary>
    /// True when the path lies strictly under the given root, bounded at a directory. StartsWith on
    /// the raw string is WRONG: "C:\...\WindowsApps\X_12.100.0.0_x64__abc" is a prefix of
    /// "..._x64__abcdef", which is a different install.
    /// </summary>
    private static bool Under(string path, string root)
    {
        // An empty path never matches. A blank root would otherwise become "\" and look like a
        // prefix of many paths.
        if (string.IsNullOrEmpty(path) || string.IsNullOrWhiteSpace(root)) return false;
        // The trailing separator bounds the match at a directory: root "C:\Games\X" gives prefix
        // "C:\Games\X\", which "C:\Games\XY\a.exe" does not start with.
        string prefix = root.TrimEnd('\\', '/') + "\\";
        // A prefix of three characters or fewer, such as "C:\" from a drive root, is refused, so a
        // bare drive never counts as an install folder.
        return prefix.Length > 3 && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The safeToSuspend gate after a handoff. It stays set only when it was set before, the
    /// successor's tree is clean, and the exit was not the anti-cheat host's.
    /// </summary>
    public static bool SafeToSuspendAfter(bool before, bool successorTreeClean, string exitedName)
        => before && successorTreeClean &&
           !string.Equals(exitedName, AntiCheatBootstrapper, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used only when a successor was found; the matching no-result case is NothingLine.
    /// </summary>
    public static string HandoffLine(int fromPid, string fromName, Successor to, string exitWatch)
        => $"[GameMonitor] handoff pid:{fromPid} ({fromName}) -> {to.Pid} ({to.Name}) via {to.Via} exitWatch:{exitWatch}";

    public static string NothingLine(int fromPid, string fromName, int examined)
        => $"[GameMonitor] handoff search for pid:{fromPid} ({fromName}) found no successor ({examined} candidates examined)";

    /// <summary>
    /// The line for a watch step that failed while a successor holds the hand.
    /// </summary>
    public static string WatchStepFailedLine(Successor to, string failure)
        => $"[GameMonitor] handoff exit watch for {to.Pid} ({to.Name}): {failure}";

    public static string DroppedLine(Successor to, bool alreadyExited)
        => $"[GameMonitor] handoff to {to.Pid} ({to.Name}) via {to.Via} dropped: " +
           (alreadyExited ? "it has already exited" : "its exit cannot be observed by any method");

    /// <summary>
    /// The line for an exit that stands because the session reached MaxPerSession handoffs.
    /// </summary>
    public static string CapLine(int fromPid)
        => $"[GameMonitor] handoff cap reached ({MaxPerSession}) at pid:{fromPid}: no search, the exit stands";

    /// <summary>The line logged when safeToSuspend moved.</summary>
    public static string SafeToSuspendLine(bool before, bool after, string exitedName)
        => $"[GameMonitor] handoff safeToSuspend:{before} -> {after} (exited: {exitedName})";

    /// <summary>
    /// InRtss and RtssFrames are separate: a process can be hooked by RTSS without having recorded
    /// any frames.
    /// </summary>
    public readonly record struct Candidate(int Pid, string Name, string ImagePath, string Pfn, bool InRtss, bool RtssFrames, bool VisibleWindow);

    public readonly record struct Successor(int Pid, string Name, string Via);
}
