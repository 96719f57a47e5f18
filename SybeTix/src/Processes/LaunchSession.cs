using System;
using System.Collections.Generic;
using System.Globalization;

namespace SybeTix.Processes
{
    // One launch session: whether the game has been detected, the re-search window after its exit, and
    // whether the session has ended. It reads no clock itself; the caller passes the current time.
    // All state is guarded by the instance's own lock.
    public sealed class LaunchSession
    {
        public const string Exited = "exited";
        public const string Cancelled = "cancelled";
        public const string Timeout = "timeout";
        public const string Failed = "failed";

        public static readonly TimeSpan ResearchWindow = TimeSpan.FromSeconds(20);
        public static readonly TimeSpan PostCancelWindow = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(10);

        public static PostCancelAction AfterCancelMatch { get; set; } = PostCancelAction.Close;

        private readonly object _gate = new object();

        // -1 = not detected.
        private int _detectedPid = -1;

        // DateTime.MinValue = not re-searching.
        private DateTime _researchSince = DateTime.MinValue;
        private int _researchExitedPid = -1;
        private bool _ended;

        // DateTime.MinValue = the post-cancel watch is not armed.
        private DateTime _watchSince = DateTime.MinValue;
        public bool Watching
        {
            get { lock (_gate) return _watchSince != DateTime.MinValue; }
        }

        public bool Detected
        {
            get { lock (_gate) return _detectedPid > 0; }
        }

        // -1 when not detected.
        public int DetectedPid
        {
            get { lock (_gate) return _detectedPid; }
        }

        public bool Researching
        {
            get { lock (_gate) return _researchSince != DateTime.MinValue; }
        }

        public bool Ended
        {
            get { lock (_gate) return _ended; }
        }

        // Resets all state for a new launch.
        public void Begin()
        {
            lock (_gate)
            {
                _detectedPid = -1;
                _researchExitedPid = -1;
                _researchSince = DateTime.MinValue;
                _ended = false;
                _watchSince = DateTime.MinValue;
                // The Case A pid and the close set are cleared along with the other state, so
                // requests made in one launch never block requests in the next.
                _closeRequested.Clear();
                _cancelClosePid = -1;
            }
        }

        // Arms the post-cancel watch once the session has ended. A game still detected arms nothing.
        public string StartPostCancelWatch(bool detected, DateTime now, string title)
        {
            if (detected)
            {
                return null;
            }
            lock (_gate)
            {
                // The watch can only start after End has run, and only once. A second call while
                // it is armed returns null and keeps the original start time.
                if (!_ended || _watchSince != DateTime.MinValue)
                {
                    return null;
                }
                _watchSince = now;
                // Each watch starts with an empty close set, so a pid asked to close in an earlier
                // watch can be asked again in this one.
                _closeRequested.Clear();
            }
            // The window is formatted with no decimals, so this logs "window=30 s".
            return string.Format(CultureInfo.InvariantCulture,
                "[GameMonitor] post-cancel watch for '{0}' (window={1:0} s)", title, PostCancelWindow.TotalSeconds);
        }

        // True once the post-cancel watch has run its window.
        public bool WatchElapsed(DateTime now)
        {
            lock (_gate)
            {
                // With a watch armed at 10:00:00, this is true from 10:00:30 on. It is false
                // whenever no watch is armed, whatever the time.
                return _watchSince != DateTime.MinValue && now - _watchSince >= PostCancelWindow;
            }
        }

        // Closes the watch exactly once and returns the log line, or null when no watch was open.
        public string EndWatch(string how)
        {
            lock (_gate)
            {
                if (_watchSince == DateTime.MinValue)
                {
                    return null;
                }
                // The watch is cleared under the lock, so two concurrent callers cannot both get
                // the line.
                _watchSince = DateTime.MinValue;
            }
            return "[GameMonitor] post-cancel watch ended (" + how + ")";
        }

        // A detection reported while the watch is open. Line is null when there is nothing worth logging
        // (a close repeated against a pid already closed).
        public readonly record struct WatchMatch(PostCancelAction Action, string Line, bool RequestClose);

