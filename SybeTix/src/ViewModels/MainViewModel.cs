using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SybeTix.Models;
using SybeTix.Services;
using SybeTix.Settings;
using SybeTix.Util;

namespace SybeTix.ViewModels
{
    /// <summary>
    /// The home view's model: the recent games row and the background taken from the hovered
    /// game's hero art. The last row shown is also published app-wide (RecentGamesSnapshot), for
    /// the services that work ahead on recent games.
    /// </summary>
    public partial class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// A copy of the recent row as last shown; replaced whole, so other threads can read it.
        /// </summary>
        public static IReadOnlyList<Game> RecentGamesSnapshot { get; private set; } = Array.Empty<Game>();

        /// <summary>Raised once InitializeAsync has loaded a fresh recent row.</summary>
        public static event Action<IReadOnlyList<Game>> RecentGamesPublished;

        private ImageSource _backgroundImage;
        public ImageSource BackgroundImage
        {
            get => _backgroundImage;
            private set { _backgroundImage = value; OnPropertyChanged(nameof(BackgroundImage)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public MainViewModel()
        {
            RecentGames.CollectionChanged += (_, _) => RecentGamesSnapshot = RecentGames.ToList();
            // A download starting or ending recomposes the row (raised on the UI thread); a
            // library scan, the boot scan among them, reads the recent games again.
            ProvisionalInstallStore.Instance.Changed += OnDownloadsChanged;
            GameLibraryOrchestrator.Instance.LibraryChanged += OnLibraryChanged;
        }

        private void OnDownloadsChanged() => ComposeRow();

        private void OnLibraryChanged()
            => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => _ = InitializeAsync()));

        /// <summary>Called when the home view unloads.</summary>
        public void Dispose()
        {
            ProvisionalInstallStore.Instance.Changed -= OnDownloadsChanged;
            GameLibraryOrchestrator.Instance.LibraryChanged -= OnLibraryChanged;
        }

        /// <summary>
        /// Loads the recent games off the UI thread, composes the row on it and publishes it.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                var games = await Task.Run(ReadRecents);
                ShowRecents(games);
                Logger.Instance.Log($"[MainViewModel] recent games: {RecentGames.Count}");
                RecentGamesPublished?.Invoke(RecentGamesSnapshot);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[MainViewModel] InitializeAsync failed: {ex.Message}");
            }
        }

        /// <summary>Clears the selected flag of every recent game.</summary>
        public void CleanGameSelection()
        {
            foreach (var game in RecentGames)
                game.IsSelected = false;
        }

        /// <summary>
        /// Shows <paramref name="imagePath"/> as the background; a missing or unreadable file
        /// clears it, and so does a picture picked in the settings (MainWindow shows that one).
        /// </summary>
        public void UpdateBackgroundImage(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)
                || BackgroundLibrary.Resolve(SettingsManager.Settings?.Background) != null)
            {
                BackgroundImage = null;
                return;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(imagePath, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                BackgroundImage = image;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[MainViewModel] background '{imagePath}' failed: {ex.Message}");
                BackgroundImage = null;
            }
        }
    }
}
