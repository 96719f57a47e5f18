using System.Text;
using SybeTix.Services.ConfigDiscovery;
using Xunit;

namespace SybeTix.Tests.ConfigDiscovery;

public class ConfigDiscoveryTests
{
    private static ConfigCandidate File(string path, int score, bool anchor) => new ConfigCandidate
    {
        Kind = ConfigCandidateKind.File, Path = path, Score = score, AnchorMatched = anchor,
        AnchorEvaluation = AnchorEvaluation.Evaluated,
    };

    private static ConfigDiscoveryResult Classify(int anchorBoundary, params ConfigCandidate[] candidates)
    {
        var result = new ConfigDiscoveryResult();
        result.Candidates.AddRange(candidates);
        ConfigDiscoveryScorer.Classify(result, anchorBoundary);
        return result;
    }

    [Fact]
    public void ScorerVerifiesTheOneFullScoreCandidateWithAnAnchorMatch()
    {
        var winner = File("/Users/p/AppData/Local/Game/settings.ini", 4, true);
        var result = Classify(5, File("/Users/p/AppData/Local/Game/log.txt", 4, false), winner, File("/x/other.cfg", 2, true));

        Assert.Equal(ConfigDiscoveryClassification.Verified, result.Classification);
        Assert.Same(winner, result.Winner);
        Assert.Same(winner, result.Candidates[0]);
        Assert.True(CandidateEligibility.MayCommit(result.Classification, result.Winner, out _));
    }

    [Fact]
    public void ScorerClassifiesTiesProbableShortLaddersAndSyncedContainers()
    {
        // Two verified files tie: ambiguous, no winner.
        var tie = Classify(5, File("/a/one.ini", 4, true), File("/a/two.ini", 4, true));
        Assert.Equal(ConfigDiscoveryClassification.Ambiguous, tie.Classification);
        Assert.Null(tie.Winner);
        Assert.Equal(2, tie.TiedCandidates.Count);

        // The tie with an Xbox synced container copy goes to the game's own file.
        var own = File("/Users/p/Documents/Game/settings.ini", 4, true);
        var synced = Classify(5, File("/Users/p/AppData/Local/Packages/Pkg_x/SystemAppData/wgs/01/settings.ini", 4, true), own);
        Assert.Equal(ConfigDiscoveryClassification.Verified, synced.Classification);
        Assert.Same(own, synced.Winner);

        // A full score without the anchor is only probable.
        var probable = Classify(5, File("/a/one.ini", 4, false));
        Assert.Equal(ConfigDiscoveryClassification.Probable, probable.Classification);
        Assert.True(CandidateEligibility.MayCommit(probable.Classification, probable.Winner, out _));

        // Fewer graded transitions than a verdict needs: no candidate, however well one scored.
        var shortLadder = Classify(ConfigDiscoveryScorer.MinimumGradedSpan, File("/a/one.ini", 2, true));
        Assert.True(shortLadder.LadderTooShort);
        Assert.Equal(ConfigDiscoveryClassification.NoCandidate, shortLadder.Classification);
    }

    [Fact]
    public void MayCommitRefusesWhatCannotBeTrusted()
    {
        Assert.False(CandidateEligibility.MayCommit(ConfigDiscoveryClassification.Verified, null, out _));
        Assert.False(CandidateEligibility.MayCommit(ConfigDiscoveryClassification.Ambiguous, File("/a", 4, true), out _));
        Assert.False(CandidateEligibility.MayCommit(ConfigDiscoveryClassification.Verified, File("/a", 4, false), out var contradiction));
        Assert.Contains("contradictory", contradiction);
        var unevaluated = File("/a", 4, true);
        unevaluated.AnchorEvaluation = AnchorEvaluation.Unknown;
        Assert.False(CandidateEligibility.MayCommit(ConfigDiscoveryClassification.Verified, unevaluated, out _));
    }

    [Fact]
    public void ByteDiffReportsOnlyTheChangedRangeWhenTheLengthShifts()
    {
        var ranges = ByteDiff.Compute(Encoding.ASCII.GetBytes("quality=1\nfps=30\n"), Encoding.ASCII.GetBytes("quality=12\nfps=30\n"), 1, 2);

        var range = Assert.Single(ranges);
        Assert.Equal(9, range.Offset);
        Assert.Equal(0, range.Length);
        Assert.Equal(1, range.ToLength);
        Assert.Empty(ByteDiff.Compute(new byte[] { 1, 2 }, new byte[] { 1, 2 }, 1, 2));
    }

    [Fact]
    public void StepPressRuleIgnoresBusyStaleAndEarlyEmptyPresses()
    {
        var published = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.Equal(StepPressVerdict.IgnoreBusy, StepPressRule.Judge(true, published.AddSeconds(-5), published, 2, 0, out _));
        Assert.Equal(StepPressVerdict.IgnoreStale, StepPressRule.Judge(false, published.AddSeconds(-1), published, 2, 3, out _));
        Assert.Equal(StepPressVerdict.IgnoreEarlyEmpty, StepPressRule.Judge(false, published.AddSeconds(3), published, 2, 0, out _));
        Assert.Equal(StepPressVerdict.Accept, StepPressRule.Judge(false, published.AddSeconds(3), published, 2, 1, out _));
        Assert.Equal(StepPressVerdict.Accept, StepPressRule.Judge(false, published.AddSeconds(13), published, 2, 0, out _));
    }

    [Fact]
    public void ReportRulesMapStatusesAndUndoOnlyRefusals()
    {
        Assert.Equal(SubmissionOutcome.Accepted, WizardReportRules.OutcomeOf(201));
        Assert.Equal(SubmissionOutcome.Rejected, WizardReportRules.OutcomeOf(400));
        Assert.Equal(SubmissionOutcome.Superseded, WizardReportRules.OutcomeOf(409));
        Assert.Equal(SubmissionOutcome.NotDelivered, WizardReportRules.OutcomeOf(503));
        Assert.True(WizardReportRules.UndoesCommit(SubmissionOutcome.Superseded));
        Assert.False(WizardReportRules.UndoesCommit(SubmissionOutcome.NotDelivered));
    }
}
