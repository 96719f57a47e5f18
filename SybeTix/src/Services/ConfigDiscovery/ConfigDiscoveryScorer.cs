using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SybeTix.Util;

namespace SybeTix.Services.ConfigDiscovery
{
    /// <summary>
    /// Pure scoring for the anchored discovery ladder.
    /// 
    /// Assumes N total configuration steps with the anchor applied at boundary N.
    /// maxScore is N-1, the number of graded step-to-step transitions.
    /// 
    /// Score counts only transitions i -> i+1 for i = 1..N-1. The boundary 0 to 1
    /// transition is excluded from the maximum and never positive-scored, because
    /// it would also pass on a file that is empty because it has never been written.
    /// </summary>
    public static class ConfigDiscoveryScorer
    {
        private const string _tag = "ConfigDiscoveryScorer";

        /// <summary>
        /// The shortest ladder that still means something: 0 to 1 is never scored, so
        /// a ladder that closed at 2 boundaries has nothing but a step-1 value to show
        /// for it. Below this there is no verdict, rather than a crowning of the lucky
        /// candidate on a handful of boundaries.
        /// </summary>
        public const int MinimumGradedSpan = 3;

        /// <summary>
        /// Locates a retained copy (full raw bytes) of a candidate at a given step
        /// boundary. Returns the copy path or null if not retained.
        /// </summary>
        public delegate string RetainedCopyLocator(
            ConfigCandidate candidate,
            int boundary);

        /// <summary>
        /// Grades each candidate against the ladder in place. anchorBoundary is N; with N = 5 the
        /// graded transitions are 1 to 2 through 4 to 5, so fullSpan is 4. flushBoundary only
        /// matters when it equals anchorBoundary, which is when the lagged signature is checked.
        /// </summary>
        public static void Score(
            IEnumerable<ConfigCandidate> candidates,
            int anchorBoundary,
            RetainedCopyLocator retainedCopy = null,
            int flushBoundary = -1)
        {
            foreach (var c in candidates)
            {
                // Scoring is re-entrant and every field assigned below carries the anchor
                // verdict. Reset it, or a candidate whose probe later errors keeps a verdict
                // earned over a different probe set.
                c.Score = 0;
                c.AnchorMatched = false;
                c.AnchorTrackedRanges.Clear();
                c.AnchorIgnoredRanges = 0;
                c.AnchorFallbackReason = null;
                c.TransitionRanges = null;
                c.AnchorCopiesUnavailable = false;
                c.AnchorEvaluation = AnchorEvaluation.NotApplicable;
                c.AnchorUnknownReason = null;
                // With fewer than two boundaries there is no graded transition, so the candidate
                // keeps the reset values, a zero score and NotApplicable.
                if (anchorBoundary < 2)
                {
                    continue;
                }
                // Maximum score is one less than the graded boundary count.
                int fullSpan = anchorBoundary - 1;
                // A candidate observed at fewer boundaries than the anchor is graded only on the
                // transitions it has, so it cannot reach fullSpan. With N = 5 and 4 observations,
                // stepEnd is 3 and the best score is 2.
                int stepEnd = Math.Min(anchorBoundary, c.Observations.Count - 1);

                // Starting at k = 2 skips the 0 to 1 transition, which is never scored.
                for (int k = 2; k <= stepEnd; k++)
                {
                    string a = c.Observations[k - 1].ComparisonKey;
                    string b = c.Observations[k].ComparisonKey;
                    if (!string.Equals(a, b, StringComparison.Ordinal))
                    {
                        c.Score++;
                    }
                }

                // Deferred writes: a step's change reaching disk only after its boundary
                // was settled. The empty-queue signature needs an unchanged transition 0 to 1.
                DetectDeferredWrites(c, anchorBoundary, fullSpan);

                // Prepared regardless of anchor verdict: the anchor check and the lagged
                // signature both read the tracked ranges.
                var tracked = PrepareTrackedRanges(c, anchorBoundary, fullSpan, retainedCopy);

                // Both write signatures consult the same moved ranges, so they share it.
                if (!c.DeferredWrites)
                {
                    // The lagged check is skipped once the empty-queue signature has matched, so
                    // DeferredSignature holds a single signature.
                    DetectLaggedWrites(c, anchorBoundary, fullSpan, flushBoundary, tracked, retainedCopy);
                }

                // Anchor analysis. Only physically meaningful when:
                //   - Score > 0 (otherwise the "applied" boundary is noise)
                //   - the anchor boundary was actually observed
                if (c.Score > 0 && anchorBoundary < c.Observations.Count && c.Observations.Count > 1)
                {
                    int stepOne = c.StepOneValueBoundary;
                    if (stepOne < c.Observations.Count)
                    {
                        c.AnchorMatched = MatchesAnchor(
                            c, stepOne, anchorBoundary, tracked, retainedCopy);
                    }
                }

                // Unknown, and excluded later rather than reported as a miss: a candidate
                // that scores every graded boundary but cannot evaluate its anchor has
                // shown it responds to the verb and failed to prove the response is new.
                // Left in, it would be scored as though it had never moved.
                if (c.Score == fullSpan)
                {
                    string reason =
                        CandidateEligibility.AnchorUnknownReason(c, anchorBoundary);
                    if (reason == null)
                    {
                        c.AnchorEvaluation = AnchorEvaluation.Evaluated;
                    }
                    else
                    {
                        c.AnchorEvaluation = AnchorEvaluation.Unknown;
                        c.AnchorUnknownReason = reason;
                        // Cleared so that an Unknown candidate cannot rank as an anchor match in
                        // Classify if it is kept.
                        c.AnchorMatched = false;
                    }
                }
            }
        }

