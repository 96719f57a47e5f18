/*
 * A vertical navigation zone over four SettingsButton entries that tracks which one is highlighted
 * through _currentIndex. Up and Down move the highlight within the list. The A action turns on
 * only the highlighted entry, tells SettingsView to show that entry's ID and then moves navigation
 * to the SettingsView zone. The B action replaces the current view with MainView.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Navigation;
using SybeTix.Util;
using SybeTix.Views;

namespace SybeTix.Controls
{
    /// <summary>
    /// Lógica de interacción para SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : UserControl, INavigationZone
    {
        public IVistaNavegable? Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }
        public IVistaNavegable SettingsFrame { get; set; }

        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        /// <summary>
        /// List order sets the Up/Down order; the casts to SettingsButton below rely on every entry
        /// being one.
        /// </summary>
        private readonly List<INavigableItem> _items;
        private int _currentIndex = 0;

        public SettingsControl()
        {
            InitializeComponent();

            // Inicializa la lista una única vez
            _items = new List<INavigableItem>
            {
                btnGeneral,
                btnSystem,
                btnCustomization,
                btnAccount
            };
        }

        /// <summary>
        /// Restores the highlight at the last index rather than resetting it to the first entry.
        /// </summary>
        public void FocusFirst()
        {
            UpdateSelection(_currentIndex);
        }

        /// <summary>
        /// Returns false at either end (Down from index 3, Up from 0) and for any other direction,
        /// leaving the selection unchanged.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            int newIndex = _currentIndex;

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
            foreach (INavigableItem item in _items)
                item.IsSelected = false;
        }

        public void ClearTurnedOn()
        {
            foreach (INavigableItem item in _items)
            {
                item.IsSelected = false;
                ((SettingsButton)item).IsTurnedOn = false;
            }                
        }
        /// <summary>
        /// Clears the old highlight before setting the new one, so exactly one entry ends up
        /// selected.
        /// </summary>
        private void UpdateSelection(int index)
        {
            _items[_currentIndex].IsSelected = false;
            _currentIndex = index;
            _items[_currentIndex].IsSelected = true;
        }

        /// <summary>
        /// Built anew on each call; the A callback reads _currentIndex only when invoked, so it
        /// acts on whichever entry is highlighted at that moment.
        /// </summary>
        public List<ContextualAction> GetAvailableActions()
        {
            return new List<ContextualAction>
            {
                new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("back"), Callback = () => Return()},
                new ContextualAction { InputButton = UIAction.A, Label = LocalizationManager.GetString("select"), Callback = () => Select((SettingsButton)_items[_currentIndex]) }
            };
        }

        private void Select(SettingsButton btn)
        {
            Logger.Instance.Log("[SettingsControl] - btn:" + btn.ID);
            foreach (INavigableItem curBtn in _items)
            {
                ((SettingsButton)curBtn).IsTurnedOn = false;
            }
            ((SettingsButton)btn).IsTurnedOn = true;
            // Clearing IsSelected makes ApplyLayout show the turned-on style instead of the
            // selection style.
            btn.IsSelected = false;

            if(SettingsFrame is SettingsView)
            {
                ((SettingsView)SettingsFrame).SetView(btn.ID);
            }
            // Navigation hands off to the settings view zone, and FocusCurrentZone then focuses
            // it.
            NavigationManager.Instance.SetCurrentZone((int)ZonaNavegacion.SettingsView);// Vistas adicionales como el menu de ajustes
            NavigationManager.Instance.FocusCurrentZone();
        }

        public void HandleAction(UIAction inputButton)
        {
            // Inputs that match no available action are ignored.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void Return()
        {
            // Requires Navegador to be set before B is pressed.
            Navegador.CambiarVista(new MainView(Navegador));
        }




    }
}
