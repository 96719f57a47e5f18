/*
 * Lets a controller move a highlight up and down the General settings rows and act on the
 * highlighted row. The constructor collects the rows once, and _currentIndex is the only selection
 * state. MoveFocus, the A action and FocusFirst all read it, and ClearSelection leaves it
 * untouched, so FocusFirst returns to the row last highlighted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Util;
using SybeTix.Views;

namespace SybeTix.Controls
{
    /// <summary>
    /// The General settings pane: its rows are SettingRowCtrl in XAML order, like
    /// SystemSettingControl.
    /// </summary>
    public partial class GeneralSettingControl : UserControl, INavigationZone
    {
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();
        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        private readonly List<INavigableItem> _items;
        private int _currentIndex;

        public GeneralSettingControl()
        {
            InitializeComponent();
            // Rows are found in logical-tree order, which fixes the Up/Down order. All later
            // indexing assumes at least one row.
            _items = this.FindLogicalChildren<SettingRowCtrl>().Cast<INavigableItem>().ToList();
        }

        public void FocusFirst() => UpdateSelection(_currentIndex);

        public bool MoveFocus(Direction direction)
        {
            int nextIndex = _currentIndex;
            // At the top or bottom row, or for Left/Right, nothing changes and false is returned,
            // leaving the move to the caller.
            if (direction == Direction.Up && _currentIndex > 0) nextIndex--;
            else if (direction == Direction.Down && _currentIndex < _items.Count - 1) nextIndex++;
            else return false;
            UpdateSelection(nextIndex);
            return true;
        }

        public void ClearSelection()
        {
            foreach (var item in _items) item.IsSelected = false;
        }

        private void UpdateSelection(int index)
        {
            // The old row is cleared before the index moves. With index 0 going to index 0, the
            // same row ends up selected.
            _items[_currentIndex].IsSelected = false;
            _currentIndex = index;
            _items[_currentIndex].IsSelected = true;
        }

        /// <summary>
        /// The list is built afresh on each call, so the A callback reads _currentIndex when it
        /// runs, not when the list was made.
        /// </summary>
        public List<ContextualAction> GetAvailableActions() => new()
        {
            new() { InputButton = UIAction.B, Label = LocalizationManager.GetString("back"), Callback = Return },
            new() { InputButton = UIAction.A, Label = LocalizationManager.GetString("select"), Callback = () => ((SettingRowCtrl)_items[_currentIndex]).ActivateChildControl() }
        };

        public void HandleAction(UIAction inputButton)
        {
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        /// <summary>
        /// Navegador must be set before B is pressed.
        /// </summary>
        private void Return() => Navegador.CambiarVista(new MainView(Navegador));
    }
}