        /// <summary>
        /// Moves candidates whose anchor could not be evaluated out of ranking.
        /// </summary>
        public static void ExcludeUnevaluable(
            List<ConfigCandidate> candidates,
            List<DisqualifiedCandidate> into)
        {
            // Iterates backwards so that RemoveAt does not shift indexes that have not been
            // visited yet.
            for (int i = candidates.Count - 1; i >= 0; i--)
            {
                ConfigCandidate c = candidates[i];
                if (c.AnchorEvaluation != AnchorEvaluation.Unknown)
                {
                    continue;
                }

                candidates.RemoveAt(i);
                into.Add(new DisqualifiedCandidate
                {
                    Candidate = c,
                    Reason = $"full score {c.Score} but the anchor could not be evaluated: "
                        + $"{c.AnchorUnknownReason}"
                });
                Logger.Instance.Log(
                    $"[{_tag}] disqualified {c.Display}: scored {c.Score} at every graded "
                    + $"boundary but its anchor could not be evaluated ({c.AnchorUnknownReason}). "
                    + "Unknown is not a negative, so it is out of the ranking");
            }
        }

        /// <summary>
        /// One-sided, tracked-range anchor evaluation. Returns true only when some
        /// range that moved across every settled transition is again unchanged at the
        /// verb boundary. Falls back to comparing the observation keys when the ranges
        /// or the copies are not available.
        /// </summary>
        private static bool MatchesAnchor(
            ConfigCandidate candidate,
            int stepOne,
            int anchorBoundary,
            List<TrackedRange> tracked,
            RetainedCopyLocator retainedCopy)
        {
            bool equalAccessKeys = string.Equals(
                candidate.Observations[stepOne].ComparisonKey,
                candidate.Observations[anchorBoundary].ComparisonKey,
                StringComparison.Ordinal);

            // Without ranges or copies the anchor falls back to whole-key equality, which counts
            // any change anywhere in the file as a miss.
            if (retainedCopy == null || tracked == null || tracked.Count == 0)
            {
                return equalAccessKeys;
            }

            string stepOneCopy = retainedCopy(candidate, stepOne);
            string anchorCopy = retainedCopy(candidate, anchorBoundary);
            if (stepOneCopy == null || anchorCopy == null)
            {
                // Reports the first missing boundary, step one before the anchor.
                candidate.AnchorFallbackReason = $"no retained copy at boundary " +
                    $"{(stepOneCopy == null ? stepOne : anchorBoundary)}";
                candidate.AnchorCopiesUnavailable = true;
                return equalAccessKeys;
            }

            List<ByteRangeDiff> diffs;
            try
            {
                diffs = ByteDiff.Compute(
                    File.ReadAllBytes(stepOneCopy),
                    File.ReadAllBytes(anchorCopy),
                    stepOne,
                    anchorBoundary);
            }
            catch (Exception ex)
            {
                candidate.AnchorFallbackReason = $"could not read the copies to compare: " +
                    ex.Message;
                candidate.AnchorCopiesUnavailable = true;
                return equalAccessKeys;
            }

            bool matched = false;
            foreach (var track in tracked)
            {
                // Step one is read at boundary 1 positions only when stepOne is 1 or less. A later
                // StepOneValueBoundary uses the boundary 2 positions.
                long offset = track.OffsetAt(stepOne);
                int length = track.LengthAt(stepOne);
                // A zero-length range has no step one value to return to, so it is recorded but
                // can never make a match.
                bool noValue = length == 0;
                // The range has returned when no byte difference between step one and the anchor
                // overlaps it. Other bytes of the file may still differ.
                bool returned = !noValue && !diffs.Any(
                    d => Overlaps(d.Offset, d.Length, offset, length));

                candidate.AnchorTrackedRanges.Add(new AnchorRangeVerdict
                {
                    Offset = offset,
                    Length = length,
                    Returned = returned,
                    NoStepOneValue = noValue
                });
                // A single returned range is enough, so the rule is one-sided: ranges that did not
                // return do not veto the match.
                if (returned)
                {
                    matched = true;
                }
            }

            // Clears any reason left by PrepareTrackedRanges, because the range comparison ran in
            // full.
            candidate.AnchorFallbackReason = null;
            return matched;
        }