        // A pid is asked to close at most once per watch.
        public WatchMatch? MatchDuringWatch(int pid)
        {
            PostCancelAction action = AfterCancelMatch;
            lock (_gate)
            {
                if (_watchSince == DateTime.MinValue)
                {
                    return null;
                }

                // AfterCancelMatch is static and read once before the lock, so a change made
                // during this call applies from the next match on.
                if (action == PostCancelAction.Ended)
                {
                    // Closes the watch in the same step that reopens the session.
                    _watchSince = DateTime.MinValue;
                    // Reopening the session here does not record the pid. Detected stays as it was
                    // until the caller passes the pid to TryFind.
                    _ended = false;
                    return new WatchMatch(action,
                        string.Format(CultureInfo.InvariantCulture,
                            "[GameMonitor] game appeared after cancel pid={0} -> attached", pid),
                        false);
                }

                // A pid already asked to close gets no second request.
                if (!_closeRequested.Add(pid))
                {
                    // The action is still returned so the caller knows which policy applied, but
                    // RequestClose is false and there is no line to log.
                    return new WatchMatch(action, null, false);
                }
            }
            return new WatchMatch(action,
                string.Format(CultureInfo.InvariantCulture,
                    "[GameMonitor] game appeared after cancel pid={0} -> close requested", pid),
                true);
        }

        public static string ClosedLine(int pid, long ms)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[GameMonitor] cancelled game pid={0} exited after close request ({1} ms)", pid, ms);
        }

