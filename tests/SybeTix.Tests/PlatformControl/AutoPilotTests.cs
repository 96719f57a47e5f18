using BRITEZA.PlatformControl.AutoPilot;
using Xunit;

namespace SybeTix.Tests.PlatformControl;

public class AutoPilotTests
{
    [Fact]
    public void EmaSeedsWithFirstSampleAndClampsAlpha()
    {
        var ema = new EMASmoother(0.2);
        Assert.Equal(10, ema.Update(10));
        Assert.Equal(12, ema.Update(20), 6);

        var follow = new EMASmoother(5);   // clamped to 1: follows the input
        follow.Update(10);
        Assert.Equal(20, follow.Update(20));
    }

    [Fact]
    public void TdpChangeIsJudgedByTheFpsDropAgainstTheThreshold()
    {
        var eval = new SimpleTdpEvaluator(threshold: 0.07);
        for (int i = 0; i < 10; i++) Assert.Equal(SimpleTdpEvaluator.DecisionResult.NoChange, eval.TickUpdate(60));

        eval.OnTdpChanged();
        for (int i = 0; i < 9; i++) Assert.Equal(SimpleTdpEvaluator.DecisionResult.Evaluating, eval.TickUpdate(50));
        Assert.Equal(SimpleTdpEvaluator.DecisionResult.Failure, eval.TickUpdate(50));   // 50 < 60 × 0.93
        Assert.Equal(SimpleTdpEvaluator.DecisionResult.Failure, eval.TickUpdate(60));   // kept until the next change

        eval.OnTdpChanged();
        SimpleTdpEvaluator.DecisionResult r = default;
        for (int i = 0; i < 10; i++) r = eval.TickUpdate(48);                          // baseline (9×50 + 60) / 10 = 51; 48 ≥ 51 × 0.93
        Assert.Equal(SimpleTdpEvaluator.DecisionResult.Success, r);
    }

    [Fact]
    public void SavingsNeedTwentyStableSamples()
    {
        var s = new AutoPilotSavings();
        for (int i = 0; i < 25; i++) { s.Update(25, 20, 50, null); Thread.Sleep(1); }   // below target - 1

        Assert.Null(s.LastFixedTdpW);
        Assert.Equal(0, s.GetWhSaved());
    }

    [Fact]
    public void SavingsCompareAutoPilotPowerWithTheHighFixedLevel()
    {
        var s = new AutoPilotSavings();
        Assert.Null(s.GetMinutesGained());
        s.Update(25, 20, 60, null);                                                        // timestamp only
        for (int i = 0; i < 20; i++) { Thread.Sleep(1); s.Update(25, 20, 60, null); }
        Assert.Equal(0, s.GetWhSaved());                                                   // same power: nothing saved
        for (int i = 0; i < 10; i++) { Thread.Sleep(1); s.Update(12, 10, 59, 15); }

        Assert.Equal(25, s.LastFixedTdpW);
        Assert.Equal(20, s.LastFixedPowerW);
        Assert.True(s.GetWhSaved() > 0);
        Assert.True(s.GetMinutesGained() > 0);
    }
}