        /// <summary>
        /// Detects a full-score candidate whose boundary 0 and boundary 1 are identical:
        /// the value moved at every graded transition, but the step 1 apply did not reach
        /// disk, so the observed values trail the applied ones.
        /// </summary>
        private static void DetectDeferredWrites(
            ConfigCandidate candidate, int anchorBoundary, int fullSpan)
        {
            candidate.DeferredWrites = false;
            candidate.DeferredSignature = null;

            // Resetting the flags before these early returns means a candidate whose score later
            // drops does not keep a stale deferred flag.
            if (fullSpan <= 0 || candidate.Observations.Count < 2)
            {
                return;
            }

            if (candidate.Score != fullSpan)
            {
                return;
            }

            string b0 = candidate.Observations[0].ComparisonKey;
            string b1 = candidate.Observations[1].ComparisonKey;

            // Changed at every transition out of boundary 1, but the step 1 value never
            // settled: end of step 1, every graded boundary, and any undo sequence still
            // report whatever was on disk while discovery waited, not the value written.
            if (!string.Equals(b0, b1, StringComparison.Ordinal))
            {
                return;
            }

            candidate.DeferredWrites = true;
            candidate.DeferredSignature = "empty queue";
            Logger.Instance.Log(
                $"[{_tag}] deferred writes detected on {candidate.Display} " +
                $"(empty queue signature): boundary 0 and boundary 1 are identical " +
                $"({Short(b1)}) and the value moved at all {candidate.Score} later " +
                $"boundaries, so the step 1 apply did not reach disk");
            // Logs every boundary up to the anchor, bounded by Observations.Count, so a short
            // observation list does not throw.
            for (int i = 0; i <= anchorBoundary && i < candidate.Observations.Count; i++)
            {
                Logger.Instance.Log($"[{_tag}]     boundary {i}: " +
                    $"{Short(candidate.Observations[i].ComparisonKey)}");
            }
        }

