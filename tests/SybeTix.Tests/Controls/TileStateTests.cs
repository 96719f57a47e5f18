using SybeTix.Controls;
using Xunit;

namespace SybeTix.Tests.Controls;

// What a tile and the launch chrome show: the badge rule and the launch sequence.
public class TileStateTests
{
    [Fact]
    public void Badge_shows_only_when_set_and_no_operation_is_shown()
    {
        // The first argument is nullable, and null counts as not set.
        Assert.True(GameTileBadge.Visible(true, false));
        Assert.False(GameTileBadge.Visible(true, true));
        Assert.False(GameTileBadge.Visible(null, false));
    }

    [Fact]
    public void Launch_hides_details_and_a_visible_exit_reverses_at_once()
    {
        var s = new LaunchChromeState();
        s.Launch();
        Assert.Equal(LaunchChromeState.Hidden, s.DetailOpacity);
        // True means the reverse runs at once, so a later HostBecameVisible has nothing pending.
        Assert.True(s.GameExited(hostVisible: true));
        Assert.False(s.HostBecameVisible());
        // Details show again only after the reverse has run, not at exit.
        s.ReverseRan();
        Assert.Equal(LaunchChromeState.Shown, s.DetailOpacity);
    }

    [Fact]
    public void Exit_while_hidden_reverses_once_when_the_host_comes_back()
    {
        var s = new LaunchChromeState();
        // With the host hidden the reverse is deferred. Only the first HostBecameVisible reports
        // it.
        Assert.False(s.GameExited(hostVisible: false));
        Assert.True(s.ReversePending);
        Assert.True(s.HostBecameVisible());
        Assert.False(s.HostBecameVisible());
    }

    [Fact]
    public void Entrance_blocks_play_until_the_reveal_settles_or_is_stopped()
    {
        var s = new LaunchChromeState();
        s.PrepareEntrance();
        s.BeginReveal();
        Assert.False(s.PlayButtonUsable);
        // StopReveal reports true only the first time.
        Assert.True(s.StopReveal());
        Assert.True(s.PlayButtonUsable);
        Assert.False(s.StopReveal());
    }
}
