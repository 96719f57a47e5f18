/*
 * Checks the exponential smoother and the evaluator that judges a TDP change by comparing frame
 * rates from before and after the change.
 */
using BRITEZA.PlatformControl.AutoPilot;
using Xunit;

namespace SybeTix.Tests.PlatformControl;

public class AutoPilotTests
{
    [Fact]
    public void EmaSeedsWithFirstSample()
    {
        var ema = new EMASmoother(0.2);
        Assert.Equal(10, ema.Update(10));
        // The first sample seeds the average, so the second gives 10 + 0.2 × (20 − 10) = 12,
        // compared to six decimal places.
        Assert.Equal(12, ema.Update(20), 6);
    }

    [Fact]
    public void TdpChangeIsJudgedByTheFpsDropAgainstTheThreshold()
    {
        var eval = new SimpleTdpEvaluator(threshold: 0.07);
        for (int i = 0; i < 10; i++) Assert.Equal(SimpleTdpEvaluator.DecisionResult.NoChange, eval.TickUpdate(60));

        eval.OnTdpChanged();
        // After a change the evaluator reports Evaluating for nine ticks and decides only on the
        // tenth, so a verdict needs ten samples.
        for (int i = 0; i < 9; i++) Assert.Equal(SimpleTdpEvaluator.DecisionResult.Evaluating, eval.TickUpdate(50));
        Assert.Equal(SimpleTdpEvaluator.DecisionResult.Failure, eval.TickUpdate(50));   // 50 < 60 × 0.93
        Assert.Equal(SimpleTdpEvaluator.DecisionResult.Failure, eval.TickUpdate(60));   // kept until the next change

        eval.OnTdpChanged();
        SimpleTdpEvaluator.DecisionResult r = default;
        for (int i = 0; i < 10; i++) r = eval.TickUpdate(48);                          // baseline (9×50 + 60) / 10 = 51; 48 ≥ 51 × 0.93
        Assert.Equal(SimpleTdpEvaluator.DecisionResult.Success, r);
    }
}
