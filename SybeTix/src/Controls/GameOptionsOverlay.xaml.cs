/*
 * Builds and runs the options menu for one game tile, shown as an overlay. The constructor stores
 * the game and optional host objects, then BuildRows fills two lists in the same order:
 * OptionRows, bound for display, and _items, used for gamepad and keyboard navigation. MoveFocus
 * and UpdateSelection move one selected index through _items and skip disabled rows. HandleAction
 * maps a button to the actions GetAvailableActions returns, and these change while a rename is
 * being edited. Activate dispatches on the row Id to rename editing, child overlays, confirmation
 * boxes or install actions, and each change is written to the database, copied onto the Game
 * object, then pushed to the rows by RefreshAfterChange.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using ObdaVel.Navigation;
using ObdaVel.Notifications;
using SybeTix.Data;
using SybeTix.Input;
using InputManager = SybeTix.Input.InputManager;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;
 
namespace SybeTix.Controls
{
    // Per-tile options overlay: Rename / Change grid / Change hero / Hide / Launch options /
    // Reset / Remove / Uninstall, plus the actions for a held install (Cancel, or Retry /
    // Open in the Xbox app / Remove when the install failed).
    public partial class GameOptionsOverlay : UserControl, INavigationZone, IBackdropOverlay
    {
        /// <summary>
        /// The overlay changes this model's fields after each database write, so anything bound to
        /// the same Game sees the new values without reloading it.
        /// </summary>
        private readonly Game _game;
        /// <summary>
        /// Invoked after each change to the game (rename, artwork, hide, reset, launch options,
        /// removal), just before the library-wide change notification.
        /// </summary>
        private readonly Action? _onCustomizationsChanged;
 
        /// <summary>
        /// Holds the same GameOptionsRow instances as _items, in the same order, so an index into
        /// one matches the other.
        /// </summary>
        public ObservableCollection<GameOptionsRow> OptionRows { get; } = new();
 
        // Launch options and Remove are offered only for games the user added manually.
        private bool IsUserAddedManualGame => _game.LibrarySource == "Manual" && ManualGameIdentity.IsManual(_game.gameId);
 
        /// <summary>
        /// MoveFocus, ActivateCurrent and RefreshAfterChange cast entries back to GameOptionsRow,
        /// which holds because BuildRows only ever adds GameOptionsRow objects.
        /// </summary>
        private readonly List<INavigableItem> _items = new();
        /// <summary>
        /// Index of the selected row in _items; UpdateSelection clamps it into range.
        /// </summary>
        private int _currentIndex;
 
        /// <summary>
        /// Activate switches on these ids, so a row whose Id is not one of these constants does
        /// nothing when activated.
        /// </summary>
        private const string RowRename = "rename";
        private const string RowChangeGrid = "change_grid";
        private const string RowChangeHero = "change_hero";
        private const string RowHide = "hide";
        private const string RowLaunchOptions = "launch_options";
        private const string RowReset = "reset";
        private const string RowRemove = "remove";
    private const string RowUninstall = "uninstall";
    private const string RowCancelInstall = "cancel_install";
    private const string RowFailedRetry = "failed_retry";
    private const string RowFailedOpenXbox = "failed_open_xbox";
    private const string RowFailedRemove = "failed_remove";
    /// <summary>
    /// When set, its Pfn and ProductId decide whether the failure rows or a Cancel row appear, and
    /// its Anchor, Title and callbacks feed those actions.
    /// </summary>
    private readonly CancelDownloadHost? _cancelHost;
  /// <summary>
  /// When null, no Uninstall row is built even if the game could be uninstalled.
  /// </summary>
  private readonly UninstallHost? _uninstallHost;
 
        /// <summary>
        /// These rows are kept as fields because later code updates them in place. The rename, hide
        /// and reset rows exist only when dbId &gt; 0; the launch and remove rows exist only for
        /// manual games.
        /// </summary>
        private GameOptionsRow? _renameRow;
        private GameOptionsRow? _hideRow;
        private GameOptionsRow? _resetRow;
        private GameOptionsRow? _launchRow;
        private GameOptionsRow? _removeRow;
 
        /// <summary>
        /// True while the rename text box is open. It blocks navigation and row activation and
        /// switches the button prompts to Cancel and Confirm.
        /// </summary>
        private bool _editing;
        /// <summary>
        /// Records whether BeginEdit opened the touch keyboard, so EndEdit toggles it back only in
        /// that case.
        /// </summary>
        private bool _keyboardShown;

        /// <summary>
        /// Set by CaptureBackdrop and read by ApplyBackdrop when the control loads, so a capture
        /// made after Loaded fires is not applied.
        /// </summary>
        private RenderTargetBitmap? _backdropSnapshot;
 
        public IVistaNavegable? Navegador { get; set; }
        public NavigationLayer? OverlayNavLayer { get; set; }
        public Dictionary<Direction, INavigationZone?> LinkedZones { get; } = new();
 
   public GameOptionsOverlay(Game game, Action? onCustomizationsChanged = null, UninstallHost? uninstallHost = null, CancelDownloadHost? cancelHost = null)
    {
      InitializeComponent();
            // Binding to itself lets the XAML reach OptionRows and the rows' properties.
            DataContext = this;
            DecodeAudit.Track(this, "OptionsInstance");
            _game = game;
            _onCustomizationsChanged = onCustomizationsChanged;
      _uninstallHost = uninstallHost;
      _cancelHost = cancelHost;
      overlayTitle.Text = _game.DisplayTitle;
            // Runs last, after all fields are assigned, because the row set depends on _game,
            // _cancelHost and _uninstallHost.
            BuildRows();
        }
 
        // Captures the backdrop behind the overlay for the blurred background.
        public void CaptureBackdrop() => _backdropSnapshot = OverlayBackdrop.CaptureFor(backdropBlur, backdropLayer);

        /// <summary>
        /// Rebuilt on every resize so the clip follows the layer. For example, a 600×400 layer gets
        /// a 600×400 rectangle with 12-pixel corner radii.
        /// </summary>
        private void BackdropLayer_SizeChanged(object sender, SizeChangedEventArgs e)
            => backdropLayer.Clip = new RectangleGeometry(new System.Windows.Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 12, 12);

        private void ApplyBackdrop()
        {
            OverlayBackdrop.ApplyTo(_backdropSnapshot, backdropBlur, backdropBrush, backdropLayer, nameof(GameOptionsOverlay));
        }
 
        /// <summary>
        /// Drives whether the Reset row is enabled. Only a custom title, grid path or hero path
        /// counts; hidden state and launch options do not.
        /// </summary>
        private bool HasAnyOverride =>
            !string.IsNullOrEmpty(_game.CustomTitle) ||
            !string.IsNullOrEmpty(_game.CustomGridPath) ||
            !string.IsNullOrEmpty(_game.CustomHeroPath);
 
        /// <summary>
        /// Each localized lookup falls back to the English text when GetString returns null, a
        /// pattern used for every label in this class.
        /// </summary>
        private string HiddenSubtitle => _game.IsHidden
            ? (LocalizationManager.GetString("options_hide_state_hidden") ?? "Hidden — only in the Hidden group")
            : (LocalizationManager.GetString("options_hide_state_visible") ?? "Visible in your library");
 
        /// <summary>
        /// The rows come in this order: Rename, Change grid, Change hero, Hide, Launch options
        /// (manual only), Reset, Remove (manual only), held-install rows, then Uninstall. A manual
        /// game with no hosts gets 7 rows.
        /// </summary>
        private void BuildRows()
        {
            // Both lists are cleared so that calling this again rebuilds the rows instead of
            // appending duplicates.
            _items.Clear();
            OptionRows.Clear();
 
            // No customization options until the game row exists (dbId > 0); only the
            // actions of a held install can show.
            if (_game.dbId <= 0)
            {
                AddCancelRowIfHeld();
                _currentIndex = 0;
                // The held-install rows may add nothing here, so the list can be empty and the
                // selection is guarded.
                if (_items.Count > 0) _items[0].IsSelected = true;
                return;
            }
 
            _renameRow = new GameOptionsRow
            {
                Id = RowRename,
                Label = LocalizationManager.GetString("options_rename") ?? "Rename game",
                Subtitle = _game.DisplayTitle
            };
            OptionRows.Add(_renameRow);
            _items.Add(_renameRow);
 
            // The grid and hero rows are not kept in fields because nothing updates them after
            // they are built.
            var gridRow = new GameOptionsRow { Id = RowChangeGrid, Label = LocalizationManager.GetString("options_change_grid") ?? "Change box art" };
            OptionRows.Add(gridRow);
            _items.Add(gridRow);
 
            var heroRow = new GameOptionsRow { Id = RowChangeHero, Label = LocalizationManager.GetString("options_change_hero") ?? "Change hero image" };
            OptionRows.Add(heroRow);
            _items.Add(heroRow);

            _hideRow = new GameOptionsRow
            {
                Id = RowHide,
                Label = LocalizationManager.GetString("options_hide") ?? "Hide from library",
                Subtitle = HiddenSubtitle
            };
            OptionRows.Add(_hideRow);
            _items.Add(_hideRow);

            // Manual only; see IsUserAddedManualGame.
            if (IsUserAddedManualGame)
            {
                _launchRow = new GameOptionsRow
                {
                    Id = RowLaunchOptions,
                    Label = LocalizationManager.GetString("options_launch_options") ?? "Launch options",
                    Subtitle = LaunchOptionsCodec.Decode(_game.Path ?? string.Empty).Arguments,
                };
                OptionRows.Add(_launchRow);
                _items.Add(_launchRow);
            }
 
            _resetRow = new GameOptionsRow
            {
                Id = RowReset,
                Label = LocalizationManager.GetString("options_reset") ?? "Reset customizations",
                IsEnabled = HasAnyOverride
            };
            OptionRows.Add(_resetRow);
            _items.Add(_resetRow);

            // Manual only, same gating as launch_options above.
            if (IsUserAddedManualGame)
            {
                _removeRow = new GameOptionsRow
                {
                    Id = RowRemove,
                    Label = LocalizationManager.GetString("options_remove") ?? "Remove game",
                    Subtitle = LocalizationManager.GetString("options_remove_subtitle") ?? "Delete this game from your library"
                };
                OptionRows.Add(_removeRow);
                _items.Add(_removeRow);
            }
 
            AddCancelRowIfHeld();
 
 // The Uninstall row needs both a host, for the anchor and callback, and a game that
 // GameUninstall.CanUninstall accepts.
 if (_uninstallHost != null && GameUninstall.CanUninstall(_game))
      {
          var uninstallRow = new GameOptionsRow { Id = RowUninstall, Label = LocalizationManager.GetString("context_menu_uninstall") ?? "Uninstall" };
          OptionRows.Add(uninstallRow);
          _items.Add(uninstallRow);
      }
 
            _currentIndex = 0;
            // Safe without a guard because this path has already added at least the four fixed
            // rows.
            _items[0].IsSelected = true;
        }
 
        // Adds the actions of a held install: Retry / Open in the Xbox app / Remove when the
        // install failed, otherwise a Cancel row when cancelling is offered.
        private void AddCancelRowIfHeld()
        {
            var cancelHost = _cancelHost;
            // Without a host there is no install to act on, so no rows are added.
            if (cancelHost == null) return;

            // A failed install takes precedence: the three failure rows are added and the method
            // returns, so a Cancel row never appears beside them.
            if (XboxInstallProgressService.IsFailed(cancelHost.Pfn, cancelHost.ProductId))
            {
                foreach (var (id, key, fallback) in new[]
                {
                    (RowFailedRetry, "failed_install_retry", "Retry"),
                    (RowFailedOpenXbox, "failed_install_open_xbox", "Open in the Xbox app"),
                    (RowFailedRemove, "failed_install_remove", "Remove"),
                })
                {
                    var r = new GameOptionsRow { Id = id, Label = LocalizationManager.GetString(key) ?? fallback };
                    OptionRows.Add(r);
                    _items.Add(r);
                }
                return;
            }

            bool canCancel = GameCancelDownload.CanCancel(cancelHost.Pfn, cancelHost.ProductId);
            // Whether the Cancel row appears is left to DownloadFlow, given whether cancelling is
            // currently possible.
            if (!DownloadFlow.ShowCancelInGameOptions(canCancel))
                return;
            var row = new GameOptionsRow { Id = RowCancelInstall, Label = LocalizationManager.GetString("context_menu_cancel_install") ?? "Cancel install" };
            OptionRows.Add(row);
            _items.Add(row);
        }
 
        /// <summary>
        /// Re-applies the stored index, which is 0 straight after BuildRows.
        /// </summary>
        public void FocusFirst() => UpdateSelection(_currentIndex);
 
        public bool MoveFocus(Direction direction)
        {
            if (_editing) return false;
            // Only Up and Down move the selection; any other direction returns false at once.
            int step = direction switch { Direction.Up => -1, Direction.Down => 1, _ => 0 };
            if (step == 0) return false;
 
            // Example with rows Rename, Grid, Hero, Hide and a disabled Reset: from Hide (3), Down
            // gives 4, which is disabled, then 5, which is out of range, so the method returns
            // false and Hide stays selected.
            int next = _currentIndex + step;
            // Skip disabled rows in the direction of travel.
            while (next >= 0 && next < _items.Count && !((GameOptionsRow)_items[next]).IsEnabled)
                next += step;
            // Returns false when no enabled row lies in that direction, and the selection is left
            // unchanged.
            if (next < 0 || next >= _items.Count) return false;
 
            UpdateSelection(next);
            return true;
        }
 
        public void ClearSelection()
        {
            foreach (var item in _items) item.IsSelected = false;
        }
 
        public List<ContextualAction> GetAvailableActions()
        {
            // While editing only B and Start are offered, so A can't activate rows until the edit
            // ends.
            if (_editing)
            {
                return new List<ContextualAction>
                {
                    new ContextualAction { InputButton = UIAction.B,     Label = LocalizationManager.GetString("cancel") ?? "Cancel",                Callback = CancelEdit },
                    new ContextualAction { InputButton = UIAction.Start,  Label = LocalizationManager.GetString("options_edit_confirm") ?? "Confirm",   Callback = ConfirmEdit },
                };
            }

            return new List<ContextualAction>
            {
                new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("done") ?? "Done",   Callback = Done    },
                new ContextualAction { InputButton = UIAction.A, Label = LocalizationManager.GetString("select") ?? "Select", Callback = ActivateCurrent },
            };
        }
 
        public void HandleAction(UIAction inputButton)
        {
            // The list is rebuilt on every call, so the button mapping follows the current
            // _editing state. A button with no mapped action does nothing.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }
 
        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;
            // The old row is cleared only if the stored index is still valid for the list.
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;
            // Clamped into range: with 7 items, index 9 becomes 6 and -1 becomes 0.
            _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));
            _items[_currentIndex].IsSelected = true;
        }
 
        private void Done()
        {
            MainWindow.Instance.HideOverlay();
        }
 
        private void ActivateCurrent()
        {
            if (_items.Count == 0 || _currentIndex >= _items.Count) return;
            Activate((GameOptionsRow)_items[_currentIndex]);
        }
 
        private void Activate(GameOptionsRow row)
        {
            if (_editing) return;   // an open rename edit owns all row activation
            if (!row.IsEnabled) return;   // disabled rows are inert, also for the mouse

            switch (row.Id)
            {
                case RowRename: BeginEdit(); break;
                case RowChangeGrid: OpenArtworkPicker("grid"); break;
                case RowChangeHero: OpenArtworkPicker("hero"); break;
                case RowHide: ToggleHidden(); break;
                case RowLaunchOptions: OpenLaunchOptions(); break;
                case RowReset: OpenResetConfirm(); break;
                case RowRemove: OpenRemoveConfirm(); break;
                case RowFailedRetry:
                {
                    var cancelHost = _cancelHost;
                    if (cancelHost == null) break;
                    // Closes overlays back to the host's anchor before the host action runs. The
                    // open-in-app and failed-remove cases below follow the same order.
                    MainWindow.Instance.HideOverlaysToAnchor(cancelHost.Anchor);
                    cancelHost.OnRetry?.Invoke();
                    break;
                }
                case RowFailedOpenXbox:
                {
                    var cancelHost = _cancelHost;
                    if (cancelHost == null) break;
                    MainWindow.Instance.HideOverlaysToAnchor(cancelHost.Anchor);
                    GameFailedInstall.OpenInXboxApp(cancelHost.Title, cancelHost.ProductId);
                    break;
                }
                case RowFailedRemove:
                {
                    var cancelHost = _cancelHost;
                    if (cancelHost == null) break;
                    MainWindow.Instance.HideOverlaysToAnchor(cancelHost.Anchor);
                    GameFailedInstall.Remove(cancelHost.Title, cancelHost.Pfn, cancelHost.ProductId);
                    break;
                }
                case RowCancelInstall:
                {
                    var cancelHost = _cancelHost;
                    if (cancelHost == null) break;
                    // Unlike the failure rows, this does not close overlays itself; the anchor and
                    // OnDone are passed to the confirmation instead.
                    GameCancelDownload.Confirm(cancelHost.Pfn, cancelHost.Title,
                        CancelFrom.GameOptions, cancelHost.Anchor, cancelHost.ProductId, cancelHost.OnDone);
                    break;
                }
 case RowUninstall:
  // Opens the uninstall confirmation with the host's anchor and OnStarted callback; with no host
  // nothing happens.
  if (_uninstallHost != null) GameUninstall.Confirm(_game, UninstallFrom.GameOptions, _uninstallHost.Anchor, _uninstallHost.OnStarted);
  break;
            }
        }
 
        private void OpenLaunchOptions()
        {
            // Read before the child is pushed, so the child gets the overlay that is on top at
            // this moment as its parent zone.
            var parentZone = NavigationManager.Instance.PeekOverlay();
            var overlay = new LaunchOptionsOverlay(
                LaunchOptionsCodec.Decode(_game.Path ?? string.Empty),
                OnLaunchOptionsConfirmed,
                parentZone);
            MainWindow.Instance.ShowOverlay(overlay);
            // The child is shown and then pushed for navigation; the artwork picker and
            // confirmation boxes use the same order.
            NavigationManager.Instance.PushOverlay(overlay);
        }
 
        private void OnLaunchOptionsConfirmed(LaunchOptions options)
        {
            var encoded = LaunchOptionsCodec.Encode(options);
            // If the encoded result matches the stored Path exactly (ordinal comparison), nothing
            // changed, so there is no database write or notification.
            if (string.Equals(encoded, _game.Path ?? string.Empty, StringComparison.Ordinal))
                return;   // no edit / open-and-back — leave Path untouched
 
            // The database is written first and the Game object second, so memory only shows
            // values that were stored.
            DatabaseHelper.SetGamePath(_game.whId, encoded);
            _game.Path = encoded;
 
            if (_launchRow != null)
                _launchRow.Subtitle = options.Arguments is { Length: > 0 } ? options.Arguments : string.Empty;
 
            Logger.Instance.Log($"[GameOptionsOverlay] Launch options updated - whId:{_game.whId}");
            _onCustomizationsChanged?.Invoke();
            GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
        }
 
        private void OpenArtworkPicker(string artworkType)
        {
            var parentZone = NavigationManager.Instance.PeekOverlay();
            var picker = new ArtworkPickerOverlay(_game, artworkType, RefreshAfterChange, parentZone);
            MainWindow.Instance.ShowOverlay(picker);
            NavigationManager.Instance.PushOverlay(picker);
        }
 
        /// <summary>
        /// Called after rename, hide, reset and artwork changes. The ! operators rely on these rows
        /// existing, which holds because those actions exist only when dbId &gt; 0.
        /// </summary>
        private void RefreshAfterChange()
        {
            overlayTitle.Text = _game.DisplayTitle;
            _renameRow!.Subtitle = _game.DisplayTitle;
            _hideRow!.Subtitle = HiddenSubtitle;
            _resetRow!.IsEnabled = HasAnyOverride;
            // If the selected row just became disabled, for example Reset after a reset, the
            // selection jumps back to row 0.
            if (!((GameOptionsRow)_items[_currentIndex]).IsEnabled)
                UpdateSelection(0);
            _onCustomizationsChanged?.Invoke();
            GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
        }
 
        private void BeginEdit()
        {
            if (_editing) return;
            Logger.Instance.Log($"[GameOptionsOverlay] BeginEdit - whId:{_game.whId}");
            _editing = true;
            // Text-edit mode is switched on before the text box appears, and RefreshActions below
            // switches the prompts to Cancel and Confirm.
            InputManager.Instance.TextEditMode = true;
            _renameRow!.EditText = _game.DisplayTitle;
            _renameRow.IsEditing = true;
            NavigationManager.Instance.RefreshActions();
            _keyboardShown = TouchKeyboardHelper.Toggle();
        }
 
        private void ConfirmEdit()
        {
            if (!_editing) return;
            string typed = (_renameRow!.EditText ?? string.Empty).Trim();
            // Stores null when the trimmed text is empty or equals the stored Title, so no custom
            // title is kept. For example, with Title "Foo", typing "  Foo " trims to "Foo" and
            // stores null.
            string? newCustomTitle = typed.Length == 0 || typed == _game.Title ? null : typed;
            DatabaseHelper.SetCustomTitle(_game.whId, newCustomTitle);
            _game.CustomTitle = newCustomTitle;
            // Editing state is cleared before RefreshAfterChange updates the rows. The toast shows
            // even if the title did not change.
            EndEdit();
            RefreshAfterChange();
            ToastManager.Show(
                LocalizationManager.GetString("options_rename_done_title") ?? "Game renamed",
                LocalizationManager.GetString("options_rename_done_body") ?? "The new name is now shown across your library.");
        }
 
        private void CancelEdit()
        {
            if (!_editing) return;
            EndEdit();
        }
 
        /// <summary>
        /// Shared by confirm, cancel and unload. It restores input mode, closes the keyboard only
        /// if BeginEdit opened it, and restores the prompts.
        /// </summary>
        private void EndEdit()
        {
            _editing = false;
            InputManager.Instance.TextEditMode = false;
            _renameRow!.IsEditing = false;
            if (_keyboardShown)
            {
                TouchKeyboardHelper.Toggle();
                _keyboardShown = false;
            }
            NavigationManager.Instance.RefreshActions();
            // Re-applies the current index so the row's highlight returns after the text box
            // closes.
            UpdateSelection(_currentIndex);
        }
 
        private void RenameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // In WPF, Key.Enter and Key.Return are the same value, so either test matches the same
            // key.
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                e.Handled = true;
                ConfirmEdit();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelEdit();
            }
        }
 
        private void RenameTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs each time the text box becomes visible. It focuses the box and selects the
            // seeded title, so typing replaces it.
            if (sender is TextBox tb && tb.IsVisible)
            {
                tb.Focus();
                tb.SelectAll();
            }
        }
 
        private void OpenResetConfirm()
        {
            var options = new ObservableCollection<ComboOption>
            {
                new() { Id = "confirm", Texto = LocalizationManager.GetString("options_reset_confirm_action") ?? "Reset" },
                new() { Id = "cancel", Texto = LocalizationManager.GetString("cancel") ?? "Cancel" }
            };
 
            var messageBox = new MessageBoxOverlay(
                options,
                options[1],
                LocalizationManager.GetString("options_reset_confirm_title") ?? "Reset customizations?",
                LocalizationManager.GetString("options_reset_confirm_body") ?? "Title and artwork will return to their defaults.")
            {
                OnSelected = item =>
                {
                    // Only an item with id "confirm" starts the reset; Cancel or any other choice
                    // does nothing.
                    if (item is ComboBoxItemX cbi && cbi.id == "confirm")
                        ApplyReset();
                }
            };
 
            MainWindow.Instance.ShowOverlay(messageBox);
            NavigationManager.Instance.PushOverlay(messageBox);
        }
 
        private void ApplyReset()
        {
            Logger.Instance.Log($"[GameOptionsOverlay] ApplyReset - whId:{_game.whId}");
            // Order: the database reset comes first, then the cache files are removed, then the
            // in-memory fields are cleared.
            DatabaseHelper.ResetCustomizations(_game.whId);
 
            // Clear any custom_<whId>_* cache files still on disk so a deleted override
            // doesn't resurface.
            try
            {
                string cacheDir = AppPaths.ImageCacheDir;
                if (Directory.Exists(cacheDir))
                {
                    // For whId 42 this matches files named custom_42_*. A file that can't be
                    // deleted is logged and the loop moves on to the rest.
                    foreach (var file in Directory.GetFiles(cacheDir, $"custom_{_game.whId}_*"))
                    {
                        try { File.Delete(file); }
                        catch (Exception ex) { Logger.Instance.LogError($"[GameOptionsOverlay] ApplyReset - could not delete '{file}': {ex.Message}"); }
                    }
                }
            }
            catch (Exception ex) { Logger.Instance.LogError($"[GameOptionsOverlay] ApplyReset - imageCache cleanup failed: {ex.Message}"); }
 
            // Clearing these makes HasAnyOverride false, so RefreshAfterChange disables the Reset
            // row.
            _game.CustomTitle = null;
            _game.CustomGridPath = null;
            _game.CustomHeroPath = null;
 
            RefreshAfterChange();
            ToastManager.Show(
                LocalizationManager.GetString("options_reset_done_title") ?? "Customizations reset",
                LocalizationManager.GetString("options_reset_done_body") ?? "Default title and artwork restored.");
        }
 
        // ---- Remove game (manually added games only) --------------------
        // Deletes the game's library row and its per-game data. The game's files on disk
        // are untouched.
        private void OpenRemoveConfirm()
        {
            // Same gate as the row itself, checked again when the confirmation opens.
            if (!IsUserAddedManualGame) return;

            var options = new ObservableCollection<ComboOption>
            {
                new() { Id = "confirm", Texto = LocalizationManager.GetString("options_remove_confirm_action") ?? "Remove" },
                new() { Id = "cancel", Texto = LocalizationManager.GetString("cancel") ?? "Cancel" }
            };

            // The template's {0} is filled with the display title. A localized template with any
            // higher placeholder index would make string.Format throw.
            string bodyTemplate = LocalizationManager.GetString("options_remove_confirm_body")
                ?? "“{0}” will be removed from your library, along with its name, artwork, group memberships, hidden state and playtime. The game files on your PC are not deleted — only the entry in ObdaVel.";
            var messageBox = new MessageBoxOverlay(
                options,
                options[1],
                LocalizationManager.GetString("options_remove_confirm_title") ?? "Remove game?",
                string.Format(bodyTemplate, _game.DisplayTitle))
            {
                OnSelected = item =>
                {
                    if (item is ComboBoxItemX cbi && cbi.id == "confirm")
                        RemoveGame();
                }
            };

            MainWindow.Instance.ShowOverlay(messageBox);
            NavigationManager.Instance.PushOverlay(messageBox);
        }

        private void RemoveGame()
        {
            if (!IsUserAddedManualGame) return;   // defensive re-check — the row is only built for this set
            Logger.Instance.Log($"[GameOptionsOverlay] RemoveGame - '{_game.Title}' dbId:{_game.dbId} whId:{_game.whId} gameId:{_game.gameId}");

            // The library row is deleted by dbId and the per-game data by whId; the two ids are
            // different keys.
            DatabaseHelper.DeleteGameByDbId(_game.dbId);
            DatabaseHelper.DeleteGameSatelliteData(_game.whId);

            // Listeners are notified before the overlay closes, because this menu's game no longer
            // exists afterwards.
            _onCustomizationsChanged?.Invoke();
            GameLibraryOrchestrator.Instance.NotifyLibraryChanged();

            ToastManager.Show(
                LocalizationManager.GetString("options_remove_done_title") ?? "Game removed",
                LocalizationManager.GetString("options_remove_done_body") ?? "It is gone from your library. The files on your PC were left untouched, so you can add it again anytime.");
            MainWindow.Instance.HideOverlay();
        }

        private void ToggleHidden()
        {
            // The new state is the inverse of the current one. It is written to the database first
            // and then to the Game object.
            bool willHide = !_game.IsHidden;
            Logger.Instance.Log($"[GameOptionsOverlay] ToggleHidden - whId:{_game.whId} hidden:{willHide}");
            DatabaseHelper.SetGameHidden(_game.whId, willHide);
            _game.IsHidden = willHide;
 
            RefreshAfterChange();
 
            ToastManager.Show(
                willHide
                    ? (LocalizationManager.GetString("options_hide_done_title") ?? "Game hidden")
                    : (LocalizationManager.GetString("options_unhide_done_title") ?? "Game restored"),
                willHide
                    ? (LocalizationManager.GetString("options_hide_done_body") ?? "Find it again in the Hidden group (enable it from Manage Groups).")
                    : (LocalizationManager.GetString("options_unhide_done_body") ?? "It is visible across your library again."));
        }
 
        // ---- Mouse interaction ----
 
        private void OptionRow_Click(object sender, RoutedEventArgs e)
        {
            // Mouse path: the clicked button's DataContext must be one of this overlay's rows.
            if (sender is not Button btn) return;
            if (btn.DataContext is not GameOptionsRow row) return;
            if (_editing) return;   // ignore row activation while rename-editing
 
            // A row not in _items is ignored. Otherwise the selection moves to the row before
            // activation, so keyboard and mouse state agree.
            int index = _items.IndexOf(row);
            if (index < 0) return;
 
            UpdateSelection(index);
            Activate(row);
        }
 
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyBackdrop();
            // Marks the stored row as selected again when the control loads.
            if (_items.Count > 0) _items[_currentIndex].IsSelected = true;
        }
 
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // An open edit is closed on unload so the keyboard and action state are reset.
            // TextEditMode is then forced off even when no edit was open.
            if (_editing) EndEdit();
            InputManager.Instance.TextEditMode = false;
            MainWindow.Instance.RegisterZones();
        }
    }
}
