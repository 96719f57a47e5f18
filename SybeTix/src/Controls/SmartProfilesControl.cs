/*
 * Lists the view model's available smart profiles for the game in _currentGame as a vertical list
 * driven by gamepad or touch, with bumper pills switching filters. RefreshItems points _items at
 * the view model's AvailableProfiles, which MoveFocus and UpdateSelection then index. Pressing A
 * makes the focused profile the view model's SelectedProfile and opens a
 * SmartProfileDetailsOverlay for it. Loaded subscribes the bumper and gamepad handlers and
 * Unloaded removes them; a filter change reloads profiles through the view model and then focuses
 * the first entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BRITEZA.PlatformControl.Managers;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Util;
using ObdaVel.Models;
using ObdaVel.Navigation;
using ObdaVel.ViewModels;

namespace SybeTix.Controls
{

    public partial class SmartProfilesControl : UserControl, INavigationZone
    {
        // FIELD/PROPERTIES
        // Navigation
        private IReadOnlyList<INavigableItem> _items = Array.Empty<INavigableItem>();
        /// <summary>
        /// Can point past the end after _items is replaced, which is why UpdateSelection checks it
        /// before deselecting.
        /// </summary>
        private int _currentIndex = 0;
        private readonly string _tag = "SmartProfilesControl";

        public IVistaNavegable Navegador { get; set; }
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();
        public NavigationLayer OverlayNavLayer { get; set; }
        /// <summary>
        /// Set from outside this control; Details refuses to open the overlay while it is null.
        /// </summary>
        public Game? _currentGame;

        // METHODS
        public SmartProfilesControl()
        {
                InitializeComponent();
        }

        private void InputManager_OnGamepadAction(UIAction action)
        {
            // Runs the handling on the UI thread, because it touches controls.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Logger.Instance.Log($"[SmartProfilesControl] - InputManager_OnGamepadAction - action:{action}");

                switch (action)
                {
                    case UIAction.LeftBumper:
                        // -1 moves to the previous pill and 1 to the next. The haptic pulse fires
                        // only when NavigateBumpers reports a move.
                        if (bumperPillNavigationControl.NavigateBumpers(direction: -1))
                        {
                            // Double short pulse for L1/R1 navigation
                            BRITEZA.PlatformControl.Managers.HapticsManager.Instance.PulseNavigate();
                        }
                        break;
                    case UIAction.RightBumper:
                        if (bumperPillNavigationControl.NavigateBumpers(direction: 1))
                        {
                            // Double short pulse for L1/R1 navigation
                            BRITEZA.PlatformControl.Managers.HapticsManager.Instance.PulseNavigate();
                        }
                        break;
                }
            });
        }

        public void RefreshItems()
        {
            Logger.Instance.Log("[SmartProfilesControl] - RefreshItems");

            if (DataContext is SmartProfilesViewModel vm)
            {
                Logger.Instance.Log("[SmartProfilesControl] - RefreshItems - _items =");
                // Takes the view model's list directly without copying it. If the DataContext is
                // not a SmartProfilesViewModel, _items is left unchanged.
                _items = vm.AvailableProfiles;
                Logger.Instance.Log($"[SmartProfilesControl] - RefreshItems - _items:{_items.Count}");
            }
        }

        public void FocusFirst()
        {
            Logger.Instance.Log($"[SmartProfilesControl] - FocusFirst - Update Selection - items:{_items.Count}");
            // Always starts at the first profile, whatever the previous index was.
            UpdateSelection(0);
        }

        public bool MoveFocus(Direction direction)
        {
            int newIndex = _currentIndex;

            // Vertical row; up/down between rows, clamped at the list ends.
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

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;

            // Deselect current
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;

            // Clamp index
            index = Math.Max(0, Math.Min(index, _items.Count - 1));
            _currentIndex = index;

            var item = _items[_currentIndex];
            _items[_currentIndex].IsSelected = true;

            // Scroll into view (ItemContainerGenerator equivalent)
            var container = profilesListBox.ItemContainerGenerator
                .ContainerFromIndex(_currentIndex) as FrameworkElement;
            container?.BringIntoView();
        }

        private void ProfilesListBox_PreviewMouseLeftButtonUp(
            object sender, MouseButtonEventArgs e)
        {
            if (e.Handled) return;

            DependencyObject? src = e.OriginalSource as DependencyObject;
            // Walks up from the clicked element until it reaches a ListBoxItem or the list itself,
            // so clicks on inner parts of a row count for that row.
            while (src != null && src is not ListBoxItem && src != profilesListBox)
                src = VisualTreeHelper.GetParent(src);

            if (src is not ListBoxItem container) return;

            int clickedIdx = profilesListBox.ItemContainerGenerator.IndexFromContainer(container);
            if (clickedIdx < 0 || clickedIdx >= _items.Count) return;

            // Ignore taps unless this control is the active zone of the topmost overlay.
            if (NavigationManager.Instance.PeekOverlay()?.OverlayNavLayer?.ActiveZone != (INavigationZone)this)
                return;

            Logger.Instance.Log($"[SmartProfilesControl] tap index:{clickedIdx}");
            UpdateSelection(clickedIdx);
            // A tap selects the row and then behaves like pressing A, which opens the details.
            NavigationManager.Instance.HandleInput(UIAction.A);
        }

        public List<ContextualAction> GetAvailableActions()
        {
            Logger.Instance.Log("[SmartProfilesControl] - GetAvailableActions - get actions");

            return new()
            {
                 new ContextualAction
                {
                    // The A callback checks the index, so an empty list opens nothing.
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("done"),
                    Callback = () => Done()
                 },
                 new ContextualAction
                 {
                    InputButton = UIAction.A,
                    Label = LocalizationManager.GetString("profile_details"),
                    Callback = () => { if (_currentIndex >= 0 && _currentIndex < _items.Count) Details((SmartProfileItem)_items[_currentIndex]); }
                 }
            };
        }

        // Done(): dismisses the overlay.
        private void Done()
        {
            MainWindow.Instance.HideOverlay();
        }

        public void HandleAction(UIAction inputButton)
        {
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }

        private void Details(SmartProfileItem profile)
        {
            Logger.Instance.Log($"[{_tag}] - Details - Id:{profile.Id} DisplayName:{profile.DisplayName}");

            if (_currentGame == null)
            {
                Logger.Instance.LogError($"[{_tag}] - Details - _curGame is NULL");
                return;
            }

            // The cast runs before the type check, and mainVm is handed to the overlay as its view
            // model.
            var mainVm = (SmartProfilesViewModel)DataContext;
            if (DataContext is SmartProfilesViewModel vm)
            {
                vm.SelectedProfile = profile;
            }

            // Create & show the overlay
            var overlay = new SmartProfileDetailsOverlay(_currentGame, mainVm);
            // Shows the overlay and pushes it for navigation; the overlay's click handler accepts
            // taps only while it is the top of that stack.
            MainWindow.Instance.ShowOverlay(overlay);

            // Push the overlay onto the navigation stack.
            NavigationManager.Instance.PushOverlay(overlay);
        }

        private void ShowCard(Game game)
        {
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Instance.Log("[SmartProfilesControl] - UserControl_Loaded - loaded");
            // Each subscription here is removed in UserControl_Unloaded.
            bumperPillNavigationControl.FilterClicked += BumperPillNavigationControl_FilterClicked;
            SybeTix.Input.InputManager.Instance.OnGamepadAction += InputManager_OnGamepadAction;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            SybeTix.Input.InputManager.Instance.OnGamepadAction -= InputManager_OnGamepadAction;
            bumperPillNavigationControl.FilterClicked -= BumperPillNavigationControl_FilterClicked;
        }

        private void BumperPillNavigationControl_FilterClicked(BumperButton bumperBtn, string id)
        {
            ChangeFilter(id);
        }

        private void ChangeFilter(string id)
        {
            // Queues the work on the dispatcher and returns at once; FocusFirst runs only after
            // the profiles for the new filter have loaded.
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                var vm = DataContext as SmartProfilesViewModel;
                if (vm != null)
                {
                    vm.UpdateCurrentFilter(id);
                    await vm.LoadProfilesAsync(id);
                    FocusFirst();
                }
            }));
        }

        /// <summary>
        /// A tab change takes the same path as a bumper-pill click.
        /// </summary>
        private void bumperPillNavigationControl_TabChanged(object sender, TabChangedEventArgs e)
        {
            ChangeFilter(e.TabId);
        }
    }

}
