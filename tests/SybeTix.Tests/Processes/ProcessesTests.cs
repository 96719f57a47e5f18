/*
 * Checks the rules that pick which process is the launched game and keep following it. These cover
 * choosing among child processes, deciding whether a process belongs to the game or is the same
 * game, switching frame sources, scoring, the launch button's state, cancel routing, the launch
 * session's watches, the monitor's re-search after an early exit, and the exit watch. Most checks
 * feed fixed values into pure rules. The scorer and exit-watch checks use real processes, and the
 * re-search runs on an injected clock and delay.
 */
using System.Diagnostics;
using SybeTix.Processes;
using SybeTix.Util;
using Xunit;

namespace SybeTix.Tests.Processes;

// Which process is the launched game: the child choice, the identity rules and the scorer.
public class GameProcessChoiceTests
{
    /// <summary>
    /// Builds a child entry from pid, name, working set, score and whether it lies in the install
    /// folder; score and folder default to 0 and false.
    /// </summary>
    private static GameProcessChoice.Child C(int pid, string name, long ws, int score = 0, bool inFolder = false)
        => new(pid, name, ws, score, inFolder);

    [Fact]
    public void Child_choice_skips_helpers_and_prefers_install_folder_then_plausible_then_waits_for_the_grace()
    {
        // The crash handler has the largest working set, yet it is a helper and is never chosen.
        var crash = C(1, "UnityCrashHandler64.exe", 9000);
        var big = C(2, "bigtool", 5000);
        var plausible = C(3, "game", 100, score: 1);
        var inFolder = C(4, "worker", 50, inFolder: true);

        // With the flag false, the largest non-helper wins even over a child with a positive
        // score.
        Assert.Equal(big, GameProcessChoice.PickChild(new[] { crash, big, plausible }, false, TimeSpan.Zero, out var reason));
        Assert.Equal(GameProcessChoice.ChildReason.Largest, reason);
        // With the flag true, a child inside the install folder wins first, and failing that, one
        // with a positive score.
        Assert.Equal(inFolder, GameProcessChoice.PickChild(new[] { big, plausible, inFolder }, true, TimeSpan.Zero, out reason));
        Assert.Equal(plausible, GameProcessChoice.PickChild(new[] { big, plausible }, true, TimeSpan.Zero, out reason));
        // With neither present the pick waits; four seconds is still short of StartedProcessGrace,
        // and only once that much time has passed does the largest child win.
        Assert.Null(GameProcessChoice.PickChild(new[] { big }, true, TimeSpan.FromSeconds(4), out reason));
        Assert.Equal(GameProcessChoice.ChildReason.WaitingForStarted, reason);
        Assert.Equal(big, GameProcessChoice.PickChild(new[] { big }, true, GameProcessChoice.StartedProcessGrace, out reason));
        Assert.Equal(GameProcessChoice.ChildReason.GraceOver, reason);
        // When only helpers are left, there is no child at all.
        Assert.Null(GameProcessChoice.PickChild(new[] { crash }, false, TimeSpan.Zero, out reason));
        Assert.Equal(GameProcessChoice.ChildReason.NoChild, reason);
    }

