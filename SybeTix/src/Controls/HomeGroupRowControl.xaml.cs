/*
 * Shows one home-screen group as a horizontal row of tiles and handles pointer and pad input for
 * it. BindTo builds one GameTile per game or app, plus a see-all tile at the end when the group
 * holds more items than were passed in. It adds each tile to GameContainer and _items in the same
 * order, so one index serves both. UpdateSelection moves the single selection, scrolls to the
 * tile, reports a game's hero image and refreshes the actions. Clicks come through static GameTile
 * events, so each click handler first checks that the tile belongs to this row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Processes;
using SybeTix.Services;
using SybeTix.Sound;
using SybeTix.Util;
using SybeTix.Views;

namespace SybeTix.Controls
{
    public partial class HomeGroupRowControl : UserControl, INavigationZone
    {
        // ------------------- ATRIBUTOS -----------------//
        #region ATRIBUTOS

        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();
        /// <summary>
        /// Set by BindTo; OpenLibraryAtGroup does nothing while it is null.
        /// </summary>
        public IVistaNavegable? Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }
        private readonly List<INavigableItem> _items = new();
        /// <summary>
        /// Index into _items and, because both are filled in the same order, into
        /// GameContainer.Children.
        /// </summary>
        private int _currentIndex = 0;

        private Group? _group;
        /// <summary>
        /// Given the hero image path of a selected game tile; app and see-all tiles never call it.
        /// </summary>
        private Action<string?>? _onBackgroundChanged;

        /// <summary>
        /// Stays -1 until BindTo has given the row a group.
        /// </summary>
        public int GroupId => _group?.Id ?? -1;
        /// <summary>The game under selection in this row; null when the focus is on a tile that isn't a game.</summary>
        public string? SelectedGameId =>
            _currentIndex >= 0 && _currentIndex < _items.Count &&
            _items[_currentIndex] is GameTile gt && !gt.IsSeeAllTile
                ? gt.GameData?.gameId
                : null;

        #endregion

        // ------------------- INICIALIZACION -----------------//
        #region INICIALIZACION

        public HomeGroupRowControl()
        {
            InitializeComponent();
            // These events are static, so every row instance hears clicks on every tile. The
            // handlers filter with GameContainer.Children.Contains, and Unloaded removes the
            // subscriptions.
            GameTile.ItemClicked += GameTile_ItemClicked;
            GameTile.ItemSeeAllClicked += GameTile_SeeAllClicked;
            GameTile.AppItemClicked += GameTile_AppClicked;
        }
        /// <summary>
        /// Convenience overload that casts each game to ILibraryItem and forwards to the main
        /// BindTo.
        /// </summary>
        public void BindTo(
            List<Game> games,
            Group group,
            int totalCount,
            IVistaNavegable navegador,
            Action<string?>? onBackgroundChanged)
            => BindTo(games.Cast<ILibraryItem>().ToList(), group, totalCount, navegador, onBackgroundChanged);

        /// <summary>
        /// Items are <see cref="Game"/> or <see cref="Models.App"/>; the caller hands the
        /// group's already-interleaved selection, so an app can sit between two games.
        /// </summary>
        public void BindTo(
            List<ILibraryItem> items,
            Group group,
            int totalCount,
            IVistaNavegable navegador,
            Action<string?>? onBackgroundChanged)
        {
            _group = group;
            Navegador = navegador;
            _onBackgroundChanged = onBackgroundChanged;

            // With no NameKey, the row shows Name, or an empty string. Otherwise it shows the
            // localized text, falling back to Name and then to the key itself. So a key with no
            // translation and a null Name shows the raw key.
            string name = string.IsNullOrEmpty(group.NameKey)
                ? group.Name ?? string.Empty
                : LocalizationManager.GetString(group.NameKey) ?? group.Name ?? group.NameKey!;
            groupNameText.Text = name;

            // Clearing both lists and resetting the index lets BindTo run again on the same
            // control.
            GameContainer.Children.Clear();
            _items.Clear();
            _currentIndex = 0;

            foreach (var entry in items)
            {
                // Anything that is not an App is cast to Game, so any other ILibraryItem type
                // throws InvalidCastException.
                GameTile tile = entry is Models.App app
                    ? new GameTile(app, GameTileStyle.RecentGames)
                    : new GameTile((Game)entry, GameTileStyle.RecentGames);
                tile.OptionsRequested += Tile_OptionsRequested;
                GameContainer.Children.Add(tile);
                _items.Add(tile);
            }

            // If 10 items are passed for a group of 12, the row gets 11 tiles and the see-all tile
            // sits at index 10. With equal counts, no see-all tile is added.
            if (totalCount > items.Count)
            {
                var seeAll = new GameTile(totalCount, GameTileStyle.RecentGames);
                seeAll.OptionsRequested += Tile_OptionsRequested;
                GameContainer.Children.Add(seeAll);
                _items.Add(seeAll);
            }
        }

        public void FocusFirst()
        {
            // Selects the first tile, then asks WPF to bring the whole row into view.
            UpdateSelection(0);
            BringIntoView();
        }

        /// <summary>
        /// Focuses the tile for <paramref name="gameId"/> and brings it into view. Returns false when
        /// this row doesn't currently hold that game.
        /// </summary>
        public bool TrySelectByGameId(string? gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return false;
            for (int i = 0; i < _items.Count; i++)
            {
                // See-all tiles and tiles without game data are skipped. Ids are compared
                // ordinally and ignoring case, so "AB1" matches "ab1".
                if (_items[i] is not GameTile gt || gt.IsSeeAllTile) continue;
                Game? g = gt.GameData;
                if (g == null || !string.Equals(g.gameId, gameId, StringComparison.OrdinalIgnoreCase))
                    continue;
                UpdateSelection(i);
                BringIntoView();
                return true;
            }
            return false;
        }
        #endregion

        // ------------------- INPUT -----------------//
        #region INPUT
        public bool MoveFocus(Direction direction)
        {
            // Only Left and Right move the selection. At either end, and for Up or Down, the
            // method returns false and leaves the selection as it is.
            if (direction == Direction.Left && _currentIndex > 0)
            {
                UpdateSelection(_currentIndex - 1);
                return true;
            }

            if (direction == Direction.Right && _currentIndex < _items.Count - 1)
            {
                UpdateSelection(_currentIndex + 1);
                return true;
            }

            return false;
        }

        public void ClearSelection()
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        public List<ContextualAction> GetAvailableActions()
        {
            // current is null when the row is empty or the selected item is not a GameTile.
            var current = _items.Count > 0 && _currentIndex < _items.Count
                ? _items[_currentIndex] as GameTile
                : null;
            bool isSeeAll = current?.IsSeeAllTile ?? false;
            // Game verbs only apply to game tiles; app and see-all tiles get a single A action.
            Game? game = current != null && !current.IsSeeAllTile && !current.IsAppTile ? current.GameData : null;

            // The power menu on B is offered for every tile, and for an empty row.
            var actions = new List<ContextualAction>
            {
                new ContextualAction
                {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("power_menu_title") ?? "Power",
                    Callback = OpenPowerMenu
                },
            };

            if (game != null)
            {
                // Game tiles get their verbs from TileGameButtons.Add, with ActivateCurrent
                // opening details and PlayCurrent starting the game.
                TileGameButtons.Add(actions, game,
                    openDetails: ActivateCurrent,
                    play: PlayCurrent);
            }
            else
            {
                // For a see-all tile, A is labelled See all; for any other non-game tile it is
                // labelled Play. Both run ActivateCurrent.
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = isSeeAll
                        ? LocalizationManager.GetString("home_see_all") ?? "See all"
                        : LocalizationManager.GetString("play") ?? "Play",
                    Callback = ActivateCurrent
                });
            }

            // Search on Y is offered only while OnSearchRequested is set. Its label has no
            // fallback, so it can be null.
            if (OnSearchRequested is { } search)
            {
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.Y,
                    Label = LocalizationManager.GetString("search"),
                    Callback = search
                });
            }

            return actions;
        }

        public Action? OnSearchRequested { get; set; }

        public void HandleAction(UIAction inputButton)
        {
            // The actions are rebuilt for the current tile, so the same button can run different
            // callbacks as the selection moves.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void Tile_OptionsRequested(object? sender, GameTile tile)
        {
            // Tiles from other rows are ignored. This zone is made active and the tile selected
            // before Start is raised through NavigationManager, so the Start input is handled with
            // this tile as the current one.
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

            // The index is clamped, so -1 selects the first tile and a too-large index selects the
            // last one.
            _currentIndex = Math.Clamp(index, 0, _items.Count - 1);
            _items[_currentIndex].IsSelected = true;
            ScrollCurrentTileIntoView();

            // Only game tiles change the background, so moving onto an app or see-all tile keeps
            // the previous image. GameData is asserted non-null for game tiles.
            if (_items[_currentIndex] is GameTile tile && !tile.IsSeeAllTile && !tile.IsAppTile)
                _onBackgroundChanged?.Invoke(tile.GameData!.DisplayHeroPath);

            // The selected tile decides which verbs are offered.
            if (IsLoaded) NavigationManager.Instance.RefreshActions();
        }
        private void ScrollCurrentTileIntoView()
        {
            // An out-of-range index, or a child that is not a FrameworkElement, scrolls nothing.
            if (_currentIndex < 0 || _currentIndex >= GameContainer.Children.Count)
                return;

            if (GameContainer.Children[_currentIndex] is not FrameworkElement tile)
                return;

            // Negative origin and extra size pad the target rect around the tile.
            tile.BringIntoView(new Rect(-12, -12, tile.ActualWidth + 24, tile.ActualHeight + 24));
        }
        private void ActivateCurrent()
        {
            if (_items.Count == 0 || _currentIndex >= _items.Count)
                return;
            if (_items[_currentIndex] is not GameTile tile)
                return;
            // The checks run in order: an add-app tile does nothing, an app tile launches, a
            // see-all tile opens the library, and anything left is treated as a game and opened in
            // details.
            if (tile.IsAddAppTile)
                return;

            if (tile.IsAppTile)
            {
                LaunchApp(tile.AppData!);
                return;
            }
            if (tile.IsSeeAllTile)
            {
                OpenLibraryAtGroup();
                return;
            }

            Launch(tile.GameData!, tile);
        }
        private void PlayCurrent()
        {
            if (_items.Count == 0 || _currentIndex >= _items.Count)
                return;
            // The pattern matches only a game tile with non-null GameData and binds that data to
            // game.
            if (_items[_currentIndex] is not GameTile { IsSeeAllTile: false, IsAppTile: false, GameData: { } game } tile)
                return;

            GameDetailNavigator.Play(game, tile);
        }
        #endregion

        // ------------------- LOGICA -----------------//
        #region LOGICA
        private void Launch(Game game, GameTile? sourceTile = null)
            => GameDetailNavigator.Open(game, sourceTile);

        /// <summary>
        /// Runs an app the library placed among a group's games, showing a toast when it can't be opened.
        /// </summary>
        private void LaunchApp(Models.App app)
        {
            // The click sound plays before the launch, even if it fails. A true result ends here;
            // otherwise the app's title and launch kind are logged and a toast shows for 3.5
            // seconds.
            SoundsManager.Play("click");
            if (AppLauncher.Launch(app)) return;

            Logger.Instance.Log("[HomeGroupRowControl] App launch failed/deferred: '" + app.DisplayTitle + "' kind:" + app.LaunchKind);
            ObdaVel.Notifications.ToastManager.Show(
                LocalizationManager.GetString("app_launch_failed_title") ?? "Not available yet",
                LocalizationManager.GetString("app_launch_failed_body") ?? "This app can't be opened yet.",
                durationMs: 3500);
        }

        /// <summary>Opens the library on this row's group.</summary>
        private void OpenLibraryAtGroup()
        {
            // Does nothing before BindTo has run or when no navigator has been given.
            if (_group == null || Navegador == null) return;
            Navegador.CambiarVista(new LibraryView(Navegador, _group));
        }

        private void OpenPowerMenu()
        {
            // The power menu is shown and then pushed to NavigationManager, the same order used
            // for the other overlays.
            var menu = new PowerMenu();
            MainWindow.Instance.ShowOverlay(menu, false);
            NavigationManager.Instance.PushOverlay(menu);
        }

        /// <summary>
        /// Pointer entry: selects the clicked tile of this row, then opens its game.
        /// </summary>
        private void GameTile_ItemClicked(GameTile tile, Game game)
        {
            // Clicks on tiles in other rows reach this handler too, so they return here.
            if (!GameContainer.Children.Contains(tile))
                return;

            SoundsManager.Play("click");
            int index = _items.IndexOf(tile);
            if (index >= 0)
                UpdateSelection(index);
            Launch(game, tile);
        }

        private void GameTile_SeeAllClicked(GameTile tile)
        {
            if (!GameContainer.Children.Contains(tile))
                return;

            int index = _items.IndexOf(tile);
            if (index >= 0)
                UpdateSelection(index);
            OpenLibraryAtGroup();
        }

        private void GameTile_AppClicked(GameTile tile)
        {
            if (!GameContainer.Children.Contains(tile))
                return;

            int index = _items.IndexOf(tile);
            if (index >= 0)
                UpdateSelection(index);
            // The app is launched only when the tile carries AppData; the selection still moves
            // when it does not.
            if (tile.AppData != null)
                LaunchApp(tile.AppData);
        }
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing the handlers from the static events means GameTile no longer holds a
            // reference to this row.
            GameTile.ItemClicked -= GameTile_ItemClicked;
            GameTile.ItemSeeAllClicked -= GameTile_SeeAllClicked;
            GameTile.AppItemClicked -= GameTile_AppClicked;
        }
        #endregion
    }
}