        public static string StillRunningLine(int pid)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[GameMonitor] cancelled game pid={0} still running {1:0} s after close request; left running",
                pid, CloseWait.TotalSeconds);
        }

        private readonly HashSet<int> _closeRequested = new HashSet<int>();
        private int _cancelClosePid = -1;

        // At most once per pid, and never while the session has ended. The returned line is logged under
        // the same "[GameMonitor]" prefix as every other lifecycle line.
        public string CancelWithClose(int pid)
        {
            lock (_gate)
            {
                // After End this returns null, so a Case A close can only be requested while the
                // session is live. Repeating the same pid also returns null, but a different pid
                // replaces the one recorded.
                if (_ended || pid <= 0 || _cancelClosePid == pid)
                {
                    return null;
                }
                // Begin resets this field, and nothing else shown here does. A pid asked to close
                // stays marked until the next launch.
                _cancelClosePid = pid;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "[GameMonitor] Cancel Case A: close requested for pid={0}; the session ends when it exits", pid);
        }

        public bool CloseRequestedOnCancel
        {
            get { lock (_gate) return _cancelClosePid > 0; }
        }

        public static string CloseOutcomeLine(int pid, bool exited, long ms, bool caseA)
        {
            // When the process did exit, caseA makes no difference and both cases get the same
            // ClosedLine.
            if (!exited)
            {
                return caseA ? CaseAStillRunningLine(pid) : StillRunningLine(pid);
            }
            return ClosedLine(pid, ms);
        }

        // Case A's own survivor line: the process kept running, so it is not "left running"; it is still
        //   the session's game and stays monitored.
        public static string CaseAStillRunningLine(int pid)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[GameMonitor] cancelled game pid={0} still running {1:0} s after close request; still monitored as a running game",
                pid, CloseWait.TotalSeconds);
        }

        // Records a detected pid; false when it repeats the pid already detected.
        public bool TryFind(int pid, out string researchEnded)
        {
            lock (_gate)
            {
                researchEnded = null;
                // Checked even when pid == _detectedPid: a detection landing inside the re-search
                //   window must still terminate it, or it runs out its full 20 s for nothing.
                if (_researchSince != DateTime.MinValue)
                {
                    _researchSince = DateTime.MinValue;
                    _researchExitedPid = -1;
                    researchEnded = string.Format(CultureInfo.InvariantCulture,
                        "[GameMonitor] re-search ended (found pid={0})", pid);
                }
                // A pid of zero or below is never recorded and never counts as a duplicate, so it
                // still returns true and leaves any earlier detection in place.
                if (pid > 0 && pid == _detectedPid)
                {
                    return false;
                }
                if (pid > 0)
                {
                    _detectedPid = pid;
                }
                return true;
            }
        }

        public static string DuplicateFindLine(int pid)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[GameMonitor] duplicate find for pid={0} ignored", pid);
        }

        // Detection is deliberately not cleared.
        public string BeginResearch(int exitedPid, DateTime now)
        {
            lock (_gate)
            {
                // A second call while a re-search is running restarts the window from the new time
                // and replaces the exited pid.
                _researchExitedPid = exitedPid;
                _researchSince = now;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "[GameMonitor] re-search after exit of pid={0} (window={1:0} s)", exitedPid, ResearchWindow.TotalSeconds);
        }

        public bool ResearchElapsed(DateTime now)
        {
            lock (_gate)
            {
                // With a start of 10:00:00, this becomes true at exactly 10:00:20, because the
                // test is >= rather than >.
                return _researchSince != DateTime.MinValue && now - _researchSince >= ResearchWindow;
            }
        }

        public string EndResearch(string how)
        {
            lock (_gate)
            {
                if (_researchSince == DateTime.MinValue)
                {
                    return null;
                }
                // Only the first caller after BeginResearch gets the line. Later calls, or calls
                // after TryFind or End has cleared the re-search, return null.
                _researchSince = DateTime.MinValue;
                _researchExitedPid = -1;
            }
            return "[GameMonitor] re-search ended (" + how + ")";
        }

        public bool CancelFindsGame(bool foundNow)
        {
            // Reading Detected takes the lock, so this reflects any pid recorded by TryFind up to
            // this point.
            return foundNow || Detected;
        }

        // The game's activity: still launching until a process is confirmed, started once it is,
        // watched after a cancel.
        public GameActivity ActivityFor(bool isCurrentGame, bool launchStarted, bool isWatchedGame)
        {
            lock (_gate)
            {
                // Once the session has ended, the current game reports None, or Watching if it is
                // the watched game and a watch is armed. Started needs a pid greater than zero,
                // not just a successful TryFind.
                if (isCurrentGame && launchStarted && !_ended)
                {
                    return _detectedPid > 0 ? GameActivity.Started : GameActivity.Launching;
                }
                if (isWatchedGame && _watchSince != DateTime.MinValue)
                {
                    return GameActivity.Watching;
                }
                return GameActivity.None;
            }
        }

        public static CancelRoute RouteCancel(bool monitorRunning, bool sessionEnded, bool sessionStarted)
        {
            // A running monitor takes priority, so the session flags are ignored while it runs.
            // EndDirectly applies only to a session that has started and not yet ended.
            if (monitorRunning)
            {
                return CancelRoute.EvaluateNow;
            }
            if (!sessionEnded && sessionStarted)
            {
                return CancelRoute.EndDirectly;
            }
            return CancelRoute.Nothing;
        }

        // Closes the session and returns the line to log under "[GameMonitor]", or null when it was
        // already ended.
        public string End(string reason)
        {
            int detected;
            lock (_gate)
            {
                if (_ended)
                {
                    return null;
                }
                // End clears the re-search but leaves the post-cancel watch and the detected pid
                // alone. StartPostCancelWatch needs _ended to be true, and the log line below
                // reports the pid.
                _ended = true;
                _researchSince = DateTime.MinValue;
                _researchExitedPid = -1;
                detected = _detectedPid;
            }
            // A session that ended while still searching has no pid, so pid is the number when there is
            //   one and "none" otherwise.
            return string.Format(CultureInfo.InvariantCulture,
                "[GameMonitor] session ended (reason={0}, detected={1}, pid={2}) -> AppStatus=NotPlaying",
                reason, detected > 0 ? "true" : "false",
                detected > 0 ? detected.ToString(CultureInfo.InvariantCulture) : "none");
        }
    }

    // What the monitor reports for a game. The order matters: None and Watching mean nothing is
    // running (LaunchButtonRules.CancelFindsNothing compares with <=).
    public enum GameActivity
    {
        None,
        Watching,
        Launching,
        Started,
        Running,
    }

    // Where a cancel goes: the running monitor evaluates it now, a live session without a monitor
    // is ended directly, otherwise nothing.
    public enum CancelRoute
    {
        Nothing,
        EvaluateNow,
        EndDirectly,
    }

    // What a game that appears during the post-cancel watch gets: asked to close, or attached as
    // the session's game.
    public enum PostCancelAction
    {
        Close,
        Ended,
    }
}
