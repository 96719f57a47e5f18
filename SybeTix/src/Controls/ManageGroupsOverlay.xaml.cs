/*
 * Runs a list for managing group tabs that can be driven by controller or mouse. The list has a
 * fixed Create row followed by the groups from DatabaseHelper.GetGroups, minus the all-games
 * group. ReloadRows rebuilds two lists that hold the same row objects in the same order:
 * GroupRows, which the view binds to, and _items, which navigation uses. _currentIndex indexes
 * both. MoveFocus, HandleAction and the click handlers either move the highlight or swap rows.
 * Drops and arrow clicks save the shown order, and a cancelled grab reloads the saved one. The
 * child overlays for creating or editing a group call ReloadRows when they finish.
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
using SybeTix.Services;
using SybeTix.Util;
using SybeTix.ViewModels;
using UIAction = SybeTix.Input.UIAction;

namespace SybeTix.Controls
{
    /// <summary>
    /// Overlay that lets the user create, open and reorder group tabs.
    ///
    /// Two input modes:
    /// - Browse mode: D-Pad Up/Down moves the highlight between rows.
    ///   A activates the highlighted row - the Create row opens a text entry,
    ///   regular groups open GroupOptionsOverlay. Y grabs the row. B closes.
    /// - Move mode: the grabbed group travels with D-Pad Up/Down until A or Y
    ///   is pressed (drop, the order is saved). B cancels and reloads the
    ///   saved order.
    /// </summary>
    public partial class ManageGroupsOverlay : UserControl, INavigationZone
    {
        /// <summary>
        /// Invoked by Close after the overlay has been hidden.
        /// </summary>
        public Action? OnClosed { get; set; }
        public IVistaNavegable? Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; } = null!;
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        /// <summary>
        /// Bound through DataContext = this. It must stay in step with _items, because one index is
        /// used for both lists.
        /// </summary>
        public ObservableCollection<ManageGroupRow> GroupRows { get; } = new();

        /// <summary>
        /// Holds the same ManageGroupRow instances as GroupRows, so casting its items back to
        /// ManageGroupRow is always valid.
        /// </summary>
        private readonly List<INavigableItem> _items = new();
        /// <summary>
        /// Index into both _items and GroupRows. Index 0 is always the Create row.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// When set, Up and Down swap the highlighted row instead of moving the highlight, and the
        /// hint bar shows only Stop moving and Cancel.
        /// </summary>
        private bool _isGrabMode;

        private const string AllGamesNameKey = "group_all_games";

        public ManageGroupsOverlay()
        {
            InitializeComponent();
            DataContext = this;
            // Each localized lookup in this class falls back to English text when the key has no
            // string.
            overlayTitle.Text = LocalizationManager.GetString("manage_groups_title") ?? "Manage Groups";
            // At construction _items is empty, so nothing is restored and the highlight lands on
            // the Create row.
            ReloadRows();
        }

        private void ReloadRows()
        {
            // Remembers the highlighted group by Id so the highlight follows that group to its new
            // position after the reload. The Create row has no group and gives -1.
            Group? restoredSelection = (_currentIndex >= 0 && _currentIndex < _items.Count)
                ? ((ManageGroupRow)_items[_currentIndex]).Group
                : null;
            int restoredGroupId = restoredSelection?.Id ?? -1;

            _items.Clear();
            GroupRows.Clear();
            // A reload always leaves grab mode, so callers that reload don't need to reset it.
            _isGrabMode = false;

            var createRow = new ManageGroupRow
            {
                Group = null,
                DisplayName = LocalizationManager.GetString("manage_groups_create") ?? "Create new group",
                IsCreateAction = true
            };
            GroupRows.Add(createRow);
            _items.Add(createRow);

            // The group keyed group_all_games is left out, so it can't be opened or reordered
            // here.
            var groups = DatabaseHelper.GetGroups(showHidden: false)
                .Where(g => g.NameKey != AllGamesNameKey)
                .ToList();

            bool showGamePass = LibraryViewModel.ShowGamePassTab;

            foreach (var group in groups)
            {
                string displayName;
                // The name shown is Name, or empty if there is no key. Otherwise it is the
                // localized key, then Name, then the raw key itself.
                if (string.IsNullOrEmpty(group.NameKey))
                    displayName = group.Name ?? string.Empty;
                else
                    displayName = LocalizationManager.GetString(group.NameKey) ?? group.Name ?? group.NameKey;

                string? note = null;
                // Game Pass groups stay in the list while ShowGamePassTab is off, but they carry
                // an explanatory note.
                if (GroupTabRule.Of(group.Rule) == GroupTab.GamePass && !showGamePass)
                    note = LocalizationManager.GetString("manage_groups_gamepass_unavailable")
                        ?? "Needs an Xbox account with Game Pass.";

                var row = new ManageGroupRow
                {
                    Group = group,
                    DisplayName = displayName,
                    Note = note
                };
                GroupRows.Add(row);
                _items.Add(row);
            }

            // If the remembered group is gone, for example after it was deleted, the highlight
            // falls back to the Create row at index 0.
            int restoredIndex = 0;
            if (restoredGroupId >= 0)
            {
                int found = _items.FindIndex(i =>
                    ((ManageGroupRow)i).Group != null &&
                    ((ManageGroupRow)i).Group!.Id == restoredGroupId);
                if (found >= 0) restoredIndex = found;
            }

            // _items always holds at least the Create row here, so Count - 1 is never negative.
            _currentIndex = Math.Min(restoredIndex, _items.Count - 1);
            if (_items.Count > 0)
            {
                _items[_currentIndex].IsSelected = true;
            }

            RefreshFirstLast();

            // The hint bar is only refreshed once the overlay is on screen.
            if (IsLoaded)
            {
                NavigationManager.Instance.RefreshActions();
            }
        }

        private void RefreshFirstLast()
        {
            // Only group rows are counted, so the first group can't move up into the Create row.
            // With three groups the flags are (up false, down true), (true, true), (true, false).
            var moveable = GroupRows.Where(r => !r.IsCreateAction).ToList();
            for (int i = 0; i < moveable.Count; i++)
            {
                moveable[i].CanMoveUp = i > 0;
                moveable[i].CanMoveDown = i < moveable.Count - 1;
            }
        }

        public void FocusFirst() => UpdateSelection(0);

        public bool MoveFocus(Direction direction)
        {
            if (_isGrabMode)
            {
                if (direction == Direction.Up && _currentIndex > 0)
                {
                    // A group at index 1 can't rise above the Create row, so the method reports
                    // that nothing happened.
                    if (GroupRows[_currentIndex - 1].IsCreateAction) return false;
                    SwapRows(_currentIndex, _currentIndex - 1);
                    _currentIndex--;
                    ScrollCurrentIntoView();
                    return true;
                }
                if (direction == Direction.Down && _currentIndex < _items.Count - 1)
                {
                    SwapRows(_currentIndex, _currentIndex + 1);
                    _currentIndex++;
                    ScrollCurrentIntoView();
                    return true;
                }
                return false;
            }

            // In browse mode it returns false at either end of the list, telling the caller that
            // focus did not move.
            int next = _currentIndex;
            if (direction == Direction.Up && _currentIndex > 0) next--;
            else if (direction == Direction.Down && _currentIndex < _items.Count - 1) next++;
            else return false;

            UpdateSelection(next);
            return true;
        }

        public void ClearSelection()
        {
            foreach (var item in _items) item.IsSelected = false;
        }

        /// <summary>
        /// This one list feeds the hint bar and is also what HandleAction searches to dispatch a
        /// button.
        /// </summary>
        public List<ContextualAction> GetAvailableActions()
        {
            var actions = new List<ContextualAction>();

            if (_isGrabMode)
            {
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.Y,
                    Label = LocalizationManager.GetString("manage_groups_stop_moving") ?? "Stop moving",
                    Callback = DropGrab
                });
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("cancel") ?? "Cancel",
                    Callback = CancelGrab
                });
                return actions;
            }

            actions.Add(new ContextualAction
            {
                InputButton = UIAction.B,
                Label = LocalizationManager.GetString("done") ?? "Done",
                Callback = Close
            });

            if (_items.Count == 0) return actions;

            var current = (ManageGroupRow)_items[_currentIndex];
            if (current.IsCreateAction)
            {
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = LocalizationManager.GetString("manage_groups_create") ?? "Create new group",
                    Callback = OpenCreateGroupOverlay
                });
                return actions;
            }

            actions.Add(new ContextualAction
            {
                InputButton = UIAction.A,
                Label = LocalizationManager.GetString("manage_groups_select") ?? "Select",
                Callback = ActivateCurrent
            });
            actions.Add(new ContextualAction
            {
                InputButton = UIAction.Y,
                Label = LocalizationManager.GetString("manage_groups_move") ?? "Move",
                Callback = StartGrab
            });

            return actions;
        }

        public void HandleAction(UIAction inputButton)
        {
            // While grabbed, A is muxed through DropGrab.
            if (_isGrabMode && inputButton == UIAction.A) { DropGrab(); return; }
            // A button without a matching action is ignored. For example, Y on the Create row does
            // nothing.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;
            // The old highlight is cleared before the index is clamped. A request for index 9 with
            // 4 items selects index 3.
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;
            _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));
            _items[_currentIndex].IsSelected = true;
            ScrollCurrentIntoView();
            NavigationManager.Instance.RefreshActions();
        }

        private void ScrollCurrentIntoView()
        {
            int capturedIndex = _currentIndex;
            // Deferred to Loaded priority so the item container exists after a collection change.
            // The captured index keeps later moves from changing which row is scrolled to.
            Dispatcher.InvokeAsync(() =>
            {
                if (groupListControl.ItemContainerGenerator.ContainerFromIndex(capturedIndex) is FrameworkElement container)
                {
                    container.BringIntoView();
                }
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SwapRows(int indexA, int indexB)
        {
            // Indices out of range, or involving the Create row, are ignored, which keeps the
            // Create row pinned at index 0.
            if (indexA < 0 || indexB < 0 || indexA >= GroupRows.Count || indexB >= GroupRows.Count) return;
            if (GroupRows[indexA].IsCreateAction || GroupRows[indexB].IsCreateAction) return;

            // For the adjacent indices every caller passes, RemoveAt and Insert act as a swap. For
            // 2 and 1, the row at 2 is removed and inserted at 1, matching the direct swap done in
            // _items.
            var temp = GroupRows[indexA];
            GroupRows.RemoveAt(indexA);
            GroupRows.Insert(indexB, temp);

            var tempItem = _items[indexA];
            _items[indexA] = _items[indexB];
            _items[indexB] = tempItem;

            RefreshFirstLast();
        }

        /// <summary>
        /// Writes the sort order in steps of 10 (10, 20, 30, ...) for every
        /// regular group row, in the order shown.
        /// </summary>
        private void PersistOrder()
        {
            // Skips the Create row and rewrites every group, changed or not. Group is never null
            // on the other rows, which is why the ! is valid.
            int nextSortOrder = 10;
            foreach (var row in GroupRows)
            {
                if (row.IsCreateAction) continue;
                DatabaseHelper.SetGroupOrder(row.Group!.Id, nextSortOrder);
                nextSortOrder += 10;
            }
        }

        private void ActivateCurrent()
        {
            if (_items.Count == 0) return;
            var row = (ManageGroupRow)_items[_currentIndex];
            // The Create row opens text entry instead of group options.
            if (row.IsCreateAction) { OpenCreateGroupOverlay(); return; }
            OpenGroupOptions(row);
        }

        private void StartGrab()
        {
            if (_items.Count == 0) return;
            var row = (ManageGroupRow)_items[_currentIndex];
            if (row.IsCreateAction) return;
            // IsGrabbed marks the row for the view. From here on _currentIndex follows the row as
            // MoveFocus swaps it.
            row.IsGrabbed = true;
            _isGrabMode = true;
            NavigationManager.Instance.RefreshActions();
        }

        private void DropGrab()
        {
            if (_items.Count == 0) return;
            ((ManageGroupRow)_items[_currentIndex]).IsGrabbed = false;
            _isGrabMode = false;
            // In grab mode the order is written only on drop, not after each step.
            PersistOrder();
            NavigationManager.Instance.RefreshActions();
        }

        private void CancelGrab()
        {
            if (_items.Count == 0) return;
            ((ManageGroupRow)_items[_currentIndex]).IsGrabbed = false;
            _isGrabMode = false;
            // Reloading throws away the unsaved swaps. The highlight returns to the same group at
            // its saved position.
            ReloadRows();
        }

        private void OpenCreateGroupOverlay()
        {
            var entry = new TextEntryOverlay(
                LocalizationManager.GetString("manage_groups_create") ?? "Create new group",
                "");
            // After a name is confirmed the group is created and the list is rebuilt, so the new
            // group shows up.
            entry.OnConfirm = groupName =>
            {
                DatabaseHelper.CreateGroup(groupName);
                ReloadRows();
            };

            MainWindow.Instance.ShowOverlay(entry, false);
            NavigationManager.Instance.PushOverlay(entry);
        }

        private void OpenGroupOptions(ManageGroupRow row)
        {
            if (row.Group == null) return;

            // Captures the overlay that is on top before the options overlay is pushed and passes
            // it on. ReloadRows goes along as the callback for refreshing this list.
            var returnTo = NavigationManager.Instance.PeekOverlay();
            var optionsOverlay = new GroupOptionsOverlay(
                row.Group,
                row.DisplayName,
                ReloadRows,
                returnTo);

            MainWindow.Instance.ShowOverlay(optionsOverlay, false);
            NavigationManager.Instance.PushOverlay(optionsOverlay);
        }

        private void Close()
        {
            MainWindow.Instance.HideOverlay();
            OnClosed?.Invoke();
        }

        private void GroupRow_Click(object sender, RoutedEventArgs e)
        {
            // Row clicks are ignored while a row is grabbed, so the mouse can't open options
            // mid-move.
            if (_isGrabMode) return;
            if (sender is not Button btn) return;
            if (btn.DataContext is not ManageGroupRow row) return;
            // IndexOf compares by reference. A row that is no longer in _items, such as one from
            // before a reload, returns -1 and is ignored.
            int index = _items.IndexOf(row);
            if (index < 0) return;

            UpdateSelection(index);
            if (row.IsCreateAction) { OpenCreateGroupOverlay(); return; }
            OpenGroupOptions(row);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled before any early return, so the click stops bubbling to enclosing
            // handlers even when the move is refused.
            e.Handled = true;
            if (_isGrabMode) return;
            if (sender is not Button btn) return;
            if (btn.DataContext is not ManageGroupRow row) return;
            if (row.IsCreateAction || !row.CanMoveUp) return;

            int index = _items.IndexOf(row);
            if (index <= 0) return;

            // Selecting the row first makes _currentIndex equal index. The decrement then keeps
            // the highlight on the moved row, and the order is saved at once.
            UpdateSelection(index);
            SwapRows(index, index - 1);
            _currentIndex--;
            ScrollCurrentIntoView();
            PersistOrder();
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_isGrabMode) return;
            if (sender is not Button btn) return;
            if (btn.DataContext is not ManageGroupRow row) return;
            if (row.IsCreateAction || !row.CanMoveDown) return;

            int index = _items.IndexOf(row);
            // The last row is already stopped by CanMoveDown, so only a missing row needs checking
            // here.
            if (index < 0) return;

            UpdateSelection(index);
            SwapRows(index, index + 1);
            _currentIndex++;
            ScrollCurrentIntoView();
            PersistOrder();
        }

        /// <summary>
        /// Also restores the highlight when the overlay is loaded again after the rows were
        /// selected while it was not on screen.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Re-apply the highlight to the current row whenever the overlay is shown.
            if (_items.Count > 0)
                _items[_currentIndex].IsSelected = true;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Log("[ManageGroupsOverlay] UserControl_Unloaded");
            // When the overlay leaves the visual tree, the main window registers its navigation
            // zones again.
            MainWindow.Instance.RegisterZones();
        }
    }
}
