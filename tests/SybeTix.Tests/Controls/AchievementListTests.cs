using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using Xunit;

namespace SybeTix.Tests.Controls;

// The achievements overlay's list: tabs, order, header counts and points.
public class AchievementListTests
{
    /// <summary>
    /// Progress is set only when target is above zero, so a target of 0 means no progress at all
    /// (null), not 0 of 0.
    /// </summary>
    private static Achievement A(string id, bool unlocked = false, int? score = null, int cur = 0, int target = 0,
        DateTime? at = null, bool revoked = false) => new()
    {
        AchievementId = id,
        State = unlocked ? AchievementState.Achieved : AchievementState.NotStarted,
        UnlockedAt = at, Score = score, IsRevoked = revoked,
        Progress = target > 0 ? new AchievementProgress(cur, target) : null
    };

    private static readonly Achievement[] All =
    {
        A("locked", score: 10),
        A("half", cur: 5, target: 10),
        A("old", unlocked: true, score: 5, at: new DateTime(2024, 1, 1)),
        A("quarter", cur: 1, target: 4),
        A("new", unlocked: true, score: 20, at: new DateTime(2025, 1, 1)),
        A("gone", unlocked: true, score: 50, revoked: true),
    };

    private static string[] Ids(AchievementTab tab) => AchievementList.Arrange(All, tab).Select(a => a.AchievementId).ToArray();

    [Fact]
    public void All_tab_orders_unlocked_newest_then_most_progress_then_locked()
    {
        // "half" (5 of 10, 0.5) ranks above "quarter" (1 of 4, 0.25). The revoked "gone" appears
        // in no tab, though it is unlocked.
        Assert.Equal(new[] { "new", "old", "half", "quarter", "locked" }, Ids(AchievementTab.All));
        Assert.Equal(new[] { "new", "old" }, Ids(AchievementTab.Unlocked));
        Assert.Equal(new[] { "half", "quarter", "locked" }, Ids(AchievementTab.Locked));
    }

    [Fact]
    public void Header_counts_and_points_leave_revoked_out()
    {
        // Two unlocked ("new", "old") of five, because the revoked one counts in neither number.
        Assert.Equal((2, 5), AchievementList.Count(All));
        // Earned is 20 + 5 = 25 and possible is 10 + 5 + 20 = 35. The revoked 50 is left out, and
        // unscored achievements add nothing.
        Assert.Equal((25, 35, true), AchievementList.Points(All));
        Assert.False(AchievementList.Points(new[] { A("x") }).HasScores);
    }

    [Fact]
    public void Progress_shows_only_for_a_started_multi_step_locked_achievement()
    {
        Assert.True(AchievementList.ShowsProgress(A("p", cur: 3, target: 10)));
        // At 0 of 10 the achievement has not started, so no bar shows.
        Assert.False(AchievementList.ShowsProgress(A("p", cur: 0, target: 10)));
        Assert.False(AchievementList.ShowsProgress(A("p", unlocked: true, cur: 10, target: 10)));
    }
}
