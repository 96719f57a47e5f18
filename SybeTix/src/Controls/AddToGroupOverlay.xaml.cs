/*
 * Shows one game's membership in each of the user's manual groups as a checkbox list, plus a final
 * tile that creates a new group. ReloadGroups fills _items and GroupItems with the same
 * GroupCheckItem objects in the same order, so _currentIndex addresses both the navigation list
 * and the bound list's item containers. Gamepad actions and clicks both end in Activate. Activate
 * either toggles membership in the database or opens a name-entry overlay whose confirm callback
 * creates the group, adds the game and reloads. Closing hides overlays back to the anchor zone and
 * then runs the onGroupsChanged callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Sound;

namespace SybeTix.Controls
{
    public partial class AddToGroupOverlay : UserControl, INavigationZone
    {
        /// <summary>
        /// Navigation view of the rows. It holds the same objects as GroupItems in the same order,
        /// so one index serves both lists.
        /// </summary>
        private readonly List<INavigableItem> _items;
        private readonly Game _game;
        private readonly Action _onGroupsChanged;
        private readonly INavigationZone _anchor; // zone to return focus to when the overlay closes

        /// <summary>
        /// Index of the highlighted row. It is kept across reloads and clamped to the new row
        /// count.
        /// </summary>
        private int _currentIndex;

        public ObservableCollection<GroupCheckItem> GroupItems { get; } = new ObservableCollection<GroupCheckItem>();
        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();

        public AddToGroupOverlay(Game game, Action onGroupsChanged = null, INavigationZone anchor = null)
        {
            InitializeComponent();
            // Lets the XAML bind to GroupItems on this control.
            DataContext = this;
            _game = game;
            _onGroupsChanged = onGroupsChanged;
            _anchor = anchor;
            _items = new List<INavigableItem>();
            // Each localized string falls back to English text when the lookup returns null.
            overlayTitle.Text = LocalizationManager.GetString("add_to_group_title") ?? "Add to a Group";
            ReloadGroups();
        }

        /// <summary>
        /// Reloads the user's manual groups and this game's current membership.
        /// Called on open and after a group is created.
        /// </summary>
        private void ReloadGroups()
        {
            // A set makes each per-group membership check a hash lookup.
            var memberOf = new HashSet<int>(DatabaseHelper.GetGroupIdsForGame(_game.whId));
            // Only groups whose Type is "manual" are offered, and all other groups are left out of
            // the list.
            var groups = DatabaseHelper.GetGroups(false).Where(g => g.Type == "manual").ToList();

            // Both lists are emptied before refilling, so a reload after creating a group doesn't
            // duplicate rows.
            _items.Clear();
            GroupItems.Clear();

            foreach (var group in groups)
            {
                var item = new GroupCheckItem
                {
                    Group = group,
                    Label = group.Name ?? string.Empty,
                    IsMember = memberOf.Contains(group.Id)
                };
                GroupItems.Add(item);
                _items.Add(item);
            }

            // Trailing action tile — "Create New Group".
            var createItem = new GroupCheckItem
            {
                Group = null,
                Label = LocalizationManager.GetString("add_to_group_create") ?? "Create New Group",
                IsCreateAction = true,
                IsMember = false
            };
            GroupItems.Add(createItem);
            _items.Add(createItem);

            // The create tile is always appended, so this holds after every reload. The clamp
            // keeps the old position in range: index 4 with three rows becomes 2. The old row
            // objects are discarded, so no stale IsSelected needs clearing.
            if (_items.Count > 0)
            {
                _currentIndex = Math.Min(_currentIndex, _items.Count - 1);
                _items[_currentIndex].IsSelected = true;
            }
        }

        // ------------------------------------------------------------------
        // INavigationZone
        // ------------------------------------------------------------------

        public void FocusFirst() => UpdateSelection(0);

        /// <summary>
        /// Moves only Up or Down within the list. Any other direction, or a move past the first or
        /// last row, returns false without changing the selection.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            var newIndex = _currentIndex;

            if (direction == Direction.Up && _currentIndex > 0)
                newIndex--;
            else if (direction == Direction.Down && _currentIndex < _items.Count - 1)
                newIndex++;
            else
                return false;

            UpdateSelection(newIndex);
            return true;
        }

        public void ClearSelection()
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        /// <summary>
        /// B closes and refreshes, and A activates the highlighted row. The list is rebuilt on each
        /// call.
        /// </summary>
        public List<ContextualAction> GetAvailableActions() => new List<ContextualAction>
        {
            new ContextualAction
            {
                InputButton = UIAction.B,
                Label = LocalizationManager.GetString("done"),
                Callback = () => CloseAndRefresh()
            },
            new ContextualAction
            {
                InputButton = UIAction.A,
                Label = LocalizationManager.GetString("select"),
                Callback = () => ActivateCurrent()
            }
        };

        public void HandleAction(UIAction inputButton)
        {
            // Picks the first action bound to the pressed button; a button with no action does
            // nothing.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        // ------------------------------------------------------------------
        // Internal logic
        // ------------------------------------------------------------------

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;

            // Clamps out-of-range input: -1 becomes 0, and 9 with four rows becomes 3.
            _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));
            _items[_currentIndex].IsSelected = true;

            ScrollCurrentIntoView();
        }

        private void ScrollCurrentIntoView()
        {
            // Defer until the item containers have been laid out.
            var capturedIndex = _currentIndex;
            // capturedIndex pins the target row even if the selection moves before this runs.
            // Loaded priority runs it after layout, and a row without a generated container is
            // skipped.
            Dispatcher.InvokeAsync(() =>
            {
                if (groupListControl.ItemContainerGenerator.ContainerFromIndex(capturedIndex) is FrameworkElement container)
                    container.BringIntoView();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void CloseAndRefresh()
        {
            // The callback runs on every close, whether or not any membership changed.
            MainWindow.Instance.HideOverlaysToAnchor(_anchor);
            _onGroupsChanged?.Invoke();
        }

        private void ActivateCurrent()
        {
            if (_items.Count == 0 || _currentIndex >= _items.Count) return;
            // The cast holds because ReloadGroups is the only place that adds to _items, and it
            // adds only GroupCheckItem objects.
            Activate((GroupCheckItem)_items[_currentIndex]);
        }

        /// <summary>
        /// Handles a tap/click on a group checkbox or the create tile.
        /// </summary>
        private void Activate(GroupCheckItem item)
        {
            if (item.IsCreateAction)
            {
                OpenCreateGroupOverlay();
                return;
            }

            // Only the create tile is built with a null Group, and it returns above. This guard
            // keeps ToggleMembership from reading Group.Id on null.
            if (item.Group == null) return;

            ToggleMembership(item);
        }

        /// <summary>
        /// Toggles the game's membership in the given group and updates the checkbox.
        /// </summary>
        private void ToggleMembership(GroupCheckItem item)
        {
            // Removal's result isn't checked, and the box is cleared. An add that returns false
            // leaves IsMember false and shows the alert instead.
            if (item.IsMember)
            {
                DatabaseHelper.RemoveGameFromGroup(item.Group.Id, _game.whId);
                item.IsMember = false;
            }
            else if (DatabaseHelper.AddGameToGroup(item.Group.Id, _game.whId))
            {
                item.IsMember = true;
            }
            else
            {
                ShowCannotJoin();
            }
        }

        /// <summary>
        /// Opens a name-entry overlay; on confirm, creates a group and adds the game to it.
        /// </summary>
        private void OpenCreateGroupOverlay()
        {
            var entryOverlay = new TextEntryOverlay(
                LocalizationManager.GetString("add_to_group_create") ?? "New Group Name", "");

            entryOverlay.OnConfirm = (groupName) =>
            {
                // When CreateGroup returns null, no add is tried and no alert is shown. The list
                // is reloaded either way, so a created group appears with its membership read back
                // from the database.
                var group = DatabaseHelper.CreateGroup(groupName);
                if (group != null && !DatabaseHelper.AddGameToGroup(group.Id, _game.whId))
                {
                    ShowCannotJoin();
                }
                ReloadGroups();
            };

            // The overlay is both shown in the window and pushed onto the navigation manager's
            // overlay stack.
            MainWindow.Instance.ShowOverlay(entryOverlay, false);
            NavigationManager.Instance.PushOverlay(entryOverlay);
        }

        /// <summary>
        /// Shows an informational alert when a group can't accept the game.
        /// </summary>
        private void ShowCannotJoin()
        {
            var okOption = new ObservableCollection<ComboOption>
            {
                new ComboOption { Id = "ok", Texto = LocalizationManager.GetString("ok") ?? "OK" }
            };
            // The same single-option collection supplies both the choices and the preselected
            // option.
            var messageOverlay = new MessageBoxOverlay(okOption, okOption[0],
                _game?.DisplayTitle ?? string.Empty,
                LocalizationManager.GetString("add_to_group_unavailable") ??
                    "This game is not in ObdaVel's catalog yet, so it cannot join a group.");
            MainWindow.Instance.ShowOverlay(messageOverlay, false);
            NavigationManager.Instance.PushOverlay(messageOverlay);
        }

        // ------------------------------------------------------------------
        // Event handlers
        // ------------------------------------------------------------------

        private void GroupItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
                return;

            if (button.DataContext is not GroupCheckItem clicked)
                return;

            // A button whose item isn't in _items, such as one from a list replaced by a reload,
            // is ignored.
            int index = _items.IndexOf(clicked);
            if (index < 0)
                return;

            // Selection moves first, so the highlight and later gamepad input match the clicked
            // row.
            UpdateSelection(index);
            Activate(clicked);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reapplies the highlight once the control is loaded into the visual tree.
            if (_items.Count > 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = true;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // On unload, the main window re-registers its navigation zones.
            MainWindow.Instance.RegisterZones();
        }
    }
}
