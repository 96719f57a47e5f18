using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Settings;
using SybeTix.Theming;
using SybeTix.Util;

namespace SybeTix.ViewModels
{
    /// <summary>
    /// The settings screen's model: the option lists of the customization pane (theme,
    /// background, boot video) and the boot-preview pause/resume requests it listens to.
    /// </summary>
    public class SettingsViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<ComboOption> ThemeOptions { get; } = new ObservableCollection<ComboOption>();
        public ObservableCollection<ComboOption> BackgroundOptions { get; } = new ObservableCollection<ComboOption>();
        public ObservableCollection<ComboOption> BootVideoOptions { get; } = new ObservableCollection<ComboOption>();

        private ComboOption _themeSelected;
        public ComboOption ThemeSelected
        {
            get => _themeSelected;
            set { _themeSelected = value; OnPropertyChanged(nameof(ThemeSelected)); }
        }

        private ComboOption _backgroundSelected;
        public ComboOption BackgroundSelected
        {
            get => _backgroundSelected;
            set { _backgroundSelected = value; OnPropertyChanged(nameof(BackgroundSelected)); }
        }

        /// <summary>The boot video picked; an empty Id is the built-in video.</summary>
        private ComboOption _bootVideoSelected;
        public ComboOption BootVideoSelected
        {
            get => _bootVideoSelected;
            set { _bootVideoSelected = value; OnPropertyChanged(nameof(BootVideoSelected)); }
        }

        /// <summary>Asks the customization pane to stop its boot preview (an overlay covers it).</summary>
        public event Action BootPreviewPauseRequested;
        /// <summary>Asks the customization pane to start its boot preview again.</summary>
        public event Action BootPreviewResumeRequested;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>Raised by SettingsView while an overlay covers the screen, and when the last one closes.</summary>
        public void PauseBootPreview() => BootPreviewPauseRequested?.Invoke();
        public void ResumeBootPreview() => BootPreviewResumeRequested?.Invoke();

        /// <summary>The themes ThemeManager offers; the one in force is selected.</summary>
        public void RefreshThemeOptions()
        {
            ThemeOptions.Clear();
            foreach (var theme in ThemeManager.Themes)
                ThemeOptions.Add(new ComboOption { Id = theme.Id, Texto = LocalizationManager.GetString("theme_" + theme.Id) ?? theme.DisplayName });
            ThemeSelected = ThemeOptions.FirstOrDefault(o => o.Id == ThemeManager.Current.Id) ?? ThemeOptions[0];
        }

        /// <summary>The game's own art ("dynamic") and the pictures in the managed folder; the saved one is selected.</summary>
        public async Task RefreshBackgroundOptionsAsync()
        {
            var files = await Task.Run(() => SafeList(BackgroundLibrary.EnumerateManagedImages));
            var keep = SettingsManager.Settings?.Background;
            BackgroundOptions.Clear();
            BackgroundOptions.Add(new ComboOption { Id = "dynamic", Texto = LocalizationManager.GetString("background_dynamic") ?? "Game art" });
            foreach (var file in files)
                BackgroundOptions.Add(new ComboOption { Id = Path.GetFileName(file), Texto = Path.GetFileNameWithoutExtension(file) });
            BackgroundSelected = BackgroundOptions.FirstOrDefault(o => o.Id == keep) ?? BackgroundOptions[0];
        }

        /// <summary>The built-in video (empty Id) and the videos in the managed folder; the saved one is selected.</summary>
        public async Task RefreshBootVideoOptionsAsync()
        {
            var files = await Task.Run(() => SafeList(BootVideoLibrary.EnumerateManagedVideos));
            var keep = SettingsManager.Settings?.BootVideo;
            BootVideoOptions.Clear();
            BootVideoOptions.Add(new ComboOption { Id = string.Empty, Texto = LocalizationManager.GetString("boot_video_builtin") ?? "Built-in" });
            foreach (var file in files)
                BootVideoOptions.Add(new ComboOption { Id = Path.GetFileName(file), Texto = Path.GetFileNameWithoutExtension(file) });
            BootVideoSelected = BootVideoOptions.FirstOrDefault(o => o.Id == keep) ?? BootVideoOptions[0];
        }

        private static List<string> SafeList(Func<List<string>> list)
        {
            try { return list(); }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[SettingsViewModel] listing failed: {ex.Message}");
                return new List<string>();
            }
        }
    }
}
