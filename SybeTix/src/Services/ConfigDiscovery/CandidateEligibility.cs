using System;
using System.Linq;

namespace SybeTix.Services.ConfigDiscovery
{
    /// <summary>
    /// Checks deciding whether a candidate can be evaluated, committed or probed, and why not.
    /// </summary>
    public static class CandidateEligibility
    {
        /// <summary>
        /// Why a file candidate could not be evaluated because one of its copies up to the anchor
        /// boundary was over <paramref name="maxBytes"/>, or null if none was.
        /// </summary>
        public static string OversizeReason(ConfigCandidate candidate, int anchorBoundary, long maxBytes)
        {
            if (candidate.Kind != ConfigCandidateKind.File)
            {
                return null;
            }
            // every boundary up to the anchor, or up to the last observation if there are fewer
            int upTo = Math.Min(anchorBoundary, candidate.Observations.Count - 1);
            for (int i = 0; i <= upTo; i++)
            {
                CandidateObservation o = candidate.Observations[i];
                // Only a readable, present copy over the limit counts; a missing or unreadable
                // observation is left to AnchorUnknownReason.
                if (o.Present && o.Error == null && o.Size > maxBytes)
                {
                    return $"{o.Size} bytes at boundary {i}, over the {maxBytes} byte retention limit, so no copy is kept and its anchor could never be evaluated";
                }
            }
            return null;
        }

        /// <summary>
        /// Why the candidate's anchor cannot be evaluated, or null if it can.
        /// </summary>
        public static string AnchorUnknownReason(ConfigCandidate candidate, int anchorBoundary)
        {
            // the step 1 value is the value before the step one write, which moves the anchor to 2
            // on a deferred write (see ConfigCandidate.StepOneValueBoundary); the anchor boundary
            // value stays as passed, because the caller still compares at that boundary.
            int step1Boundary = candidate.StepOneValueBoundary;
            // Both the step one boundary and the anchor boundary must hold a readable, present
            // value; the first failure found is the reason returned.
            foreach (int idx in new[] { step1Boundary, anchorBoundary })
            {
                if (idx < 0 || idx >= candidate.Observations.Count)
                {
                    return $"no observation at boundary {idx}";
                }
                CandidateObservation o = candidate.Observations[idx];
                if (!o.Present)
                {
                    return $"absent at boundary {idx}";
                }
                if (o.Error != null)
                {
                    return $"unreadable at boundary {idx}: {o.Error}";
                }
            }
            if (candidate.Kind == ConfigCandidateKind.File && candidate.AnchorCopiesUnavailable)
            {
                // the anchor copies were not returned, so there is nothing to compare
                return candidate.AnchorFallbackReason
                    ?? "no retained copy to compare";
            }
            return null;
        }


        /// <summary>
        /// Whether the candidate's value differs between every pair of consecutive graded boundaries
        /// up to and including the anchor boundary. Boundary 0 is never counted, so the first pair
        /// compared is boundaries 1 and 2.
        /// </summary>
        public static bool MovedAtEveryGradedTransition(ConfigCandidate candidate, int anchorBoundary)
        {
            // Fewer than two graded boundaries leave no pair to compare, so this is false rather
            // than vacuously true.
            if (anchorBoundary < 2 || anchorBoundary >= candidate.Observations.Count)
            {
                return false;
            }
            for (int i = 2; i <= anchorBoundary; i++)
            {
                // Equal comparison keys at any consecutive pair mean the value stood still at that
                // step, which fails the whole test.
                if (string.Equals(
                        candidate.Observations[i - 1].ComparisonKey,
                        candidate.Observations[i].ComparisonKey,
                        StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Whether a session that ended in "no candidate" nonetheless produced something worth a
        /// "found but unverifiable" line: a disqualified candidate whose anchor could not be
        /// evaluated, or one that moved at every graded transition. A ladder too short to test
        /// anything is plain "no candidate".
        /// </summary>
        public static bool FoundButUnverifiable(ConfigDiscoveryResult result, int anchorBoundary)
        {
            if (result.Classification != ConfigDiscoveryClassification.NoCandidate)
            {
                return false;
            }
            // A ladder too short to test anything stays plain "no candidate" even if disqualified
            // candidates exist.
            if (result.LadderTooShort)
            {
                return false;
            }
            foreach (DisqualifiedCandidate d in result.Disqualified)
            {
                if (d.Candidate.AnchorEvaluation == AnchorEvaluation.Unknown)
                {
                    return true;
                }
                if (MovedAtEveryGradedTransition(d.Candidate, anchorBoundary))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Whether the result may be handed to the submission layer, and if not, why. Fail-closed:
        /// only a Verified or Probable classification with a winner whose anchor was evaluated and
        /// agrees with the classification commits.
        /// </summary>
        public static bool MayCommit(ConfigDiscoveryClassification classification, ConfigCandidate winner, out string refusal)
        {
            refusal = string.Empty;
            if (winner == null)
            {
                refusal = "no winner";
                return false;
            }
            if (classification != ConfigDiscoveryClassification.Verified
                && classification != ConfigDiscoveryClassification.Probable)
            {
                refusal = $"classification {classification} never commits";
                return false;
            }
            if (winner.AnchorEvaluation != AnchorEvaluation.Evaluated)
            {
                refusal = $"the winner's anchor was not evaluated ({winner.AnchorEvaluation}"
                    + (winner.AnchorUnknownReason == null ? "" : ": " + winner.AnchorUnknownReason)
                    + ")";
                return false;
            }
            // Verified requires an anchor match and Probable requires a mismatch; any other
            // combination is refused as contradictory.
            bool matched = classification == ConfigDiscoveryClassification.Verified;
            if (winner.AnchorMatched != matched)
            {
                refusal = $"{classification} with anchor match {winner.AnchorMatched} is contradictory";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the terminate-and-relaunch flush is worth running for this candidate, and if
        /// not, why. Skipped when the anchor could not be evaluated, or when a file candidate has
        /// no retained copy at every graded boundary.
        /// </summary>
        public static bool MayProbeFlush(ConfigCandidate top, out string refusal)
        {
            refusal = string.Empty;
            if (top.AnchorEvaluation == AnchorEvaluation.Unknown)
            {
                refusal = "its anchor could not be evaluated (" + (top.AnchorUnknownReason ?? "unknown") + ")";
                return false;
            }
            if (top.Kind == ConfigCandidateKind.File && !top.HasRetainedCopies)
            {
                refusal = "it has no retained copy at every graded boundary";
                return false;
            }
            return true;
        }
    }
}
