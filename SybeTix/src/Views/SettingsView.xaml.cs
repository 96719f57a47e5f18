/*
 * Settings screen with a button list on the left as navigation zone 0 and a swappable pane on the
 * right as zone 1. Hovering a settings button selects it and swaps the pane through SetView;
 * clicking turns it on and moves focus into the pane. SetView makes a new pane control only when
 * the wanted type differs from the current one, fades it in, links the two zones left and right
 * and stores the pane at index 1. The view implements IVistaNavegable and gives itself to the
 * button zone as its SettingsFrame. Overlays on the main window pause the model's boot preview,
 * and closing them resumes it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace SybeTix.Views
{
    /// <summary>
    /// Navigation zone indices of the settings screen; the pane on the right is zone 1.
    /// </summary>
    public enum ZonaNavegacion { SettingsView = 1 }

    /// <summary>
    /// Lógica de interacción para SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl, Interface.IVistaNavegable
    {
        private readonly Interface.IVistaNavegable _navegador;        
        /// <summary>
        /// The pane in the right zone; null until the first SetView call.
        /// </summary>
        private Interface.INavigationZone _currentSettingsView;

        /// <summary>The pane shown first (general, system, customization or account).</summary>
        private readonly string _initialView;

        public ViewModels.SettingsViewModel ViewModel { get; }
        /// <summary>
        /// initialView is matched case-insensitively by SetView, so "General" and "general" open
        /// the same pane.
        /// </summary>
        public SettingsView(Interface.IVistaNavegable navegador, string initialView = "general")
        {
            InitializeComponent();
            _navegador = navegador;
            _initialView = initialView;
            ViewModel = new ViewModels.SettingsViewModel();

            this.DataContext = ViewModel;
            settingsZone.Navegador = _navegador;
            settingsZone.SettingsFrame = this;

            // Only the button list is registered here; index 1 is filled by SetView through
            // SetZoneAt once the view loads.
            Navigation.NavigationManager.Instance.ClearZones();
            Navigation.NavigationManager.Instance.RegisterZone(settingsZone);
            Navigation.NavigationManager.Instance.SetCurrentZone(0);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Input.InputManager.Instance.OnGamepadAction += InputManager_OnGamepadAction;
            Navigation.NavigationManager.Instance.FocusCurrentZone();            

            Controls.SettingsButton.ItemClicked += SettingsButton_ItemClicked;
            Controls.SettingsButton.ItemHovered += SettingsButton_ItemHovered;
            // The boot preview pauses while an overlay covers the screen.
            MainWindow.Instance.OverlayShown += MainWindow_OverlayShown;
            MainWindow.Instance.OverlayClosed += MainWindow_OverlayClosed;

            // The first pane is shown after the buttons take focus, so it fades in and claims zone
            // 1 without stealing focus.
            SetView(_initialView);
        }

        private void InputManager_OnGamepadAction(Input.UIAction dir)
        {
            App.Current.Dispatcher.Invoke(() =>
            {
                switch (dir)
                {
                    case Input.UIAction.NavigateUp:
                        Navigation.NavigationManager.Instance.Move(Interface.Direction.Up);
                        break;
                    case Input.UIAction.NavigateDown:
                        Navigation.NavigationManager.Instance.Move(Interface.Direction.Down);                        
                        break;
                    case Input.UIAction.NavigateLeft:
                        Navigation.NavigationManager.Instance.Move(Interface.Direction.Left);
                        break;
                    case Input.UIAction.NavigateRight:
                        Navigation.NavigationManager.Instance.Move(Interface.Direction.Right);
                        break;
                }
            });
        }

        /// <summary>
        /// Each handler added in UserControl_Loaded is removed here, including the overlay ones, so
        /// a replaced view no longer pauses or resumes the preview.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Input.InputManager.Instance.OnGamepadAction -= InputManager_OnGamepadAction;

            Controls.SettingsButton.ItemClicked -= SettingsButton_ItemClicked;
            Controls.SettingsButton.ItemHovered -= SettingsButton_ItemHovered;
            MainWindow.Instance.OverlayShown -= MainWindow_OverlayShown;
            MainWindow.Instance.OverlayClosed -= MainWindow_OverlayClosed;
        }

        /// <summary>
        /// Paired with the handler below: the preview stops while an overlay is shown and restarts
        /// when it closes.
        /// </summary>
        private void MainWindow_OverlayShown(object sender, EventArgs e) => ViewModel.PauseBootPreview();
        private void MainWindow_OverlayClosed(object sender, EventArgs e) => ViewModel.ResumeBootPreview();

        public void SetView(string id)
        {
            // The settings buttons pass their ID ("General", "System", ...), callers pass lower case.
            switch (id?.ToLowerInvariant())
            {
                case "general":
                    // The type check keeps the current pane instance when the same button is
                    // hovered again, so its state is not rebuilt.
                    if(_currentSettingsView is not Controls.GeneralSettingControl)
                    {
                        _currentSettingsView = new Controls.GeneralSettingControl();
                    }
                    break;
                case "system":
                    if (_currentSettingsView is not Controls.SystemSettingControl)
                    {
                        _currentSettingsView = new Controls.SystemSettingControl();
                    }
                    break;
                case "customization":
                    if (_currentSettingsView is not Controls.CustomizationSettingControl)
                    {
                        _currentSettingsView = new Controls.CustomizationSettingControl();
                    }
                    break;
                case "account":
                    if (_currentSettingsView is not Controls.StoreAccountsSettingControl)
                    {
                        _currentSettingsView = new Controls.StoreAccountsSettingControl();
                    }
                    break;
            }

            // An id matching none of the four cases leaves the previous pane in place and shows it
            // again.
            if(_currentSettingsView != null)
            {
                CambiarVista((UserControl)_currentSettingsView);
            }

            // Right from the buttons reaches the pane and Left returns; SetZoneAt swaps index 1 so
            // navigation follows the pane just shown.
            _currentSettingsView.Navegador = _navegador;
            settingsZone.LinkedZones[Interface.Direction.Right] = _currentSettingsView;
            _currentSettingsView.LinkedZones[Interface.Direction.Left] = settingsZone;
            Navigation.NavigationManager.Instance.SetZoneAt(1, _currentSettingsView);
        }

        private void SettingsButton_ItemHovered(Controls.SettingsButton btn, string id)
        {
            // Clearing the zone first keeps exactly one button marked selected, the one under the
            // pointer.
            settingsZone.ClearSelection();
            if (!btn.IsSelected)
            {
                btn.IsSelected = true;
            }

            SetView(id);
        }

        private void SettingsButton_ItemClicked(Controls.SettingsButton btn, string id)
        {
            // ClearTurnedOn likewise leaves one button turned on; focus then moves to zone 1, the
            // pane SetView placed there on hover.
            settingsZone.ClearTurnedOn();
            if (!btn.IsTurnedOn)
            {
                btn.IsTurnedOn = true;
            }

            Navigation.NavigationManager.Instance.SetCurrentZone(1);
            Navigation.NavigationManager.Instance.FocusCurrentZone();
        }

        /// <summary>
        /// Every pane switch through the IVistaNavegable member goes through the fade.
        /// </summary>
        public void CambiarVista(UserControl nuevaVista)
        {
            CambiarVistaConFade(nuevaVista);
        }

        /// <summary>
        /// async void: callers do not wait, and when a pane is already shown the content changes
        /// about 200 ms after the call.
        /// </summary>
        private async void CambiarVistaConFade(UserControl nuevaVista)
        {
            // 1. Fade out de contenido actual
            if (MainContent.Content is UserControl vistoActual)
            {
                // Fades the old pane from 1 to 0 over 200 ms; the matching Task.Delay makes the
                // swap wait for that fade to end.
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
                vistoActual.BeginAnimation(OpacityProperty, fadeOut);

                await Task.Delay(200);
            }

            // 2. Cambiar contenido
            nuevaVista.Opacity = 0;
            // With Opacity already 0, the new pane enters the tree invisible and cannot flash at
            // full opacity before its fade starts.
            MainContent.Content = nuevaVista;

            // 3. Fade in nueva vista
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // Fades the new pane from 0 to 1 over 300 ms, easing out so it slows near the end.
            nuevaVista.BeginAnimation(OpacityProperty, fadeIn);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Leaves settings for a new home view with default focus.
            _navegador.CambiarVista(new MainView(_navegador));
        }
    }
}
