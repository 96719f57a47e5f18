using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Services
{
    /// <summary>
    /// Holds the latest transient Steam install/update state per game, outside the persisted
    /// <see cref="SybeTix.Models.UnifiedGameItem"/>. Game tiles bind to the per-game view-model this returns.
    /// </summary>
    public sealed class SteamUpdateStateStore
    {
        private static readonly Lazy<SteamUpdateStateStore> _instance =
            new Lazy<SteamUpdateStateStore>(() => new SteamUpdateStateStore());
        public static SteamUpdateStateStore Instance => _instance.Value;

        private readonly Dictionary<string, GameUpdateStateVm> _vms =
            new Dictionary<string, GameUpdateStateVm>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();

        private SteamUpdateStateStore() { }

        /// <summary>The (stable) state view-model for a game, creating it on first request.</summary>
        public GameUpdateStateVm GetOrCreate(string gameId)
        {
            // A null id maps to the empty-string key, so every null caller shares one view-model.
            var key = gameId ?? string.Empty;
            lock (_lock)
            {
                // Created and returned under one lock, so each id always gets the same instance
                // and tile bindings stay attached to it.
                if (!_vms.TryGetValue(key, out var vm)) { vm = new GameUpdateStateVm(key); _vms[key] = vm; }
                return vm;
            }
        }

        /// <summary>Wire a watcher's state-change event to the store and replay its current snapshot.</summary>
        public void Attach(SteamUpdateWatcher watcher)
        {
            // Removing before adding stops a second Attach on the same watcher from applying every
            // change twice.
            watcher.GameUpdateStateChanged -= OnChanged;
            watcher.GameUpdateStateChanged += OnChanged;
            // Replays states broadcast before Attach so tiles show the current status at once.
            foreach (var s in watcher.Snapshot())
                OnChanged(s);
        }

        /// <summary>Marshal to the UI thread (the view-model raises PropertyChanged, which tile bindings consume) and apply.</summary>
        private void OnChanged(SteamGameUpdateStatus status)
        {
            // With no Application, for example in tests, the change is applied on the calling
            // thread.
            var disp = Application.Current?.Dispatcher;
            if (disp != null && !disp.CheckAccess())
            {
                // BeginInvoke queues the change without blocking the watcher thread; changes from
                // one thread run in the order they were queued.
                disp.BeginInvoke(new Action(() => GetOrCreate(status.AppId).Apply(status)));
                return;
            }
            GetOrCreate(status.AppId).Apply(status);
        }
    }

    /// <summary>
    /// Per-game observable view model for the transient Steam state — the tile binds its badge and PLAY button to this.
    /// </summary>
    public sealed class GameUpdateStateVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string GameId { get; }
        public GameUpdateStateVm(string gameId) { GameId = gameId; }

        private GameUpdateState _state;
        /// <summary>
        /// The default value is the enum's first member until Apply runs; badge and label follow
        /// from it.
        /// </summary>
        public GameUpdateState State => _state;

        private long? _bytes;
        public long? BytesToDownload => _bytes;

        // ---- Binding computed for XAML ----
        /// <summary>Launchability derives from state so the PLAY button disables while busy or blocked.</summary>
        public bool IsLaunchable => _state != GameUpdateState.Installing && _state != GameUpdateState.Updating
                                    && _state != GameUpdateState.NeedsRepair && _state != GameUpdateState.UpdateRequired;
        /// <summary>Badge shown on any non-idle state.</summary>
        public bool IsBadgeVisible => _state != GameUpdateState.UpToDate;
        /// <summary>Progress bar is indeterminate while installing or updating.</summary>
        public bool IsIndeterminate => _state == GameUpdateState.Installing || _state == GameUpdateState.Updating;
        /// <summary>
        /// Computed on each read, so a language change shows up at the next PropertyChanged or
        /// rebind.
        /// </summary>
        public string BadgeText => BuildText();
        /// <summary>PLAY-button label derived from the current state.</summary>
        public string PlayButtonLabel
        {
            get
            {
                switch (_state)
                {
                    case GameUpdateState.Installing: return Up("game_btn_installing", "Installing");
                    case GameUpdateState.Updating: return Up("game_btn_updating", "Updating");
                    case GameUpdateState.UpdateRequired: return Up("game_btn_update", "Update");
                    default: return Up("play", "Play");
                }
            }
        }

        /// <summary>Live-resolved localized UPPERCASE play label — consulted on every read.</summary>
        private static string Up(string key, string fallback)
            => (LocalizationManager.GetString(key) ?? fallback).ToUpper();

        internal void Apply(SteamGameUpdateStatus status)
        {
            // Both fields are set before any notification, so handlers read a consistent state and
            // size.
            _state = status.State;
            _bytes = status.BytesToDownload;
            Raise("State");
            Raise("BytesToDownload");
            // Derived properties have no setters, so each one must be raised here by hand or its
            // bindings go stale.
            Raise("IsLaunchable");
            Raise("IsBadgeVisible");
            Raise("IsIndeterminate");
            Raise("BadgeText");
            Raise("PlayButtonLabel");
        }

        private void Raise(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        /// <summary>Live-resolved badge string — every read consults the localization store.</summary>
        private string BuildText()
        {
            string L(string key, string fallback) => LocalizationManager.GetString(key) ?? fallback;
            // The size is added only for a positive byte count, and only Installing and Updating
            // show it; null or 0 shows the label alone.
            string size = _bytes.HasValue && _bytes.Value > 0
                ? " · " + FormatSize(_bytes.Value)
                : string.Empty;
            switch (_state)
            {
                case GameUpdateState.Installing:
                    return L("game_state_installing", "Installing") + size;
                case GameUpdateState.Updating:
                    return L("game_state_updating", "Updating") + size;
                case GameUpdateState.UpdateRequired:
                    return L("game_state_update_available", "Update available");
                case GameUpdateState.Queued:
                    return L("game_state_queued", "Queued");
                case GameUpdateState.Paused:
                    return L("game_state_paused", "Paused");
                case GameUpdateState.NeedsRepair:
                    return L("game_state_needs_repair", "Needs repair");
                case GameUpdateState.Uninstalling:
                    return L("game_state_uninstalling", "Uninstalling");
                default:
                    return string.Empty;
            }
        }

        private static string FormatSize(long bytes)
        {
            const double MB = 1024.0 * 1024, GB = 1024.0 * 1024 * 1024;
            // Uses binary units, e.g. 1610612736 bytes becomes "1.5 GB" and 1536 becomes "2 KB";
            // the decimal separator follows the current culture.
            if (bytes >= GB) return (bytes / GB).ToString("0.0") + " GB";
            if (bytes >= MB) return (bytes / MB).ToString("0.0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0") + " KB";
            return bytes + " B";
        }
    }
}
