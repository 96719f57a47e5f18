/*
 * A top bar holding two icon buttons, library and settings, that gamepad input walks with Left and
 * Right. A handles the selected button. Both a gamepad press and a mouse click go through GoTo,
 * which matches the button's BtnType and replaces the current view through Navegador. The click
 * handler is attached to IconButton.ItemClicked in the constructor and detached when the control
 * unloads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Util;
using SybeTix.Views;

namespace SybeTix.Controls
{
    public partial class TopBarControl : UserControl, INavigationZone
    {
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        private readonly List<INavigableItem> _items;
        private int _currentIndex ;

        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        public TopBarControl()
        {
            InitializeComponent();
            // The order here sets the navigation order: index 0 is library, index 1 is settings.
            _items = [
                libraryBtn,
                settingsBtn
                     ];
            IconButton.ItemClicked += IconButton_ItemClicked;
        }

        /// <summary>
        /// Unlike the settings panel, focus always restarts at the library button rather than the
        /// last one used.
        /// </summary>
        public void FocusFirst() => UpdateSelection(0);

        public bool MoveFocus(Direction direction)
        {
            var nextIndex = _currentIndex;

            // Up, Down, and the edges return false, leaving the selection unchanged.
            if (direction == Direction.Left && _currentIndex > 0) nextIndex--;
            else if (direction == Direction.Right && _currentIndex < _items.Count - 1) nextIndex++;
            else return false;

            UpdateSelection(nextIndex);
            return true;
        }

        public void ClearSelection() {
            foreach (var item in _items) item.IsSelected = false;
        } 


        private void UpdateSelection(int index)
        {
            _items[_currentIndex].IsSelected = false;
            _currentIndex = index;
            _items[_currentIndex].IsSelected = true;

        }
        public List<ContextualAction> GetAvailableActions() => new()
        {
            new() { InputButton = UIAction.A, Label = LocalizationManager.GetString("go_to"), Callback = () => GoTo((IconButton)_items[_currentIndex]) }
        };

        private void GoTo(IconButton btn)
        {
            Logger.Instance.Log("[TopBarControl] - btn:" + btn.BtnType);

            // Only "library" and "settings" change the view; any other BtnType is logged and does
            // nothing.
            switch (btn.BtnType)
            {
                case "library": Navegador.CambiarVista(new LibraryView(Navegador)); break;
                case "settings": Navegador.CambiarVista(new SettingsView(Navegador)); break;
            }
        }

        public void HandleAction(UIAction inputButton)
        {
            // Only A has an action here, so every other button is ignored.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

    
        /// <summary>
        /// arg2 is only logged; navigation depends on arg1's BtnType alone.
        /// </summary>
        private void IconButton_ItemClicked(IconButton arg1, string arg2)
        {
            Logger.Instance.Log("[TopBarControl] - IconButton_ItemClicked - btn:" + arg1.BtnType+ " arg2:" + arg2);
            GoTo(arg1);

        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here stops an unloaded top bar from still reacting to ItemClicked.
            IconButton.ItemClicked -= IconButton_ItemClicked;
        }
    }




}
