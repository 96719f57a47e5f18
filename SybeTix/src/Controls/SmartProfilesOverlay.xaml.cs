/*
 * Shows a game's smart profiles as an overlay that drives its own navigation layer. The first
 * Loaded event builds a SmartProfilesViewModel from the game's ids and title and shares it as
 * DataContext with the list zone. It then awaits the view model's initialization, refreshes that
 * zone and makes it the only zone of OverlayNavLayer before asking NavigationManager to focus. The
 * control's own INavigationZone members keep an index into _items and move it left or right by
 * flipping IsSelected. B hides the overlay, and gamepad directions are forwarded to
 * NavigationManager on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObdaVel.Navigation;
using ObdaVel.ViewModels;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Controls
{
    public partial class SmartProfilesOverlay : UserControl, INavigationZone
    {
        /// <summary>
        /// Null until the first Loaded event creates it.
        /// </summary>
        public SmartProfilesViewModel ViewModel { get; set; }

        private readonly List<INavigableItem> _items;
        /// <summary>
        /// UpdateSelection reads this as the previously selected entry before overwriting it, so it
        /// must stay a valid index whenever _items is non-empty.
        /// </summary>
        private int _currentIndex = 0;

        private Models.Game _currentGame;
        /// <summary>
        /// WPF can raise Loaded more than once for the same control, for example when it is
        /// re-added to the tree. This flag makes only the first pass build a view model and
        /// register zones.
        /// </summary>
        bool _initialized = false;

        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();
        public IVistaNavegable Navegador { get; set; }

        /// <summary>
        /// The overlay's own layer; UserControl_Loaded clears it and registers the list zone as
        /// zone 0.
        /// </summary>
        public NavigationLayer OverlayNavLayer { get; set; } //capas separadas

        private String _tag = "SmartProfilesOverlay";
        public SmartProfilesOverlay(Models.Game curGame)
        {
            InitializeComponent();
            OverlayNavLayer = new NavigationLayer();

            _items = [];
            _currentGame = curGame;
            // The list zone gets the game here and again in UserControl_Loaded, alongside its
            // DataContext.
            smartProfileListZone._currentGame = curGame;
            
            bool isAutoPilotPlus = _currentGame.IsAutoPilotPlus;

            
        }
        private void GameMonitor_GameExited(object sender, EventArgs e)
        {
        }

        private void GameMonitor_GameFound(object sender, Processes.GameFoundEventArgs e)
        {
            
        }

        public void FocusFirst()
        {
            UpdateSelection(_currentIndex);
        }

        /// <summary>
        /// Only Left and Right move the index; any other direction leaves newIndex equal and
        /// returns false. With three items at index 2, Right stays at 2 and returns false, while
        /// Left moves to 1 and returns true.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            int newIndex = _currentIndex;
            switch (direction)
            {
                case Direction.Left:
                    if (_currentIndex > 0)
                        newIndex = _currentIndex - 1;
                    break;
                case Direction.Right:
                    if (_currentIndex < _items.Count - 1)
                        newIndex = _currentIndex + 1;
                    break;
            }

            if (newIndex != _currentIndex)
            {
                UpdateSelection(newIndex);
                return true;
            }
            return false;
        }

        public void ClearSelection()
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }



        /// <summary>
        /// There is no bounds check on index, so callers must pass a valid one: MoveFocus
        /// range-checks first and FocusFirst reuses the current index. The old item is cleared
        /// before the new one is set, so at most one stays selected.
        /// </summary>
        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;

            _items[_currentIndex].IsSelected = false;
            _currentIndex = index;
            _items[_currentIndex].IsSelected = true;
        }

        /// <summary>
        /// The list is rebuilt on every call. The A callback reads _items[_currentIndex] when it
        /// runs, not when the list is built.
        /// </summary>
        public List<ContextualAction> GetAvailableActions()
        {
            return new List<ContextualAction>()
            {
                new() {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("done"),
                    Callback = () => Done()
                },
                new()
                {
                    InputButton = UIAction.A,
                    Label = LocalizationManager.GetString("select"),
                    Callback = () => Select((ZDButton)_items[_currentIndex])
                }
            };
        }

        /// <summary>
        /// Takes the first action bound to the button, and a button with no action does nothing.
        /// </summary>
        public void HandleAction(UIAction inputButton)
        {
            var action = GetAvailableActions()
                .FirstOrDefault(a => a.InputButton == inputButton);

            action?.Callback?.Invoke();
        }

        private void Done()
        {
            //Cierro el overlay
            MainWindow.Instance.HideOverlay();
        }

        private void Select(ZDButton button)
        {
            switch (button.id)
            {
                case "play":
                    {
                        break;
                    }
            }

        }

        private void InputManager_OnGamepadAction(UIAction dir)
        {
            // Invoke runs the body synchronously on the UI thread, blocking the caller until
            // navigation is done.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Logger.Instance.Log($"[{_tag}] InputManager_OnGamepadAction - {dir}");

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

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Log($"[SmartProfilesOverlay {this.GetHashCode()}] - UserControl_Unloaded - control unloaded");

            Logger.Instance.Log($"[SmartProfilesOverlay {this.GetHashCode()}] - UserControl_Unloaded - Unsubscribing OnGamepadAction");
        }

        /// <summary>
        /// _initialized is set before the await, so a second Loaded raised while InitializeAsync is
        /// still pending also returns early.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            Logger.Instance.Log($"[SmartProfilesOverlay {this.GetHashCode()}] - UserControl_Loaded - control loaded");

            if (_initialized)
                return;

            _initialized = true;

            // Creamos el ViewModel
            ViewModel = new SmartProfilesViewModel((ulong)_currentGame.igdbId, _currentGame.AutoPilot_Plus_ConfigId, _currentGame.DisplayTitle);
            DataContext = ViewModel;

            // The zone shares the view model before initialization, so its bindings see the data
            // once InitializeAsync fills it.
            smartProfileListZone.DataContext = DataContext;
            smartProfileListZone._currentGame = _currentGame;
            
            await ViewModel.InitializeAsync();
            
            // Runs after the await so the zone builds its items from the loaded profiles.
            smartProfileListZone.RefreshItems();

            //Me registro en la capa de navegacion del overlay
            OverlayNavLayer.ClearZones();
            OverlayNavLayer.RegisterZone(smartProfileListZone);
            OverlayNavLayer.SetCurrentZone(0);

            // Focus goes through NavigationManager, not directly to the zone.
            NavigationManager.Instance.FocusCurrentZone();

            Logger.Instance.Log($"[SmartProfilesOverlay {this.GetHashCode()}] - UserControl_Loaded - Subscribing OnGamepadAction");
        }
    }
}
