/*
 * Builds a test window that drives an AnimationManager over the _player control. The Play, Skip
 * and Stop buttons forward to PlayQueue, SkipToEnd and Stop. Each player Tick refreshes the status
 * line from the manager's current index and idle flag, while the manager's ReachedIdle and
 * ClipAdvanced events are only logged. Closing the window detaches the tick handler, disposes the
 * manager and stops the player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Controls;
using SybeTix.Deki;
using SybeTix.Util;

namespace SybeTix
{
    /// <summary>
    /// Exercises <see cref="AnimationManager"/> against
    /// deki_greeting.json: queued playback, the idle hold, skip and stop.
    /// </summary>
    public partial class DekiSequenceTestWindow : Window
    {
        private const string ClipRelativePath = "Resources\\Deki\\deki_greeting.json";

        // The window lives inside the UIController subproject, so a
        // project-root relative path would land on the wrong file.
        private static readonly string ClipPath = Path.Combine(
            AppContext.BaseDirectory, ClipRelativePath);

        private readonly AnimationManager _manager;

        public DekiSequenceTestWindow()
        {
            InitializeComponent();

            _manager = new AnimationManager(_player);
            _manager.ReachedIdle += () =>
                Logger.Instance.Log("[DekiSeqTest] ReachedIdle");
            _manager.ClipAdvanced += index =>
                Logger.Instance.Log($"[DekiSeqTest] ClipAdvanced -> {index}");

            _player.Tick += OnTick;
            Closed += OnClosed;
        }

        private void OnTick(object sender, double t)
        {
            // t is the time value the player passes with each tick, shown to two decimals. The
            // index and idle flag are read at that same moment.
            _status.Text = $"clip={_manager.CurrentIndex}   t={t:F2}s   idle={_manager.IsIdle}";
        }

        private void OnPlayQueue(object sender, RoutedEventArgs e)
        {
            // Each press builds a fresh one-item list with a new DekiClip from the same file.
            _manager.PlayQueue(new List<DekiClip> { new DekiClip(ClipPath) });
        }

        private void OnSkip(object sender, RoutedEventArgs e)
        {
            _manager.SkipToEnd();
        }

        private void OnStop(object sender, RoutedEventArgs e)
        {
            _manager.Stop();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            _player.Tick -= OnTick;
            _manager.Dispose();
            _player.Stop();
        }
    }
}
