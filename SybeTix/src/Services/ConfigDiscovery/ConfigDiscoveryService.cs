using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SybeTix.Data;
using SybeTix.Util;

namespace SybeTix.Services.ConfigDiscovery
{
    /// <summary>
    /// Discovers which file or registry value a launched game writes its settings to,
    /// by diffing observations across marker-bounded boundaries.
    /// </summary>
    /// <remarks>
    /// Threading. <see cref="Start"/> and every marker call run on the UI thread.
    /// The inner watcher delivers events on thread-pool threads. The debounce
    /// timer callback only reads step state and raises <see cref="StepBoundaryReached"/>.
    /// <see cref="Peek"/> and <see cref="Finish"/> are called from any
    /// thread. Shared state is guarded by <c>_gate</c>.
    /// </remarks>
    public sealed class ConfigDiscoveryService : IDisposable
    {
        private const string _tag = nameof(ConfigDiscoveryService);

        private readonly ConfigDiscoveryOptions _options;
        private readonly int _whId;
        private readonly string _retentionRoot;

        private readonly object _gate = new object();

        // One dictionary of candidate -> observation per closed boundary.
        private readonly List<Dictionary<string, CandidateObservation>> _boundaries =
            new List<Dictionary<string, CandidateObservation>>();

        // identity -> candidate.
        private readonly Dictionary<string, ConfigCandidate> _candidates =
            new Dictionary<string, ConfigCandidate>(StringComparer.Ordinal);

        // candidate identity -> retained copy path, aligned with boundaries.
        private readonly List<Dictionary<string, string>> _retained =
            new List<Dictionary<string, string>>();

        private readonly List<ConfigDiscoveryStepResult> _steps =
            new List<ConfigDiscoveryStepResult>();

        // Registry read failures, merged into the result when it is built.
        private readonly List<string> _registryErrors = new List<string>();

        private ConfigDiscoveryRoots _roots;
        private FileTouchTracker _tracker;
        private int _currentStep;
        private long _sessionId = -1;
        private bool _running;
        private bool _baselineSwept;
        private bool _disposed;

        // The boundary that corresponds to the flushed launch state. Set by
        // MarkFlushBoundary and handed to the scorer. -1 = no flush boundary.
        private int _flushBoundary = -1;

        /// <summary>
        /// Raised on the inner watcher's debounce timer thread once the change bus has
        /// stayed quiet for the debounce window while a step was open.
        /// </summary>
        public event EventHandler<StepBoundaryReachedEventArgs> StepBoundaryReached;

        /// <summary>-1 until <see cref="Start"/> creates the session row.</summary>
        public long SessionId { get { lock (_gate) return _sessionId; } }

        public int CurrentStep { get { lock (_gate) return _currentStep; } }

        public int OpenStepEventCount
        {
            get { lock (_gate) return _tracker?.EventCount ?? 0; }
        }

        public bool IsRunning { get { lock (_gate) return _running; } }

        public ConfigDiscoveryService(int whId, ConfigDiscoveryOptions options = null)
        {
            _whId = whId;
            _options = options ?? new ConfigDiscoveryOptions();
            _retentionRoot = RetentionRoot;
        }

        // ---- static helpers ------------------------------------------------------

        /// <summary>Root of the retained-copy store. One child directory per session.</summary>
        public static string RetentionRoot =>
            Path.Combine(AppPaths.UserDataRoot, "configdiscovery");

        /// <summary>
        /// Removes the retained copies of one session. Only copies are deleted, never originals.
        /// </summary>
        public static void DeleteRetainedCopies(long sessionId)
        {
            // Ids of zero or below never name a session directory. This includes -1 before Start.
            if (sessionId <= 0) return;
            try
            {
                string dir = Path.Combine(RetentionRoot, sessionId.ToString());
                if (!Directory.Exists(dir)) return;
                Directory.Delete(dir, true);
                Logger.Instance.Log($"[{_tag}] retained copies for session {sessionId} deleted");
            }
            catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] DeleteRetainedCopies {sessionId} failed: {ex.Message}"); }
        }