    [Fact]
    public void Install_folder_match_needs_a_separator_and_refuses_a_drive_root()
    {
        var roots = new[] { @"C:\Games\Foo\" };
        Assert.True(GameProcessChoice.StartsGameExecutable(@"C:\Games\Foo\bin\a.exe", null, roots));
        // FooBar shares the text prefix of Foo but is a different folder, so the match needs a
        // separator after the root.
        Assert.False(GameProcessChoice.StartsGameExecutable(@"C:\Games\FooBar\a.exe", null, roots));
        // A drive root is refused as an install folder.
        Assert.False(GameProcessChoice.InsideInstallFolder(@"C:\x.exe", new[] { @"C:\" }));
        // An exact match with the second argument counts even outside the roots, ignoring case.
        Assert.True(GameProcessChoice.StartsGameExecutable(@"D:\g.EXE", @"d:\g.exe", roots));
    }

    [Fact]
    public void Process_belongs_by_package_then_folder_but_never_a_launcher_or_the_gaming_services_ui()
    {
        var roots = new[] { @"C:\Games\Foo" };
        // A path inside the roots is enough.
        Assert.True(GameProcessIdentity.Belongs(@"C:\Games\Foo\foo.exe", "foo", null, roots, null));
        // With no path, a package name equal to the expected one, ignoring case, is enough.
        Assert.True(GameProcessIdentity.Belongs(null, "foo", "Pkg_1", roots, "pkg_1"));
        // A launcher name is refused even when both package and folder match.
        Assert.False(GameProcessIdentity.Belongs(@"C:\Games\Foo\FooLauncher.exe", "FooLauncher", "Pkg_1", roots, "Pkg_1"));
        Assert.False(GameProcessIdentity.Belongs(null, "gamingservicesui", "Pkg_1", roots, "Pkg_1"));
        // Empty package names do not count as a match.
        Assert.False(GameProcessIdentity.Belongs(null, "foo", "", roots, ""));

        // The Xbox name passes with a matching package and a working set one above the minimum,
        // while the Steam name is refused even at the largest possible working set.
        Assert.True(GameProcessIdentity.AcceptLauncherNamedProcess("Xbox", "Pkg", "pkg", GameProcessIdentity.LauncherNamedGameMinWorkingSet + 1));
        Assert.False(GameProcessIdentity.AcceptLauncherNamedProcess("Steam", "Pkg", "Pkg", long.MaxValue));
    }

    [Fact]
    public void Same_game_by_instance_then_positive_ids_then_store_and_game_id()
    {
        var a = new GameIdentityRule.Ids(0, 0, "Steam", "123");
        // When the first argument is true, the ids are not compared at all.
        Assert.True(GameIdentityRule.Same(true, a, default));
        // Equal positive values in the first id field are enough even when the second differs;
        // equal positive values in the second field are enough too.
        Assert.True(GameIdentityRule.Same(false, new(5, 0, null, null), new(5, 9, null, null)));
        Assert.True(GameIdentityRule.Same(false, new(0, 7, null, null), new(0, 7, null, null)));
        // Zero ids do not count as a match.
        Assert.False(GameIdentityRule.Same(false, new(0, 0, null, null), new(0, 0, null, null)));
        // Failing the numeric ids, store and game id decide, with the store name compared ignoring
        // case.
        Assert.True(GameIdentityRule.Same(false, a, new(1, 2, "STEAM", "123")));
        Assert.False(GameIdentityRule.Same(false, a, new(0, 0, "Epic", "123")));
    }

    [Fact]
    public void Frame_switch_moves_after_three_advancing_samples_of_the_same_launch_only()
    {
        var watch = new GameProcessChoice.FrameSwitchWatch();
        // Each sample reports every app with the same frame count; pid 30 is of another origin and
        // everything else comes from the same launch.
        int? Sample(uint frames, params (int Pid, string Name)[] apps) => watch.Observe(10,
            apps.Select(a => new GameProcessChoice.RtssApp(a.Pid, a.Name, frames, frames)).ToList(), Array.Empty<string>(),
            pid => pid == 30 ? GameProcessChoice.Origin.Unrelated : GameProcessChoice.Origin.SameLaunch);

        // Pid 10 matches the first argument to Observe and drops out after this sample.
        Assert.Null(Sample(1, (10, "boot"), (20, "game"), (30, "other")));
        Assert.Null(Sample(2, (20, "game"), (30, "other")));
        Assert.Null(Sample(3, (20, "game"), (30, "other")));
        // Pid 20 advances in samples 2, 3 and 4 and is picked on the third advancing one; pid 30
        // advances too but belongs to another launch.
        Assert.Equal(20, Sample(4, (20, "game"), (30, "other")));
        Assert.Equal(1, watch.Switches);
    }

    [Fact]
    public void Scorer_penalises_an_excluded_name_by_twenty()
    {
        // The current test process serves as a real process to score.
        var self = Process.GetCurrentProcess();
        var name = self.ProcessName;
        int plain = GameProcessScorer.CalculateScore(self, name, new List<string>());
        int excluded = GameProcessScorer.CalculateScore(self, name, new List<string> { name.ToUpperInvariant() });
        // Listing the process name in upper case costs exactly 20 points, so the exclusion match
        // ignores case.
        Assert.Equal(20, plain - excluded);
        Assert.True(plain >= 2);
    }
}

// The launch overlay's button and the launch session's cancel routes and watches.
public class LaunchTests
{
    [Fact]
    public void Button_resyncs_to_what_the_monitor_reports()
    {
        // Resync gives the new button state with a reason: here Running falls back to Play because
        // nothing runs.
        Assert.Equal((LaunchButton.Play, "nothing running"), LaunchButtonRules.Resync(LaunchButton.Running, GameActivity.None));
        Assert.Equal(LaunchButton.Play, LaunchButtonRules.Resync(LaunchButton.Launching, GameActivity.Watching).State);
        Assert.Equal(LaunchButton.Running, LaunchButtonRules.Resync(LaunchButton.TimedOut, GameActivity.Running).State);
        // Play stays Play, with no reason, even when the monitor reports a running game.
        Assert.Equal((LaunchButton.Play, (string)null), LaunchButtonRules.Resync(LaunchButton.Play, GameActivity.Running));
        // A cancel while launching finds nothing once the monitor has moved on to only watching.
        Assert.True(LaunchButtonRules.CancelFindsNothing(LaunchButton.Launching, GameActivity.Watching));
        Assert.False(LaunchButtonRules.CancelFindsNothing(LaunchButton.Launching, GameActivity.Launching));
    }

    [Fact]
    public void Primary_press_is_swallowed_while_settling_or_when_held_from_before_the_change()
    {
        Assert.Null(LaunchButtonRules.RejectPrimaryActivation(5000, 0, 0));
        // A press is swallowed if it began before the last change (900 before 1000) or comes
        // within 400 of that change (1399 is rejected, 1400 passes).
        Assert.Equal("button still held", LaunchButtonRules.RejectPrimaryActivation(5000, 1000, 900));
        Assert.Equal("state just changed", LaunchButtonRules.RejectPrimaryActivation(1399, 1000, 0));
        Assert.Null(LaunchButtonRules.RejectPrimaryActivation(1400, 1000, 1100));
    }

    [Fact]
    public void Cancel_routes_to_the_running_monitor_then_a_live_session_else_nothing()
    {
        // A running monitor takes the cancel whatever else is set; in the other cases shown, a
        // session is ended directly only with the second flag false and the third true.
        Assert.Equal(CancelRoute.EvaluateNow, LaunchSession.RouteCancel(true, true, false));
        Assert.Equal(CancelRoute.EndDirectly, LaunchSession.RouteCancel(false, false, true));
        Assert.Equal(CancelRoute.Nothing, LaunchSession.RouteCancel(false, true, true));
        Assert.Equal(CancelRoute.Nothing, LaunchSession.RouteCancel(false, false, false));
    }

    [Fact]
    public void Session_goes_launching_started_then_ended_with_a_post_cancel_watch()
    {
        var session = new LaunchSession();
        session.Begin();
        Assert.Equal(GameActivity.Launching, session.ActivityFor(true, true, false));
        // The first find of pid 42 moves the session to Started; a second find of the same pid
        // reports nothing new.
        Assert.True(session.TryFind(42, out _));
        Assert.False(session.TryFind(42, out _));
        Assert.Equal(GameActivity.Started, session.ActivityFor(true, true, false));
        // Cancelling with a close yields a close request once for each pid.
        Assert.NotNull(session.CancelWithClose(42));
        Assert.Null(session.CancelWithClose(42));

        // End returns a summary naming the found pid, and only the first End does.
        Assert.Contains("pid=42", session.End(LaunchSession.Cancelled));
        Assert.Null(session.End(LaunchSession.Cancelled));
        // After End there is nothing left to close.
        Assert.Null(session.CancelWithClose(7));
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0);
        // The watch starts once; a second start is refused.
        Assert.NotNull(session.StartPostCancelWatch(false, t0, "Game"));
        Assert.Null(session.StartPostCancelWatch(false, t0, "Game"));
        Assert.Equal(GameActivity.Watching, session.ActivityFor(true, true, true));
        // 29 seconds is still inside PostCancelWindow.
        Assert.False(session.WatchElapsed(t0.AddSeconds(29)));
        Assert.True(session.WatchElapsed(t0 + LaunchSession.PostCancelWindow));
    }

    [Fact]
    public void A_game_appearing_during_the_watch_is_closed_once()
    {
        var session = new LaunchSession();
        session.Begin();
        session.End(LaunchSession.Cancelled);
        session.StartPostCancelWatch(false, DateTime.Now, "Game");
        // A pid that shows up during the watch is asked to close the first time it is matched, and
        // not again.
        Assert.True(session.MatchDuringWatch(9).Value.RequestClose);
        Assert.False(session.MatchDuringWatch(9).Value.RequestClose);
    }
}

// The monitor's own steps: the pick among what the launch started, the re-search after an early exit.
public class GameMonitorStepTests
{
    [Fact]
    public void The_started_launcher_gives_way_to_its_game_child_never_a_helper_and_the_game_exe_to_its_window()
    {
        var roots = new[] { @"D:\Games\Foo" };
        var helper = new GameProcessChoice.Child(2, "crashpad_handler", 9000, 0);
        var game = new GameProcessChoice.Child(3, "Foo", 500, 0, InFolder: true);
        // A launcher outside the roots gives way to its in-folder child, never to the helper.
        Assert.Equal(3, GameMonitor.PickFromStarted(1, @"C:\Launcher\run.exe", true, null, roots, new[] { helper, game }, TimeSpan.Zero, out _));
        // With only a helper child there is nothing to pick, and the result is -1.
        Assert.Equal(-1, GameMonitor.PickFromStarted(1, @"C:\Launcher\run.exe", true, null, roots, new[] { helper }, TimeSpan.Zero, out _));
        // The started executable inside the roots is returned itself when the flag is true; with
        // the flag false and only a helper child, the result is -1.
        Assert.Equal(-1, GameMonitor.PickFromStarted(1, @"D:\Games\Foo\Foo.exe", false, null, roots, new[] { helper }, TimeSpan.Zero, out _));
        Assert.Equal(1, GameMonitor.PickFromStarted(1, @"D:\Games\Foo\Foo.exe", true, null, roots, new[] { helper }, TimeSpan.Zero, out _));
    }

    [Fact]
    public async Task A_launcher_that_exits_early_is_searched_past_until_the_game_appears_or_the_window_ends()
    {
        var session = new LaunchSession();
        session.Begin();
        session.TryFind(10, out _);
        var t = new DateTime(2026, 1, 1, 10, 0, 0);
        // The injected delay only moves the fake clock forward one second, so the window passes
        // without real waiting.
        Func<Task> tick = () => { t = t.AddSeconds(1); return Task.CompletedTask; };
        int polls = 0;

        // The poll returns -1 twice, then pid 11, which is returned.
        Assert.Equal(11, await GameMonitor.ResearchAsync(session, 10, () => ++polls < 3 ? -1 : 11, () => t, tick));
        // The session then accepts 11 as found, and its note names it.
        Assert.True(session.TryFind(11, out var ended));
        Assert.Contains("found pid=11", ended);

        polls = 0;
        Assert.Equal(-1, await GameMonitor.ResearchAsync(session, 11, () => { polls++; return -1; }, () => t, tick));
        // Each poll costs one fake second, so a window with no game polls once for each second of
        // ResearchWindow.
        Assert.Equal((int)LaunchSession.ResearchWindow.TotalSeconds, polls);
        // The session leaves research mode once the window ends.
        Assert.False(session.Researching);
    }
}

// The exit watch on the game's process.
public class ProcessExitWatchTests
{
    [Fact]
    public void Running_process_is_watched_through_Process_and_reads_exited_once_disposed()
    {
        var failures = new List<string>();
        var self = Process.GetCurrentProcess();
        // Opening a watch on the live current process succeeds through Process, with no failures
        // recorded.
        using var watch = ProcessExitWatch.Open(self, self.Id, failures, out bool alreadyExited);
        Assert.False(alreadyExited);
        Assert.Equal(ProcessExitWatch.ViaProcess, watch.Method);
        Assert.False(watch.HasExited);
        // Once disposed, the watch reads as exited; the using declaration disposes it a second
        // time at the end.
        watch.Dispose();
        Assert.True(watch.HasExited);
        Assert.Empty(failures);
    }

    [Fact]
    public void Process_that_already_ended_gives_no_watch()
    {
        // Runs dotnet --version to completion, so the process has already ended when the watch is
        // opened.
        using var done = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true });
        done.WaitForExit();
        // An ended process gives no watch and sets alreadyExited instead.
        Assert.Null(ProcessExitWatch.Open(done, done.Id, new List<string>(), out bool alreadyExited));
        Assert.True(alreadyExited);
    }
}
