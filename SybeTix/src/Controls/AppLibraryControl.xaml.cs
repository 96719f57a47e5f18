/*
 * Shows the app library as a grid of square tiles, six to a row, with an "Add app" tile always
 * first and the apps from the database after it in a fixed order. _items mirrors AppContainer's
 * children in the same order, and _currentIndex into it is the selection that controller input,
 * clicks and the action bar all use. Launching an app, or adding apps through the picker, sets
 * _focusFirstAppNext so that the next rebuild selects the first app instead of the add tile.
 * Options for an app open in AppOptionsOverlay, whose callbacks reload the list from the database.
 */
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
using SybeTix.Sound;
using SybeTix.Util;
using SybeTix.Views;

namespace SybeTix.Controls
{
    using App = SybeTix.Models.App;
    public partial class AppLibraryControl : UserControl, INavigationZone
    {
        private int _currentIndex = 0;
        /// <summary>
        /// Must match the grid's column count, because Up and Down step by this amount.
        /// </summary>
        private const int ItemsPerRow = 6;
        /// <summary>
        /// Index 1 is the first app after the add tile.
        /// </summary>
        private bool _focusFirstAppNext;

        public IVistaNavegable? Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        private readonly List<INavigableItem> _items = new();
        private readonly List<App> _apps = new();

        public AppLibraryControl()
        {
            InitializeComponent();
            // The event is raised on the GameTile type itself, so this control also hears clicks
            // from tiles it does not own; the handler filters them, and Unloaded unsubscribes.
            GameTile.AppItemClicked += OnAppTileClicked;
        }

        public void LoadFromDb()
        {
            _apps.Clear();
            try
            {
                // If the query throws, the list stays empty and the grid shows only the add tile.
                _apps.AddRange(DatabaseHelper.GetApps());
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[AppLibraryControl] GetApps failed: {ex.Message}");
            }
            Rebuild();
        }

        private void SortApps()
        {
            // Launched apps come first, most recent launch first; never-launched apps follow,
            // newest DateAdded first, with a null DateAdded sorting as oldest. Ties fall back to
            // SortOrder ascending, then Id. Example: A launched earlier, B launched later, C never
            // launched gives B, A, C.
            _apps.Sort((a, b) =>
            {
                bool aLaunched = a.LastLaunched != null;
                bool bLaunched = b.LastLaunched != null;
                if (aLaunched != bLaunched) return aLaunched ? -1 : 1;
                if (aLaunched && bLaunched && a.LastLaunched != b.LastLaunched)
                    return b.LastLaunched!.Value.CompareTo(a.LastLaunched!.Value);
                if (!aLaunched && !bLaunched && a.DateAdded != b.DateAdded)
                    return (b.DateAdded ?? long.MinValue).CompareTo(a.DateAdded ?? long.MinValue);
                if (a.SortOrder != b.SortOrder) return a.SortOrder.CompareTo(b.SortOrder);
                return a.Id.CompareTo(b.Id);
            });
        }

        private void Rebuild()
        {
            SortApps();
            // The child list and _items are rebuilt together so their indices stay aligned.
            AppContainer.Children.Clear();
            _items.Clear();

            var add = GameTile.CreateAddAppTile(LocalizationManager.GetString("addapp_tile") ?? "Add app", GameTileStyle.Library);
            add.KeepSquare();
            AppContainer.Children.Add(add);
            _items.Add(add);

            foreach (var app in _apps)
            {
                var tile = new GameTile(app, GameTileStyle.Library);
                tile.KeepSquare();
                tile.OptionsRequested += Tile_OptionsRequested;
                AppContainer.Children.Add(tile);
                _items.Add(tile);
            }

            int target = 0;
            // The flag is used up only when at least one app exists; otherwise it waits for a
            // later rebuild.
            if (_focusFirstAppNext && _items.Count > 1)
            {
                target = 1;
                _focusFirstAppNext = false;
            }
            _currentIndex = Math.Max(0, Math.Min(target, _items.Count - 1));
            UpdateSelection(_currentIndex);
        }

        public void FocusFirst()
        {
            int target = 0;
            if (_focusFirstAppNext && _items.Count > 1)
            {
                target = 1;
                _focusFirstAppNext = false;
            }
            UpdateSelection(target);
        }

        public void RestoreFocus()
        {
            UpdateSelection(_currentIndex);
        }

        /// <summary>
        /// Left and Right wrap across the whole list, e.g. with 8 items Left from 0 goes to 7. Up
        /// from the first row returns false. Down clamps, e.g. 3 + 6 = 9 becomes 7, and still
        /// returns true.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            if (_items.Count == 0) return false;
            int newIndex = _currentIndex;

            if (direction == Direction.Left)
                newIndex = (_currentIndex - 1 + _items.Count) % _items.Count;
            else if (direction == Direction.Right)
                newIndex = (_currentIndex + 1) % _items.Count;
            else if (direction == Direction.Up)
            {
                if (_currentIndex < ItemsPerRow) return false;
                newIndex = Math.Max(0, _currentIndex - ItemsPerRow);
            }
            else if (direction == Direction.Down)
                newIndex = Math.Min(_items.Count - 1, _currentIndex + ItemsPerRow);

