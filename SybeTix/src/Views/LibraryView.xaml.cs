/*
 * Shows the library grid, optionally narrowed to one group. The constructor builds the
 * LibraryViewModel, binds the single navigation zone to its filtered view and makes that zone the
 * only registered one. Loading hooks gamepad input, tile hover and the bumper pill's filter
 * clicks, and unloading removes them and disposes the model so it stops following library and
 * store events. Directional actions move focus through NavigationManager and bumpers step the
 * pill. A chosen pill id becomes a library source on the model, after which the zone is rebound
 * and focused on its first tile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SybeTix.Views
{
    /// <summary>
    /// Lógica de interacción para LibraryView.xaml
    /// </summary>
    public partial class LibraryView : UserControl
    {
        private readonly Interface.IVistaNavegable _navegador;        
        public ViewModels.LibraryViewModel ViewModel { get; }        

        public LibraryView(Interface.IVistaNavegable navegador, Models.Group group = null)
        {
            InitializeComponent();
            _navegador = navegador;
            // The group is applied inside the model's constructor, so the filtered view is already
            // narrowed before the zone binds to it.
            ViewModel = new ViewModels.LibraryViewModel(group);            

            this.DataContext = ViewModel;
            // The zone gets the ICollectionView itself, so filter refreshes made by the model act
            // on the same view the zone reads.
            libraryZone.BindTo(ViewModel.FilteredGames);
            libraryZone.Navegador = _navegador;

            // ClearZones drops the previous screen's zones; with the grid registered alone, index
            // 0 below is the library zone.
            Navigation.NavigationManager.Instance.ClearZones();
            Navigation.NavigationManager.Instance.RegisterZone(libraryZone);
            Navigation.NavigationManager.Instance.SetCurrentZone(0);
        }                
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The InputManager singleton holds this handler until Unloaded removes it; left
            // attached, it would keep moving focus after the view is replaced.
            Input.InputManager.Instance.OnGamepadAction += InputManager_OnGamepadAction;
            Navigation.NavigationManager.Instance.FocusCurrentZone();

            Controls.GameTile.ItemHovered += GameTile_ItemHovered;
            bumperPillNavigationControl.FilterClicked += BumperPillNavigationControl_FilterClicked;
        }

        

        private void InputManager_OnGamepadAction(Input.UIAction action)
        {
            // Invoke runs the switch on the UI thread, which the navigation and control calls
            // need, and blocks the raising thread until it finishes.
            App.Current.Dispatcher.Invoke(() =>
            {
                switch (action)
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
                    case Input.UIAction.LeftBumper:
                        // -1 steps to the previous pill and +1 to the next.
                        bumperPillNavigationControl.NavigateBumpers(-1);
                        break;
                    case Input.UIAction.RightBumper:
                        bumperPillNavigationControl.NavigateBumpers(+1);
                        break;
                }
            });
        }
        private void GameTile_ItemHovered(Controls.GameTile arg1, Models.Game juego)
        {

        }        

        private void BumperPillNavigationControl_FilterClicked(Models.BumperButton bumperBtn, string id)
        {
            // The id is one of the BumperButton ids the model created, such as "steam_games".
            ChangeFilter(id);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Input.InputManager.Instance.OnGamepadAction -= InputManager_OnGamepadAction;

            Controls.GameTile.ItemHovered -= GameTile_ItemHovered;
            bumperPillNavigationControl.FilterClicked -= BumperPillNavigationControl_FilterClicked;
            // Views are not shown again once replaced, so the model leaves the library and store events.
            ViewModel.Dispose();
        }

        private void ChangeFilter(string id)
        {
            // BeginInvoke queues the change, so the refresh and rebind run after the current click
            // or tab handler has returned.
            this.Dispatcher.BeginInvoke(() =>
            {
                // Each pill id maps to a LibrarySource value: "all_games" becomes "All", which
                // FilterGames lets through unfiltered, and "other_games" becomes "Manual". An
                // unknown id changes nothing but still rebinds and focuses.
                switch (id)
                {
                    case "all_games":
                        ViewModel.SelectedLibrarySource = "All";
                        break;
                    case "steam_games":
                        ViewModel.SelectedLibrarySource = "Steam";
                        break;
                    case "xbox_games":
                        ViewModel.SelectedLibrarySource = "Xbox";
                        break;
                    case "epic_games":
                        ViewModel.SelectedLibrarySource = "Epic";
                        break;
                    case "other_games":
                        ViewModel.SelectedLibrarySource = "Manual";
                        break;
                }

                // The source setter has already refreshed the view; binding again lets the zone
                // rebuild its tiles from the new filter before focus goes to the first one.
                libraryZone.BindTo(ViewModel.FilteredGames);
                libraryZone.FocusFirst();
            });            
        }

        /// <summary>
        /// Tab changes use the same mapping as pill clicks, keyed by e.TabId.
        /// </summary>
        private void bumperPillNavigationControl_TabChanged(object sender, Controls.TabChangedEventArgs e)
        {
            ChangeFilter(e.TabId);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Hands a new home view, with default focus, to the navigator.
            _navegador.CambiarVista(new MainView(_navegador));
        }
    }
}
