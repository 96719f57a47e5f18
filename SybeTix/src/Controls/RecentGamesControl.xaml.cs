/*
 * Shows the home page's recent games as a row of tiles and handles their controller and mouse
 * actions. BindTo attaches to the list when it notifies changes, and every change rebuilds all
 * tiles from the list's Game items. Focus is an index into the tile list, clamped after each
 * rebuild. The action list is rebuilt on every button press. Download tiles get a Cancel or Retry
 * menu chosen from their store's state instead of the usual options menu. Clicks arrive through
 * the static GameTile.ItemClicked, which is attached only while the control is loaded, and through
 * each tile's OptionsRequested.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Services.Downloads;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Sound;

namespace SybeTix.Controls
{
    /// <summary>
    /// The home page's row of recently played games, one GameTile per game of the bound list, in
    /// list order. Left/Right move along the row; the other edges leave through LinkedZones.
    /// </summary>
    public partial class RecentGamesControl : UserControl, INavigationZone
    {
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();
        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        /// <summary>
        /// Tiles in the same order as the Game items of _games; _currentIndex points into this
        /// list.
        /// </summary>
        private readonly List<GameTile> _tiles = new List<GameTile>();
        private IEnumerable _games;
        /// <summary>
        /// Starts at 0; Rebuild keeps it inside the tile range.
        /// </summary>
        private int _currentIndex;

        public RecentGamesControl()
        {
            InitializeComponent();
        }

        /// <summary>Shows the games of the list and follows its changes when it notifies them.</summary>
        public void BindTo(IEnumerable games)
        {
            // Detaches from the old list first, so replacing the list leaves only one handler.
            if (_games is INotifyCollectionChanged old) old.CollectionChanged -= Games_CollectionChanged;
            _games = games;
            if (_games is INotifyCollectionChanged now) now.CollectionChanged += Games_CollectionChanged;
            Rebuild();
        }

        /// <summary>
        /// The rebuild runs at once, inside the notification.
        /// </summary>
        private void Games_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild();

        private void Rebuild()
        {
            GameContainer.Children.Clear();
            _tiles.Clear();
            // Items that are not Game get no tile; a null list gives an empty row.
            foreach (var game in _games?.OfType<Game>() ?? Enumerable.Empty<Game>())
            {
                var tile = new GameTile(game, GameTileStyle.RecentGames);
                tile.OptionsRequested += Tile_OptionsRequested;
                GameContainer.Children.Add(tile);
                _tiles.Add(tile);
            }
            // Keeps focus on a valid tile after the list shrinks, e.g. index 5 with 3 tiles
            // becomes 2; with no tiles it is 0.
            _currentIndex = Math.Clamp(_currentIndex, 0, Math.Max(0, _tiles.Count - 1));
        }

        private GameTile Current => _currentIndex >= 0 && _currentIndex < _tiles.Count ? _tiles[_currentIndex] : null;

        private void UpdateSelection(int index)
        {
            // With no tiles nothing is selected and the index is left unchanged.
            if (_tiles.Count == 0) return;
            if (Current != null) Current.IsSelected = false;
            _currentIndex = Math.Clamp(index, 0, _tiles.Count - 1);
            Current.IsSelected = true;
            Current.BringIntoView();
            // Button hints are refreshed only while the control is loaded.
            if (IsLoaded) NavigationManager.Instance.RefreshActions();
        }

        // ---- INavigationZone ----

        public void FocusFirst() => UpdateSelection(0);

        public bool MoveFocus(Direction direction)
        {
            // Movement stops at both ends without wrapping; Up and Down always return false so
            // focus can leave the row.
            if (direction == Direction.Left && _currentIndex > 0) { UpdateSelection(_currentIndex - 1); return true; }
            if (direction == Direction.Right && _currentIndex < _tiles.Count - 1) { UpdateSelection(_currentIndex + 1); return true; }
            return false;
        }

        public void ClearSelection()
        {
            foreach (var tile in _tiles) tile.IsSelected = false;
        }

        public List<ContextualAction> GetAvailableActions()
        {
            // B opens the power menu here rather than going back.
            var actions = new List<ContextualAction>
            {
                new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("power_menu_title") ?? "Power", Callback = OpenPowerMenu }
            };
            if (Current?.GameData is { } game)
            {
                // TileGameButtons adds the open and play buttons for the focused game.
                TileGameButtons.Add(actions, game, OpenCurrent, PlayCurrent);
                // A download tile offers Options only when its store has a menu for it.
                if (game is not ProvisionalInstallItem download || DownloadMenuOf(download, out _, out _) != DownloadTileMenu.None)
                    actions.Add(new ContextualAction { InputButton = UIAction.Start, Label = LocalizationManager.GetString("context_menu") ?? "Options", Callback = OpenOptionsForCurrent });
            }
            return actions;
        }

        public void HandleAction(UIAction inputButton)
        {
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        // ---- Actions ----

        private void OpenCurrent()
        {
            if (Current?.GameData is { } game) GameDetailNavigator.Open(game, Current);
        }

        private void PlayCurrent()
        {
            if (Current?.GameData is { } game) GameDetailNavigator.Play(game, Current);
        }

        private void OpenOptionsForCurrent()
        {
            if (Current?.GameData is not { } game) return;
            // Download tiles get their store's download menu instead of the game options menu.
            if (game is ProvisionalInstallItem download)
            {
                OpenDownloadMenu(download);
                return;
            }
            var overlay = new GameContextMenuOverlay(game, () => GameLibraryOrchestrator.Instance.NotifyLibraryChanged(), this);
            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        /// <summary>
        /// The menu of a download tile, as DownloadFlow.TileMenu chooses it from the store's answer:
        /// Cancel (with "manage_downloads") for a download ObdaVel holds, Retry for a failed one.
        /// A tile with no owned entry behind it (Steam's) has none.
        /// </summary>
        private static DownloadTileMenu DownloadMenuOf(ProvisionalInstallItem download, out OwnedGame owned, out DownloadTarget target)
        {
            // Only Xbox and Epic download items carry an owned game; for any other tile owned and
            // target stay null.
            owned = download switch { XboxDownloadItem x => x.Owned, EpicDownloadItem e => e.Owned, _ => null };
            target = owned == null ? null : DownloadTarget.For(owned);
            var store = StoreDownloads.For(owned?.Provider);
            // None when no store handler is found; otherwise the menu is chosen from whether the
            // store reports the target as failed and whether it can be cancelled.
            return store == null ? DownloadTileMenu.None : DownloadFlow.TileMenu(store.IsFailed(target), store.CanCancel(target));
        }

        private void OpenDownloadMenu(ProvisionalInstallItem download)
        {
            // Art is taken from the focused tile before the menu opens, so a retry can show it.
            var art = Current?.ArtSource;
            // The menu is chosen again at open time, so it reflects the store's current state.
            var overlay = DownloadMenuOf(download, out var owned, out var target) switch
            {
                DownloadTileMenu.Cancel => new GameContextMenuOverlay(target.Key, target.ProductId, download.Title, this, download.LibrarySource),
                DownloadTileMenu.Failed => new GameContextMenuOverlay(target.Key, target.ProductId, download.Title,
                    () => GameFailedInstall.RetryFromTile(new OwnedLibraryEntry(owned), art), this, download.LibrarySource),
                _ => null
            };
            // A tile whose store offers no menu opens nothing.
            if (overlay == null) return;
            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private void OpenPowerMenu()
        {
            var menu = new PowerMenu();
            MainWindow.Instance.ShowOverlay(menu, false);
            NavigationManager.Instance.PushOverlay(menu);
        }

        private void Tile_OptionsRequested(object sender, GameTile tile)
        {
            int index = _tiles.IndexOf(tile);
            // A tile not in this row's current list is ignored.
            if (index < 0) return;
            NavigationManager.Instance.SetActiveZone(this);
            UpdateSelection(index);
            OpenOptionsForCurrent();
        }

        /// <summary>
        /// GameTile.ItemClicked is static, so clicks on tiles of other rows are ignored.
        /// </summary>
        private void GameTile_ItemClicked(GameTile tile, Game game)
        {
            // A tile from another row is not in _tiles and gets -1.
            int index = _tiles.IndexOf(tile);
            if (index < 0) return;
            SoundsManager.Play("click");
            NavigationManager.Instance.SetActiveZone(this);
            UpdateSelection(index);
            GameDetailNavigator.Open(game, tile);
        }

        /// <summary>
        /// The static event is attached only while loaded; otherwise it would keep calling an
        /// unloaded control.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) => GameTile.ItemClicked += GameTile_ItemClicked;

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) => GameTile.ItemClicked -= GameTile_ItemClicked;
    }
}