            UpdateSelection(newIndex);
            return true;
        }

        public void ClearSelection()
        {
            foreach (var item in _items) item.IsSelected = false;
        }

        /// <summary>
        /// Makes this the active zone and selects the tile, then sends Start through
        /// NavigationManager, so options open through the same Start action a controller press
        /// uses.
        /// </summary>
        private void Tile_OptionsRequested(object? sender, GameTile tile)
        {
            int index = _items.IndexOf(tile);
            if (index < 0) return;
            NavigationManager.Instance.SetActiveZone(this);
            UpdateSelection(index);
            NavigationManager.Instance.HandleInput(UIAction.Start);
        }

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;
            _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));
            _items[_currentIndex].IsSelected = true;
            (_items[_currentIndex] as FrameworkElement)?.BringIntoView();
            // Skipped before load so the action bar is not refreshed for a control that is not yet
            // shown.
            if (IsLoaded) NavigationManager.Instance.RefreshActions();
        }

        private GameTile? CurrentTile =>
            _currentIndex >= 0 && _currentIndex < _items.Count ? _items[_currentIndex] as GameTile : null;

        public List<ContextualAction> GetAvailableActions()
        {
            var actions = new List<ContextualAction>
            {
                new() { InputButton = UIAction.B, Label = LocalizationManager.GetString("back"), Callback = Return },
                new() { InputButton = UIAction.A, Label = ActivateLabel(), Callback = ActivateCurrent }
            };

            var tile = CurrentTile;
            // The add tile and tiles without app data get no Options action; HasOptions lets every
            // app through.
            if (tile != null && !tile.IsAddAppTile && tile.AppData != null && HasOptions(tile.AppData))
            {
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.Start,
                    Label = LocalizationManager.GetString("context_menu") ?? "Options",
                    Callback = () => OpenAppOptions(tile.AppData!)
                });
            }

            return actions;
        }

        /// <summary>
        /// The A button reads "Add app" on the add tile and "Open" on any app tile.
        /// </summary>
        private string ActivateLabel()
        {
            var tile = CurrentTile;
            if (tile != null && tile.IsAddAppTile)
                return LocalizationManager.GetString("addapp_tile") ?? "Add app";
            return LocalizationManager.GetString("play") ?? "Open";
        }

        public void HandleAction(UIAction inputButton)
        {
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }

        private void OnAppTileClicked(GameTile tile)
        {
            // Ignores clicks on tiles that belong to another control.
            if (!AppContainer.Children.Contains(tile)) return;
            int clickedIndex = _items.IndexOf(tile);
            if (clickedIndex >= 0) UpdateSelection(clickedIndex);

            if (tile.IsAddAppTile)
            {
                OpenPicker();
                return;
            }

            if (tile.AppData != null) LaunchApp(tile.AppData);
        }

        private void ActivateCurrent()
        {
            var tile = CurrentTile;
            if (tile == null) return;

            if (tile.IsAddAppTile)
            {
                OpenPicker();
                return;
            }

            if (tile.AppData != null) LaunchApp(tile.AppData);
        }

        private void LaunchApp(App app)
        {
            SoundsManager.Play("click");
            // A false result covers both failed and deferred launches; both get the same toast.
            bool ok = AppLauncher.Launch(app);
            if (ok)
            {
                _focusFirstAppNext = true;
                // The rebuild re-sorts and selects index 1, the app that now sorts first.
                Rebuild();
            }
            else
            {
                Logger.Instance.Log($"[AppLibraryControl] Launch failed/deferred: '{app.DisplayTitle}' kind:{app.LaunchKind}");
                ToastManager.Show(
                    LocalizationManager.GetString("app_launch_failed_title") ?? "Not available yet",
                    LocalizationManager.GetString("app_launch_failed_body") ?? "This app can't be opened yet.");
            }
        }

        private void OpenPicker()
        {
            // The overlay on top now becomes the anchor handed to AddAppOverlay.
            var anchor = NavigationManager.Instance.PeekOverlay();
            var overlay = new AddAppOverlay(OnAppsAdded, anchor);
            MainWindow.Instance.ShowOverlay(overlay, replaceStack: false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private void OnAppsAdded(int count)
        {
            // Nothing was added, so the grid and the current selection stay as they are.
            if (count <= 0) return;
            _focusFirstAppNext = true;
            LoadFromDb();
        }

        private bool HasOptions(App app) => true;

        private void OpenAppOptions(App app)
        {
            var opts = new AppOptionsOverlay(app, () => LoadFromDb(), () => LoadFromDb(), null);
            MainWindow.Instance.ShowOverlay(opts, replaceStack: false);
            NavigationManager.Instance.PushOverlay(opts);
        }

        /// <summary>
        /// Navegador must be set before B is handled, since it is dereferenced without a check.
        /// </summary>
        private void Return() => Navegador!.CambiarVista(new MainView(Navegador, HomeFocus.Default));

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            GameTile.AppItemClicked -= OnAppTileClicked;
        }
    }
}
