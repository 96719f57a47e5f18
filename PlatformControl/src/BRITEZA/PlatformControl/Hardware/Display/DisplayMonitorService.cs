using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BRITEZA.PlatformControl.Logging;

namespace BRITEZA.PlatformControl.Hardware.Display
{
    /// <summary>
    /// Periodically polls Windows for the connected displays, runs DisplayModeManager
    /// against each one to assemble a list of ScreenDevice records, and raises the
    /// appropriate events when topology or primary-display selection changes. The
    /// caller (the GUI layer) is responsible for actually invoking this on a timer
    /// and handling the events; this class is GUI- and P/Invoke-friendly but does not
    /// itself own a System.Windows.Forms.Timer.
    /// </summary>
    public class DisplayMonitorService
    {
        private string _tag = "DisplayMonitorService";

        /// <summary>
        /// Snapshot of the most recently detected set of connected displays. The full
        /// list. Includes the primary.
        /// </summary>
        public IReadOnlyList<ScreenDevice> ConnectedScreens { get; private set; } = Array.Empty<ScreenDevice>();

        /// <summary>
        /// The current primary: the screen the operating system is rendering the
        /// desktop on. Null if no display is currently active (this happens
        /// transiently during topology changes and on systems where Windows doesn't
        /// expose a primary display at all).
        /// </summary>
        public ScreenDevice Primary { get; private set; }

        /// <summary>
        /// Raised once per DetectChanges() call, after ConnectedScreens and Primary
        /// have been refreshed. Always raised, even if nothing changed, so that
        /// subscribers can rely on it as the universal "freshly polled" signal.
        /// </summary>
        public event Action Updated;

        /// <summary>
        /// Raised when the primary display changes. Parameter is the new primary
        /// </summary>
        public event Action<ScreenDevice> PrimaryChanged;

        /// <summary>
        /// Raised when a display that wasn't in the previous poll becomes active: a
        /// monitor is plugged in, an iGPU-driven internal panel becomes reachable,
        /// or an existing monitor wakes up after being asleep.
        /// </summary>
        public event Action<ScreenDevice> ScreenConnected;

        /// <summary>
        /// Raised when a display that was in the previous poll is now inactive: a
        /// monitor is unplugged, or an internal panel disappears.
        /// </summary>
        public event Action<ScreenDevice> ScreenDisconnected;

        /// <summary>
        /// Polls for changes and updates ConnectedScreens, Primary, fires the events,
        /// then raises Updated, regardless of whether
        /// anything changed. The caller decides how often to invoke this (e.g. via
        /// WinForms.Timer).
        /// </summary>
        public void DetectChanges()
        {
            // Take a snapshot of the topology right now. Displays without a current mode are left out.
            var current = new Dictionary<string, ScreenDevice>();
            foreach (Screen s in Screen.AllScreens)
            {
                // Screens with no device name have no key to track them by across polls, so they
                // are skipped.
                if (string.IsNullOrWhiteSpace(s.DeviceName))
                    continue;

                // A null mode means the display has no current mode, so it is not counted as
                // connected and may show up as a disconnect.
                NativeDisplayMode? mode = DisplayModeManager.GetCurrentMode(s.DeviceName);

                if (!mode.HasValue)
                    continue;

                var device = new ScreenDevice(s, mode.Value, s.DeviceName);
                // Keyed by DisplayPath; if two screens share a path, the later one wins and only
                // one connect event fires.
                current[device.DisplayPath] = device;
            }

            // Diff against the last snapshot to find connects and disconnects. Primary
            // changes are detected separately because they don't always correspond to
            // topology changes (e.g. user toggles primary in Display Settings without
            // adding/removing anything).
            foreach (KeyValuePair<string, ScreenDevice> kvp in current)
            {
                // Connect events fire before disconnect events, and both fire before
                // ConnectedScreens and Primary are updated, so handlers still see the previous
                // snapshot.
                if (!_previousScreens.ContainsKey(kvp.Key))
                {
                    PlatformLog.Log($"[{_tag}] - DetectChanges - ScreenConnected - {kvp.Value.SystemName}");
                    ScreenConnected?.Invoke(kvp.Value);
                }
            }

            foreach (KeyValuePair<string, ScreenDevice> kvp in _previousScreens)
            {
                if (!current.ContainsKey(kvp.Key))
                {
                    ScreenDisconnected?.Invoke(kvp.Value);
                }
            }

            // Commit the new state.
            ConnectedScreens = current.Values.ToList();
            // Null when no current screen reports itself as primary.
            Primary = current.Values.FirstOrDefault(s => s.IsPrimary);

            // A primary that vanishes, leaving Primary null, raises no event, but its path is
            // still cleared below. The next primary that appears therefore counts as a change and
            // fires PrimaryChanged.
            if (Primary?.DisplayPath != _previousPrimaryPath && Primary != null)
            {
                PrimaryChanged?.Invoke(Primary);
            }

            if (Primary != null)
            {
                // This is logged on every poll that has a primary, not only when the primary
                // changes.
                PlatformLog.Log($"[{_tag}] - DetectChanges - ScreenConnected - Primary set");
            }

            // Previous state is committed only after all events fire, so an exception in a handler
            // leaves it unchanged and the same events fire again on the next poll.
            _previousScreens = current;
            _previousPrimaryPath = Primary?.DisplayPath;

            // Raised last, after the previous-state fields are updated, so Updated handlers see a
            // consistent snapshot.
            Updated?.Invoke();
        }

        /// <summary>Manual poke, useful when you know something changed (e.g. after a mode switch you initiated yourself) and don't want to wait for the next timer tick.</summary>
        public void Refresh() => DetectChanges();

        // State carried across DetectChanges() calls, keyed by DisplayPath.
        private Dictionary<string, ScreenDevice> _previousScreens = new Dictionary<string, ScreenDevice>();
        /// <summary>
        /// Null before the first poll, so the first poll that finds a primary always raises
        /// PrimaryChanged.
        /// </summary>
        private string _previousPrimaryPath;
    }
}
