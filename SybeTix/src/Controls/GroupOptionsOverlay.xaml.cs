/*
 * Shows a small option list for one group and applies each choice as soon as it is picked.
 * BuildRows turns the group's state into GroupOptionsRow objects and adds each one, in the same
 * order, to OptionRows, which the view binds to, and to _items, which pad navigation walks, so an
 * index means the same row in both. MoveFocus and clicks move one selection through
 * UpdateSelection. The A action runs Activate on that row, which either flips a flag in the
 * database and the model or opens a rename or delete overlay on top. The B action hides the
 * overlay and then calls the optional change callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Sound;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// Bindable row for the option list. Value holds a toggle's on/off state and stays false for
    /// rows built with IsToggle false. Both setters raise PropertyChanged on every assignment, even
    /// when the value does not change.
    /// </summary>
    public class GroupOptionsRow : INavigableItem, INotifyPropertyChanged
    {
        public string Id { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public bool IsToggle { get; init; }

        private bool _value;
        public bool Value { get => _value; set { _value = value; Notify(); } }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(); } }

        public void SetSelected(bool selected) { IsSelected = selected; }
        /// <summary>
        /// There is nothing to focus here: a row shows it is selected through IsSelected alone.
        /// </summary>
        public void FocusItem() { }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills p with the calling property's name, so the Value setter raises a
        /// change for "Value".
        /// </summary>
        private void Notify([CallerMemberName] string p = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    public partial class GroupOptionsOverlay : UserControl, INavigationZone
    {
        /// <summary>
        /// Row ids that Activate switches on; BuildRows stamps one of them on each row it creates.
        /// </summary>
        private const string RowShowAsTab = "show_as_tab";
        private const string RowShowOnHome = "show_on_home";
        private const string RowRename = "rename";
        private const string RowDelete = "delete";

        private readonly Group _group;
        private readonly string _displayName;
        private readonly Action? _onChanged;
        /// <summary>
        /// Zone that a confirmed delete hides the overlays back to; it may be null.
        /// </summary>
        private readonly INavigationZone? _anchor;

        private readonly List<INavigableItem> _items = new();
        /// <summary>
        /// Index into _items of the selected row; BuildRows resets it to 0.
        /// </summary>
        private int _currentIndex;

        public ObservableCollection<GroupOptionsRow> OptionRows { get; } = new();
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();
        public IVistaNavegable? Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        public GroupOptionsOverlay(Group group, string displayName, Action? onChanged = null, INavigationZone? anchor = null)
        {
            InitializeComponent();
            DataContext = this;
            _group = group;
            _displayName = displayName;
            _onChanged = onChanged;
            _anchor = anchor;

            overlayTitle.Text = displayName;
            BuildRows();
        }

        private void BuildRows()
        {
            // Both lists are cleared first, so a rebuild never leaves duplicate rows.
            _items.Clear();
            OptionRows.Clear();

            var tab = new GroupOptionsRow
            {
                Id = RowShowAsTab,
                Label = LocalizationManager.GetString("manage_groups_show_tab") ?? "Show as tab",
                IsToggle = true,
                Value = _group.ShowAsTab
            };
            OptionRows.Add(tab);
            _items.Add(tab);

            // Show-on-home is offered only when the group's rule maps to GroupTabRule.All. So a
            // system group with that rule gets two rows, and a named user group with any other
            // rule gets three: tab, rename and delete.
            if (GroupTabRule.Of(_group.Rule) == GroupTabRule.All)
            {
                var home = new GroupOptionsRow
                {
                    Id = RowShowOnHome,
                    Label = LocalizationManager.GetString("manage_groups_show_on_home") ?? "Show on home",
                    IsToggle = true,
                    Value = _group.ShowOnHome
                };
                OptionRows.Add(home);
                _items.Add(home);
            }

            // Rename and delete come as a pair, and only for groups that are not system groups and
            // have a non-empty name.
            if (!_group.IsSystem && !string.IsNullOrEmpty(_group.Name))
            {
                var rename = new GroupOptionsRow
                {
                    Id = RowRename,
                    Label = LocalizationManager.GetString("manage_groups_rename") ?? "Rename",
                    IsToggle = false
                };
                OptionRows.Add(rename);
                _items.Add(rename);

                var delete = new GroupOptionsRow
                {
                    Id = RowDelete,
                    Label = LocalizationManager.GetString("manage_groups_delete") ?? "Delete",
                    IsToggle = false
                };
                OptionRows.Add(delete);
                _items.Add(delete);
            }

            _currentIndex = 0;
            // The first row, the tab toggle, starts selected because every group gets it.
            if (_items.Count > 0) _items[0].IsSelected = true;
        }

        public void FocusFirst() => UpdateSelection(0);

        public bool MoveFocus(Direction direction)
        {
            int target = _currentIndex;
            // Up and Down move one step. At the top or bottom, and for any other direction, the
            // method returns false and leaves the selection as it is. For example, with three
            // rows, Down from index 2 returns false.
            if (direction == Direction.Up && _currentIndex > 0)
                target--;
            else if (direction == Direction.Down && _currentIndex < _items.Count - 1)
                target++;
            else
                return false;

            UpdateSelection(target);
            return true;
        }

        public void ClearSelection()
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        public List<ContextualAction> GetAvailableActions()
        {
            // B closes the overlay and A activates the selected row; HandleAction looks buttons up
            // in this same list.
            return new List<ContextualAction>
            {
                new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("done") ?? "Done", Callback = Close },
                new ContextualAction { InputButton = UIAction.A, Label = LocalizationManager.GetString("manage_groups_select") ?? "Select", Callback = ActivateCurrent },
            };
        }

        public void HandleAction(UIAction inputButton)
        {
            // The list is built fresh on each call. The first action bound to the button runs, and
            // a button with no action does nothing.
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;

            // The old row is cleared only while its index is in range. The new index is clamped,
            // so asking for 9 with three rows selects index 2.
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;

            _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));
            _items[_currentIndex].IsSelected = true;
        }

        private void ActivateCurrent()
        {
            // The cast holds because BuildRows puts only GroupOptionsRow objects into _items.
            if (_items.Count == 0 || _currentIndex >= _items.Count) return;
            Activate((GroupOptionsRow)_items[_currentIndex]);
        }

        private void Activate(GroupOptionsRow row)
        {
            switch (row.Id)
            {
                case RowShowAsTab:
                    // The database is written first, then the model and the row. If the database
                    // call throws, the model and the row keep the old value. Setting row.Value
                    // raises PropertyChanged, so the bound toggle redraws.
                    bool newTab = !_group.ShowAsTab;
                    DatabaseHelper.SetGroupVisibility(_group.Id, newTab);
                    _group.ShowAsTab = newTab;
                    row.Value = newTab;
                    break;
                case RowShowOnHome:
                    bool newHome = !_group.ShowOnHome;
                    DatabaseHelper.SetGroupShowOnHome(_group.Id, newHome);
                    _group.ShowOnHome = newHome;
                    row.Value = newHome;
                    break;
                case RowRename:
                    OpenRename();
                    break;
                case RowDelete:
                    OpenDelete();
                    break;
            }
        }

        private void Close()
        {
            // The overlay is hidden before the callback runs, and the callback runs once per
            // close.
            MainWindow.Instance.HideOverlay();
            _onChanged?.Invoke();
        }

        private void OpenRename()
        {
            // The text entry starts with the current name, or empty when the name is null. On
            // confirm, the database, the model and the overlay title are updated; the row labels
            // stay as they are.
            var entry = new TextEntryOverlay(
                LocalizationManager.GetString("manage_groups_rename") ?? "Rename",
                _group.Name ?? string.Empty)
            {
                OnConfirm = (string newName) =>
                {
                    DatabaseHelper.RenameGroup(_group.Id, newName);
                    _group.Name = newName;
                    overlayTitle.Text = newName;
                }
            };

            // The overlay is shown and then pushed to NavigationManager; OpenDelete and the home
            // row's power menu use the same pair of calls.
            MainWindow.Instance.ShowOverlay(entry, hideStatusBar: false);
            NavigationManager.Instance.PushOverlay(entry);
        }

        private void OpenDelete()
        {
            var yesNo = new ObservableCollection<ComboOption>
            {
                new ComboOption { Id = "confirm", Texto = LocalizationManager.GetString("manage_groups_delete") ?? "Delete" },
                new ComboOption { Id = "cancel", Texto = LocalizationManager.GetString("cancel") ?? "Cancel" },
            };

            // yesNo[1], the cancel option, is passed along with the option list.
            var confirm = new MessageBoxOverlay(
                yesNo,
                yesNo[1],
                LocalizationManager.GetString("manage_groups_delete_title") ?? "Delete group?",
                LocalizationManager.GetString("manage_groups_delete_body") ?? "This removes the group only. Your games stay in your library.")
            {
                OnSelected = (object? item) =>
                {
                    // Only an item that passes this check with id "confirm" deletes anything.
                    // After the delete, the overlays are hidden back to _anchor and then the
                    // change callback runs. Any other selection does nothing here.
                    if (item is ComboBoxItemX x && x.id == "confirm")
                    {
                        DatabaseHelper.DeleteGroup(_group.Id);
                        MainWindow.Instance.HideOverlaysToAnchor(_anchor);
                        _onChanged?.Invoke();
                    }
                }
            };

            MainWindow.Instance.ShowOverlay(confirm, hideStatusBar: false);
            NavigationManager.Instance.PushOverlay(confirm);
        }

        private void OptionRow_Click(object sender, RoutedEventArgs e)
        {
            // A click arrives from a row's button, whose DataContext is the row. The selection
            // moves to that row before it is activated, so pad navigation carries on from the
            // clicked row.
            if (sender is not Button button) return;
            if (button.DataContext is not GroupOptionsRow row) return;

            int index = _items.IndexOf(row);
            if (index < 0) return;

            UpdateSelection(index);
            Activate(row);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // When the control loads, IsSelected is set again on the current row.
            if (_items.Count > 0)
                _items[_currentIndex].IsSelected = true;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Zones are registered again through MainWindow once this overlay leaves the visual
            // tree.
            MainWindow.Instance.RegisterZones();
        }
    }
}
