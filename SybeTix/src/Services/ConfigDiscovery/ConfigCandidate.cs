using System;
using System.Collections.Generic;

namespace SybeTix.Services.ConfigDiscovery
{
    public sealed class DisqualifiedCandidate
    {
        public ConfigCandidate Candidate { get; init; }
        public string Reason { get; init; } = string.Empty;
    }

    public sealed class CandidateObservation
    {
        public bool Present { get; init; }
        public long Size { get; init; }
        public string Hash { get; init; }
        public string Data { get; init; }
        public string DataKind { get; init; }
        public string Error { get; init; }

        /// <summary>
        /// Comparable key: missing != value != hash != unreadable. When both Data and Hash exist,
        /// Data wins, so two content copies compare by their actual content.
        /// </summary>
        public string ComparisonKey
        {
            get
            {
                if (!Present)
                {
                    return "a:absent";
                }
                // Content is preferred to the hash, so two copies with the same hash but one with
                // content and one without still compare as different keys.
                if (Data != null)
                {
                    return "d:" + Data;
                }
                // Present with neither content nor hash falls back to the error text, so two
                // unreadable observations with the same error compare equal.
                return Hash != null ? "h:" + Hash : "e:" + (Error ?? "unreadable");
            }
        }

        public static CandidateObservation Absent() => new() { Present = false };
    }

    /// <summary>
    /// One range in which two adjacent step copies differ, for the diagnostics log. A range present
    /// only in one copy has zero length in the other.
    /// </summary>
    public sealed class ByteRangeDiff
    {
        public int FromStep { get; init; }
        public int ToStep { get; init; }

        /// <summary>Offset in the FROM copy.</summary>
        public long Offset { get; init; }

        /// <summary>Length in the FROM copy; zero for insertions.</summary>
        public int Length { get; init; }

        /// <summary>Offset in the TO copy.</summary>
        public long ToOffset { get; init; }

        /// <summary>Length in the TO copy; zero for deletions.</summary>
        public int ToLength { get; init; }

        public string FromHex { get; init; } = string.Empty;
        public string ToHex { get; init; } = string.Empty;
    }

    /// <summary>
    /// The verdict on one byte range tracked on the anchor copies.
    /// </summary>
    public sealed class AnchorRangeVerdict
    {
        public long Offset { get; init; }
        public int Length { get; init; }
        public bool Returned { get; init; }

        /// <summary>True if the range held no step one value, so no verdict was possible there at
        /// all, which is not the same thing as a false one.</summary>
        public bool NoStepOneValue { get; init; }
    }

    public sealed class ConfigCandidate
    {
        public ConfigCandidateKind Kind { get; init; }
        public string Path { get; init; } = string.Empty;
        public string ValueName { get; init; }
        public RegistryViewKind View { get; init; }
        public List<CandidateObservation> Observations { get; } = new();
        public int Score { get; set; }
        public bool AnchorMatched { get; set; }

        /// <summary>
        /// True when the candidate's step one write landed only after boundary 1, so the step one
        /// value is taken at boundary 2.
        /// </summary>
        public bool DeferredWrites { get; set; }

        /// <summary>
        /// The boundary at which the candidate's step one value is compared: boundary 1, or
        /// boundary 2 for a candidate with deferred writes.
        /// </summary>
        public int StepOneValueBoundary => DeferredWrites ? 2 : 1;

        public string DeferredSignature { get; set; }
        public List<ByteRangeDiff> TransitionRanges { get; set; }

        /// <summary>
        /// The number of anchor byte ranges ignored during the anchor comparison.
        /// </summary>
        public int AnchorIgnoredRanges { get; set; }

        /// <summary>
        /// Why the anchor's byte-range fallback could not evaluate; null when both anchor copies
        /// came back in full.
        /// </summary>
        public string AnchorFallbackReason { get; set; }

        /// <summary>
        /// Whether <see cref="AnchorFallbackReason"/> records copies that were not returned at all,
        /// as opposed to copies returned but disagreeing.
        /// </summary>
        public bool AnchorCopiesUnavailable { get; set; }

        /// <summary>
        /// Whether the candidate's anchor comparison produced a verdict. Unknown is not
        /// "didn't match": it means no value could be established for comparison at all. The
        /// verdict layer checks this before AnchorMatched and refuses to commit on an unknown anchor.
        /// </summary>
        public AnchorEvaluation AnchorEvaluation { get; set; }

