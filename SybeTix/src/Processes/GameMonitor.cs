namespace SybeTix.Processes
{
    /// <summary>
    /// Decides which running process belongs to a library game. Launchers and the Xbox
    /// gaming-services UI never do. Otherwise a process matches by package full name first,
    /// then by install folder.
    /// </summary>
    public static class GameProcessIdentity
    {
        // Store-helper processes that are store infrastructure, not the game.
        public static readonly string[] StoreHelpers = { "gamingservicesui", "upc", "UbisoftConnect", "UplayWebCore", "UbisoftGameLauncher", "UbisoftGameLauncher64", "UplayService" };

        // The working-set floor a launcher-named process must exceed to be accepted as the game.
        public const long LauncherNamedGameMinWorkingSet = 1073741824L;

        /// <summary>
        /// The order matters: the launcher and overlay exclusions run before the PFN test, so they
        /// win even when a package name matches.
        /// </summary>
        public static bool Belongs(string exePath, string processName, string processPfn,
                                    IEnumerable<string> installRoots, string gamePfn)
        {
            // A launcher is never the running game, whether or not its exe is under InstallDir.
            if (!string.IsNullOrEmpty(processName) && processName.Contains("launcher", StringComparison.OrdinalIgnoreCase))
                return false;
            // The Xbox gaming-services overlay keeps the game's package full name, but it is never the game.
            if (string.Equals(processName, "gamingservicesui", StringComparison.OrdinalIgnoreCase))
                return false;
            // An empty gamePfn never matches, even against a process whose PFN is also empty.
            if (!string.IsNullOrEmpty(gamePfn) && string.Equals(processPfn, gamePfn, StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.IsNullOrEmpty(exePath))
                return false;
            // Uses the same directory-bounded prefix rule as GameHandoff.Under; a root such as
            // "C:\" is refused.
            return installRoots.Any(r =>
                {
                    if (string.IsNullOrWhiteSpace(r)) return false;
                    string prefix = r.TrimEnd('\\', '/') + "\\";
                    return prefix.Length > 3 && exePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                });
        }

        // For Xbox entries, the gaming-services UI is left out of the pre-launch snapshot.
        public static bool StaysInSnapshot(string processName, string librarySource)
            => !string.Equals(librarySource, "Xbox", StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(processName, "gamingservicesui", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matching ignores case, and a null or empty name is never a store helper.
        /// </summary>
        public static bool IsStoreHelper(string processName)
            => !string.IsNullOrEmpty(processName)
               && StoreHelpers.Any(h => string.Equals(processName, h, StringComparison.OrdinalIgnoreCase));

        public static string SnapshotLeftOutLine(int pid)
            => $"[GameMonitor] pre-launch snapshot: gamingservicesui pid={pid} left out (an earlier activation's window)";

        /// <summary>
        /// Logged when a matching instance was already running before launch and was attached
        /// rather than started.
        /// </summary>
        public static string AttachedLine(string title, int pid)
            => $"[GameMonitor] '{title}' already running pid={pid} -> attached (pre-existing instance)";

        // A launcher-named process is accepted only for Xbox entries, only when it carries the
        // game's own package full name, and only above the working-set floor.
        public static bool AcceptLauncherNamedProcess(string librarySource, string processPfn, string gamePfn, long workingSetBytes)
            => librarySource == "Xbox"
            && !string.IsNullOrEmpty(processPfn)
            && string.Equals(processPfn, gamePfn, StringComparison.OrdinalIgnoreCase)
            && workingSetBytes > LauncherNamedGameMinWorkingSet;

        /// <summary>
        /// The working set is divided by 1048576 to show whole MiB: 1610612736 bytes shows as
        /// ram:1536MB.
        /// </summary>
        public static string LauncherNamedAcceptedLine(string pfn, long workingSetBytes, string processName)
            => $"[GameMonitor] - findGameProcess - launcher-named process accepted: same package as game ({pfn}) ram:{workingSetBytes / 1048576}MB name:{processName}";
    }

    public class GameExitedEventArgs : EventArgs
    {
        public bool ZenCardRemoved { get; init; }
    }

    /// <summary>
    /// Carries the last candidate when the watcher gives up without one.
    /// </summary>
    public class MonitoringCancelledEventArgs : EventArgs
    {
        public System.Diagnostics.Process LastCandidate { get; }
        public MonitoringCancelledEventArgs(System.Diagnostics.Process lastCandidate) => LastCandidate = lastCandidate;
    }
}
