/*
 * Tests feed the handheld button parser and debounce with raw report bytes and plain timestamps.
 * They run the OEM transition gate across worker tasks to check how a restore cancels or waits for
 * a suppression in flight, and round-trip MsiOemSnapshot through JSON. DeviceDetection is checked
 * against a table of firmware maker, model and family strings. The gate tests coordinate with
 * pairs of ManualResetEventSlim: one signals that a step is running and the other lets it finish,
 * so the restore meets a suppression that holds the gate.
 */
using SybeTix.Devices;
using Xunit;

namespace SybeTix.Tests.Devices;

// The Acer Atlas OEM buttons (parser, debounce) and the MSI OEM suppression (gate, snapshot).
public class AtlasButtonTests
{
    [Fact]
    public void Reports_parse_to_presses_and_releases()
    {
        // With lead byte 0x37, a second byte 0x81 is a press, and the three-byte report of zeros
        // after the lead byte is a release.
        Assert.Equal(AtlasReport.TopRightPress, AcerAtlasButtonParser.ParseTopRight(new byte[] { 0x37, 0x81 }));
        Assert.Equal(AtlasReport.TopRightRelease, AcerAtlasButtonParser.ParseTopRight(new byte[] { 0x37, 0, 0 }));
        // A two-byte zero report is too short to be a release.
        Assert.Equal(AtlasReport.Ignored, AcerAtlasButtonParser.ParseTopRight(new byte[] { 0x37, 0 }));
        // A different lead byte is ignored, whatever follows it.
        Assert.Equal(AtlasReport.Ignored, AcerAtlasButtonParser.ParseTopRight(new byte[] { 0x38, 0x81 }));
        // These two top-left reports differ only in their fourth byte: 0x05 presses, while 0x06 is
        // ignored.
        Assert.Equal(AtlasReport.TopLeftPress, AcerAtlasButtonParser.ParseTopLeft(new byte[] { 0x9E, 1, 2, 0x05 }));
        Assert.Equal(AtlasReport.Ignored, AcerAtlasButtonParser.ParseTopLeft(new byte[] { 0x9E, 1, 2, 0x06 }));
    }

    [Fact]
    public void Top_right_repeats_inside_the_window_from_the_last_fire_until_released()
    {
        var debounce = new AcerAtlasButtonDebounce();
        // Timestamps are plain numbers in one unit. 200 after the fire is still inside the window
        // and 320 after it is past it, so the window lies between those two spans.
        Assert.Equal(AtlasPressDecision.Fire, debounce.Accept(AtlasReport.TopRightPress, 0));
        Assert.Equal(AtlasPressDecision.Repeat, debounce.Accept(AtlasReport.TopRightPress, 200));
        Assert.Equal(AtlasPressDecision.Fire, debounce.Accept(AtlasReport.TopRightPress, 320));
        // The release is not a press, but it resets the state. The press 10 later therefore fires
        // at once, only 20 after the previous fire.
        Assert.Equal(AtlasPressDecision.NotAPress, debounce.Accept(AtlasReport.TopRightRelease, 330));
        Assert.Equal(AtlasPressDecision.Fire, debounce.Accept(AtlasReport.TopRightPress, 340));
    }

    [Fact]
    public void Top_left_window_runs_from_the_previous_press()
    {
        var debounce = new AcerAtlasButtonDebounce();
        // Here each press restarts the window. 400 is 200 after the press at 200 and repeats,
        // although it is 400 after the fire, and 700 is 300 after the last press and fires.
        Assert.Equal(AtlasPressDecision.Fire, debounce.Accept(AtlasReport.TopLeftPress, 0));
        Assert.Equal(AtlasPressDecision.Repeat, debounce.Accept(AtlasReport.TopLeftPress, 200));
        Assert.Equal(AtlasPressDecision.Repeat, debounce.Accept(AtlasReport.TopLeftPress, 400));
        Assert.Equal(AtlasPressDecision.Fire, debounce.Accept(AtlasReport.TopLeftPress, 700));
    }
}

public class OemSuppressionTests
{
    [Fact]
    public void Suppression_runs_its_steps_and_signals_input_safe_once()
    {
        // The constructor takes a log sink, and this test discards the lines.
        var gate = new OemTransitionGate(_ => { });
        var steps = new List<string>();
        int signals = 0;
        // The input-safe callback must run exactly once, even though another step follows
        // SignalInputSafe.
        bool done = gate.RunSuppression("test", run =>
        {
            run.Step("a", () => steps.Add("a"));
            run.SignalInputSafe();
            run.Step("b", () => steps.Add("b"));
        }, () => signals++);

        // RunSuppression returns true here, with every step run in order.
        Assert.True(done);
        Assert.Equal(new[] { "a", "b" }, steps);
        Assert.Equal(1, signals);
    }

    [Fact]
    public void A_restore_cancels_the_suppression_in_flight_which_skips_its_steps_and_signal()
    {
        var lines = new List<string>();
        // Lines are collected under a lock because the test thread reads them while the worker
        // tasks may append.
        var gate = new OemTransitionGate(l => { lock (lines) lines.Add(l); });
        var inFirstStep = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        bool stepBRan = false, signalled = false;
        var suppression = Task.Run(() => gate.RunSuppression("stop", run =>
        {
            // Step a signals that it is running and then blocks until released, so the suppression
            // holds the gate when the restore starts.
            run.Step("a", () => { inFirstStep.Set(); release.Wait(); });
            run.Step("b", () => stepBRan = true);
        }, () => signalled = true));
        inFirstStep.Wait();

        var restore = Task.Run(() => gate.RunRestore("start", () => { }, TimeSpan.FromSeconds(10)));
        // Waits up to 5 seconds for the gate to log its cancel request before letting step a
        // finish, so the cancel is in place before the suppression could reach step b.
        SpinWait.SpinUntil(() => { lock (lines) return lines.Any(l => l.Contains("cancel requested")); }, 5000);
        release.Set();

        // The cancelled suppression returns false, skips step b and never signals, and RunRestore
        // reports "cancelled".
        Assert.False(suppression.Result);
        Assert.Equal("cancelled", restore.Result);
        Assert.False(stepBRan);
        Assert.False(signalled);
    }