        // Relies on a candidate that scores every graded transition having actually moved,
        // so two identical boundaries are evidence of lateness and not of a candidate that
        // was simply never written at those offsets.
        private static void DetectLaggedWrites(
            ConfigCandidate candidate, int anchorBoundary, int fullSpan, int flushBoundary,
            List<TrackedRange> tracked, RetainedCopyLocator retainedCopy)
        {
            if (retainedCopy == null || tracked == null || tracked.Count == 0)
            {
                return;
            }

            if (fullSpan <= 0 || candidate.Score != fullSpan)
            {
                return;
            }

            // This signature is meaningful only when the final flush landed on the anchor
            // boundary. A negative flushBoundary means no flush was recorded.
            if (flushBoundary < 0 || flushBoundary != anchorBoundary)
            {
                return;
            }

            // b1 is the boundary just before the anchor. It must be at least 2 so that 1 to b1
            // spans at least one graded transition.
            int b1 = anchorBoundary - 1;
            if (b1 < 2 || anchorBoundary >= candidate.Observations.Count)
            {
                return;
            }

            foreach (var track in tracked)
            {
                if (track.LengthAt(1) == 0 || track.LengthAt(2) == 0)
                {
                    continue;
                }

                // Lagged requires that the step one bytes did not come back at b1. If they did
                // return one boundary early, this range shows no lag.
                if (RangeUnchanged(candidate, 1, b1, track.OffsetAt(1), track.LengthAt(1), retainedCopy))
                {
                    continue;
                }

                // It also requires that the boundary 2 bytes reappear unchanged at the anchor.
                // Together these mean the values on disk trail the applied ones by one step.
                if (!RangeUnchanged(candidate, 2, anchorBoundary,
                        track.OffsetAt(2), track.LengthAt(2), retainedCopy))
                {
                    continue;
                }

                candidate.DeferredWrites = true;
                candidate.DeferredSignature = "lagged";
                Logger.Instance.Log(
                    $"[{_tag}] deferred writes detected on {candidate.Display} (lagged " +
                    $"signature): offset {track.OffsetAt(1)} did not come back at boundary {b1} " +
                    $"but did at boundary {anchorBoundary} read from boundary 2, so the observed " +
                    $"values trail the applied ones by one");
                for (int i = 0; i <= anchorBoundary && i < candidate.Observations.Count; i++)
                {
                    Logger.Instance.Log($"[{_tag}]     boundary {i}: " +
                        $"{Short(candidate.Observations[i].ComparisonKey)}");
                }
                // The first range that matches settles the signature, so later ranges are not
                // examined.
                return;
            }
        }

