/*
 * Shows a checklist of the manual groups, marking those that already contain the app, plus a final
 * row for creating a group, and lets a controller or a mouse move a highlight through it. The
 * highlight lives in _currentIndex and in each row's IsSelected flag, and UpdateSelection is the
 * path that moves it and scrolls the row into view. Activating a row either toggles membership in
 * the database at once, or opens a text entry overlay whose confirm callback creates the group,
 * adds the app and rebuilds the list. Membership changes call the groups-changed callback, and B
 * closes the overlays back to the anchor zone.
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

namespace SybeTix.Controls;

using App = SybeTix.Models.App;

/// <summary>
/// Overlay that adds or removes a managed app from multiple manual groups, using
/// GroupCheckItem rows. It is a navigation zone of its own: D-Pad vertical, A to toggle,
/// B emits Done.
/// </summary>
public partial class AddAppToGroupOverlay : UserControl, INavigationZone
{
    private readonly App _app;
    private readonly Action? _onGroupsChanged;
    private readonly Action? _onGroupCreated;
    private readonly INavigationZone? _anchor;

    /// <summary>
    /// ReloadGroups fills _items and GroupItems in the same order, so an index into one also
    /// matches the other and the list control's item containers.
    /// </summary>
    private readonly List<INavigableItem> _items;
    private int _currentIndex;

    public IVistaNavegable Navegador { get; set; } = null!;
    public ObservableCollection<GroupCheckItem> GroupItems { get; } = new();
    public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; } = null!;
    public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

    public AddAppToGroupOverlay(App app, Action? onGroupsChanged = null, INavigationZone? anchor = null, Action? onGroupCreated = null)
    {
        InitializeComponent();
        DataContext = this;

        _app = app;
        _onGroupsChanged = onGroupsChanged;
        _onGroupCreated = onGroupCreated;
        _anchor = anchor;
        _items = new List<INavigableItem>();

        overlayTitle.Text = LocalizationManager.GetString("add_to_group_title") ?? "Add to a Group";

        ReloadGroups();
    }

    private void ReloadGroups()
    {
        // The app's group ids go into a set, so the membership test for each group is a hash
        // lookup.
        var memberOf = new HashSet<int>(DatabaseHelper.GetGroupIdsForApp(_app.Id));
        // Groups are listed only if their Type is exactly "manual".
        var manualGroups = DatabaseHelper.GetGroups(false).Where(g => g.Type == "manual").ToList();

        _items.Clear();
        GroupItems.Clear();

        foreach (var group in manualGroups)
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

        // The create row is always appended last, so the list is never empty after a reload.
        var createItem = new GroupCheckItem
        {
            Group = null,
            Label = LocalizationManager.GetString("add_to_group_create") ?? "Create New Group",
            IsCreateAction = true,
            IsMember = false
        };
        GroupItems.Add(createItem);
        _items.Add(createItem);

        if (_items.Count > 0)
        {
            // This keeps the highlight at the same position across reloads, clamped to the new
            // last row: with _currentIndex 5 and four rows it becomes 3. The old row objects were
            // discarded, so the new row at that index is marked.
            _currentIndex = Math.Min(_currentIndex, _items.Count - 1);
            _items[_currentIndex].IsSelected = true;
        }
    }

    public void FocusFirst()
    {
        UpdateSelection(0);
    }

    public bool MoveFocus(Direction direction)
    {
        int newIndex = _currentIndex;

        // Up on the first row, Down on the last row, and any other direction return false, which
        // tells the caller that focus did not move.
        if (direction == Direction.Up && _currentIndex > 0)
        {
            newIndex = _currentIndex - 1;
        }
        else if (direction == Direction.Down && _currentIndex < _items.Count - 1)
        {
            newIndex = _currentIndex + 1;
        }
        else
        {
            return false;
        }

        UpdateSelection(newIndex);
        return true;
    }

    public void ClearSelection()
    {
        foreach (var item in _items)
        {
            item.IsSelected = false;
        }
    }

    public List<ContextualAction> GetAvailableActions()
    {
        return new List<ContextualAction>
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
    }

    public void HandleAction(UIAction inputButton)
    {
        // The action list is rebuilt on each press, and buttons other than A and B match nothing,
        // so they are ignored.
        var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
        action?.Callback?.Invoke();
    }

    private void UpdateSelection(int index)
    {
        if (_items.Count == 0) return;

        // The old highlight is cleared before clamping, and the bounds check skips an index left
        // over from a longer list.
        if (_currentIndex >= 0 && _currentIndex < _items.Count)
        {
            _items[_currentIndex].IsSelected = false;
        }

        // Out-of-range requests are clamped: -2 gives 0, and 9 with four rows gives 3.
        _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));
        _items[_currentIndex].IsSelected = true;

        ScrollCurrentIntoView();
    }

    private void ScrollCurrentIntoView()
    {
        // The index is captured now, so the deferred scroll targets this row even if the highlight
        // moves before the scroll runs.
        int capturedIndex = _currentIndex;
        // Running at Loaded priority gives layout time to create the item container; if none
        // exists yet, nothing scrolls.
        Dispatcher.InvokeAsync(() =>
        {
            if (groupListControl.ItemContainerGenerator.ContainerFromIndex(capturedIndex) is FrameworkElement container)
            {
                container.BringIntoView();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void CloseAndRefresh()
    {
        // The overlays are hidden before the owner's callback runs.
        MainWindow.Instance.HideOverlaysToAnchor(_anchor);
        _onGroupsChanged?.Invoke();
    }

    private void ActivateCurrent()
    {
        if (_items.Count == 0 || _currentIndex >= _items.Count) return;
        Activate((GroupCheckItem)_items[_currentIndex]);
    }

    private void Activate(GroupCheckItem item)
    {
        if (item.IsCreateAction)
        {
            OpenCreateGroupOverlay();
            return;
        }

        if (item.Group != null)
        {
            ToggleMembership(item);
        }
    }

    private void ToggleMembership(GroupCheckItem item)
    {
        if (item.IsMember)
        {
            // The database changes before the row's flag, and the callback runs after either
            // branch.
            DatabaseHelper.RemoveAppFromGroup(item.Group!.Id, _app.Id);
            item.IsMember = false;
        }
        else
        {
            DatabaseHelper.AddAppToGroup(item.Group!.Id, _app.Id);
            item.IsMember = true;
        }

        _onGroupsChanged?.Invoke();
    }

    private void OpenCreateGroupOverlay()
    {
        var createOverlay = new TextEntryOverlay(LocalizationManager.GetString("add_to_group_create") ?? "New Group Name", "");
        createOverlay.OnConfirm = (groupName) =>
        {
            // If creation returns null, the app is not added, but the list is still reloaded and
            // both callbacks still run.
            var newGroup = DatabaseHelper.CreateGroup(groupName);
            if (newGroup != null)
            {
                DatabaseHelper.AddAppToGroup(newGroup.Id, _app.Id);
            }

            ReloadGroups();
            _onGroupsChanged?.Invoke();
            _onGroupCreated?.Invoke();
        };

        MainWindow.Instance.ShowOverlay(createOverlay, false);
        // The overlay is shown and then pushed onto navigation, so input goes to the text entry.
        NavigationManager.Instance.PushOverlay(createOverlay);
    }

    // Mouse click maps back onto keyboard semantics (toggle or create).
    private void GroupItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not GroupCheckItem item) return;

        // A clicked row that is not in _items is ignored.
        int index = _items.IndexOf(item);
        if (index < 0) return;

        // The highlight moves before activation, so the mouse and the controller share the same
        // selection.
        UpdateSelection(index);
        Activate(item);
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // When the control loads, the highlight is applied again to the current row.
        if (_items.Count > 0 && _currentIndex < _items.Count)
        {
            _items[_currentIndex].IsSelected = true;
        }
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // When the control unloads, the main window registers its zones again.
        MainWindow.Instance.RegisterZones();
    }
}