    [Fact]
    public void Restore_with_nothing_in_flight_is_free_and_with_the_lock_held_times_out_but_runs()
    {
        var gate = new OemTransitionGate(_ => { });
        bool restored = false;
        // With no suppression running, RunRestore runs its action and reports "libre".
        Assert.Equal("libre", gate.RunRestore("start", () => restored = true, TimeSpan.FromSeconds(1)));
        Assert.True(restored);

        // A suppression whose step ignores the cancel keeps the lock past the bounded wait.
        var inStep = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        // This step never checks for cancellation, so it holds the gate until release is set. null
        // passes no input-safe callback.
        var suppression = Task.Run(() => gate.RunSuppression("stop", run => run.Step("a", () => { inStep.Set(); release.Wait(); }), null));
        inStep.Wait();
        restored = false;
        // After the 50 ms bound, RunRestore stops waiting, reports "timeout" and still runs its
        // action.
        Assert.Equal("timeout", gate.RunRestore("start", () => restored = true, TimeSpan.FromMilliseconds(50)));
        Assert.True(restored);
        // Releasing and waiting for the suppression keeps its task from outliving the test.
        release.Set();
        suppression.Wait();
    }

    [Fact]
    public void Snapshot_keeps_the_first_original_of_each_task_and_service_and_round_trips()
    {
        var snapshot = new MsiOemSnapshot();
        Assert.True(snapshot.IsEmpty);
        // Task names compare without case, so the second entry for the same task is refused and
        // the first original, the enabled one, is kept.
        Assert.True(snapshot.TryAddTask(new MsiTaskOriginal { Name = "MSI Task", Enabled = true }));
        Assert.False(snapshot.TryAddTask(new MsiTaskOriginal { Name = "msi task", Enabled = false }));
        Assert.True(snapshot.TryAddService(new MsiServiceOriginal { ServiceName = "MSI_Foundation", StartType = "Automatic", WasRunning = true }));
        // Only one service original is held, so a second one is refused even under a different
        // name.
        Assert.False(snapshot.TryAddService(new MsiServiceOriginal { ServiceName = "other" }));

        // The snapshot survives ToJson and TryParse, and FindTask matches regardless of case.
        Assert.True(MsiOemSnapshot.TryParse(snapshot.ToJson(), out var back));
        Assert.True(back.FindTask("MSI TASK").Enabled);
        Assert.Equal("MSI_Foundation", back.Service.ServiceName);
        Assert.False(MsiOemSnapshot.TryParse("{not json", out _));
        // "null" is valid JSON but gives no snapshot, so it fails just like malformed text.
        Assert.False(MsiOemSnapshot.TryParse("null", out _));
    }
}

// Which device the firmware's system names describe (manufacturer, product, family + version).
public class DeviceDetectionTests
{
    [Fact]
    public void Firmware_names_give_the_device_names_the_TDP_table_keys_on()
    {
        const string Asus = "ASUSTeK COMPUTER INC.";
        // Each row gives the maker, model and family strings as the firmware reports them,
        // including trailing or lone spaces, together with the expected device.
        var table = new (string Maker, string Model, string Family, string Device)[]
        {
            ("LENOVO", "83E1", "Legion Go 8APU1 Legion Go 8APU1", "LegionGo"),
            ("LENOVO", "83L3", "Legion Go S 8APU1 Legion Go S 8APU1", "LegionGoS"),
            ("LENOVO", "83L3", "Legion Go S ", "LegionGoS"),
            (Asus, "ROG Ally RC71L_RC71L", "ROG Ally 1.0", "ROGAlly"),
            (Asus, "ROG Ally X RC72LA_RC72LA", "ROG Ally X 1.0", "ROGAllyX"),
            (Asus, "ROG Xbox Ally RC73YA_RC73YA", "ROG Xbox Ally 1.0", "ROGXboxAlly"),
            (Asus, "ROG Xbox Ally X RC73XA_RC73XA", "ROG Xbox Ally X 1.0", "ROGXboxAllyX"),
            (Asus, "ROG Flow Z13 GZ302EA_GZ302EA", "ROG Flow Z13 1.0", "ROGFlowZ13"),
            ("Valve", "Jupiter", " ", "SteamDeck"),
            ("Valve", "Galileo", " ", "SteamDeck"),
            ("Micro-Star International Co., Ltd.", "Claw A1M", " ", "MSIClaw"),
            ("Antec", "Core HS", " ", "AntecCoreHS"),
            ("ONE-NETBOOK", "ONEXPLAYER F1Pro", " ", "OnexflyF1Pro"),
            ("GPD", "G1617-01", " ", "GPDWinMini"),
            ("AYANEO", "AIR Plus", " ", "AYANEOAirPlus"),
            // The same names from another maker, or another model of the maker, are no handheld.
            ("LENOVO", "82XX", "Yoga Slim 7 ", "GenericPC"),
            ("Valve", "Steam Machine", " ", "GenericPC"),
            ("Dell Inc.", "Core HS", " ", "GenericPC"),
            (null, null, null, "GenericPC"),
        };
        // Only Device is compared. The row text in the message identifies which input failed.
        foreach (var row in table)
            Assert.True(row.Device == DeviceDetection.Detect(row.Maker, row.Model, row.Family).Device, $"{row.Maker} {row.Model} -> {row.Device}");
    }
}
