/*
 * Shows the library as a grid of tiles that a controller or a mouse can move through, and follows
 * changes to the bound view and to the download queue. BindTo attaches to the view. Each change
 * queues RefreshEntries, which builds a flat list of tile items, copies live download state onto
 * owned titles, finds the focused title again by its store key and regroups the list into rows. A
 * width change only regroups the rows. Focus is one index into the flat list, and row numbers come
 * from it and the current tiles-per-row. Controller buttons rebuild the action list for the
 * focused tile and run the matching callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.StoreAccounts;
using SybeTix.Views;

namespace SybeTix.Controls
{
    /// <summary>
    /// The library grid as a navigation zone: the bound games (or what ArrangeEntries returns) are
    /// cut into rows of as many tiles as the width holds (LibraryGrid), each drawn by a
    /// LibraryRowControl. Focus moves with LibraryGrid.Move and survives rebuilds through
    /// LibraryGrid.IndexAfterRebuild.
    /// </summary>
    public partial class LibraryControl : UserControl, INavigationZone
    {
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();
        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        /// <summary>Whether the grid starts with the "Add game" tile.</summary>
        public bool ShowAddGameTile { get; set; } = true;

        /// <summary>
        /// Replaces the bound view's order: given the bound view, returns the entries to show
        /// (Game and OwnedLibraryEntry items).
        /// </summary>
        public Func<ICollectionView, IReadOnlyList<object>> ArrangeEntries { get; set; }

        /// <summary>
        /// The view whose CollectionChanged this control handles; BindTo detaches from the old one
        /// before replacing it, so a rebind leaves only one handler attached.
        /// </summary>
        private ICollectionView _view;
        /// <summary>
        /// Tiles in display order; when ShowAddGameTile is set, index 0 is the add tile. Rows are
        /// consecutive slices of this list, _perRow long.
        /// </summary>
        private List<LibraryTileItem> _items = new List<LibraryTileItem>();
        /// <summary>
        /// Starts at 1, so everything is one column until the first SizeChanged gives a width.
        /// </summary>
        private int _perRow = 1;
        /// <summary>
        /// -1 means no tile has been focused yet; Current is then null.
        /// </summary>
        private int _currentIndex = -1;

        public LibraryControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One line for a download's state on a tile and in the downloads list: the state word,
        /// then the percent when known ("Installing 42%").
        /// </summary>
        public static string OperationTextFor(DownloadQueueRow row, string state)
            => row.Percent is { } percent
                ? $"{state} {Math.Clamp(percent, 0, 100).ToString("0", LocalizationManager.CurrentCulture)}%"
                : state;

        public void BindTo(ICollectionView view)
        {
            if (_view != null) _view.CollectionChanged -= View_CollectionChanged;
            _view = view;
            if (_view != null) _view.CollectionChanged += View_CollectionChanged;
            RefreshEntries();
        }

        /// <summary>
        /// Defers the rebuild to the dispatcher instead of running it inside the change
        /// notification; each change in a burst queues its own refresh.
        /// </summary>
        private void View_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => Dispatcher.InvokeAsync(RefreshEntries);

        /// <summary>Re-reads the entries and rebuilds the rows, keeping the focused title.</summary>
        public void RefreshEntries()
        {
            // Captured before _items is replaced, because the rebuild creates new item objects and
            // the old focused one is needed to find its title again.
            var previous = _currentIndex >= 0 && _currentIndex < _items.Count ? _items[_currentIndex] : null;
            // New items start unselected, so the highlight has to be carried over by hand; a grid
            // cleared by ClearSelection stays unhighlighted.
            bool wasSelected = previous?.IsSelected == true;

            IReadOnlyList<object> entries = ArrangeEntries != null
                ? ArrangeEntries(_view)
                : _view?.Cast<object>().ToList() ?? new List<object>();

            var items = new List<LibraryTileItem>();
            if (ShowAddGameTile) items.Add(new LibraryTileItem(null, isAddTile: true));
            // Entries that are neither Game nor OwnedLibraryEntry get no tile.
            foreach (var entry in entries)
            {
                if (entry is Game game) items.Add(new LibraryTileItem(game, isAddTile: false));
                else if (entry is OwnedLibraryEntry owned) items.Add(new LibraryTileItem(owned));
            }
            _items = items;
            // Runs before the focus lookup so the new items already show download state when they
            // are drawn.
            UpdateOperations();

            // The old index is passed clamped up to 0. Items match only when both have a Key and
            // SameGame judges them the same, using StoreKeyOf, so the add tile never matches a
            // title.
            _currentIndex = LibraryGrid.IndexAfterRebuild(_items, previous, Math.Max(0, _currentIndex),
                (a, b) => a.Key != null && b.Key != null && LibraryMerge.SameGame(a.Key, b.Key, StoreKeyOf));
            if (wasSelected && _currentIndex >= 0) _items[_currentIndex].IsSelected = true;
            BuildRows();
        }

        /// <summary>
        /// An owned entry carries its store and id directly; a Game has a key only when
        /// StoreKeyRule can derive one from its source and ids, otherwise null.
        /// </summary>
        private static (StoreProvider Provider, string Id)? StoreKeyOf(object item) => item switch
        {
            OwnedLibraryEntry owned => (owned.Provider, owned.ProviderGameId),
            Game game when StoreKeyRule.TryGetKey(game.LibrarySource, game.PackageFamilyId, game.gameId, out var store, out var id) => (store, id),
            _ => null
        };

        private void BuildRows()
        {
            // New LibraryRow objects every time, so the ItemsSource is replaced and row containers
            // are made again.
            rowList.ItemsSource = LibraryGrid.Group(_items, _perRow).Select(r => new LibraryRow(r)).ToList();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Rows are rebuilt only when the tile count changes; for example, resizes that keep
            // the count at 5 do nothing.
            int perRow = LibraryGrid.TilesPerRow(e.NewSize.Width, TileMetrics.LibrarySlotWidth);
            if (perRow == _perRow) return;
            _perRow = perRow;
            BuildRows();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The download event is static, so it is attached only while the control is in the
            // tree. The immediate update catches changes made while it was unloaded.
            DownloadQueueService.Changed += DownloadQueue_Changed;
            UpdateOperations();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            DownloadQueueService.Changed -= DownloadQueue_Changed;
        }

        /// <summary>
        /// Marshals the queue's notification onto this control's dispatcher before touching tile
        /// items.
        /// </summary>
        private void DownloadQueue_Changed() => Dispatcher.InvokeAsync(UpdateOperations);

        /// <summary>Owned titles being installed show their download line on the tile.</summary>
        private void UpdateOperations()
        {
            // Only owned entries are matched against the queue; Game tiles keep whatever state
            // they have.
            foreach (var item in _items.Where(i => i.Owned != null))
            {
                // LiveRowFor takes the provider as its enum name; a null row means no download for
                // that title.
                var row = DownloadQueueService.LiveRowFor(item.Owned.Provider.ToString(), item.Owned.ProviderGameId);
                item.IsBusy = row != null;
                if (row == null)
                {
                    item.OperationText = null;
                    continue;
                }
                string key = DownloadActions.StateWordKey(row.State);
                // The state word is localized; when no translation exists the key itself is shown.
                item.OperationText = OperationTextFor(row, LocalizationManager.GetString(key) ?? key);
                // -1 stands for an unknown percent.
                item.OperationPercent = row.Percent ?? -1;
            }
        }

        private LibraryTileItem Current => _currentIndex >= 0 && _currentIndex < _items.Count ? _items[_currentIndex] : null;

        private void Select(int index)
        {
            if (_items.Count == 0) return;
            if (Current != null) Current.IsSelected = false;
            // An out-of-range index is pulled to the ends, e.g. Select(10) with 4 tiles focuses
            // index 3.
            _currentIndex = Math.Clamp(index, 0, _items.Count - 1);
            Current.IsSelected = true;
            BringCurrentIntoView();
            // Button hints are refreshed only while the control is loaded.
            if (IsLoaded) NavigationManager.Instance.RefreshActions();
        }

        private void BringCurrentIntoView()
        {
            int rowIndex = LibraryGrid.RowOf(_currentIndex, _perRow);
            // Nothing to scroll when rows have not been built yet or the index is past the last
            // row.
            if (rowList.ItemsSource is not List<LibraryRow> rows || rowIndex >= rows.Count) return;
            if (rowList.ItemContainerGenerator.ContainerFromIndex(rowIndex) is FrameworkElement row)
                row.BringIntoView();
            else
                // A virtualized row has no container yet: scroll by slot height to realize it.
                scroller.ScrollToVerticalOffset(rowIndex * TileMetrics.Instance.LibrarySlotHeight);
        }

        // ---- INavigationZone ----

        public void FocusFirst() => Select(0);

        /// <summary>Returns to the last focused tile, or the first when none was focused.</summary>
        public void RestoreFocus() => Select(Math.Max(0, _currentIndex));

        /// <summary>
        /// _currentIndex is left as it is, so RestoreFocus can return to the same tile.
        /// </summary>
        public void ClearSelection()
        {
            foreach (var item in _items) item.IsSelected = false;
        }

        public bool MoveFocus(Direction direction)
        {
            // Any direction other than Left, Right and Up is treated as Down.
            var move = direction switch
            {
                Direction.Left => LibraryMove.Left,
                Direction.Right => LibraryMove.Right,
                Direction.Up => LibraryMove.Up,
                _ => LibraryMove.Down
            };
            var (moved, index) = LibraryGrid.Move(_currentIndex, _items.Count, _perRow, move);
            // false means the move would leave the grid; focus stays where it was and the caller
            // hears false.
            if (!moved) return false;
            Select(index);
            return true;
        }

        public List<ContextualAction> GetAvailableActions()
        {
            var item = Current;
            // Back on B is offered on every tile, and also when nothing is focused.
            var actions = new List<ContextualAction>
            {
                new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("back") ?? "Back", Callback = Return }
            };

            if (item?.Game != null)
            {
                TileGameButtons.Add(actions, item.Game, ActivateCurrent, PlayCurrent);
                actions.Add(new ContextualAction { InputButton = UIAction.Start, Label = LocalizationManager.GetString("context_menu") ?? "Options", Callback = OpenOptionsForCurrent });
            }
            else if (item != null)
            {
                // The add tile and owned entries get one A action, labelled by kind, that runs
                // ActivateCurrent.
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = item.IsAddTile ? LocalizationManager.GetString("addgame_tile") ?? "Add game" : LocalizationManager.GetString("game_details") ?? "Game Details",
                    Callback = ActivateCurrent
                });
            }

            // Built from whether a real title is focused, whether it is an owned entry and whether
            // a download is live for it.
            var state = new LibraryFocusState(item != null && !item.IsAddTile, item?.Owned != null, item?.IsBusy == true, false);
            if (LibraryActions.OffersManageGroups(state))
                actions.Add(new ContextualAction { InputButton = UIAction.Y, Label = LocalizationManager.GetString("manage_groups_action") ?? "Groups", Callback = OpenManageGroups });

            return actions;
        }

        public void HandleAction(UIAction inputButton)
        {
            // The list is rebuilt on every press so the callback matches the tile focused now; a
            // button with no action does nothing.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        // ---- Actions ----

        private GameTile TileFor(LibraryTileItem item)
        {
            // Only finds a tile whose row container exists; for a row not realized yet the result
            // is null.
            int rowIndex = LibraryGrid.RowOf(_items.IndexOf(item), _perRow);
            var row = rowList.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DependencyObject;
            // Matched by reference to the item in the tile's Tag, not by title.
            return row == null ? null : FindTiles(row).FirstOrDefault(t => ReferenceEquals(t.Tag, item));
        }

        private static IEnumerable<GameTile> FindTiles(DependencyObject root)
        {
            // Depth-first search of the visual tree, returning tiles in child order.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is GameTile tile) yield return tile;
                else foreach (var inner in FindTiles(child)) yield return inner;
            }
        }

        private void Activate(LibraryTileItem item)
        {
            if (item == null) return;
            // Dispatches by kind: the add tile opens AddGameOverlay, a Game opens its details page
            // and an owned entry opens the launch overlay.
            if (item.IsAddTile)
            {
                var overlay = new AddGameOverlay(this);
                MainWindow.Instance.ShowOverlay(overlay, false);
                NavigationManager.Instance.PushOverlay(overlay);
            }
            else if (item.Game != null)
                GameDetailNavigator.Open(item.Game, TileFor(item));
            else if (item.Owned != null)
            {
                // The tile's art is passed when the tile is realized, otherwise null.
                var overlay = new GameLaunchOverlay(item.Owned, TileFor(item)?.ArtSource);
                MainWindow.Instance.ShowOverlay(overlay);
                NavigationManager.Instance.PushOverlay(overlay);
            }
        }

        private void ActivateCurrent() => Activate(Current);

        private void PlayCurrent()
        {
            if (Current?.Game is { } game) GameDetailNavigator.Play(game, TileFor(Current));
        }

        private void OpenOptionsForCurrent()
        {
            if (Current?.Game is not { } game) return;
            // After a change made from the options menu, the orchestrator is told the library
            // changed.
            var overlay = new GameContextMenuOverlay(game, () => GameLibraryOrchestrator.Instance.NotifyLibraryChanged(), this);
            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private void OpenManageGroups()
        {
            var overlay = new ManageGroupsOverlay { Navegador = Navegador };
            MainWindow.Instance.ShowOverlay(overlay, false);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private void Return() => Navegador?.CambiarVista(new MainView(Navegador, HomeFocus.Default));

        // ---- Pointer ----

        private void RowList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Climbs visual parents, or logical parents for non-visual elements, from the clicked
            // element to its GameTile.
            var tile = FindAncestor<GameTile>(e.OriginalSource as DependencyObject);
            if (tile?.Tag is not LibraryTileItem item) return;
            int index = _items.IndexOf(item);
            // A tile whose item is not in the current list, e.g. left from an earlier rebuild, is
            // ignored.
            if (index < 0) return;
            // The grid is made the active zone before selecting, so controller input follows the
            // mouse.
            NavigationManager.Instance.SetActiveZone(this);
            Select(index);
            // Installed games also raise GameTile.ItemClicked; the grid opens them itself.
            e.Handled = true;
            Activate(item);
        }

        private void Row_TileOptionsRequested(object sender, RoutedEventArgs e)
        {
            // Only tiles whose Tag holds a library item are handled.
            if (e.OriginalSource is not GameTile { Tag: LibraryTileItem item }) return;
            int index = _items.IndexOf(item);
            if (index < 0) return;
            NavigationManager.Instance.SetActiveZone(this);
            Select(index);
            // Same path as the Start button, after moving focus to the clicked tile.
            OpenOptionsForCurrent();
        }

        private static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && d is not T) d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            // Null when no ancestor of type T exists.
            return d as T;
        }
    }
}
