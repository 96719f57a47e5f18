/*
 * Home screen: it creates a MainViewModel, starts its initialization without awaiting it, and
 * binds the recent-games zone and the top bar to that model. The two zones are registered in order
 * and linked vertically, and HomeFocus picks which one starts focused. The game monitor's exit
 * event re-reads the recent row, deferred until an open overlay closes. Loading hooks gamepad
 * input and tile hover and click; unloading removes those, the game-exit handler, and disposes the
 * model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SybeTix;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.ViewModels;

namespace SybeTix.Views
{
    /// <summary>
    /// Where focus lands when the home view opens: the recent games (Default) or the header.
    /// </summary>
    public enum HomeFocus { Default, HeaderSearch }

    /// <summary>
    /// Lógica de interacción para MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        private readonly Interface.IVistaNavegable _navegador;
        public ViewModels.MainViewModel ViewModel { get; }

        public MainView(Interface.IVistaNavegable navegador, HomeFocus focus = HomeFocus.Default)
        {
            InitializeComponent();

            _navegador = navegador;
            ViewModel = new MainViewModel();
            // Not awaited: the constructor goes on with the bindings below while loading runs, so
            // the model's data can arrive after they are set.
            ViewModel.InitializeAsync();

            // Subscribed here, not on load, and removed in Unloaded together with the model's
            // disposal.
            Processes.GameMonitor.Instance.GameExited += GameMonitor_GameExited;

            this.DataContext = ViewModel;
            recentGamesZone.BindTo(ViewModel.RecentGames);
            // The top bar shares the view's MainViewModel as its data context.
            topBarZone.DataContext = this.DataContext;
            topBarZone.Navegador = _navegador;

            // Registration order sets the indices: the top bar is 0 and recent games is 1.
            Navigation.NavigationManager.Instance.ClearZones();
            Navigation.NavigationManager.Instance.RegisterZone(topBarZone);
            Navigation.NavigationManager.Instance.RegisterZone(recentGamesZone);
            
            // These links let Move cross zones: Down from the top bar reaches recent games and Up
            // returns.
            topBarZone.LinkedZones[Direction.Down] = recentGamesZone;
            recentGamesZone.LinkedZones[Direction.Up] = topBarZone;
            // HeaderSearch starts on index 0 (the top bar); Default starts on index 1 (recent
            // games).
            Navigation.NavigationManager.Instance.SetCurrentZone(focus == HomeFocus.HeaderSearch ? 0 : 1);

            appVersion.Text = App.AppVersion;
        }

        /// <summary>
        /// Reads up to 8 installed games again, most recently played first, and composes the row
        /// with the downloads in front. Focus returns to the first tile.
        /// </summary>
        private void RefreshRecentGames()
        {
            ViewModel.ShowRecents(MainViewModel.ReadRecents());

            recentGamesZone.FocusFirst();
        }

        private void GameMonitor_GameExited(object sender, EventArgs e)
        {
            // With an overlay open the refresh waits: the handler joins OverlayClosed, and
            // MainWindow_OverlayClosed runs the refresh once the overlay is gone.
            if (MainWindow.Instance.OverlayOpen)
            {
                MainWindow.Instance.OverlayClosed += MainWindow_OverlayClosed;
            }
            else
            {
                RefreshRecentGames();
            }
        }

        private void MainWindow_OverlayClosed(object? sender, EventArgs e)
        {
            // Removing itself first makes the handler one-shot, so later overlay closes do not
            // refresh again.
            MainWindow.Instance.OverlayClosed -= MainWindow_OverlayClosed;
            RefreshRecentGames();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removed in Unloaded; left on the singleton it would keep moving focus after this
            // view is replaced.
            Input.InputManager.Instance.OnGamepadAction += InputManager_OnGamepadAction;
            // An overlay pushed before the view loaded (the first-run onboarding) keeps the focus and
            // the hint bar; closing it focuses this view's zone.
            if (Navigation.NavigationManager.Instance.PeekOverlay() == null)
                Navigation.NavigationManager.Instance.FocusCurrentZone();

            // GameTile's events are static, so every tile raises them; the matching removals in
            // Unloaded stop this view from reacting once it is gone.
            Controls.GameTile.ItemHovered += GameTile_ItemHovered;
            Controls.GameTile.ItemClicked += GameTile_ItemClicked;
        }        

        private void InputManager_OnGamepadAction(UIAction dir)
        {
            // Invoke runs the move on the UI thread and blocks the raising thread until it
            // completes.
            App.Current.Dispatcher.Invoke(() =>
            {
                switch (dir)
                {
                    case UIAction.NavigateUp:
                        NavigationManager.Instance.Move(Direction.Up);
                        break;
                    case UIAction.NavigateDown:
                        NavigationManager.Instance.Move(Direction.Down);                        
                        break;
                    case UIAction.NavigateLeft:
                        NavigationManager.Instance.Move(Direction.Left);
                        break;
                    case UIAction.NavigateRight:
                        NavigationManager.Instance.Move(Direction.Right);
                        break;
                }
            });            
        }        

        private void GameTile_ItemHovered(Controls.GameTile arg1, Models.Game juego)
        {            
            // Clearing first keeps only the hovered game selected; its hero image then becomes the
            // background.
            ViewModel.CleanGameSelection();
            juego.IsSelected = true;
            ViewModel.UpdateBackgroundImage(juego.HeroImagePath);
        }                        

        private void GameTile_ItemClicked(Controls.GameTile arg1, Models.Game juego)
        {
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Input.InputManager.Instance.OnGamepadAction -= InputManager_OnGamepadAction;

            Controls.GameTile.ItemHovered -= GameTile_ItemHovered;
            Controls.GameTile.ItemClicked -= GameTile_ItemClicked;

            Processes.GameMonitor.Instance.GameExited -= GameMonitor_GameExited;
            // Disposing lets the model release what it holds once the view leaves the screen.
            ViewModel.Dispose();
        }
    }
}
