/*
 * Runs Epic download jobs one at a time from an in-memory list of entries, all guarded by a single
 * lock object. Callers add, pause, resume and cancel jobs by app name; Pump starts the first
 * queued entry on a background task, and RunJobAsync loops on the host's download call, retrying
 * network failures and one build change before settling the entry. A download that ends staged
 * moves to WaitingForExit, and TryCommit later claims it through the Committing flag and asks the
 * host to commit it. Each change is pushed to the host as a row reading built by the static rules
 * class, and once shutdown begins the queue stops accepting jobs, starting runs and publishing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SybeTix.Services.DownloadQueue;

namespace SybeTix.Services.Downloads.Epic {
    // Epic downloads only, one at a time. A staged update waits in the list until its commit can run.
    public sealed class EpicDownloadQueue : IEpicFolderOwners {
        /// <summary>
        /// Prefix for every log line the queue writes, apart from the shutdown message.
        /// </summary>
        private const string Tag = "[EpicDownloads]";
        /// <summary>
        /// Waits before network retries one, two and three; with three waits, the fourth
        /// consecutive failure ends the job as failed.
        /// </summary>
        public static readonly IReadOnlyList<TimeSpan> NetworkRetryWaits =
            [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(60)];

        /// <summary>
        /// Mutable per-job record. Every field is read and written under _gate.
        /// </summary>
        private sealed class Entry {
            public required EpicJob Job;
            public EpicJobState State = EpicJobState.Queued;
            /// <summary>
            /// Set by Pump when the entry starts running and cleared by RunAsync when the run ends,
            /// so Pause and Cancel find it only during a run.
            /// </summary>
            public EpicDownloadStop? Stop;
            /// <summary>
            /// Byte counts for the row. Written follows progress reports, and Total is only
            /// replaced by a positive reported total.
            /// </summary>
            public long Written;
            public long Total;
            /// <summary>
            /// True only while TryCommit is inside the host's commit call; it keeps a second commit
            /// and a cancel from acting on the same entry.
            /// </summary>
            public bool Committing;
        }

        private readonly IEpicQueueHost _host;
        private readonly object _gate = new();
        private readonly List<Entry> _entries = [];
        /// <summary>
        /// True from Pump's start of a run until RunAsync's finally block; it keeps a second job
        /// from running.
        /// </summary>
        private bool _running;
        private bool _shuttingDown;
        /// <summary>
        /// The most recent runner task. PauseForShutdownAsync returns it so the host can wait for
        /// the run to end.
        /// </summary>
        private Task _runner = Task.CompletedTask;

        public EpicDownloadQueue(IEpicQueueHost host) {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public EpicJob? JobOf(string appName) {
            lock(_gate) return Find(appName)?.Job;
        }

        public EpicJobState? StateOf(string appName) {
            lock(_gate) return Find(appName)?.State;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers may enumerate it while the queue keeps
        /// changing.
        /// </summary>
        public IReadOnlyList<(EpicJob Job, EpicJobState State)> Snapshot() {
            lock(_gate) return _entries.Select(e => (e.Job, e.State)).ToList();
        }

        // Whether any entry's target is `folder` (case-insensitive, compared as full paths without a trailing separator).
        public bool Holds(string folder) {
            lock(_gate) return HoldsLocked(folder);
        }

        // Runs `action` under the queue's gate only when no entry holds `folder`; returns whether it ran.
        public bool RunIfFree(string folder, Action action) {
            lock(_gate) {
                if(HoldsLocked(folder)) return false;
                // The action runs while the gate is held, so no entry for this folder can be added
                // until it returns.
                action();
                return true;
            }
        }

        // The check the gates share. The caller holds _gate.
        private bool HoldsLocked(string folder) {
            // Both sides are normalised the same way; for example "C:\Games\X\" and "c:\games\x"
            // compare equal.
            var target = SameFolder(folder);
            return _entries.Any(e => string.Equals(SameFolder(e.Job.TargetFolder), target, StringComparison.OrdinalIgnoreCase));
        }

        private static string SameFolder(string folder) {
            // GetFullPath can throw on a malformed path; the raw string is then compared as given.
            try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)); }
            catch(Exception) { return folder; }
        }

        public bool Enqueue(EpicJob job) {
            ArgumentNullException.ThrowIfNull(job);
            Entry entry;
            bool reopen;
            lock(_gate) {
                if(_shuttingDown) return false;
                var existing = Find(job.AppName);
                // A job that is already queued, running or waiting for its game is refused. A
                // paused or failed one may be queued again.
                if(existing != null && (existing.State is EpicJobState.Queued or EpicJobState.Running or EpicJobState.WaitingForExit)) return false;
                // Precedence makes this (existing is Failed) or (no existing entry), so a fresh or
                // failed job publishes with reopen set and a resumed paused job does not.
                reopen = existing != null && existing.State == EpicJobState.Failed || existing == null;
                // Removing and re-adding moves a reused entry to the end of the list, behind the
                // jobs already queued.
                if(existing != null) _entries.Remove(existing);
                // A reused entry keeps its original Job and its Written and Total counts; the
                // passed job only fills a new entry.
                entry = existing ?? new Entry { Job = job };
                entry.State = EpicJobState.Queued;
                _entries.Add(entry);
            }
            // Logged and published after the lock is released, so the queue lock is not held while
            // the host handles them.
            _host.Log($"{Tag} '{job.Title}' ({job.AppName}) queued at position {PositionOf(entry)}");
            Publish(entry, reopen: reopen);
            // Starts this job only if nothing else is running.
            Pump();
            return true;
        }

        // Record a paused entry WITHOUT starting it; Resume enqueues it the ordinary way.
        public bool AddPaused(EpicJob job, long written, long total) {
            ArgumentNullException.ThrowIfNull(job);
            Entry entry;
            lock(_gate) {
                // Refused when any entry already has this app name, whatever its state.
                if(_shuttingDown || Find(job.AppName) != null) return false;
                entry = new Entry { Job = job, State = EpicJobState.Paused, Written = written, Total = total };
                _entries.Add(entry);
            }
            Publish(entry, reopen: true);
            return true;
        }

        /// <summary>
        /// Only asks the running download to stop. The entry becomes Paused later, when RunJobAsync
        /// sees the Paused result.
        /// </summary>
        public DownloadControlResult Pause(string appName) {
            EpicDownloadStop? stop;
            lock(_gate) {
                var entry = Find(appName);
                if(entry == null) return DownloadControlResult.Gone;
                if(entry.State != EpicJobState.Running || entry.Stop == null) return DownloadControlResult.Failed;
                stop = entry.Stop;
            }
            _host.Log(Tag + " " + appName + " pause asked");
            // Called outside the lock so the stop object's own logging does not run under the
            // gate.
            stop.Pause();
            return DownloadControlResult.Done;
        }

        public DownloadControlResult Resume(string appName) {
            EpicJob? job;
            lock(_gate) {
                var entry = Find(appName);
                if(entry == null) return DownloadControlResult.Gone;
                if(entry.State != EpicJobState.Paused) return DownloadControlResult.Failed;
                job = entry.Job;
            }
            _host.Log(Tag + " " + appName + " resume asked");
            // Goes through Enqueue, which accepts the Paused entry, puts it at the back of the
            // queue and starts it if nothing else is running.
            return Enqueue(job) ? DownloadControlResult.Done : DownloadControlResult.Failed;
        }

        public bool Cancel(string appName) {
            Entry? entry;
            EpicDownloadStop? stop = null;
            lock(_gate) {
                entry = Find(appName);
                if(entry == null) return false;
                // A staged update's commit wins: while it is committing or pending, the cancel is dropped.
                if(entry.Job.IsUpdate) {
                    if(entry.Committing || EpicUpdateCommit.Pending(entry.Job.TargetFolder)) return false;
                }
                // A running job keeps its entry here; the runner removes it when the download
                // returns Cancelled.
                if(entry.State == EpicJobState.Running && entry.Stop != null) {
                    stop = entry.Stop;
                } else {
                    // Queued, paused, failed or waiting for the game to exit: the row leaves the list and its files are discarded below.
                    _entries.Remove(entry);
                }
            }
            if(stop != null) {
                _host.Log(Tag + " " + appName + " cancel asked while running");
                stop.Cancel();
                return true;
            }
            // Only non-running entries reach this point, and they are already out of the list.
            var discard = _host.Discard(entry.Job);
            // entry.State still holds the state the entry had before removal, which is what the
            // log reports.
            _host.Log($"{Tag} {appName} cancelled while {entry.State.ToString().ToLowerInvariant()} (discard: {discard.Reason})");
            // The ended reading turns all controls off for the row.
            Publish(entry, ended: DownloadQueueState.Cancelled, cancelledHere: true);
            return true;
        }

        // Quit path: flags the queue closed, asks a running job to pause WITHOUT cancelling it, and hands back the runner so the host
        // can await its exit.
        public Task PauseForShutdownAsync() {
            EpicDownloadStop? stop;
            Task runner;
            lock(_gate) {
                // From here on, Enqueue and the Add methods refuse jobs, Pump starts nothing,
                // TryCommit does nothing and Publish sends nothing.
                _shuttingDown = true;
                // At most one entry can be Running, because Pump starts a job only when _running
                // is false.
                stop = _entries.FirstOrDefault(e => e.State == EpicJobState.Running)?.Stop;
                runner = _runner;
            }
            if(stop != null) {
                _host.Log("[EpicDownloads] app closing: pausing the running download");
                stop.Pause();
            }
            // When nothing is running this is the last runner, which has already completed.
            return runner;
        }

        // Registers an update that is already staged and waits for its game to exit, with Written=Total.
        public bool AddWaiting(EpicJob job, long total) {
            ArgumentNullException.ThrowIfNull(job);
            Entry entry;
            lock(_gate) {
                if(_shuttingDown || Find(job.AppName) != null) return false;
                // Written equals Total at once, so the row reads as fully downloaded.
                entry = new Entry { Job = job, State = EpicJobState.WaitingForExit, Written = total, Total = total };
                _entries.Add(entry);
            }
            PublishWaiting(entry, reopen: true);
            return true;
        }

        /// <summary>
        /// App names currently waiting for their game, each a candidate for TryCommit.
        /// </summary>
        public IReadOnlyList<string> Waiting() {
            lock(_gate) return _entries.Where(e => e.State == EpicJobState.WaitingForExit).Select(e => e.Job.AppName).ToList();
        }

        // Commits a waiting job. The recheck under the lock is what makes two overlapping passes safe — only one of them ever claims
        // the entry. Returns null when a commit was not actionable (no waiting entry, a commit already claimed, shutdown) and otherwise
        // the result of the call.
        public EpicCommitResult? TryCommit(string appName, bool forLaunch = false) {
            Entry entry;
            lock(_gate) {
                var found = Find(appName);
                if(found == null || found.State != EpicJobState.WaitingForExit || found.Committing || _shuttingDown) return null;
                entry = found;
                // Claimed under the same lock as the checks above; a concurrent call then sees
                // Committing and returns null.
                entry.Committing = true;
            }
            EpicCommitResult result;
            // The host commit runs outside the lock. The finally block releases the claim even
            // when Commit throws, and the exception then reaches the caller.
            try { result = _host.Commit(entry.Job, forLaunch); }
            finally { lock(_gate) entry.Committing = false; }
            switch(result.Outcome) {
                case EpicCommitOutcome.Done:
                    Settle(entry, state: null);
                    _host.Log($"{Tag} '{entry.Job.Title}' ({appName}) updated to {result.Record?.BuildVersion}; library refresh requested");
                    Publish(entry, ended: DownloadQueueState.Completed);
                    break;
                case EpicCommitOutcome.NeedsDownload:
                    // The entry stays in the list and becomes queued again, so Pump can pick it up
                    // in list order.
                    lock(_gate) entry.State = EpicJobState.Queued;
                    _host.Log($"{Tag} '{entry.Job.Title}' ({appName}) update queued again: {result.Detail}");
                    Publish(entry);
                    Pump();
                    break;
                case EpicCommitOutcome.NothingStaged:
                    Settle(entry, state: null);
                    _host.Log($"{Tag} '{entry.Job.Title}' ({appName}) has no staged update left; row removed");
                    Publish(entry, ended: DownloadQueueState.Cancelled);
                    break;
                case EpicCommitOutcome.Unusable:
                    // The row stays in the list as Failed, so Enqueue can later queue it again.
                    Settle(entry, EpicJobState.Failed);
                    _host.Log($"{Tag} '{entry.Job.Title}' ({appName}) update cannot be committed: {result.Detail}");
                    Publish(entry, ended: DownloadQueueState.Failed);
                    break;
                default:
                    // Not actionable yet: the entry stays WaitingForExit.
                    _host.Log($"{Tag} '{entry.Job.Title}' ({appName}) commit {result.Outcome}{(result.Detail is { } dw ? " (" + dw + ")" : "")}; it keeps waiting");
                    break;
            }
            return result;
        }

        // Publishes a waiting entry as finished staging: its written bytes are set to the total.
        private void PublishWaiting(Entry entry, bool reopen = false) {
            lock(_gate) {
                // A missing total is taken from the written count. For example, Written 800 and
                // Total 0 both become 800.
                if(entry.Total <= 0) entry.Total = entry.Written;
                entry.Written = entry.Total;
            }
            Publish(entry, reopen);
        }

        private void Pump() {
            Entry next;
            lock(_gate) {
                // Only one runner at a time, and none after shutdown. Otherwise nothing happens
                // until RunAsync's finally block calls Pump again.
                if(_running || _shuttingDown) return;
                // The first queued entry in list order runs next; entries re-added through Enqueue
                // sit at the end.
                var queued = _entries.FirstOrDefault(e => e.State == EpicJobState.Queued);
                if(queued == null) return;
                // The state, stop object and flag change under the same lock, so Pause and Cancel
                // see a running entry with a stop object at once.
                queued.State = EpicJobState.Running;
                queued.Stop = new EpicDownloadStop(_host.Log);
                _running = true;
                next = queued;
                // The task is recorded under the lock so PauseForShutdownAsync always gets the
                // task of the run that started last.
                _runner = Task.Run(() => RunAsync(next));
            }
        }

        private async Task RunAsync(Entry entry) {
            try { await RunJobAsync(entry).ConfigureAwait(false); }
            catch(Exception ex) {
                _host.Log($"{Tag} '{entry.Job.Title}' runner failed ({ex.GetType().Name})");
                Settle(entry, EpicJobState.Failed);
                Publish(entry, ended: DownloadQueueState.Failed);
            } finally {
                // Cleared before Pump so the next queued entry can start; Pump returns at once if
                // shutdown has begun.
                lock(_gate) { entry.Stop = null; _running = false; }
                Pump();
            }
        }

        private async Task RunJobAsync(Entry entry) {
            var job = entry.Job;
            var networkFailures = 0;
            var restartedForBuild = false;
            EpicDownloadStop stop;
            // Pump always sets Stop first; this only fills it in if it is missing.
            lock(_gate) stop = entry.Stop ?? (entry.Stop = new EpicDownloadStop(_host.Log));
            EpicDownloadResult result;
            while(true) {
                // Saved before each attempt so the network branch can tell whether that attempt
                // wrote any bytes.
                var writtenBefore = entry.Written;
                Publish(entry, progress: new EpicDownloadProgress(EpicDownloadState.Preparing, 0, entry.Written, entry.Total, 0, EpicDownloadReason.None));
                result = await _host.RunAsync(job, progress => OnProgress(entry, progress), stop).ConfigureAwait(false);
                switch(result.Reason) {
                    case EpicDownloadReason.None:
                        if(result.Staged) {
                            // A staged update waits for its game rather than failing; its commit is tried at once.
                            Settle(entry, EpicJobState.WaitingForExit);
                            _host.Log($"{Tag} '{job.Title}' ({job.AppName}) update staged; its commit runs when the game is not running");
                            PublishWaiting(entry);
                            // Fire-and-forget: TryCommit returns null without acting if the entry
                            // was cancelled or shutdown began in the meantime.
                            _ = Task.Run(() => TryCommit(job.AppName));
                            return;
                        }
                        if(job.IsUpdate && result.AlreadyInstalled) {
                            Settle(entry, null);
                            _host.Log($"{Tag} '{job.Title}' ({job.AppName}) is already the live build; nothing to update");
                            Publish(entry, ended: DownloadQueueState.Completed);
                            return;
                        }
                        // A finished install or update leaves the list and publishes as completed.
                        Settle(entry, null);
                        _host.Log($"{Tag} '{job.Title}' ({job.AppName}) finished; library refresh requested so it shows as installed");
                        Publish(entry, ended: DownloadQueueState.Completed);
                        return;
                    case EpicDownloadReason.Paused:
                        Settle(entry, EpicJobState.Paused);
                        _host.Log($"{Tag} '{job.Title}' paused");
                        Publish(entry, paused: true);
                        return;
                    case EpicDownloadReason.Cancelled:
                        Settle(entry, null);
                        _host.Log($"{Tag} '{job.Title}' cancelled");
                        Publish(entry, ended: DownloadQueueState.Cancelled, cancelledHere: true);
                        return;
                    case EpicDownloadReason.Network:
                        // The budget applies to CONSECUTIVE failures with no byte written between them.
                        if(entry.Written > writtenBefore) networkFailures = 0;
                        networkFailures++;
                        if(networkFailures > NetworkRetryWaits.Count) {
                            // Leaves the switch; the break after it then leaves the loop and the
                            // job fails.
                            break;
                        } else {
                            // Count 1, 2 and 3 wait 5, 20 and 60 seconds.
                            var wait = NetworkRetryWaits[networkFailures - 1];
                            _host.Log($"{Tag} '{job.Title}' network failure {networkFailures} of {NetworkRetryWaits.Count + 1}; retrying in {wait.TotalSeconds:0} s");
                            // The wait uses the stop token, so Pause or Cancel during the wait
                            // ends it early.
                            try { await _host.DelayAsync(wait, stop.Token).ConfigureAwait(false); }
                            catch(OperationCanceledException) {
                                // Cancelled or paused during the wait: a cancel discards the downloaded bytes, a pause keeps them.
                                if(stop.Intent == EpicStopIntent.Cancel) {
                                    Settle(entry, null);
                                    var discard = _host.Discard(job);
                                    _host.Log($"{Tag} '{job.Title}' cancelled while waiting to retry (discard: {discard.Reason})");
                                    Publish(entry, ended: DownloadQueueState.Cancelled, cancelledHere: true);
                                    return;
                                }
                                Settle(entry, EpicJobState.Paused);
                                _host.Log($"{Tag} '{job.Title}' paused while waiting to retry");
                                Publish(entry, paused: true);
                                return;
                            }
                        }
                        // Tries the download again, keeping the counter and the written bytes.
                        continue;
                    case EpicDownloadReason.BuildChanged:
                        // The paused build is no longer the live one: its bytes are discarded and the job starts over once; a second
                        // change in a row fails it.
                        if(restartedForBuild) break;
                        restartedForBuild = true;
                        var discarded = _host.Discard(job);
                        _host.Log($"{Tag} '{job.Title}' the paused build is no longer the live one; discarded ({discarded.Reason}) and starting over once");
                        // Reset so the next attempt and its progress start from zero bytes.
                        lock(_gate) entry.Written = 0;
                        continue;
                    default:
                        // Any other reason falls through to the failure handling after the loop.
                        break;
                }
                break;
            }
            // Reached only through the breaks: network retries used up, a second build change, or
            // an unhandled reason.
            Settle(entry, EpicJobState.Failed);
            _host.Log($"{Tag} '{job.Title}' failed: {result.Reason}{(result.Reason == EpicDownloadReason.Network ? $" after {NetworkRetryWaits.Count} retries" : "")}{(restartedForBuild && result.Reason == EpicDownloadReason.BuildChanged ? " (second build change in a row)" : "")}");
            Publish(entry, ended: DownloadQueueState.Failed);
            bool shuttingDown;
            // No failure message is shown once the app is closing.
            lock(_gate) shuttingDown = _shuttingDown;
            if(!shuttingDown) {
                var messageKey = EpicDownloadMessages.KeyFor(result.Reason);
                // A reason with no message key fails without a message.
                if(messageKey != null) _host.ShowFailure(job, messageKey);
            }
        }

        private void OnProgress(Entry entry, EpicDownloadProgress progress) {
            // Only running phases update the counters; completion, pause and cancel come through
            // the returned result instead.
            if(progress.State is not (EpicDownloadState.Preparing or EpicDownloadState.Downloading or EpicDownloadState.Verifying)) return; // terminal phases are reported by the returned result
            lock(_gate) {
                entry.Written = progress.BytesWritten;
                // A zero or negative total keeps the last known total.
                if(progress.TotalBytes > 0) entry.Total = progress.TotalBytes;
            }
            Publish(entry, progress: progress);
        }

        /// <summary>
        /// A null state removes the entry; any other value keeps it in the list with that state.
        /// </summary>
        private void Settle(Entry entry, EpicJobState? state) {
            lock(_gate) {
                if(state is { } value) entry.State = value;
                else _entries.Remove(entry);
            }
        }

        /// <summary>
        /// App names match exactly and case-sensitively, unlike folder paths.
        /// </summary>
        private Entry? Find(string appName) => _entries.FirstOrDefault(e => string.Equals(e.Job.AppName, appName, StringComparison.Ordinal));

        private int PositionOf(Entry entry) {
            // Gives the 1-based place among queued and running entries, or 0 when the entry is
            // neither.
            lock(_gate) return _entries.Where(e => e.State is EpicJobState.Queued or EpicJobState.Running).ToList().IndexOf(entry) + 1;
        }

        // Publishes one row reading. Called WITHOUT the gate held.
        private void Publish(Entry entry, bool reopen = false, EpicDownloadProgress? progress = null, bool paused = false, DownloadQueueState? ended = null, bool cancelledHere = false) {
            // Reads a consistent snapshot under the lock, then builds and sends the reading
            // without it.
            long written, total;
            EpicJobState state;
            lock(_gate) {
                // Nothing is published once shutdown has begun.
                if (_shuttingDown) return;
                written = entry.Written;
                total = entry.Total;
                state = entry.State;
            }
            var reading = EpicDownloadRules.ReadingFor(state, written, total, progress?.State, paused, ended);
            var controls = ended != null
                ? DownloadControls.None
                : EpicDownloadRules.ControlsFor(paused ? EpicJobState.Paused : state);
            _host.Publish(new EpicRowReading(entry.Job, reading, controls, reopen, cancelledHere));
        }
    }

    // The pure rules of the Epic queue: row readings, controls and views.
    public static class EpicDownloadRules {

        // A known total makes the reading a bar; an update waiting on its game reads as fully downloaded.
        public static DownloadReading ReadingFor(EpicJobState state, long written, long total, EpicDownloadState? phase, bool paused, DownloadQueueState? ended) {
            // With no positive total, both byte counts are null; for example written 500 and total
            // 0 gives known = null and size = null.
            var hasTotal = total > 0;
            var known = hasTotal ? (long?)written : null;
            var size = hasTotal ? (long?)total : null;
            if(ended is { } settled) {
                // A completed row reports the full size as written; failed or cancelled rows
                // report the bytes actually written.
                return new DownloadReading(settled == DownloadQueueState.Completed ? size : known, size, false, false, false, settled, hasTotal);
            }
            if(state == EpicJobState.WaitingForExit) {
                // Both counts are the total, and only the fifth flag is set.
                return new DownloadReading(size, size, false, false, true, null, hasTotal);
            }
            if(paused || state == EpicJobState.Paused) {
                // The third flag marks paused rows; the fourth, set below, marks queued ones.
                return new DownloadReading(known, size, true, false, false, null, hasTotal);
            }
            if(state == EpicJobState.Queued) {
                return new DownloadReading(known, size, false, true, false, null, hasTotal);
            }
            // Running rows set the fifth flag only while verifying, and the last argument is true
            // in every other phase.
            return new DownloadReading(known, size, false, false, phase == EpicDownloadState.Verifying, null, hasTotal, !(phase == EpicDownloadState.Verifying));
        }

        /// <summary>
        /// Only Running offers Pause, only Paused offers Resume, and every live state but Failed
        /// offers Cancel.
        /// </summary>
        public static DownloadControls ControlsFor(EpicJobState state) => state switch {
            EpicJobState.Running => DownloadControls.Pause | DownloadControls.Cancel,
            EpicJobState.Paused => DownloadControls.Resume | DownloadControls.Cancel,
            EpicJobState.Queued => DownloadControls.Cancel,
            EpicJobState.WaitingForExit => DownloadControls.Cancel,
            _ => DownloadControls.None
        };

        // The row→DownloadView projection. The percent is carried only when it is meaningful.
        public static DownloadView? ViewOf(DownloadQueueRow? row) {
            // Completed and cancelled rows have no view.
            if(row == null || row.State is DownloadQueueState.Completed or DownloadQueueState.Cancelled) return null;
            var failed = row.State == DownloadQueueState.Failed;
            // A failed row or a negative percent gives percent 0 with both flags false; for
            // example Percent -1 gives (0, false, false).
            var reliable = !failed && row.Percent is { } p && p >= 0;
            return new DownloadView(
                DownloadActions.StateWordKey(row.State),
                reliable ? row.Percent!.Value : 0,
                reliable, reliable, failed);
        }

        // Fortnite is refused by name.
        public static bool IsRefusedApp(string appName) => string.Equals(appName, "Fortnite", StringComparison.OrdinalIgnoreCase);
    }
}
