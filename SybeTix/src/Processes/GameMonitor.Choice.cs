using SybeTix.Util;

namespace SybeTix.Processes
{
    public sealed partial class GameMonitor
    {
        /// <summary>
        /// The game among what the launch started: a child of the started process as
        /// <see cref="GameProcessChoice.PickChild"/> ranks them (a helper never), else the started
        /// process itself once it shows a window, when it is the game's own executable. -1 while
        /// nothing is chosen.
        /// </summary>
        internal static int PickFromStarted(int startedPid, string startedImage, bool startedHasWindow, string gamePath,
            IReadOnlyList<string> installRoots, IEnumerable<GameProcessChoice.Child> children, TimeSpan sinceLaunch,
            out GameProcessChoice.ChildReason reason)
        {
            bool startedIsCandidate = GameProcessChoice.StartsGameExecutable(startedImage, gamePath, installRoots);
            if (GameProcessChoice.PickChild(children, startedIsCandidate, sinceLaunch, out reason) is { } child)
                return child.Pid;
            return startedIsCandidate && startedHasWindow ? startedPid : -1;
        }

        /// <summary>
        /// The tracked process exited and nothing took it over. A launcher may go before the game's
        /// window is up, so the session searches again for <see cref="LaunchSession.ResearchWindow"/>
        /// before it ends: the pid <paramref name="find"/> gave, or -1 once the window has passed.
        /// The caller's TryFind with that pid ends the re-search.
        /// </summary>
        internal static async Task<int> ResearchAsync(LaunchSession session, int exitedPid, Func<int> find,
            Func<DateTime> now, Func<Task> delay)
        {
            Logger.Instance.Log(session.BeginResearch(exitedPid, now()));
            while (!session.ResearchElapsed(now()))
            {
                await delay();
                int pid = find();
                if (pid > 0) return pid;
            }
            string line = session.EndResearch("window elapsed");
            if (line != null) Logger.Instance.Log(line);
            return -1;
        }
    }
}
