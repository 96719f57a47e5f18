/*
 * Builds the option rows for one app card and sends both gamepad and mouse input into one shared
 * activation switch. The constructor fills Options once, adding the autostart and remove rows only
 * when they apply. It mirrors the rows into _items, the list the navigation methods move through.
 * Because both lists have the same order, _currentIndex is valid in either. Toggle rows flip a
 * flag on the app, write it to the database and refresh their StateText. The group and artwork
 * rows show another overlay and push it onto the navigation stack.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Controls
{
    using App = SybeTix.Models.App;
    /// <summary>
    /// Modal options menu for an app card. A single column of rows — Add to Group, Show in
    /// Recent (on/off), Change artwork, Launch on Startup (on/off, exe apps only), Remove from
    /// ObdaVel (non-built-in apps only). UP/DOWN select a row; A activates (toggle rows flip in
    /// place and the row reads "On"/"Off"; action rows push their dialog over this one).
    /// </summary>
    public partial class AppOptionsOverlay : UserControl, INavigationZone
    {
        private readonly App _app;
        private readonly Action? _onRemoved;
        private readonly Action? _onChanged;
        private readonly Action? _onGroupCreated;

        // INavigationZone — the overlay's focus chain (one row per option).
        public IVistaNavegable? Navegador { get; set; }
        /// <summary>
        /// Holds the same row objects as Options in the same order. ActivateCurrent casts each
        /// entry back to AppOptionRow, so only rows may be added here.
        /// </summary>
        private readonly List<INavigableItem> _items = new();
        /// <summary>
        /// Starts at 0, the first row. UpdateSelection keeps it inside the list's range.
        /// </summary>
        private int _currentIndex;
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        public ObdaVel.Navigation.NavigationLayer? OverlayNavLayer { get; set; }

        public ObservableCollection<AppOptionRow> Options { get; } = new();

        public AppOptionsOverlay(App app, Action? onRemoved = null, Action? onChanged = null, Action? onGroupCreated = null)
        {
            InitializeComponent();
            DataContext = this;
            _app = app;
            _onRemoved = onRemoved;
            _onChanged = onChanged;
            _onGroupCreated = onGroupCreated;

            appTitleText.Text = app.DisplayTitle;

            // Rows appear in the order they are added. Each Id string is the key that Activate
            // switches on and that OptionItem_Click matches against a button's Tag.
            Options.Add(new AppOptionRow
            {
                Id = "group",
                Label = LocalizationManager.GetString("context_menu_add_to_group") ?? "Add to a Group",
            });
            // StateText is fixed from the app's current flag at construction and is only rewritten
            // by Activate.
            Options.Add(new AppOptionRow
            {
                Id = "recent",
                Label = LocalizationManager.GetString("appopts_show_in_recent") ?? "Show in Recent",
                ShowState = true,
                StateText = StateLabel(app.CountsAsRecent),
            });
            Options.Add(new AppOptionRow
            {
                Id = "artwork",
                Label = LocalizationManager.GetString("appopts_change_artwork") ?? "Change artwork",
            });
            // The startup toggle is offered only when AppType is exactly "user_exe".
            if (app.AppType == "user_exe")
            {
                Options.Add(new AppOptionRow
                {
                    Id = "autostart",
                    Label = LocalizationManager.GetString("appopts_launch_on_startup") ?? "Launch on startup",
                    ShowState = true,
                    StateText = StateLabel(app.LaunchOnStartup),
                });
            }
            if (!app.IsBuiltIn)
            {
                Options.Add(new AppOptionRow
                {
                    Id = "remove",
                    Label = LocalizationManager.GetString("appopts_remove") ?? "Remove from ObdaVel",
                });
            }

            // Copied once at the end of the constructor, so rows added to Options later would show
            // but could not be reached by navigation.
            foreach (var row in Options)
                _items.Add(row);
        }

        /// <summary>
        /// Returns the localized On/Off text, and falls back to the English literal when the lookup
        /// returns null.
        /// </summary>
        private static string StateLabel(bool on)
        {
            return on ? (LocalizationManager.GetString("appopts_on") ?? "On") : (LocalizationManager.GetString("appopts_off") ?? "Off");
        }

        public void FocusFirst() => UpdateSelection(0);

        /// <summary>
        /// Only Up and Down move the selection, one row at a time. It returns false at either edge
        /// or for any other direction, so the caller can treat the move as unhandled. For example,
        /// Down on the last of 5 rows (index 4) returns false.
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
        /// The list is rebuilt on every call. B closes the overlay and A activates the selected
        /// row.
        /// </summary>
        public List<ContextualAction> GetAvailableActions()
        {
            return new List<ContextualAction>
            {
                new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("done"), Callback = () => Close() },
                new ContextualAction { InputButton = UIAction.A, Label = LocalizationManager.GetString("select"), Callback = () => ActivateCurrent() },
            };
        }

        public void HandleAction(UIAction inputButton)
        {
            // Buttons with no matching entry fall through as null and do nothing.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void UpdateSelection(int index)
        {
            // With no rows there is nothing to select, and the index is left as it is.
            if (_items.Count == 0) return;
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;
            // Clamps the index into 0..Count-1. For example, 9 with 5 rows becomes 4, and -2
            // becomes 0.
            _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));
            _items[_currentIndex].IsSelected = true;
        }

        private void Close()
        {
            MainWindow.Instance.HideOverlay();
        }

        private void ActivateCurrent()
        {
            // Guards the cast and the indexing below against an index outside the list.
            if (_currentIndex < 0 || _currentIndex >= _items.Count) return;
            Activate((AppOptionRow)_items[_currentIndex]);
        }

        private void Activate(AppOptionRow row)
        {
            switch (row.Id)
            {
                case "group":
                    {
                        // Captures whatever overlay is on top of the navigation stack before the
                        // new one is pushed, and hands it to the child overlay as its anchor.
                        var returnZone = NavigationManager.Instance.PeekOverlay();
                        var groupOverlay = new AddAppToGroupOverlay(
                            _app,
                            onGroupsChanged: () => Services.GameLibraryOrchestrator.Instance.NotifyLibraryChanged(),
                            anchor: returnZone,
                            onGroupCreated: _onGroupCreated);
                        // The child is shown first and then pushed, so input goes to it while it
                        // sits over this menu.
                        MainWindow.Instance.ShowOverlay(groupOverlay);
                        NavigationManager.Instance.PushOverlay(groupOverlay);
                        break;
                    }

                case "recent":
                    // The flag is flipped in memory first. If the database write throws, the error
                    // is only logged, and the label and callbacks below still reflect the new
                    // value.
                    _app.CountsAsRecent = !_app.CountsAsRecent;
                    try
                    {
                        Data.DatabaseHelper.UpdateApp(_app);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogError($"[AppOptionsOverlay] UpdateApp (recent) failed: {ex.Message}");
                    }
                    row.StateText = StateLabel(_app.CountsAsRecent);
                    Logger.Instance.Log($"[AppOptionsOverlay] '{_app.DisplayTitle}' CountsAsRecent={_app.CountsAsRecent}");
                    // Unlike the startup toggle, this case also tells the library orchestrator
                    // that something changed.
                    Services.GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
                    _onChanged?.Invoke();
                    break;

                case "artwork":
                    {
                        var returnZone = NavigationManager.Instance.PeekOverlay();
                        var artworkOverlay = new AppArtworkOverlay(
                            _app,
                            onApplied: () =>
                            {
                                // Re-reads DisplayTitle once the artwork overlay reports that its
                                // changes were applied.
                                appTitleText.Text = _app.DisplayTitle;
                                Services.GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
                                _onChanged?.Invoke();
                            },
                            anchor: returnZone);
                        MainWindow.Instance.ShowOverlay(artworkOverlay);
                        NavigationManager.Instance.PushOverlay(artworkOverlay);
                        break;
                    }

                case "autostart":
                    _app.LaunchOnStartup = !_app.LaunchOnStartup;
                    try
                    {
                        Data.DatabaseHelper.UpdateApp(_app);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogError($"[AppOptionsOverlay] UpdateApp failed: {ex.Message}");
                    }
                    row.StateText = StateLabel(_app.LaunchOnStartup);
                    Logger.Instance.Log($"[AppOptionsOverlay] '{_app.DisplayTitle}' LaunchOnStartup={_app.LaunchOnStartup}");
                    _onChanged?.Invoke();
                    break;

                case "remove":
                    try
                    {
                        // A failed delete is logged, but the overlay still closes and _onRemoved
                        // still runs.
                        Data.DatabaseHelper.DeleteApp(_app.Id);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogError($"[AppOptionsOverlay] DeleteApp failed: {ex.Message}");
                    }
                    Logger.Instance.Log($"[AppOptionsOverlay] Removed app '{_app.DisplayTitle}' (id={_app.Id})");
                    // The overlay is hidden before _onRemoved runs.
                    Close();
                    _onRemoved?.Invoke();
                    break;
            }
        }

        // Mouse path — single click activates directly.
        private void OptionItem_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks whose sender is not a Button or whose Tag is not a string.
            if (sender is not Button button || button.Tag is not string id) return;
            // Pairs each row with its index. When no Id matches, FirstOrDefault yields the default
            // tuple (null, 0), which the null check below catches.
            var match = Options.Select((r, i) => (row: r, index: i)).FirstOrDefault(t => t.row.Id == id);
            if (match.row == null) return;
            // Moves the highlight to the clicked row, so gamepad navigation continues from there.
            UpdateSelection(match.index);
            Activate(match.row);
        }

        /// <summary>
        /// Marks the first row selected without changing _currentIndex. The index is still 0 unless
        /// navigation moved it before the control loaded.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_items.Count > 0)
                _items[0].IsSelected = true;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
