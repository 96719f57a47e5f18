/*
 * Shows a test window that loads an animation clip from the application directory into _player and
 * rewrites a status line on every player tick with time, speed, pause, loop, frame, duration and
 * markers. The buttons only change player properties or seek. Closing detaches the tick handler
 * and stops the player.
 */
using System.Windows;
using SybeTix.Controls;

namespace SybeTix;

public partial class LottieSeekTestWindow : Window
{
    private const string ClipRelativePath = "Resources\\Deki\\deki_hello.json";
    private static readonly string ClipPath =
        System.IO.Path.Combine(AppContext.BaseDirectory, ClipRelativePath);

    public LottieSeekTestWindow()
    {
        InitializeComponent();
        _player.Tick += OnPlayerTick;
        _player.Load(ClipPath);
        Closed += OnClosed;
    }

    private void OnPlayerTick(object? sender, double t)
    {
        // Frame is derived from seconds, e.g. t=2.5 at 30 fps gives 75, shown rounded by F0.
        var frame = t * _player.Fps;
        var markersText = _player.Markers.Count == 0
            ? "(sin markers)"
            : string.Join("   ", _player.Markers.Select(kv => $"{kv.Key}={kv.Value:F2}s"));

        _status.Text =
            $"t={t:F2}s   speed={_player.Speed:F2}×   paused={_player.IsPaused}   loop={_player.Loop}   " +
            $"frame={frame:F0}   dur={_player.Duration:F2}s\n" +
            $"markers: {markersText}";
    }

    private void On1x(object s, RoutedEventArgs e) => _player.Speed = 1.0;
    private void On3x(object s, RoutedEventArgs e) => _player.Speed = 3.0;
    private void OnHalf(object s, RoutedEventArgs e) => _player.Speed = 0.5;
    private void OnReverse(object s, RoutedEventArgs e) => _player.Speed = -1.0;
    private void OnTogglePause(object s, RoutedEventArgs e) => _player.IsPaused = !_player.IsPaused;
    private void OnSeekHalf(object s, RoutedEventArgs e) => _player.SeekTo(_player.Duration / 2);
    private void OnRestart(object s, RoutedEventArgs e) => _player.SeekTo(0);
    private void OnToggleLoop(object s, RoutedEventArgs e) => _player.Loop = !_player.Loop;

    private void OnClosed(object? sender, EventArgs e)
    {
        // Detaching first means no further tick writes to _status after the window has closed.
        _player.Tick -= OnPlayerTick;
        _player.Stop();
    }
}