        private static bool RangeUnchanged(
            ConfigCandidate candidate, int fromBoundary, int toBoundary, long offset, int length,
            RetainedCopyLocator retainedCopy)
        {
            string fromCopy = retainedCopy(candidate, fromBoundary);
            string toCopy = retainedCopy(candidate, toBoundary);
            // A missing copy or a failed read returns false, meaning "changed". The lagged check
            // above therefore treats an unknown first condition as satisfied but an unknown second
            // condition as not.
            if (fromCopy == null || toCopy == null)
            {
                return false;
            }

            try
            {
                return !ByteDiff.Compute(File.ReadAllBytes(fromCopy), File.ReadAllBytes(toCopy),
                    fromBoundary, toBoundary)
                    .Any(d => Overlaps(d.Offset, d.Length, offset, length));
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError(
                    $"[{_tag}] could not compare boundaries {fromBoundary} and {toBoundary} " +
                    $"for {candidate.Display}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Prepares the moved ranges the anchor check intersects against. Returns null when
        /// they cannot be built, leaving the anchor check on the observation keys.
        /// One range without a value at step 1 contributes nothing to the one-sided
        /// anchor check.
        /// </summary>
        private static List<TrackedRange> PrepareTrackedRanges(
            ConfigCandidate candidate,
            int anchorBoundary,
            int fullSpan,
            RetainedCopyLocator retainedCopy)
        {
            if (candidate.Kind != ConfigCandidateKind.File)
            {
                candidate.AnchorFallbackReason = "registry value, byte ranges do not apply";
                return null;
            }
            if (retainedCopy == null)
            {
                candidate.AnchorFallbackReason = "no retained copies available to this call";
                return null;
            }
            // Ranges are built only for full scorers. Every other candidate keeps the key fallback
            // and leaves TransitionRanges null.
            if (candidate.Score != fullSpan)
            {
                candidate.AnchorFallbackReason = "partial score, the anchor cannot change its outcome";
                return null;
            }

            var transitions = TransitionRanges(candidate, anchorBoundary, retainedCopy, out string unavailableReason);
            if (transitions == null)
            {
                candidate.AnchorFallbackReason = unavailableReason;
                candidate.AnchorCopiesUnavailable = true;
                return null;
            }
            // The flattened diffs are stored before filtering, so ComputeByteDiffs can reuse every
            // changed range and not only the tracked ones.
            candidate.TransitionRanges = Flatten(transitions);

            var tracked = TrackedRanges(transitions, out int ignored);
            candidate.AnchorIgnoredRanges = ignored;

            if (tracked.Count == 0)
            {
                candidate.AnchorFallbackReason = "no range moved at every graded transition";
                return null;
            }
            return tracked;
        }

        /// <summary>
        /// Byte ranges of each graded transition b-1 -> b, read from the retained copies.
        /// Returns null when a copy is missing or unreadable, or when there is no transition.
        /// </summary>
        private static List<List<ByteRangeDiff>> TransitionRanges(
            ConfigCandidate candidate,
            int anchorBoundary,
            RetainedCopyLocator retainedCopy,
            out string unavailableReason)
        {
            unavailableReason = null;
            var transitions = new List<List<ByteRangeDiff>>();

            for (int k = 2; k <= anchorBoundary; k++)
            {
                string before = retainedCopy(candidate, k - 1);
                string after = retainedCopy(candidate, k);
                if (before == null || after == null)
                {
                    unavailableReason = $"no retained copy at boundary " +
                        $"{(before == null ? k - 1 : k)}, the file exceeded the retention limit " +
                        "or was unreadable";
                    return null;
                }

                try
                {
                    transitions.Add(ByteDiff.Compute(
                        File.ReadAllBytes(before), File.ReadAllBytes(after), k - 1, k));
                }
                catch (Exception ex)
                {
                    unavailableReason = $"could not read retained copies for boundary {k}: {ex.Message}";
                    Logger.Instance.LogError($"[{_tag}] {unavailableReason}");
                    return null;
                }
            }

            // With anchorBoundary below 2 the loop does not run, and the result is null rather
            // than an empty list.
            return transitions.Count != 0 ? transitions : null;
        }

        /// <summary>
        /// Follows each range of the first graded transition through every later one, from
        /// the position it has after each hop. Only a range that overlaps a change at every
        /// transition is returned; ignored counts the ranges left over.
        /// </summary>
        private static List<TrackedRange> TrackedRanges(
            List<List<ByteRangeDiff>> transitions, out int ignored)
        {
            var tracked = new List<TrackedRange>();
            // Each first-transition range is followed by overlap through every later transition.
            // Ranges that only appear at a later transition are never tracked.
            foreach (var first in transitions[0])
            {
                var range = new TrackedRange(first.Offset, first.Length, first.ToOffset, first.ToLength);
                long position = first.ToOffset;
                int length = first.ToLength;
                bool movedEverywhere = true;
                for (int t = 1; t < transitions.Count; t++)
                {
                    // Only the first overlapping diff is followed. If a range splits, the other
                    // pieces count as ignored.
                    ByteRangeDiff next = transitions[t].FirstOrDefault(
                        d => Overlaps(d.Offset, d.Length, position, length));
                    if (next == null)
                    {
                        movedEverywhere = false;
                        break;
                    }
                    position = next.ToOffset;
                    length = next.ToLength;
                }

                if (movedEverywhere)
                {
                    tracked.Add(range);
                }
            }

            // Counts the diffs that are not accounted for by tracked chains, assuming each chain
            // uses one diff per transition. Example: 3 transitions holding 4, 2 and 2 diffs with 2
            // ranges tracked gives 8 minus 6, which is 2. The count is clamped because shared
            // diffs can push it below zero.
            ignored = transitions.Sum(t => t.Count) - tracked.Count * transitions.Count;
            if (ignored < 0)
            {
                ignored = 0;
            }
            return tracked;
        }

        /// <summary>
        /// A range of the first graded transition, at its boundary 1 and boundary 2 positions.
        /// </summary>
        private readonly struct TrackedRange
        {
            /// <summary>Offset at boundary 1, the candidate's step 1 value.</summary>
            public readonly long OffsetAtOne;
            public readonly int LengthAtOne;
            /// <summary>Offset at boundary 2, used for every later boundary.</summary>
            public readonly long OffsetAtTwo;
            public readonly int LengthAtTwo;

            public TrackedRange(long offsetAtOne, int lengthAtOne, long offsetAtTwo, int lengthAtTwo)
            {
                OffsetAtOne = offsetAtOne;
                LengthAtOne = lengthAtOne;
                OffsetAtTwo = offsetAtTwo;
                LengthAtTwo = lengthAtTwo;
            }

            /// <summary>
            /// Any boundary after 1 uses the boundary 2 position, so a range that shifts again
            /// after step 2 is compared at a stale offset.
            /// </summary>
            public long OffsetAt(int boundary) => boundary > 1 ? OffsetAtTwo : OffsetAtOne;
            public int LengthAt(int boundary) => boundary > 1 ? LengthAtTwo : LengthAtOne;
        }

        private static bool Overlaps(long aStart, int aLength, long bStart, int bLength)
        {
            // A zero length counts as one byte, so a pure insertion or deletion point still
            // overlaps the range it lands in.
            long aEnd = aStart + Math.Max(aLength, 1);
            long bEnd = bStart + Math.Max(bLength, 1);
            return aStart < bEnd && bStart < aEnd;
        }

        private static List<ByteRangeDiff> Flatten(List<List<ByteRangeDiff>> transitions)
        {
            var all = new List<ByteRangeDiff>();
            foreach (var t in transitions)
            {
                all.AddRange(t);
            }
            return all;
        }

        private static string Short(string key)
        {
            // Shortens keys for the log to 24 characters plus an ellipsis. A null key would throw
            // here.
            if (key.Length > 24)
            {
                return key.Substring(0, 24) + "...";
            }
            return key;
        }

        /// <summary>
        /// Merges file candidates that observed the same content at every boundary up to the
        /// anchor into one, keeping the least user-specific, shortest path and recording the
        /// others as alternates. Other candidates pass through unchanged.
        /// </summary>
        public static List<ConfigCandidate> CollapseIdenticalFiles(
            IEnumerable<ConfigCandidate> candidates,
            int anchorBoundary)
        {
            // With no boundary beyond 0 there is no content to compare, so nothing is merged.
            if (anchorBoundary < 1)
            {
                return candidates.ToList();
            }

            var result = new List<ConfigCandidate>();
            var files = new List<ConfigCandidate>();
            foreach (var c in candidates)
            {
                if (c.Kind == ConfigCandidateKind.File)
                {
                    files.Add(c);
                }
                else
                {
                    result.Add(c);
                }
            }

            var groups = new Dictionary<string, List<ConfigCandidate>>(StringComparer.Ordinal);
            foreach (var c in files)
            {
                // The key skips boundary 0 and pads any missing boundary with the Absent key, so
                // two files that differ only before step 1 still merge.
                string key = ContentKey(c, anchorBoundary);
                if (!groups.TryGetValue(key, out var group))
                {
                    groups[key] = group = new List<ConfigCandidate>();
                }
                group.Add(c);
            }

            foreach (var group in groups.Values)
            {
                if (group.Count == 1)
                {
                    result.Add(group[0]);
                    continue;
                }

                // The order is fewest user-specific segments, then the shortest path, then a
                // case-insensitive name. That makes the kept path deterministic among identical
                // copies.
                var ordered = group
                    .OrderBy(c => UserSpecificSegments(c.Path))
                    .ThenBy(c => c.Path.Length)
                    .ThenBy(c => c.Path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                ConfigCandidate kept = ordered[0];
                foreach (var other in ordered.Skip(1))
                {
                    kept.AlternatePaths.Add(other.Path);
                }

                string shown = string.Join(", ", kept.AlternatePaths.Take(3));
                // Example: 5 alternates show 3 paths and then "and 2 more".
                int more = kept.AlternatePaths.Count - Math.Min(3, kept.AlternatePaths.Count);
                Logger.Instance.Log(
                    $"[{_tag}] collapsed {group.Count} byte identical paths into '{kept.Path}'" +
                    $" (alternates: {shown}{(more > 0 ? ", and " + more + " more" : string.Empty)})");
                result.Add(kept);
            }

            return result;
        }

        private static string ContentKey(ConfigCandidate c, int anchorBoundary)
        {
            var key = new StringBuilder();
            for (int b = 1; b <= anchorBoundary; b++)
            {
                key.Append(b < c.Observations.Count
                    ? c.Observations[b].ComparisonKey
                    : CandidateObservation.Absent().ComparisonKey);
                key.Append('|');
            }
            return key.ToString();
        }

        /// <summary>Counts path segments of eight or more digits, such as user ids.</summary>
        private static int UserSpecificSegments(string path)
        {
            int count = 0;
            foreach (string segment in path.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries))
            {
                // char.IsDigit also accepts non-ASCII Unicode decimal digits.
                if (segment.Length >= 8 && segment.All(char.IsDigit))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Ranks the candidates by score, then anchor match, then display name, and
        /// classifies the result as verified, ambiguous, probable or no candidate.
        /// </summary>
        public static void Classify(ConfigDiscoveryResult result, int anchorBoundary)
        {
            // FullScore repeats Score's fullSpan and is clamped to zero when the anchor boundary
            // is below 1.
            result.FullScore = Math.Max(0, anchorBoundary - 1);
            var ranked = result.Candidates
                .OrderByDescending(c => c.Score)
                .ThenByDescending(c => c.AnchorMatched)
                .ThenBy(c => c.Display, StringComparer.OrdinalIgnoreCase)
                .ToList();
            result.Candidates.Clear();
            result.Candidates.AddRange(ranked);

            // A ladder that is too short ends the run as NoCandidate before any ranking is used,
            // even when some candidate has a full score.
            result.LadderTooShort = result.FullScore < MinimumGradedSpan;
            if (result.LadderTooShort)
            {
                result.Classification = ConfigDiscoveryClassification.NoCandidate;
                result.Winner = null;
                Logger.Instance.Log(
                    $"[{_tag}] no candidate: the ladder closed with {result.FullScore} graded transition(s), " +
                    $"fewer than the {MinimumGradedSpan} a verdict needs, so nothing is reported as a match " +
                    $"(best score {(ranked.Count > 0 ? ranked[0].Score : 0)} of {result.FullScore})");
                return;
            }

            if (result.FullScore == 0 || ranked.All(c => c.Score == 0))
            {
                result.Classification = ConfigDiscoveryClassification.NoCandidate;
                result.Winner = null;
                Logger.Instance.Log($"[{_tag}] no candidate scored above zero");
                return;
            }

            var verified = ranked
                .Where(c => c.Score == result.FullScore && c.AnchorMatched)
                .ToList();

            // Apparently returns a non-null candidate only for the synced-container tie it logs,
            // and that is checked before ambiguity. When it returns null, verified is classified
            // by its count below.
            ConfigCandidate ownFile = VerifiedTiebreakRule.PreferOutsideSyncedContainer(verified);
            if (ownFile != null)
            {
                result.Classification = ConfigDiscoveryClassification.Verified;
                result.Winner = ownFile;
                Logger.Instance.Log(
                    $"[{_tag}] verified: {ownFile.Display} (tied with {verified.Count - 1} Xbox synced " +
                    "container file(s) at a full score with an anchor match, the game's own file wins)");
                foreach (var mirror in verified.Where(c => !ReferenceEquals(c, ownFile)))
                {
                    Logger.Instance.Log($"[{_tag}]   container mirror: {mirror.Display}");
                }
                return;
            }

            if (verified.Count > 1)
            {
                result.Classification = ConfigDiscoveryClassification.Ambiguous;
                result.TiedCandidates.AddRange(verified);
                result.Winner = null;
                Logger.Instance.Log($"[{_tag}] ambiguous, {verified.Count} candidates reached Verified");
                return;
            }

            if (verified.Count == 1)
            {
                result.Classification = ConfigDiscoveryClassification.Verified;
                result.Winner = verified[0];
                int others = ranked.Count(c => c.Score == result.FullScore) - 1;
                if (others <= 0)
                {
                    Logger.Instance.Log(
                        $"[{_tag}] verified: {verified[0].Display} (only candidate to reach a full score)");
                }
                else
                {
                    Logger.Instance.Log(
                        $"[{_tag}] verified: {verified[0].Display} (separated from {others} other " +
                        "full-score candidate(s) by the anchor)");
                }
                return;
            }

            var fullScore = ranked.Where(c => c.Score == result.FullScore).ToList();
            if (fullScore.Count > 0)
            {
                result.Classification = ConfigDiscoveryClassification.Probable;
                // Probable with several full scorers has no winner, and the tied list carries them
                // instead.
                result.Winner = fullScore.Count == 1 ? fullScore[0] : null;
                if (fullScore.Count > 1)
                {
                    result.TiedCandidates.AddRange(fullScore);
                }
                Logger.Instance.Log(
                    $"[{_tag}] probable, {fullScore.Count} full-score candidates, no anchor match");
                return;
            }

            result.Classification = ConfigDiscoveryClassification.NoCandidate;
            result.Winner = null;
            Logger.Instance.Log(
                $"[{_tag}] no candidate: best score {ranked[0].Score} of {result.FullScore}, " +
                "the ladder did not complete so nothing is reported as a match");
        }

        /// <summary>
        /// Byte ranges that changed across the graded transitions of the winning file.
        /// </summary>
        /// <param name="retainedCopyForBoundary">
        /// Returns the full retained copy of the winning file at a step boundary, or null
        /// when not retained.
        /// </param>
        /// <param name="anchorBoundary">The boundary the anchor was applied at.</param>
        public static List<ByteRangeDiff> ComputeByteDiffs(
            ConfigCandidate winner,
            Func<int, string> retainedCopyForBoundary,
            int anchorBoundary,
            out string unavailableReason)
        {
            unavailableReason = null;
            var diffs = new List<ByteRangeDiff>();

            if (winner.Kind != ConfigCandidateKind.File)
            {
                unavailableReason = "winner is a registry value, byte offsets do not apply";
                return diffs;
            }

            // Reusing the ranges scoring already computed lets undo restore the exact
            // ranges discovery verified.
            if (winner.TransitionRanges != null)
            {
                // The ranges already computed are returned as they are, so a caller that changes
                // the list also changes the candidate's TransitionRanges.
                return winner.TransitionRanges;
            }

            for (int k = 2; k <= anchorBoundary; k++)
            {
                string before = retainedCopyForBoundary(k - 1);
                string after = retainedCopyForBoundary(k);
                if (before == null || after == null)
                {
                    unavailableReason = $"no retained copy at boundary " +
                        $"{(before == null ? k - 1 : k)}, the file exceeded the retention limit " +
                        "or was unreadable";
                    // On failure an empty list is returned and any diffs gathered so far are
                    // dropped, so the result is all graded transitions or none.
                    return new List<ByteRangeDiff>();
                }

                try
                {
                    byte[] beforeBytes = File.ReadAllBytes(before);
                    byte[] afterBytes = File.ReadAllBytes(after);
                    diffs.AddRange(ByteDiff.Compute(beforeBytes, afterBytes, k - 1, k));
                }
                catch (Exception ex)
                {
                    unavailableReason = $"could not read retained copies for boundary {k}: {ex.Message}";
                    Logger.Instance.LogError($"[{_tag}] {unavailableReason}");
                    return new List<ByteRangeDiff>();
                }
            }

            return diffs;
        }
    }

    public sealed class ConfigDiscoveryOptions
    {
        /// <summary>
        /// How long the file set must stay quiet before a step is considered settled and
        /// read.
        /// </summary>
        public TimeSpan Debounce { get; init; } = TimeSpan.FromMilliseconds(1500);

        /// <summary>
        /// Raw bytes retained per candidate per step boundary for byte-range provenance.
        /// A file beyond this size is not retained.
        /// </summary>
        public long RetainCopyMaxBytes { get; init; } = 1024 * 1024;
    }
}
