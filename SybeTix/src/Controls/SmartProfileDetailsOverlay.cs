/*
 * Shows the details of the view model's selected smart profile and lets the user apply it to one
 * game through a single button, which is the only navigable item. The constructor stores the game
 * and view model, makes the view model the DataContext and labels the button with
 * CheckButtonStatus, which compares the game's stored config id with the selected profile id.
 * Gamepad Up/Down reaches MoveFocus, which falls back to scrolling the left column, while
 * HandleAction maps B to closing the overlay and A to Select. Select either hands the profile's
 * steps to the manager's registry apply or overwrites an existing config file, then records the
 * new id on the game, in the database and with the web API, and relabels the button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRITEZA.PlatformControl;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Events;
using BRITEZA.PlatformControl.Managers;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Util;
using ObdaVel.Navigation;
using ObdaVel.Notifications;
using ObdaVel.ViewModels;

namespace SybeTix.Controls
{
    public partial class SmartProfileDetailsOverlay : UserControl, INavigationZone
    {
        // FIELD/PROPERTIES
        // Navigation
        private readonly List<INavigableItem> _items = new();
        /// <summary>
        /// Index into _items of the selected entry; with one item it stays 0.
        /// </summary>
        private int _currentIndex = 0;
        public NavigationLayer OverlayNavLayer { get; set; }
        // Game model
        
        private Models.Game? _currentGame;
        /// <summary>
        /// Also set as the DataContext; its SelectedProfile decides the button label and what
        /// Select applies.
        /// </summary>
        public SmartProfilesViewModel ViewModel      { get; set; }
        // Base
        private bool _initialized = false;
        /// <summary>
        /// Prefix for every log line written by this control.
        /// </summary>
        private string _tag = "SmartProfileDetailsOverlay";

        // Fraction of the left column's viewport scrolled per D-pad step
        private const double ScrollStepFraction = 0.33;

        public IVistaNavegable Navegador { get; set; }
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();

        // METHODS
        public SmartProfileDetailsOverlay(Models.Game curGame, SmartProfilesViewModel _vm)
        {
            InitializeComponent();

            // Holding only mainButton means Up/Down can never move between items, and
            // MainButton_Click finds the clicked button here through IndexOf.
            _items = [mainButton];

            _currentGame = curGame;

            ViewModel = _vm;
            DataContext = ViewModel;

            // These early returns skip CheckButtonStatus, which reads all three values, so the
            // button keeps its initial content and enabled state.
            if (_currentGame == null)
            {
                Logger.Instance.LogError($"[{_tag}] - SmartProfileDetailsOverlay - _currentGame is NULL");
                return;
            }

            if (ViewModel == null)
            {
                Logger.Instance.LogError($"[{_tag}] - SmartProfileDetailsOverlay - ViewModel is NULL");
                return;
            }
            if (ViewModel.SelectedProfile == null)
            {
                Logger.Instance.LogError($"[{_tag}] - SmartProfileDetailsOverlay - SelectedProfile is NULL");
                return;
            }

            Logger.Instance.Log($"[{_tag}] - SmartProfileDetailsOverlay - Game Config Id:{_currentGame.AutoPilot_Plus_ConfigId} SelectedProfile:{ViewModel.SelectedProfile.Id}");

            CheckButtonStatus();
        }

        private void CheckButtonStatus()
        {
            // An equal id means the profile is already applied, so the button is disabled. For
            // example, game config id 5 with selected id 5 gives a disabled "applied" label, while
            // selected id 7 gives an enabled "apply" label; manual profiles use their own label
            // keys.
            if (_currentGame.AutoPilot_Plus_ConfigId == ViewModel.SelectedProfile.Id)
            {
                mainButton.Content = LocalizationManager.GetString((ViewModel.SelectedProfile.IsManual ? "applus_profile_status_manual_applied" : "applus_profile_status_applied" ));
                mainButton.IsEnabled = false;
            }else
            {
                mainButton.Content = LocalizationManager.GetString((ViewModel.SelectedProfile.IsManual ? "applus_profile_status_manual_apply" : "applus_profile_status_apply"));
                mainButton.IsEnabled = true;
            }
        }

        public void FocusFirst()
        {
            // Reselects the current index, which is 0 for the single button.
            UpdateSelection(_currentIndex);
        }

        public bool MoveFocus(Direction direction)
        {
            int newIndex = _currentIndex;

            // With one item, _items.Count - 1 is 0, so neither branch can match and every
            // direction is passed to TryScrollLeftColumn.
            if (direction == Direction.Up && _currentIndex > 0)
                newIndex--;
            else if (direction == Direction.Down && _currentIndex < _items.Count - 1)
                newIndex++;
            else
                return TryScrollLeftColumn(direction);

            UpdateSelection(newIndex);
            return true;
        }

        // Scroll the left column's ScrollViewer instead of moving the single
        // button. Returns true when the scroll moved, false at a boundary or
        // when the column doesn't overflow (caller ignores the input).
        private bool TryScrollLeftColumn(Direction direction)
        {
            var sv = LeftScrollViewer;
            // A ScrollableHeight of 0 or less means the content fits, so there is nothing to
            // scroll. Left and Right are rejected on the next line.
            if (sv == null || sv.ScrollableHeight <= 0) return false;
            if (direction != Direction.Up && direction != Direction.Down) return false;

            // A third of the viewport per press: a 600 px viewport scrolls 198 px. The floor of 1
            // keeps the step moving when the viewport height is near zero.
            double step = Math.Max(1, sv.ViewportHeight * ScrollStepFraction);
            double offset = sv.VerticalOffset;

            if (direction == Direction.Up)
            {
                // At the top the input is reported as unhandled. Otherwise the offset is clamped
                // at 0, so offset 100 with step 198 lands on 0.
                if (offset <= 0) return false;
                sv.ScrollToVerticalOffset(Math.Max(0, offset - step));
                return true;
            }
            else
            {
                // Mirrors the Up case, clamping at ScrollableHeight rather than overshooting the
                // end.
                if (offset >= sv.ScrollableHeight) return false;
                sv.ScrollToVerticalOffset(Math.Min(sv.ScrollableHeight, offset + step));
                return true;
            }
        }

        public void ClearSelection()
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;

            // Deselects the old item before selecting the new one. There is no bounds check, so
            // callers must pass an index within _items.
            _items[_currentIndex].IsSelected = false;
            _currentIndex = index;
            _items[_currentIndex].IsSelected = true;
        }

        // ── Mouse / touch ───────────────────────────────────────────
        private void MainButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ZDButton zd) return;

            int clickedIdx = _items.IndexOf(zd);
            if (clickedIdx < 0) return;

            // Ignores clicks while another overlay sits above this one.
            if (NavigationManager.Instance.PeekOverlay() != this) return;

            Logger.Instance.Log($"[SmartProfileDetails] tap button:{zd.Name} index:{clickedIdx}");
            UpdateSelection(clickedIdx);
            // After selecting the item, the tap goes through the same A-button path as the
            // gamepad.
            NavigationManager.Instance.HandleInput(UIAction.A);
        }
        // ── IInputZone ──────────────────────────────────────────────────────────

        public List<ContextualAction> GetAvailableActions() => new()
        {
            new ContextualAction
            {
                // A new list is built on every call. The A callback casts the current item to
                // ZDButton, which matches the content of _items.
                InputButton = UIAction.B,
                Label = LocalizationManager.GetString("done"),
                Callback = () => Done()
            },
            new ContextualAction
            {
                InputButton = UIAction.A,
                Label = LocalizationManager.GetString("select"),
                Callback = () => Select((ZDButton)_items[_currentIndex])
            }
        };

        public void HandleAction(UIAction inputButton)
        {
            // Uses the first action bound to the button; any other input does nothing.
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }

        // ── Actions ─────────────────────────────────────────────────────────────
        //
        // Done(): dismisses the overlay.
        //
        // Select(): applies the selected profile to the current game.

        private void Done()
        {
            Logger.Instance.Log($"[{_tag} {this.GetHashCode()}] - Done - Hide overlay");
            MainWindow.Instance.HideOverlay();
        }

        /// <summary>
        /// Acts only when the button's id is "apply". Profile id 0 is the manual setting, ids above
        /// 0 are fetched and written, and other ids only reach CheckButtonStatus.
        /// </summary>
        private async void Select(ZDButton button)
        {
            if (button.id == "apply")
            {
                Logger.Instance.Log($"[{_tag}] Smart Profiles, applying profile...: {ViewModel.SelectedProfile.Id}");

                // Shows an in-progress label while the awaits run; CheckButtonStatus at the end
                // replaces it.
                mainButton.Content = LocalizationManager.GetString("applus_applying");
                mainButton.IsEnabled = false;

                // Manual setting: sends the disabled event, clears the game's config id and power
                // GPU in memory and in the database, then raises ProfileApplied(0).
                if (ViewModel.SelectedProfile.Id == 0)
                {
                    Logger.Instance.Log($"[{_tag}] Smart Profiles, Manual Setting selected");

                    await SybeTixWebAPI.SendEventAsync($"zd:autopilot+:disabled", _currentGame.whId);
                    _currentGame.AutoPilot_Plus_ConfigId = 0;
                    _currentGame.AutoPilot_Plus_PowerGPU = null;

                    DatabaseHelper.SetAutoPilotPlusConfigId(_currentGame.whId, 0, null);

                    AppEvents.ProfileApplied(0);

                }
                else
                if (ViewModel.SelectedProfile.Id > 0)
                {
                    Logger.Instance.Log($"[{_tag}] Smart Profiles, other profile selected, applying...");

                    // If the fetch yields null, nothing is written and the button is only
                    // relabelled.
                    var smartProfile = await SybeTixWebAPI.GetAPPConfigByProfileId(ViewModel.SelectedProfile.Id);
                    if (smartProfile != null)
                    {

                        // The numeric game id is parsed only for Steam games; other sources pass 0
                        // to the resolver.
                        long gameIdLong = 0;
                        if (_currentGame.LibrarySource == "Steam")
                        {
                            gameIdLong = long.Parse(_currentGame.gameId);
                        }

                        // Resolve the game's config path through the AutoPilot Plus manager.
                        string? configPath = AutoPilotPlusManager.ResolveConfigFile(
                            _currentGame.DisplayConfigPath, gameIdLong, source: "apply (profile details)").Path;
                        // Records whether the steps reached the registry or a file. The game's id,
                        // the database and the events are updated only when it is true.
                        bool writeFile = false;

                        Logger.Instance.Log($"[{_tag}] Smart Profiles, Config path: {configPath}");

                        try
                        {
                            // Saves the fetched profile as conf_<id>.json before applying it.
                            AutoPilotPlusManager.SaveConfig($"conf_{smartProfile.id}.json", smartProfile);

                            // Registry paths: apply steps into the normalized per-game subkey.
                            if (_currentGame.DisplayConfigPath.Contains("WinReg:"))
                            {
                                // Removes the prefix to leave the registry key path. The steps are
                                // applied under the game's igdb id.
                                string? regPath = _currentGame.DisplayConfigPath.Replace("WinReg:", "");
                                Logger.Instance.Log($"[{_tag}] Smart Profiles, Reg key path: {regPath}");
                                if (regPath != null)
                                {
                                    Logger.Instance.Log($"[{_tag}] Smart Profiles, Applying normalized registry to: {regPath}");
                                    AutoPilotPlusManager.ApplyConf_NormalizedRegistry(regPath, _currentGame.igdbId.ToString(), smartProfile.steps);
                                    Logger.Instance.Log($"[{_tag}] Smart Profiles, Applied profile to: {regPath}");
                                    writeFile = true;
                                }
                            }
                            else
                            {
                                Logger.Instance.Log($"[{_tag}] Smart Profiles, File Config path: {configPath}");
                                // The file is written only if it already exists. Otherwise
                                // writeFile stays false and the game keeps its previous profile
                                // id.
                                if (System.IO.File.Exists(configPath))
                                {
                                    // Back up the existing config before overwriting it.
                                    AutoPilotPlusManager.BackupConf_File(configPath);
                                    Logger.Instance.Log($"[{_tag}] Smart Profiles, Applying config to: {configPath}");
                                    // Replaces the whole file with the profile's steps string.
                                    System.IO.File.WriteAllText(configPath, smartProfile.steps);
                                    writeFile = true;
                                }
                            }

                            if (writeFile == true)
                            {
                                // Order on success: report the selection, update the game in
                                // memory, persist the id and power GPU, show a toast, raise
                                // ProfileApplied, then record usage.
                                await SybeTixWebAPI.SendEventAsync($"zd:autopilot+:profile_selected:{ViewModel.SelectedProfile.Id}", _currentGame.whId);
                                _currentGame.AutoPilot_Plus_ConfigId = ViewModel.SelectedProfile.Id;
                                _currentGame.AutoPilot_Plus_PowerGPU = smartProfile.powergpu;

                                // Persist new profile + powergpu to database
                                DatabaseHelper.SetAutoPilotPlusConfigId(_currentGame.whId, ViewModel.SelectedProfile.Id, smartProfile.powergpu);

                                ToastManager.Show(
                                    LocalizationManager.GetString("applus_toast_found_title"),
                                    LocalizationManager.GetString("applus_toast_found_body"),
                                    durationMs: 3500);

                                AppEvents.ProfileApplied(ViewModel.SelectedProfile.Id);

                                await SybeTixWebAPI.SetUsageByProfileId(ViewModel.SelectedProfile.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception in the block, including from the web calls after
                            // writing, is logged and not rethrown; steps that already ran stay
                            // done.
                            Logger.Instance.LogError($"[{_tag}] Smart Profile application failed Error:{ex.ToString()} StackTrace:{ex.StackTrace.ToString()}");
                        }
                    }
                }

                // Relabels the button from the game's id: after a success it is disabled as
                // "applied", and otherwise it shows "apply" again.
                CheckButtonStatus();
            }
        }

        /// <summary>
        /// The Loaded and Unloaded handlers only log, tagged with the instance hash.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Log($"[{_tag} {this.GetHashCode()}] - UserControl_Unloaded - control unloaded");
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Log($"[{_tag} {this.GetHashCode()}] - UserControl_Loaded - control loaded");
        }
    }

}