        /// <summary>Deletes retained-copy directories whose session no longer exists.</summary>
        /// <param name="liveSessionIds">
        /// Every live session id, or null when the ids could not be read.
        /// Null makes the sweep do nothing, because deleting on a guessed list
        /// would destroy retained copies.
        /// </param>
        public static void SweepOrphanedRetention(HashSet<long> liveSessionIds)
        {
            if (liveSessionIds == null)
            {
                Logger.Instance.Log("[ConfigDiscoveryService] retention sweep skipped, session ids unavailable");
                return;
            }
            try
            {
                string root = RetentionRoot;
                if (!Directory.Exists(root)) return;
                int deleted = 0;
                foreach (string dir in Directory.EnumerateDirectories(root))
                {
                    long id;
                    // Directories whose names are not numbers are left alone, so only session
                    // directories can be deleted.
                    if (!long.TryParse(Path.GetFileName(dir), out id)) continue;
                    if (liveSessionIds.Contains(id)) continue;
                    try { Directory.Delete(dir, true); deleted++; }
                    catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] could not delete orphan '{dir}': {ex.Message}"); }
                }
                if (deleted > 0) Logger.Instance.Log($"[{_tag}] retention sweep removed {deleted} orphaned session directories");
            }
            catch (Exception ex) { Logger.Instance.LogError("[ConfigDiscoveryService] SweepOrphanedRetention failed: " + ex.Message); }
        }

        // ---- session lifecycle ---------------------------------------------------

        /// <summary>
        /// Starts the watcher, opens step 0, and writes the session row. Mints
        /// <see cref="SessionId"/>.
        /// </summary>
        public void Start(string gameId, string librarySource, string installDirectory,
                          string packageFamilyName, string title = null, string publisher = null)
        {
            lock (_gate)
            {
                // A second Start leaves the running session's id, roots and tracker as they are.
                if (_running)
                {
                    Logger.Instance.Log($"[{_tag}] Start ignored, already running");
                    return;
                }
                _roots = ConfigDiscoveryRoots.Resolve(installDirectory, packageFamilyName, title);
                _sessionId = ConfigDiscoveryStore.CreateSession(_whId, gameId, librarySource,
                    installDirectory, packageFamilyName);

                _tracker = new FileTouchTracker(_roots, _options.Debounce);
                _tracker.QuietAfterWrite += OnQuietAfterWrite;
                _tracker.Start();

                _currentStep = 0;
                _flushBoundary = -1;
                _running = true;
                // Step 0 is opened before the baseline sweep, so files seeded from the sweep
                // belong to step 0.
                OpenStep(0);

                // Step 0 baseline happens here, after _sessionId exists, and seeds the
                // tracker with the files it found.
                var sweep = BaselineSweeper.Sweep(_roots, title, publisher, installDirectory,
                    ResolvePackageRoot(packageFamilyName), _options.RetainCopyMaxBytes);
                // HasBaseline in the result reports whether the sweep found anything, not whether
                // it ran.
                _baselineSwept = sweep.FoundAnything;
                if (sweep.FoundAnything)
                {
                    int brought = _tracker.Seed(sweep.Files);
                    Logger.Instance.Log($"[{_tag}] baseline seeded {brought} files in {sweep.ElapsedMs} ms");
                }
            }
            Logger.Instance.Log($"[{_tag}] session {SessionId} started for whId:{_whId}");
        }

        /// <summary>
        /// The live package folder, but ONLY when it already exists. A non-MSIX game
        /// has a null or blank family name, and then this returns null rather than
        /// guessing a path. Missing is normal and never an error.
        /// </summary>
        private static string ResolvePackageRoot(string packageFamilyName)
        {
            if (string.IsNullOrWhiteSpace(packageFamilyName)) return null;
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Packages", packageFamilyName.Trim());
                // A folder that does not exist gives null, so the sweeper is never handed a path
                // that is not there.
                return Directory.Exists(dir) ? dir : null;
            }
            catch { return null; }
        }

        private void OpenStep(int index)
        {
            var step = new ConfigDiscoveryStepResult { Index = index, OpenedUtc = DateTime.UtcNow };
            _steps.Add(step);
            _tracker?.ResetEventCount();
            ConfigDiscoveryStore.SaveStep(_sessionId, step);
        }

        // ---- debounce, called on the inner watcher's timer thread ----------------

        private void OnQuietAfterWrite()
        {
            int step;
            int events;
            lock (_gate)
            {
                // The lock is released before the event is raised, so a handler that calls
                // MarkStep on another thread cannot deadlock against this callback.
                if (!_running || _disposed) return;
                step = _currentStep;
                events = _tracker?.EventCount ?? 0;
            }
            try
            {
                StepBoundaryReached?.Invoke(this, new StepBoundaryReachedEventArgs
                {
                    StepIndex = step,
                    ObservedEventCount = events
                });
            }
            catch (Exception ex)
            {
                // A handler that throws is logged, so its exception never reaches the watcher's
                // timer thread.
                Logger.Instance.LogError($"[{_tag}] StepBoundaryReached handler threw: {ex.Message}");
            }
        }

        // ---- markers, called on the UI thread ------------------------------------

        /// <summary>
        /// Marks the current open step as the one whose boundary comes from the
        /// flush apply rather than the ladder. The scorer receives this boundary.
        /// </summary>
        public void MarkFlushBoundary()
        {
            lock (_gate)
            {
                if (!_running || _disposed) return;
                // Calling this again in the same session replaces the earlier boundary. The value
                // recorded is the open step's index, which becomes its boundary when the step
                // closes.
                _flushBoundary = _currentStep;
                Logger.Instance.Log($"[{_tag}] boundary {_flushBoundary} will come from the flush apply, not the ladder");
            }
        }

        /// <summary>
        /// Boundary at one capture-button press. See <see cref="StepCloseResult"/>
        /// for the rollback-and-reopen rule.
        /// </summary>
        public StepCloseResult MarkStep()
        {
            lock (_gate)
            {
                // A call after Finish or Dispose returns NoChangeDetected without changing state,
                // and RolledBack stays false.
                if (!_running || _disposed)
                {
                    Logger.Instance.Log($"[{_tag}] MarkStep ignored, session not running");
                    return new StepCloseResult { Outcome = ConfigDiscoveryStepOutcome.NoChangeDetected,
                                                 StepIndex = _currentStep };
                }
                var outcome = CloseStep(closedByMarker: true);
                // Read before any rollback, because the rollback removes this step from _steps.
                int closedIndex = _steps[_steps.Count - 1].Index;
                int cEvents = _steps[_steps.Count - 1].ObservedEventCount;
                int cChanged = _steps[_steps.Count - 1].ChangedCandidateCount;

                bool rolled = false;
                // A marker press with no movement removes the boundary, its retained copies and
                // its step row, then opens the step again with the same index. That keeps _steps,
                // _boundaries and _retained the same length, which the anchor search and
                // RetainedCopyFor rely on.
                if (outcome == ConfigDiscoveryStepOutcome.NoChangeDetected)
                {
                    DiscardLastBoundary();
                    _steps.RemoveAt(_steps.Count - 1);
                    // The reopened step is saved again under the same index, and the event count
                    // starts from zero.
                    OpenStep(closedIndex);          // keeps the SAME index
                    rolled = true;
                    Logger.Instance.Log($"[{_tag}] step {closedIndex} rolled back and reopened, the ladder lost nothing " +
                                        $"(events:{cEvents})");
                }
                else
                {
                    // The step index moves forward only when the closed step showed movement, so
                    // step indexes stay dense with no gaps.
                    _currentStep++;
                    OpenStep(_currentStep);
                }

                return new StepCloseResult
                {
                    Outcome = outcome,
                    StepIndex = closedIndex,
                    ObservedEventCount = cEvents,
                    ChangedCandidateCount = cChanged,
                    RolledBack = rolled
                };
            }
        }

        /// <summary>
        /// Drops the newest boundary and its retained copies. The observations that
        /// row held were identical to the boundary below, so they only duplicated
        /// that predecessor and are not lost.
        /// </summary>
        private void DiscardLastBoundary()
        {
            // Boundaries and retained maps are always added together in CloseStep and
            // CaptureBoundary, so dropping the last entry of each removes the same boundary from
            // both.
            if (_boundaries.Count > 0) _boundaries.RemoveAt(_boundaries.Count - 1);
            if (_retained.Count > 0)
            {
                foreach (string path in _retained[_retained.Count - 1].Values)
                {
                    // Failed deletes are ignored, so a copy that is still open only leaves a stray
                    // file under the session directory. That directory is removed later with the
                    // whole session.
                    try { if (File.Exists(path)) File.Delete(path); }
                    catch { }
                }
                _retained.RemoveAt(_retained.Count - 1);
            }
        }

        // ---- close ---------------------------------------------------------------

        private ConfigDiscoveryStepOutcome CloseStep(bool closedByMarker)
        {
            var step = _steps[_steps.Count - 1];
            step.ClosedUtc = DateTime.UtcNow;
            step.ClosedByMarker = closedByMarker;
            step.ObservedEventCount = _tracker?.EventCount ?? 0;

            int boundaryIndex = _boundaries.Count;
            _boundaries.Add(CaptureBoundary(boundaryIndex));

            // Boundary 0 has nothing to compare against, so it always reports zero changed
            // candidates and always falls through to Ok when closed by a marker.
            step.ChangedCandidateCount = boundaryIndex == 0 ? 0 : CountChanged(boundaryIndex);

            if (!closedByMarker)
            {
                // Closed by Finish, after the game exited.
                step.Outcome = ConfigDiscoveryStepOutcome.PostExit;
            }
            else if (boundaryIndex > 0 && step.ChangedCandidateCount == 0)
            {
                step.Outcome = ConfigDiscoveryStepOutcome.NoChangeDetected;
                Logger.Instance.Log($"[{_tag}] step {step.Index} closed with no candidate movement");
            }
            else
            {
                step.Outcome = ConfigDiscoveryStepOutcome.Ok;
            }

            ConfigDiscoveryStore.SaveStep(_sessionId, step);
            Logger.Instance.Log($"[{_tag}] step {step.Index} closed marker:{closedByMarker} " +
                                $"changed:{step.ChangedCandidateCount} events:{step.ObservedEventCount} " +
                                $"outcome:{step.Outcome}");
            return step.Outcome;
        }

        private Dictionary<string, CandidateObservation> CaptureBoundary(int boundaryIndex)
        {
            var observations = new Dictionary<string, CandidateObservation>(StringComparer.Ordinal);
            var retainedThisBoundary = new Dictionary<string, string>(StringComparer.Ordinal);
            var file = new List<(ConfigCandidate Candidate, CandidateObservation Observation, string Retained)>();

            // Files touched this step.
            foreach (string path in _tracker?.TouchedPaths ?? System.Array.Empty<string>())
            {
                string identity = FileIdentity(path);
                var candidate = EnsureFileCandidate(identity, path);
                var obs = ObserveFile(path, boundaryIndex, identity, retainedThisBoundary);
                observations[identity] = obs;
                file.Add((candidate, obs, retainedThisBoundary.TryGetValue(identity, out string r) ? r : null));
            }

            // Registry, read once per boundary, even when nothing was touched.
            var regErrors = new List<string>();
            // The registry is read at every boundary. A registry value gets an observation at each
            // boundary the snapshot returns it, whether or not a file event happened.
            var registry = RegistrySnapshotter.Capture(regErrors);
            if (regErrors.Count > 0)
            {
                // Errors build up across boundaries and across Peek calls. BuildResult removes
                // duplicates with Distinct before reporting them.
                _registryErrors.AddRange(regErrors);
                Logger.Instance.Log($"[{_tag}] boundary {boundaryIndex}: {regErrors.Count} registry read failures");
            }
            foreach (var kv in registry)
            {
                string identity = RegistryIdentity(kv.Key);
                var candidate = EnsureRegistryCandidate(identity, kv.Key);
                var obs = new CandidateObservation
                {
                    Present = true,
                    Data = kv.Value.Data,
                    DataKind = kv.Value.Kind
                };
                observations[identity] = obs;
                file.Add((candidate, obs, null));
            }

            _retained.Add(retainedThisBoundary);

            ConfigDiscoveryStore.SaveObservations(_sessionId, boundaryIndex, file);

            return observations;
        }

        /// <summary>Hash + retentive copy for one file observation.</summary>
        private CandidateObservation ObserveFile(string path, int boundaryIndex, string identity,
                                                 Dictionary<string, string> retainedThisBoundary)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return CandidateObservation.Absent();

                long size = fi.Length;
                string hash;
                // ReadWrite and Delete sharing let the hash run while the game holds the file open
                // or replaces it.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
                using (var sha = SHA256.Create())
                {
                    hash = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
                }

                // Retain EVERY observed file up to the size cap, not just the current
                // leaders, so a candidate that turns out decisive later still has
                // stored values to diff against.
                if (size <= _options.RetainCopyMaxBytes)
                {
                    string copy = RetainCopy(path, boundaryIndex, identity);
                    if (copy != null) retainedThisBoundary[identity] = copy;
                }

                return new CandidateObservation { Present = true, Size = size, Hash = hash };
            }
            catch (Exception ex)
            {
                // A read failure still counts as present, with an error, so it is not confused
                // with a missing file when keys are compared.
                return new CandidateObservation { Present = true, Error = ex.Message, };
            }
        }

        private string RetainCopy(string path, int boundaryIndex, string identity)
        {
            try
            {
                // Copies go under session, then boundary index. A rolled-back boundary index is
                // used again, and its directory is filled again.
                string dir = Path.Combine(_retentionRoot, _sessionId.ToString(), boundaryIndex.ToString());
                Directory.CreateDirectory(dir);
                // The copy name comes from the first 16 hex characters of the identity hash, so
                // the same file maps to the same name at every boundary. Overwrite lets a repeated
                // capture in the same boundary directory replace the copy.
                string tag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).Substring(0, 16).ToLowerInvariant();
                string dest = Path.Combine(dir, tag + Path.GetExtension(path));
                File.Copy(path, dest, overwrite: true);
                return dest;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogDebug($"[{_tag}] could not retain copy of {path}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Counts candidates whose value differs from the previous boundary.
        /// </summary>
        private int CountChanged(int boundaryIndex)
        {
            var curr = _boundaries[boundaryIndex];
            var prev = _boundaries[boundaryIndex - 1];
            int changed = 0;

            foreach (var kv in curr)
            {
                string a = kv.Value.ComparisonKey;
                // A candidate missing from the previous boundary is compared as absent, so a file
                // first touched this step counts as changed unless it is absent now too.
                string b = prev.TryGetValue(kv.Key, out var o) ? o.ComparisonKey : CandidateObservation.Absent().ComparisonKey;
                if (!string.Equals(a, b, StringComparison.Ordinal)) changed++;
            }
            // A candidate that was present before and is gone now also changed.
            foreach (var kv in prev)
                if (!curr.ContainsKey(kv.Key) && kv.Value.ComparisonKey != CandidateObservation.Absent().ComparisonKey)
                    changed++;

            return changed;
        }

        // ---- candidate registry ---------------------------------------------------

        private ConfigCandidate EnsureFileCandidate(string identity, string path)
        {
            if (_candidates.TryGetValue(identity, out ConfigCandidate existing)) return existing;
            var c = new ConfigCandidate { Kind = ConfigCandidateKind.File, Path = path };
            _candidates[identity] = c;
            return c;
        }

        private ConfigCandidate EnsureRegistryCandidate(string identity, RegistryValueId id)
        {
            if (_candidates.TryGetValue(identity, out ConfigCandidate existing)) return existing;
            var c = new ConfigCandidate
            {
                Kind = ConfigCandidateKind.RegistryValue,
                Path = id.KeyPath,
                ValueName = id.ValueName,
                View = id.View
            };
            _candidates[identity] = c;
            return c;
        }

        /// <summary>
        /// Paths are lowercased, so the same file reached with different letter case is one
        /// candidate.
        /// </summary>
        private static string FileIdentity(string path) => "F|" + path.ToLowerInvariant();

        /// <summary>
        /// The registry view is part of the identity, so the same key and value name in two views
        /// are two separate candidates.
        /// </summary>
        private static string RegistryIdentity(RegistryValueId id) =>
            $"R|{id.View}|{id.KeyPath.ToLowerInvariant()}|{id.ValueName.ToLowerInvariant()}";

        // ---- peek / finish --------------------------------------------------------

        /// <summary>Read-only snapshot. Does not close the open step and does not touch the watcher.</summary>
        public ConfigDiscoveryResult Peek()
        {
            lock (_gate)
            {
                // A Peek before Start or after Finish returns only the ids, with no steps or
                // candidates.
                if (!_running) { Logger.Instance.Log($"[{_tag}] Peek on a session that is not running"); return new ConfigDiscoveryResult { SessionId = _sessionId, WhId = _whId }; }
                return BuildResult();
            }
        }

        /// <summary>Closes the trailing step as post-exit, runs the scorer, stops the watcher.</summary>
        public ConfigDiscoveryResult Finish()
        {
            lock (_gate)
            {
                if (!_running) { Logger.Instance.Log($"[{_tag}] Finish called on a session that is not running"); return new ConfigDiscoveryResult { SessionId = _sessionId, WhId = _whId }; }
                // The trailing step is closed as PostExit. It adds a boundary but is never chosen
                // as the anchor, because the anchor search skips steps not closed by a marker.
                CloseStep(closedByMarker: false);
                // _running is cleared before BuildResult, so an OnQuietAfterWrite waiting on the
                // lock exits without raising the event.
                _running = false;
                var result = BuildResult();
                ConfigDiscoveryStore.SaveWatcherErrors(_sessionId, result.WatcherErrors);
                ConfigDiscoveryStore.FinishSession(
                    _sessionId,
                    result.AnchorStepIndex,
                    result.Classification.ToString(),
                    result.BufferOverflowed);
                // The watcher is stopped last, because BuildResult reads the tracker's errors and
                // overflow flag.
                StopWatching();
                return result;
            }
        }

        private ConfigDiscoveryResult BuildResult()
        {
            // The anchor is the last step closed by a marker.
            int anchorBoundary = -1;
            // The step position is used as the boundary index. This holds because every CloseStep
            // adds exactly one boundary and a rollback removes a step and a boundary together.
            // With one marker close and then Finish, the anchor is 0.
            for (int i = _steps.Count - 1; i >= 0; i--)
                if (_steps[i].ClosedByMarker) { anchorBoundary = i; break; }

            var result = new ConfigDiscoveryResult
            {
                SessionId = _sessionId,
                WhId = _whId,
                AnchorStepIndex = anchorBoundary,
                HasBaseline = _baselineSwept
            };
            result.Steps.AddRange(_steps);
            result.WatchedRoots.AddRange(_roots?.Roots ?? System.Array.Empty<string>());
            if (_tracker != null)
            {
                result.WatcherErrors.AddRange(_tracker.Errors);
                result.BufferOverflowed = _tracker.BufferOverflowed;
            }
            foreach (string e in System.Linq.Enumerable.Distinct(_registryErrors))
                result.WatcherErrors.Add(new WatcherErrorRecord { WhenUtc = DateTime.UtcNow, Scope = "registry", Message = e });

            // Observation lists are padded to the full ladder length here.
            foreach (var kv in _candidates)
            {
                var c = kv.Value;
                // The list is cleared first because Peek may run BuildResult several times on the
                // same candidate objects.
                c.Observations.Clear();
                // Each candidate gets one entry per boundary. A boundary where it was not seen
                // gets Absent, so a file first touched at step 2 starts with Absent entries at
                // boundaries 0 and 1.
                for (int b = 0; b < _boundaries.Count; b++)
                    c.Observations.Add(_boundaries[b].TryGetValue(kv.Key, out var o) ? o : CandidateObservation.Absent());
                // Retained copies must cover every boundary from 1 up to the anchor.
                c.HasRetainedCopies = c.Kind == ConfigCandidateKind.File
                    && anchorBoundary >= 1
                    && Enumerable.Range(1, Math.Max(0, anchorBoundary))
                        .All(b => b < _retained.Count && _retained[b].ContainsKey(kv.Key));
            }

            var files = _candidates.Values.Where(c => c.Kind == ConfigCandidateKind.File);
            var registries = RegistrySnapshotter.Deduplicate(
                _candidates.Values.Where(c => c.Kind == ConfigCandidateKind.RegistryValue));

            // Oversize file candidates go to Disqualified, never into Candidates.
            foreach (var all in files)
            {
                string reason = CandidateEligibility.OversizeReason(all, anchorBoundary, _options.RetainCopyMaxBytes);
                if (reason == null) result.Candidates.Add(all);
                else result.Disqualified.Add(new DisqualifiedCandidate { Candidate = all, Reason = reason });
            }

            // Scored exactly once, over the merged list.
            result.Candidates.AddRange(registries);
            // The flush boundary stays -1 unless MarkFlushBoundary ran during this session.
            ConfigDiscoveryScorer.Score(result.Candidates, anchorBoundary,
                (candidate, boundary) => RetainedCopyFor(candidate, boundary),
                _flushBoundary);

            ConfigDiscoveryScorer.ExcludeUnevaluable(result.Candidates, result.Disqualified);

            // Every candidate now carries its score, so identical files collapse to
            // the best-scored copy.
            var finalCandidates = ConfigDiscoveryScorer.CollapseIdenticalFiles(result.Candidates, anchorBoundary);
            result.Candidates.Clear();
            result.Candidates.AddRange(finalCandidates);
            ConfigDiscoveryScorer.Classify(result, anchorBoundary);

            result.FoundButUnverifiable = CandidateEligibility.FoundButUnverifiable(result, anchorBoundary);

            // Byte diffs are always computed for the winning FILE candidate only. A
            // registry winner has no byte stream, so this section is skipped with
            // the reason stored.
            var winner = result.Winner;
            if (winner != null && winner.Kind == ConfigCandidateKind.File)
            {
                // Byte diffs need retained copies. A boundary with no copy makes the lookup return
                // null, and the scorer then reports the reason through the out parameter.
                var diffs = ConfigDiscoveryScorer.ComputeByteDiffs(
                    winner, boundary => RetainedCopyFor(winner, boundary), anchorBoundary,
                    out string reason);
                result.WinnerByteDiffs.AddRange(diffs);
                result.ByteDiffUnavailableReason = reason;
            }
            else if (result.Winner != null)
            {
                result.ByteDiffUnavailableReason = "winner is a registry value, byte offsets do not apply";
            }

            Logger.Instance.Log($"[{_tag}] session {_sessionId} result: {result.Classification} " +
                                $"anchor:{anchorBoundary} fullScore:{result.FullScore} candidates:{result.Candidates.Count} " +
                                $"overflow:{result.BufferOverflowed}");
            LogRanking(result);
            LogDisqualified(result);
            LogWinnerByteDiffs(result);
            return result;
        }

        /// <summary>
        /// The retained copy for one candidate at one boundary, or null. Only files
        /// are retained, a registry candidate always returns null here.
        /// </summary>
        private string RetainedCopyFor(ConfigCandidate candidate, int boundary)
        {
            if (candidate.Kind != ConfigCandidateKind.File) return null;
            if (boundary < 0 || boundary >= _retained.Count) return null;
            return _retained[boundary].TryGetValue(FileIdentity(candidate.Path), out string copy) ? copy : null;
        }

        private void LogRanking(ConfigDiscoveryResult result)
        {
            int scored = result.Candidates.Count(c => c.Score > 0);
            int atZero = result.Candidates.Count - scored;
            int showing = Math.Min(12, result.Candidates.Count);
            Logger.Instance.Log($"[{_tag}] session {_sessionId} ranking: {result.Candidates.Count} candidates, " +
                                $"{scored} scored above zero, {atZero} at zero, showing top {showing}");
            for (int i = 0; i < showing; i++)
            {
                var c = result.Candidates[i];
                string kind = c.Kind == ConfigCandidateKind.File ? "file" : "reg ";
                string note = c.Kind == ConfigCandidateKind.File && !c.HasRetainedCopies
                    ? " noRetainedCopies" : string.Empty;
                string alt = c.AlternatePaths.Count > 0
                    ? $" (+{c.AlternatePaths.Count} identical path(s))" : string.Empty;
                Logger.Instance.Log($"[{_tag}]   #{i + 1,-2} score {c.Score}/{result.FullScore} " +
                                    $"anchor:{(c.AnchorMatched ? "YES" : "no ")} {kind} {c.Display}{note}{alt}");
                foreach (string p in c.AlternatePaths.Take(3))
                    Logger.Instance.Log($"[ConfigDiscoveryService]        also at: " + p);
                if (c.AlternatePaths.Count > 3)
                    Logger.Instance.Log($"[{_tag}]        also at: ... {c.AlternatePaths.Count - 3} more paths");
                // Per-step values only for the leaders, everything else would be noise.
                if (i < 4) LogPerStepValues(c, result.AnchorStepIndex);
            }
            if (result.Candidates.Count > showing)
                Logger.Instance.Log($"[{_tag}]   ... {result.Candidates.Count - showing} more not shown");
            if (result.TiedCandidates.Count > 0)
            {
                Logger.Instance.Log($"[{_tag}] session {_sessionId} tied at the top: {result.TiedCandidates.Count}");
                foreach (var c in result.TiedCandidates)
                    Logger.Instance.Log($"[{_tag}]   tie score {c.Score}/{result.FullScore} anchor:{(c.AnchorMatched ? "YES" : "no ")} {c.Display}");
            }
        }

        /// <summary>
        /// Candidates kept OUT of the ranking and why (<see cref="DisqualifiedCandidate"/>).
        /// Unknown anchor state first.
        /// </summary>
        private void LogDisqualified(ConfigDiscoveryResult result)
        {
            if (result.Disqualified.Count == 0) return;
            const int max = 8;
            Logger.Instance.Log($"[{_tag}] session {_sessionId} disqualified: {result.Disqualified.Count} candidate(s) kept out of the ranking, showing {Math.Min(max, result.Disqualified.Count)}");
            // Candidates with an Unknown anchor evaluation are listed first, and only the first
            // eight are printed.
            foreach (var d in result.Disqualified.OrderByDescending(d => d.Candidate.AnchorEvaluation == AnchorEvaluation.Unknown).Take(max))
                Logger.Instance.Log($"[{_tag}]   out: {d.Candidate.Display}: {d.Reason}");
            if (result.Disqualified.Count > max)
                Logger.Instance.Log($"[{_tag}]   ... {result.Disqualified.Count - max} more not shown");
        }

        /// <summary>
        /// Every boundary's value for one candidate, not just the last two, so a value
        /// oscillating across the ladder is visible.
        /// </summary>
        private void LogPerStepValues(ConfigCandidate c, int anchorBoundary)
        {
            // Boundary 0 is the baseline and is not logged. Values are shown from step 1 up to the
            // anchor.
            if (anchorBoundary < 1) return;
            for (int b = 1; b <= anchorBoundary && b < c.Observations.Count; b++)
            {
                var obs = c.Observations[b];
                string note = b == 1 ? " <- step 1" : b == anchorBoundary ? " <- anchor" : string.Empty;
                string detail = !obs.Present ? "absent"
                    : obs.Error != null ? "unreadable: " + obs.Error
                    : obs.Data != null ? obs.Data + " [" + obs.DataKind + "]"
                    : obs.Hash != null ? obs.Hash[..Math.Min(16, obs.Hash.Length)] + " (" + obs.Size + "B)"
                    : "no value";
                Logger.Instance.Log($"[{_tag}]        step {b}: {detail}{note}");
            }
            // The literal statement of what the anchor verdict was.
            int step1 = c.StepOneValueBoundary;
            // Both indexes are checked against the observation count before the whole-file
            // comparison below reads them.
            if (anchorBoundary < c.Observations.Count && step1 < c.Observations.Count)
            {
                string deferredNote = c.DeferredWrites
                    ? " (deferred writer via the " + (c.DeferredSignature ?? "unknown") + " signature," +
                      " so the step 1 value lives at boundary 2)"
                    : string.Empty;

                if (c.AnchorTrackedRanges.Count > 0)
                {
                    // Ranged anchor.
                    string ranges = string.Join(", ", c.AnchorTrackedRanges
                        .Select(r => $"offset {r.Offset} len {r.Length} {(r.NoStepOneValue ? "no step 1 value" : r.Returned ? "returned" : "did not return")}"));
                    string ignored = c.AnchorIgnoredRanges > 0
                        ? $", ignoring {c.AnchorIgnoredRanges} range(s) that did not move at every step"
                        : string.Empty;

                    string check = c.AnchorMatched
                        ? $"step {step1} == step {anchorBoundary} within the tracked range(s)"
                        : $"step {step1} != step {anchorBoundary} within the tracked range(s), so the value did not come back and this is not an anchor match";
                    Logger.Instance.Log($"[{_tag}]        anchor check: {check}{deferredNote}");
                    Logger.Instance.Log($"[{_tag}]        anchor ranges: {ranges}{ignored}");
                }
                else
                {
                    // Whole-file anchor.
                    string check = string.Equals(c.Observations[step1].ComparisonKey,
                                                 c.Observations[anchorBoundary].ComparisonKey, StringComparison.Ordinal)
                        ? $"step {step1} == step {anchorBoundary}"
                        : $"step {step1} != step {anchorBoundary}, so the value did not come back and this is not an anchor match";
                    string fallback = c.AnchorFallbackReason == null ? string.Empty : " [whole file: " + c.AnchorFallbackReason + "]";
                    Logger.Instance.Log($"[{_tag}]        anchor check: {check}{deferredNote}{fallback}");
                }
            }
        }

        private void LogWinnerByteDiffs(ConfigDiscoveryResult result)
        {
            if (result.Winner == null) return;
            if (result.WinnerByteDiffs.Count == 0)
            {
                Logger.Instance.Log($"[{_tag}] session {_sessionId} no byte diffs for '{result.Winner.Display}': {result.ByteDiffUnavailableReason ?? "none computed"}");
                return;
            }
            int showing = Math.Min(24, result.WinnerByteDiffs.Count);
            Logger.Instance.Log($"[{_tag}] session {_sessionId} byte diffs for '{result.Winner.Display}': {result.WinnerByteDiffs.Count} ranges, showing {showing}");
            for (int i = 0; i < showing; i++)
            {
                var d = result.WinnerByteDiffs[i];
                string lenNote = d.Length == d.ToLength ? $"len {d.Length}" : $"len {d.Length}->{d.ToLength}";
                Logger.Instance.Log($"[{_tag}]   step {d.FromStep}->{d.ToStep} offset {d.Offset} {lenNote} " +
                                    $"{Clip(d.FromHex, 32)} -> {Clip(d.ToHex, 32)}");
            }
            if (result.WinnerByteDiffs.Count > showing)
                Logger.Instance.Log($"[{_tag}]   ... {result.WinnerByteDiffs.Count - showing} more ranges not shown");
        }

        private static string Clip(string hex, int max) =>
            string.IsNullOrEmpty(hex) ? "(empty)" :
            hex.Length <= max ? hex : $"{hex[..max]}...(+{(hex.Length - max) / 2}B)";

        private void StopWatching()
        {
            if (_tracker != null)
            {
                // The handler is removed before Dispose, so the disposed tracker cannot call back
                // into this service.
                _tracker.QuietAfterWrite -= OnQuietAfterWrite;
                _tracker.Dispose();
                _tracker = null;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                _running = false;
                StopWatching();
            }
        }
    }
}