        /// <summary>A short human-readable reason AnchorEvaluation is Unknown, null otherwise.</summary>
        public string AnchorUnknownReason { get; set; }

        /// <summary>
        /// Whether every observed state of the candidate, including the initial state, retained
        /// content copies. MayProbeFlush requires this.
        /// </summary>
        public bool HasRetainedCopies { get; set; }

        /// <summary>
        /// The byte ranges tracked on the anchor copies, with their verdicts.
        /// </summary>
        public List<AnchorRangeVerdict> AnchorTrackedRanges { get; } = new();

        /// <summary>
        /// Other paths known to hold the SAME file as this candidate.
        /// </summary>
        public List<string> AlternatePaths { get; } = new();

        /// <summary>
        /// Registry candidates show the value name, "(default)" for an empty one, and the registry
        /// view; files show only the path.
        /// </summary>
        public string Display => Kind != ConfigCandidateKind.File
            ? $"{Path}::{(string.IsNullOrEmpty(ValueName) ? "(default)" : ValueName)} [{View}]"
            : Path;
    }

    public sealed class ConfigDiscoveryStepResult
    {
        public int Index { get; init; }
        public DateTime OpenedUtc { get; init; }
        public DateTime ClosedUtc { get; set; }
        public bool ClosedByMarker { get; set; }
        public ConfigDiscoveryStepOutcome Outcome { get; set; }
        public int ChangedCandidateCount { get; set; }

        /// <summary>
        /// Events observed in the step's general scopes before the window filter. Nonzero while
        /// ChangedCandidateCount is zero is the log-only detection of a write the step did not see,
        /// and must never drive an outcome.
        /// </summary>
        public int ObservedEventCount { get; set; }
    }

    #region close contract

    /// <summary>
    /// What closing one step window proved. Events without a changed candidate are the shape of a
    /// write that happened outside the window, and do not change the outcome.
    /// </summary>
    public sealed class StepCloseResult
    {
        public ConfigDiscoveryStepOutcome Outcome { get; init; }
        public int StepIndex { get; init; }
        public int ObservedEventCount { get; init; }
        public int ChangedCandidateCount { get; init; }
        public bool RolledBack { get; init; }

        /// <summary>
        /// Events seen without a change, for the diagnostics log only; outcomes never key off this.
        /// </summary>
        public bool LooksDeferred => Outcome == ConfigDiscoveryStepOutcome.NoChangeDetected && ObservedEventCount > 0;
    }
    #endregion

    public sealed class WatcherErrorRecord
    {
        public DateTime WhenUtc { get; init; }

        /// <summary>
        /// The registry location or the watcher the error came from.
        /// </summary>
        public string Scope { get; init; } = string.Empty;

        /// <summary>Whether the error was a buffer overflow.</summary>
        public bool WasBufferOverflow { get; init; }
        public string Message { get; init; } = string.Empty;

        /// <summary>Whether the watcher was successfully recreated after this error.</summary>
        public bool RestartSucceeded { get; init; }
    }

    public sealed class ConfigDiscoveryResult
    {
        public long SessionId { get; init; }
        public int WhId { get; init; }
        public ConfigDiscoveryClassification Classification { get; set; }
        public ConfigCandidate Winner { get; set; }
        public string ByteDiffUnavailableReason { get; set; }
        public bool HasBaseline { get; init; }
        public List<ConfigCandidate> Candidates { get; init; } = new();
        public List<ConfigCandidate> TiedCandidates { get; init; } = new();
        public List<ByteRangeDiff> WinnerByteDiffs { get; init; } = new();
        public int FullScore { get; set; }
        public List<ConfigDiscoveryStepResult> Steps { get; init; } = new();

        /// <summary>
        /// Index of the step whose boundary the anchor was compared at, or -1 for a result that
        /// never reached that evaluation.
        /// </summary>
        public int AnchorStepIndex { get; set; } = -1;

        /// <summary>True if the ladder produced fewer applicable steps than a minimum one needs to test anything.</summary>
        public bool LadderTooShort { get; set; }

        /// <summary>
        /// The evaluation found something but could not verify it, rather than finding no
        /// candidate: see <see cref="CandidateEligibility.FoundButUnverifiable"/>.
        /// </summary>
        public bool FoundButUnverifiable { get; set; }
        public List<DisqualifiedCandidate> Disqualified { get; init; } = new();
        public bool BufferOverflowed { get; set; }
        public List<WatcherErrorRecord> WatcherErrors { get; init; } = new();
        public List<string> WatchedRoots { get; init; } = new();
    }
}
