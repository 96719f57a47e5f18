/*
 * Shows the artwork options for one app (local image, online search, restore icon) and applies the
 * choice to that app's tile image. Rows live in both Options, which the view binds to, and _items,
 * the list that keyboard or controller navigation walks. Picking an image writes its bytes to a
 * temp file in the image cache, checks that it decodes, then replaces the app's earlier cached
 * images and stores the new relative path on the app. The _applying flag is set for the whole
 * local-file apply; while it is set, navigation, actions and clicks are ignored.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ObdaVel.Notifications;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Processes;
using SybeTix.Util;

namespace SybeTix.Controls
{
    using App = SybeTix.Models.App;
    /// <summary>
    /// One selectable row; Id picks the branch in Activate, and IsSelected and StateText raise
    /// PropertyChanged so the bound view updates.
    /// </summary>
    public sealed class AppOptionRow : INavigableItem, INotifyPropertyChanged
    {
        public string Id { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public bool ShowState { get; init; }
        private string _stateText = string.Empty;
        public string StateText { get => _stateText; set { _stateText = value; Notify(); } }
        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(); } }
        public void SetSelected(bool selected) => IsSelected = selected;
        public void FocusItem() { }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills p with the calling property's name, so the setters need not pass
        /// it.
        /// </summary>
        private void Notify([CallerMemberName] string p = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    public partial class AppArtworkOverlay : UserControl, INavigationZone, INotifyPropertyChanged
    {
        public ObservableCollection<AppOptionRow> Options { get; } = new();

        /// <summary>
        /// Holds the same rows as Options in the same order, so an index here is also an index into
        /// Options.
        /// </summary>
        private readonly List<INavigableItem> _items = new();
        private readonly App _app;
        private readonly Action? _onApplied;
        private readonly INavigationZone? _anchor;
        private int _currentIndex;
        /// <summary>
        /// Set while a local file is being read and applied; on success it is never cleared,
        /// because the overlay is being closed.
        /// </summary>
        private bool _applying;

        public IVistaNavegable? Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        public string BusyLabel { get; }

        public AppArtworkOverlay(App app, Action? onApplied = null, INavigationZone? anchor = null)
        {
            InitializeComponent();
            DataContext = this;

            _app = app;
            _onApplied = onApplied;
            _anchor = anchor;
            BusyLabel = LocalizationManager.GetString("appart_applying") ?? "Applying…";

            appArtTitleText.Text = app.DisplayTitle;
            appArtSubtitleText.Text = LocalizationManager.GetString("appopts_change_artwork") ?? "Change artwork";

            Options.Add(new AppOptionRow { Id = "local",   Label = LocalizationManager.GetString("appart_use_local")      ?? "Use local image" });
            Options.Add(new AppOptionRow { Id = "online",  Label = LocalizationManager.GetString("appart_search_online")   ?? "Search online" });
            Options.Add(new AppOptionRow { Id = "restore", Label = LocalizationManager.GetString("appart_restore_icon")    ?? "Restore icon" });
            // After this, _items has exactly three entries, which bounds every index used below.
            foreach (var r in Options) _items.Add(r);
        }

        public void FocusFirst() => UpdateSelection(0);

        /// <summary>
        /// Moves only vertically and never wraps: Up at row 0 or Down at row 2 returns false and
        /// keeps the selection.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            if (_applying) return false;
            int next = _currentIndex;
            if (direction == Direction.Up && _currentIndex > 0) next--;
            else if (direction == Direction.Down && _currentIndex < _items.Count - 1) next++;
            else return false;
            UpdateSelection(next);
            return true;
        }

        public void ClearSelection() { foreach (var it in _items) it.IsSelected = false; }

        public List<ContextualAction> GetAvailableActions()
        {
            // Returning no actions while applying leaves nothing for HandleAction to match.
            if (_applying) return new List<ContextualAction>();
            return new List<ContextualAction>
            {
                new() { InputButton = UIAction.B, Label = LocalizationManager.GetString("done"),   Callback = () => Close() },
                new() { InputButton = UIAction.A, Label = LocalizationManager.GetString("select"), Callback = () => ActivateCurrent() }
            };
        }

        public void HandleAction(UIAction inputButton)
        {
            if (_applying) return;
            // Rebuilds the action list and runs the callback whose button matches; an unmatched
            // button does nothing.
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;
            if (_currentIndex >= 0 && _currentIndex < _items.Count) _items[_currentIndex].IsSelected = false;
            // Clamps into range, e.g. index 5 with 3 rows becomes 2, and a negative index becomes
            // 0.
            _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));
            _items[_currentIndex].IsSelected = true;
        }

        private void Close() => MainWindow.Instance.HideOverlay();

        private void ActivateCurrent()
        {
            if (_applying) return;
            if (_currentIndex < 0 || _currentIndex >= _items.Count) return;
            Activate((AppOptionRow)_items[_currentIndex]);
        }

        private void Activate(AppOptionRow row)
        {
            switch (row.Id)
            {
                case "local":   OpenFileBrowser(); break;
                case "online":  OpenOnlineSearch(); break;
                case "restore": RestoreIcon(); break;
            }
        }

        private void OpenOnlineSearch()
        {
            // The picker gets ApplyArtworkBytesAsync as its callback and the same anchor, so
            // online results go through the same apply path as local files.
            var picker = new ArtworkPickerOverlay(_app.DisplayTitle, "grid",
                (bytes, ext) => ApplyArtworkBytesAsync(bytes, ext), null, _anchor);
            MainWindow.Instance.ShowOverlay(picker, replaceStack: false);
            NavigationManager.Instance.PushOverlay(picker);
        }

        private void OpenFileBrowser()
        {
            var browser = new FileBrowserOverlay(new[] { ".png", ".jpg", ".jpeg", ".bmp" },
                titleKey: "options_browse_image_title", isPickerMode: true);
            // The returned task is discarded; ApplyLocalFileAsync logs and handles its own
            // failures.
            browser.OnFileSelected = path => _ = ApplyLocalFileAsync(path, browser);
            MainWindow.Instance.ShowOverlay(browser, replaceStack: false);
            NavigationManager.Instance.PushOverlay(browser);
        }

        private async Task ApplyLocalFileAsync(string filePath, FileBrowserOverlay browser)
        {
            // A second selection while one is still running is ignored.
            if (_applying) return;
            _applying = true;
            browser.SetBusy(true);
            busyOverlay.Visibility = Visibility.Visible;
            // Refreshing actions here makes the bar pick up the empty list GetAvailableActions
            // returns while applying.
            NavigationManager.Instance.RefreshActions();

            byte[]? bytes = null;
            // A read failure leaves bytes null, which leads to the failure toast below instead of
            // an apply attempt.
            try { bytes = await File.ReadAllBytesAsync(filePath); }
            catch (Exception ex) { Logger.Instance.LogError($"[AppArtworkOverlay] read '{filePath}': {ex.Message}"); }

            bool ok = false;
            if (bytes == null)
            {
                ToastManager.Show(LocalizationManager.GetString("appart_failed_title") ?? "Couldn't apply artwork",
                    LocalizationManager.GetString("appart_failed_body") ?? "That image couldn't be used. Try another file.");
            }
            else
            {
                ok = await ApplyArtworkBytesAsync(bytes, Path.GetExtension(filePath));
            }

            if (ok)
            {
                MainWindow.Instance.HideOverlaysToAnchor(_anchor);
            }
            else
            {
                // Only the failure path restores the busy state, so the user can pick another file
                // from the still-open browser.
                _applying = false;
                busyOverlay.Visibility = Visibility.Collapsed;
                browser.SetBusy(false);
                NavigationManager.Instance.RefreshActions();
            }
        }

        /// <summary>
        /// Returns true when the image is stored and the app is saved. On any exception it logs,
        /// removes a leftover temp file, shows the failure toast and returns false.
        /// </summary>
        private async Task<bool> ApplyArtworkBytesAsync(byte[] bytes, string? ext)
        {
            string? tempPath = null;
            try
            {
                if (bytes == null || bytes.Length == 0) throw new IOException("empty image bytes");
                string dir = AppPaths.ImageCacheDir;
                // A missing extension falls back to .jpg for the final file name.
                if (string.IsNullOrEmpty(ext)) ext = ".jpg";
                var ts = DateTime.Now.ToString("yyyyMMddHHmmss");
                // The timestamp is to the second, so the temp and final names share it, e.g.
                // app_7_<ts>.tmp becomes app_7_<ts>.png.
                tempPath = Path.Combine(dir, $"app_{_app.Id}_{ts}.tmp");
                await File.WriteAllBytesAsync(tempPath, bytes);
                // Validation runs before any old file is deleted, so an undecodable image leaves
                // the current artwork in place.
                ValidateDecodable(tempPath);

                string newPath = Path.Combine(dir, $"app_{_app.Id}_{ts}{ext}");
                // The underscore after the Id keeps app 7's pattern from matching app 70's files;
                // the temp file also matches and is skipped.
                foreach (var old in Directory.GetFiles(dir, $"app_{_app.Id}_*"))
                {
                    if (string.Equals(old, tempPath, StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Delete(old); } catch (Exception ex) { Logger.Instance.LogError($"[AppArtworkOverlay] del old '{old}': {ex.Message}"); }
                }
                File.Move(tempPath, newPath);
                // Clearing tempPath stops the catch block from deleting what is now the final
                // file.
                tempPath = null;

                // The app stores a path relative to the cache, not the absolute one.
                _app.TileImagePath = AppPaths.ToRelativeImagePath(newPath);
                DatabaseHelper.UpdateApp(_app);
                _onApplied?.Invoke();
                ToastManager.Show(LocalizationManager.GetString("appart_updated_title") ?? "Artwork updated",
                    LocalizationManager.GetString("appart_updated_body") ?? "The new artwork is now shown for this app.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[AppArtworkOverlay] ApplyArtworkBytesAsync failed: {ex.Message}");
                if (tempPath != null) { try { File.Delete(tempPath); } catch (Exception ex2) { Logger.Instance.LogError($"[AppArtworkOverlay] del temp '{tempPath}': {ex2.Message}"); } }
                ToastManager.Show(LocalizationManager.GetString("appart_failed_title") ?? "Couldn't apply artwork",
                    LocalizationManager.GetString("appart_failed_body") ?? "That image couldn't be used. Try another file.");
                return false;
            }
        }

        private void RestoreIcon()
        {
            string dir = AppPaths.ImageCacheDir;
            // Every cached image for this app is removed, whatever its extension.
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir, $"app_{_app.Id}_*"))
                    try { File.Delete(f); } catch (Exception ex) { Logger.Instance.LogError($"[AppArtworkOverlay] restore del '{f}': {ex.Message}"); }
            // A null TileImagePath is the state this method saves as the restored icon.
            _app.TileImagePath = null;
            DatabaseHelper.UpdateApp(_app);
            _onApplied?.Invoke();
            ToastManager.Show(LocalizationManager.GetString("appart_restored_title") ?? "Icon restored",
                LocalizationManager.GetString("appart_restored_body") ?? "This app is back to its original icon.");
            MainWindow.Instance.HideOverlaysToAnchor(_anchor);
        }

        /// <summary>
        /// Throws if the file can't be decoded as an image. OnLoad makes EndInit read the whole
        /// image at once, so the file is not held open afterwards and can be moved.
        /// DecodePixelWidth 64 keeps that decode small.
        /// </summary>
        private static void ValidateDecodable(string path)
        {
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.DecodePixelWidth = 64;
            bi.EndInit();
            bi.Freeze();
        }

        private void OptionItem_Click(object sender, RoutedEventArgs e)
        {
            if (_applying) return;
            // Each button's Tag carries its row's Id.
            if (sender is not System.Windows.Controls.Button b || b.Tag is not string id) return;
            var pair = Options.Select((r, i) => (r, i)).FirstOrDefault(t => t.r.Id == id);
            // When no Id matches, FirstOrDefault yields a default tuple whose row is null.
            if (pair.r == null) return;
            UpdateSelection(pair.i);
            Activate(pair.r);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Marks the first row directly; _currentIndex starts at 0, so it already agrees.
            if (_items.Count > 0) _items[0].IsSelected = true;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) { }
    }
}
