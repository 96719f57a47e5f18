/*
 * Shows one group's games and apps as a single grid of tiles and moves a controller-style
 * highlight over it. LoadForGroup stores the group and the game list, Resolve gathers the group's
 * games and apps into one list sorted by recent activity, and Rebuild turns that list into tiles
 * held in ItemContainer and _items in the same order. _currentIndex is shared by focus moves,
 * clicks and the action list, and UpdateSelection is where the highlight moves. The static tile
 * click events and the library change event are subscribed in the constructor and removed on
 * Unloaded, and library changes rerun Resolve and Rebuild through ReloadInPlace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObdaVel.Navigation;
using SybeTix.Data;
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
    using App = SybeTix.Models.App;
    public partial class MixedGroupDetailControl : UserControl, INavigationZone
    {
        /// <summary>
        /// Used only by Return, which swaps in the main view; when null, Return does nothing.
        /// </summary>
        public IVistaNavegable? Navegador { get; set; }
        public NavigationLayer? OverlayNavLayer { get; set; }
        /// <summary>
        /// Invoked by the Y action.
        /// </summary>
        public System.Action? OnOpenManageGroups { get; set; }
        /// <summary>
        /// Invoked after the game context menu or app options overlay reports a change.
        /// </summary>
        public System.Action? OnGroupsChanged { get; set; }

        /// <summary>
        /// Null until LoadForGroup runs; Resolve, ApplyGroupHeader and ReloadInPlace return early
        /// while it is null.
        /// </summary>
        private Group? _group;
        /// <summary>
        /// Same order as _resolved and ItemContainer.Children, so _currentIndex indexes all three
        /// alike.
        /// </summary>
        private readonly List<INavigableItem> _items = new();
        /// <summary>
        /// Mixed Game and App entries, sorted by Resolve.
        /// </summary>
        private readonly List<ILibraryItem> _resolved = new();
        private List<Game> _allGames = new();
        /// <summary>
        /// Kept across rebuilds and clamped afterwards, so a reload keeps roughly the same
        /// position.
        /// </summary>
        private int _currentIndex = 0;

        /// <summary>
        /// Up and Down jump by this many items, so the grid is treated as six tiles per row.
        /// </summary>
        private const int ItemsPerRow = 6;

        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        public MixedGroupDetailControl()
        {
            InitializeComponent();
            GameTile.ItemClicked += OnGameTileClicked;
            GameTile.AppItemClicked += OnAppTileClicked;
            GameLibraryOrchestrator.Instance.LibraryChanged += ReloadInPlace;
        }

        public void LoadForGroup(Group group, List<Game> allGames)
        {
            _group = group;
            // A null list becomes empty so the Where in Resolve has something to enumerate.
            _allGames = allGames ?? new List<Game>();
            // Resolve must run first because Rebuild only reads _resolved.
            Resolve();
            Rebuild();
        }

        private void Resolve()
        {
            _resolved.Clear();
            if (_group == null) return;

            // 1) Juegos del grupo
            var inGroupIds = new HashSet<int>(DatabaseHelper.GetGameWhIdsInGroup(_group.Id));
            // Games come from the passed list, not the database, so a group game missing from
            // allGames is not shown.
            _resolved.AddRange(_allGames.Where(g => inGroupIds.Contains(g.whId)));

            // 2) Apps del grupo.
            var appIds = new HashSet<int>(DatabaseHelper.GetAppIdsInGroup(_group.Id));
            // The app table is not read when the group holds no apps.
            if (appIds.Count > 0)
            {
                try
                {
                    // If GetApps throws, the error is logged and the grid shows only the group's
                    // games.
                    _resolved.AddRange(DatabaseHelper.GetApps().Where(a => appIds.Contains(a.Id)));
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[MixedGroupDetailControl] GetApps failed: {ex.Message}");
                }
            }

            // 3) Orden mixto: LastActivity desc, luego DateAdded desc.
            var ordered = _resolved
                .OrderByDescending(i => i.LastActivity)
                .ThenByDescending(i => i.DateAdded)
                .ToList();
            // ToList above materialises the sort before Clear; without it the deferred query would
            // read the emptied list.
            _resolved.Clear();
            _resolved.AddRange(ordered);
        }

        private void Rebuild()
        {
            ItemContainer.Children.Clear();
            _items.Clear();

            foreach (var item in _resolved)
            {
                GameTile tile;
                // Anything that is not an App is cast to Game, which holds because Resolve adds
                // only Games and Apps.
                if (item is App app)
                {
                    tile = new GameTile(app, GameTileStyle.Library);
                }
                else
                {
                    tile = new GameTile((Game)item, GameTileStyle.Library);
                }

                tile.OptionsRequested += Tile_OptionsRequested;
                ItemContainer.Children.Add(tile);
                _items.Add(tile);
            }

            // Runs after the loop so the item count matches the new tiles.
            ApplyGroupHeader();

            // Ajustar el índice actual al rango válido
            _currentIndex = Math.Max(0, Math.Min(_currentIndex, _items.Count - 1));
            // With 0 items Min gives -1 and Max lifts it to 0, and nothing is selected; with 3
            // items and an old index of 7 it clamps to 2.
            if (_items.Count > 0) UpdateSelection(_currentIndex);
        }

        private void ApplyGroupHeader()
        {
            if (_group == null) return;
            // With no key the plain name is used; with a key the lookup falls back to Name, then
            // to the key itself.
            string name = string.IsNullOrEmpty(_group.NameKey)
                ? (_group.Name ?? string.Empty)
                : (LocalizationManager.GetString(_group.NameKey) ?? _group.Name ?? _group.NameKey);

            groupTitleText.Text = name;
            // If the localized format is missing, 4 tiles show as "4 items".
            itemCountText.Text = string.Format(
                LocalizationManager.GetString("group_item_count") ?? "{0} items",
                _items.Count);
        }

        // Refresca la referencia al grupo (si cambió su color/icono) sin
        // reconstruir los tiles.
        public void RefreshGroupRef(Group group)
        {
            // A reference for a different group, or one arriving before any group is loaded, is
            // logged and dropped.
            if (group == null || _group == null || group.Id != _group.Id)
            {
                Logger.Instance.Log($"[MixedGroupDetailControl] RefreshGroupRef ignorado — " +
                    $"esperado:{_group?.Id.ToString() ?? "null"} recibido:{group?.Id.ToString() ?? "null"}");
                return;
            }
            _group = group;
            ApplyGroupHeader();
        }

        // Recarga en el sitio al cambiar la biblioteca; solo vuelve atrás si el grupo queda vacío.
        private void ReloadInPlace()
        {
            if (_group == null) return;
            // Library events may come from another thread; Invoke reruns this on the UI thread
            // before Visibility is read, since that dependency property must be read there.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(ReloadInPlace); return; }
            // While hidden nothing is rebuilt; the next LoadForGroup resolves afresh.
            if (Visibility != Visibility.Visible) return;
            Resolve();
            if (_resolved.Count == 0) { Return(); return; }
            Rebuild();
            // Keeps the shown button hints in line with the new current tile.
            if (IsLoaded) NavigationManager.Instance.RefreshActions();
        }

        public void FocusFirst() { UpdateSelection(0); }
        public void RestoreFocus() { UpdateSelection(_currentIndex); }

        /// <summary>
        /// Left and Right wrap: with 8 items, Left from 0 goes to 7 and Right from 7 goes to 0. Up
        /// from the first row returns false so focus can leave the zone; Up from 8 goes to 2. Down
        /// clamps to the last tile, so from 3 of 8 it lands on 7 and never leaves the zone.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            // An empty grid reports no move.
            if (_items.Count == 0) return false;
            int next = _currentIndex;

            if (direction == Direction.Left)
                next = (_currentIndex - 1 + _items.Count) % _items.Count;
            else if (direction == Direction.Right)
                next = (_currentIndex + 1) % _items.Count;
            else if (direction == Direction.Up)
            {
                if (_currentIndex < ItemsPerRow) return false; // siguiente zona
                next = Math.Max(0, _currentIndex - ItemsPerRow);
            }
            else if (direction == Direction.Down)
                next = Math.Min(_items.Count - 1, _currentIndex + ItemsPerRow);

            UpdateSelection(next);
            return true;
        }

        public void ClearSelection()
        {
            // _currentIndex stays as it is, so RestoreFocus returns to the same tile.
            foreach (var item in _items) item.IsSelected = false;
        }

        /// <summary>
        /// Makes this the active zone and selects the tile before sending Start, so the Start
        /// action runs with that tile as current.
        /// </summary>
        private void Tile_OptionsRequested(object? sender, GameTile e)
        {
            int index = _items.IndexOf(e);
            if (index < 0) return;
            NavigationManager.Instance.SetActiveZone(this);
            UpdateSelection(index);
            NavigationManager.Instance.HandleInput(UIAction.Start);
        }

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;
            // The old index may be out of range after the list shrank, so it is only cleared when
            // still valid.
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;

            _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));
            _items[_currentIndex].IsSelected = true;

            // Scrolls any enclosing scroll viewer so the highlighted tile is visible.
            if (_items[_currentIndex] is FrameworkElement fe)
                fe.BringIntoView();

            // Skips refreshing hints while the control is not in the visual tree, for example
            // during LoadForGroup before it is shown.
            if (IsLoaded) NavigationManager.Instance.RefreshActions();
        }

        private GameTile? CurrentTile
            => (_currentIndex >= 0 && _currentIndex < _items.Count) ? _items[_currentIndex] as GameTile : null;

        /// <summary>
        /// Built fresh on every call from the current tile; HandleAction depends on that to act on
        /// whatever is selected at press time.
        /// </summary>
        public List<ContextualAction> GetAvailableActions()
        {
            var tile = CurrentTile;
            // False when there is no tile, so an empty grid takes the game branch.
            bool isApp = tile?.IsAppTile == true;

            var actions = new List<ContextualAction>
            {
                new ContextualAction
                {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("back") ?? "Back",
                    Callback = Return
                }
            };

            // Juegos: botones de juego; apps (o sin datos): acción A.
            var gameData = isApp ? null : tile?.GameData;
            // Games get the shared game buttons; apps get an A labelled Play, and with no tile A
            // is labelled Game Details and does nothing. Start appears only when the tile has data
            // of its own kind.
            if (gameData != null)
                TileGameButtons.Add(actions, gameData, ActivateCurrent, PlayCurrent);
            else
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = isApp
                        ? (LocalizationManager.GetString("play") ?? "Play")
                        : (LocalizationManager.GetString("game_details") ?? "Game Details"),
                    Callback = ActivateCurrent
                });

            // Top Action: Options (solo si es un item válido)
            if (tile != null && ((isApp && tile.AppData != null) || (!isApp && tile.GameData != null)))
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.Start,
                    Label = LocalizationManager.GetString("context_menu") ?? "Options",
                    Callback = OpenOptionsForCurrent
                });

            // Y: gestionar grupos
            actions.Add(new ContextualAction
            {
                InputButton = UIAction.Y,
                Label = LocalizationManager.GetString("manage_groups_action") ?? "Groups",
                Callback = () => OnOpenManageGroups?.Invoke()
            });

            // HandleAction takes the first action per button, so list order decides which one wins
            // if two share a button.
            return actions;
        }

        public void HandleAction(UIAction inputButton)
        {
            // A button with no matching action does nothing.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void ActivateCurrent()
        {
            var tile = CurrentTile;
            if (tile == null) return;
            // An app tile without AppData or a game tile without GameData does nothing.
            if (tile.IsAppTile && tile.AppData != null) LaunchApp(tile.AppData);
            else if (!tile.IsAppTile && tile.GameData != null) LaunchGame(tile.GameData, tile);
        }

        private void PlayCurrent()
        {
            var tile = CurrentTile;
            // Only game tiles can be played here; app tiles return.
            if (tile == null || tile.IsAppTile || tile.GameData is not Game game) return;
            GameDetailNavigator.Play(game, tile);
        }

        private void OnGameTileClicked(GameTile tile, Game game)
        {
            // The events are static and fire for every GameTile, so clicks on tiles owned by other
            // views are ignored.
            if (!ItemContainer.Children.Contains(tile)) return;
            // Games play the click sound here; apps get it inside LaunchApp.
            SoundsManager.Play("click");
            int index = _items.IndexOf(tile);
            if (index >= 0) UpdateSelection(index);
            LaunchGame(game, tile);
        }

        private void OnAppTileClicked(GameTile tile)
        {
            if (!ItemContainer.Children.Contains(tile)) return;
            int index = _items.IndexOf(tile);
            if (index >= 0) UpdateSelection(index);
            if (tile.AppData != null) LaunchApp(tile.AppData);
        }

        private void LaunchGame(Game game, GameTile? sourceTile = null)
        {
            // Opens the game's detail view rather than starting it; PlayCurrent is the path that
            // calls Play.
            GameDetailNavigator.Open(game, sourceTile);
        }

        private void LaunchApp(App app)
        {
            SoundsManager.Play("click");
            if (AppLauncher.Launch(app)) return; // éxito o en curso
            // A false result is logged and reported to the user with a toast.
            Logger.Instance.Log($"[MixedGroupDetailControl] App launch failed/deferred: '{app.DisplayTitle}' kind:{app.LaunchKind}");
            ObdaVel.Notifications.ToastManager.Show(
                LocalizationManager.GetString("app_launch_failed_title") ?? "Not available yet",
                LocalizationManager.GetString("app_launch_failed_body") ?? "This app can't be opened yet.",
                null,
                3500);
        }

        private void OpenOptionsForCurrent()
        {
            var tile = CurrentTile;
            if (tile == null) return;

            if (tile.IsAppTile && tile.AppData != null)
                OpenAppOptions(tile.AppData);
            else if (!tile.IsAppTile && tile.GameData != null)
                OpenGameContextMenu(tile.GameData);
        }

        private void OpenGameContextMenu(Game game)
        {
            // Taken before the new overlay is pushed, so it is the overlay beneath it.
            var previousZone = NavigationManager.Instance.PeekOverlay();
            var overlay = new GameContextMenuOverlay(game, () =>
            {
                // Notifying the library also triggers this control's ReloadInPlace.
                GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
                OnGroupsChanged?.Invoke();
            }, previousZone);

            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private void OpenAppOptions(App app)
        {
            var overlay = new AppOptionsOverlay(app,
                () => GameLibraryOrchestrator.Instance.NotifyLibraryChanged(),
                () => GameLibraryOrchestrator.Instance.NotifyLibraryChanged(),
                () => OnGroupsChanged?.Invoke());

            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private void Return()
        {
            // Replaces this view with the main view at its default focus.
            Navegador?.CambiarVista(new MainView(Navegador, HomeFocus.Default));
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The static and singleton events hold delegates to this instance, so removing them
            // stops it reacting after leaving and lets it be collected.
            GameTile.ItemClicked -= OnGameTileClicked;
            GameTile.AppItemClicked -= OnAppTileClicked;
            GameLibraryOrchestrator.Instance.LibraryChanged -= ReloadInPlace;
        }
    }
}
