/*
 * A gamepad-navigable settings panel that holds its SettingRowCtrl rows in one vertical list and
 * moves a single selection through them. Up and Down move between rows, an active slider takes the
 * direction instead, and A activates the child control of the selected row. One row reports the
 * app version or an available update. Its button either opens the download or runs a new check. B
 * replaces the view with MainView through Navegador.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using BRITEZA.PlatformControl.Managers;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Services;
using SybeTix.Util;
using SybeTix.ViewModels;
using SybeTix.Views;

namespace SybeTix.Controls
{
    public partial class SystemSettingControl : UserControl, INavigationZone
    {
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();




        /// <summary>
        /// The SettingRowCtrl rows found among the logical children, in the order they are found;
        /// at least one row is needed, since every selection step indexes this list.
        /// </summary>
        private readonly List<INavigableItem> _items;
        /// <summary>
        /// Starts at 0 and is kept when the zone loses focus, so focus returns to the last selected
        /// row.
        /// </summary>
        private int _currentIndex;


        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }
        public SystemSettingControl()
        {
            InitializeComponent();

            _items = this.FindLogicalChildren<SettingRowCtrl>()
                        .Cast<INavigableItem>()
                        .ToList();

            // Turning ControlTDP on re-checks the PawnIO driver the TDP needs.
            op04.ValueChangedExternally += async v =>
            {
                // The pattern `v is true` reacts only to switching on; the dialog opens only when
                // the check returns true.
                if (v is true && await PawnIOTdpNotice.CheckAfterEnableAsync("settings"))
                    PawnIOTdpNotice.ShowDialog();
            };
            ctrl_03.Command = new RelayCommand<object>(_ => UpdateRow_Activated());
            RefreshUpdateRow();
        }

        /// <summary>
        /// The version UpdateCheckService found, with a button for its download; with none found,
        /// this build's version and a button that checks again.
        /// </summary>
        private void RefreshUpdateRow()
        {
            var info = UpdateCheckService.LastUpdateInfo;
            // An update counts only when the flag is set and a download URL exists, so a flag
            // without a URL still shows the installed version and the check button.
            bool available = AppStatusManager.AppUpdateAvailable && !string.IsNullOrEmpty(info?.DownloadUrl);
            // A missing localized string falls back to the literal format; for example, a found
            // version 2.1 gives "ObdaVel 2.1 is available".
            updateText.Text = available
                ? string.Format(LocalizationManager.GetString("settings_update_available") ?? "ObdaVel {0} is available", info.Version)
                : string.Format(LocalizationManager.GetString("settings_update_version") ?? "ObdaVel {0}", App.AppVersion);
            ctrl_03.Content = LocalizationManager.GetString(available ? "settings_update_download" : "settings_update_check");
        }

        private async void UpdateRow_Activated()
        {
            var info = UpdateCheckService.LastUpdateInfo;
            if (AppStatusManager.AppUpdateAvailable && !string.IsNullOrEmpty(info?.DownloadUrl))
            {
                // UseShellExecute lets the shell open the URL with the default handler; a failure
                // is only logged, and the row keeps its download state.
                try { Process.Start(new ProcessStartInfo(info.DownloadUrl) { UseShellExecute = true }); }
                catch (Exception ex) { Logger.Instance.LogError($"[SystemSettingControl] update download '{info.DownloadUrl}': {ex.Message}"); }
                return;
            }
            // The label is refreshed only after the check finishes, so it reflects the newly
            // stored LastUpdateInfo.
            await UpdateCheckService.CheckForUpdatesAsync();
            RefreshUpdateRow();
        }

        public void FocusFirst() => UpdateSelection(_currentIndex);

        public bool MoveFocus(Direction direction)
        {
            var nextIndex = _currentIndex;
            var sr = ((SettingRowCtrl)_items[_currentIndex]);

            // While a row's slider is active, every direction, even Up or Down, adjusts the slider
            // and is reported as handled.
            if (sr.IsSliderActive)
            {
                sr.AdjustSlider(direction);
                return true;
            }

            // At the top or bottom edge, and for Left or Right, the method returns false and the
            // selection stays where it is.
            if (direction == Direction.Up && _currentIndex > 0) nextIndex--;
            else if (direction == Direction.Down && _currentIndex < _items.Count - 1) nextIndex++;
            else return false;

            UpdateSelection(nextIndex);
            return true;
        }

        public void ClearSelection() {
            foreach (var item in _items) item.IsSelected = false;
        }


        private void UpdateSelection(int index)
        {
            // The old row is cleared before the index changes; with the same index, the row ends
            // selected.
            _items[_currentIndex].IsSelected = false;
            _currentIndex = index;
            _items[_currentIndex].IsSelected = true;
        }

        public List<ContextualAction> GetAvailableActions() => new()
        {
            new() { InputButton = UIAction.B, Label = LocalizationManager.GetString("back"), Callback = Return },
            new() { InputButton = UIAction.A, Label = LocalizationManager.GetString("select"), Callback = () => Select((SettingRowCtrl)_items[_currentIndex]) }
        };

        public void HandleAction(UIAction inputButton)
        {
            // The action list is rebuilt on each call; buttons other than A and B match nothing
            // and are ignored.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        // ── Acciones ──
        private void Return() => Navegador.CambiarVista(new MainView(Navegador));
        private void Select(SettingRowCtrl row) => row.ActivateChildControl();


    }

}
