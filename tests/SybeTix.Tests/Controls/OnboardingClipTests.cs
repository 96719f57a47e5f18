using SybeTix.Controls;
using SybeTix.Deki;
using Xunit;

namespace SybeTix.Tests.Controls;

// The onboarding's clips as the gate reads them: a step settles once its clip reaches idle_start,
// and the reveal ends the flow at its last frame (the shipped clips, copied beside the tests).
public class OnboardingClipTests
{
    private static DekiClip Clip(string file) =>
        new(Path.Combine(AppContext.BaseDirectory, "Resources", "Deki", file));

    private static void Play(DekiPlayer player, double seconds)
    {
        for (double t = 0; t < seconds; t += 1 / 60.0) player.Advance(1 / 60.0);
    }

    [Fact]
    public void A_first_run_settles_every_step_and_the_reveal_completes()
    {
        var player = new DekiPlayer();
        using var flow = new DekiOnboardingOrchestrator(new AnimationManager(player));
        int advances = 0;
        bool revealed = false;
        flow.AdvanceReady += () => advances++;
        flow.RevealComplete += () => revealed = true;

        // Welcome (greeting, then the detected device), console mode, hardware (power): as the pages list them.
        var steps = new[]
        {
            new[] { Clip("deki_greeting.json"), Clip("deki_device_detected.json") },
            new[] { Clip("deki_console_mode.json") },
            new[] { Clip("deki_power.json") },
        };
        foreach (var clips in steps)
        {
            flow.EnterStep(clips);
            Assert.True(flow.IsTransitioning);
            Play(player, 2);
            Assert.False(flow.IsTransitioning);
            flow.RequestAdvance();
        }
        Assert.Equal(3, advances);

        flow.RequestReveal(new[] { Clip("deki_reveal.json") });
        Play(player, 2);
        Assert.True(revealed);
    }

    [Fact]
    public void A_step_clip_without_idle_start_keeps_the_gate_up()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("deki").FullName, "no_idle.json");
        File.WriteAllText(file, "{\"v\":\"5.7.4\",\"fr\":30,\"ip\":0,\"op\":30,\"w\":512,\"h\":512,\"layers\":[],\"markers\":[]}");
        var player = new DekiPlayer();
        using var flow = new DekiOnboardingOrchestrator(new AnimationManager(player));
        bool advanced = false;
        flow.AdvanceReady += () => advanced = true;

        flow.EnterStep(new[] { new DekiClip(file) });
        Play(player, 2);
        flow.RequestAdvance();

        Assert.True(flow.IsTransitioning);
        Assert.False(advanced);
    }
}
