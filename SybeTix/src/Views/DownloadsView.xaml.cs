/*
 * Shows the downloads screen as a single navigation zone: the constructor makes downloadsZone the
 * only registered zone, direction actions from the gamepad reach the navigation manager while the
 * view is loaded, and both the zone's back callback and the back button replace this view with the
 * home view.
 */
using System.Windows;
using System.Windows.Controls;
using SybeTix.Navigation;
using SybeTix.Controls;
using SybeTix.Input;
using SybeTix.Interface;

namespace SybeTix.Views
{
    public partial class DownloadsView : UserControl
    {
        private readonly IVistaNavegable _navegador;

        public DownloadsView(IVistaNavegable navegador)
        {
            InitializeComponent();
            _navegador = navegador;
            downloadsZone.Navegador = _navegador;
            downloadsZone.OnBack = () => GoBack();
            // The previous view's zones are cleared first, so index 0 passed to SetCurrentZone is
            // downloadsZone.
            NavigationManager.Instance.ClearZones(this);
            NavigationManager.Instance.RegisterZone(downloadsZone);
            NavigationManager.Instance.SetCurrentZone(0);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InputManager.Instance.OnGamepadAction += InputManager_OnGamepadAction;
            NavigationManager.Instance.FocusCurrentZone();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching keeps the singleton input manager from holding this view and moving focus
            // after the view is replaced.
            InputManager.Instance.OnGamepadAction -= InputManager_OnGamepadAction;
        }

        private void InputManager_OnGamepadAction(UIAction dir)
        {
            // The move is queued on the application dispatcher, and actions other than the four
            // directions are ignored.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                switch (dir)
                {
                    case UIAction.NavigateUp:    NavigationManager.Instance.Move(Direction.Up);    break;
                    case UIAction.NavigateDown:  NavigationManager.Instance.Move(Direction.Down);  break;
                    case UIAction.NavigateLeft:  NavigationManager.Instance.Move(Direction.Left);  break;
                    case UIAction.NavigateRight: NavigationManager.Instance.Move(Direction.Right); break;
                }
            });
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            GoBack();
        }

        private void GoBack()
        {
            _navegador.CambiarVista(new MainView(_navegador, HomeFocus.Default));
        }
    }
}
