using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdaVel.Navigation;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.ViewModels;

namespace SybeTix.Controls
{
    /// <summary>
    /// Cuentas de tiendas de juegos del panel de ajustes.
    /// La navegacion vive aqui y nunca pasa por el DataTemplate.
    /// </summary>
    public partial class StoreAccountsSettingControl : UserControl, INavigationZone
    {
        private int _currentIndex;

        /// <summary>Elementos de la zona, siempre el IReadOnlyList que expone el ViewModel.</summary>
        private IReadOnlyList<INavigableItem> _items = Array.Empty<INavigableItem>();

        public IVistaNavegable Navegador { get; set; }
        public NavigationLayer OverlayNavLayer { get; set; }
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        /// <summary>
        /// The view model is created here so that Accounts exists before the first Loaded.
        /// </summary>
        public StoreAccountsSettingControl()
        {
            InitializeComponent();

            DataContext = new StoreAccountsViewModel();

            RefreshItems();
        }

        private void StoreAccountsSettingControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshItems();

            if (DataContext is StoreAccountsViewModel vm)
            {
                //Puede recargarse, y sin soltar el anterior se acumulan manejadores.
                vm.Attach();
                vm.ActionsInvalidated -= OnActionsInvalidated;
                vm.ActionsInvalidated += OnActionsInvalidated;
            }
        }

        private void StoreAccountsSettingControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is StoreAccountsViewModel vm)
            {
                vm.ActionsInvalidated -= OnActionsInvalidated;
                vm.Detach();
            }
        }

        /// <summary>
        /// La accion del pie depende del estado que muestra la fila, y puede cambiar aunque el jugador no haya movido el foco.
        /// Solo cuando esta fila es la enfocada.
        /// </summary>
        private void OnActionsInvalidated()
        {
            // Checking Count first keeps the indexer from running on an empty list. The footer is
            // refreshed only while this zone holds the focused row.
            if (_items.Count > 0 && _items[_currentIndex].IsSelected)
                NavigationManager.Instance.RefreshActions();
        }

        //Se mira la referencia y no el contenido: publicar la misma lista otra vez no deberia reordenar nada.
        private void RefreshItems()
        {
            if (DataContext is not StoreAccountsViewModel vm || ReferenceEquals(_items, vm.Accounts)) return;

            _items = vm.Accounts;
            // The index goes back to 0 because the old index may point past the end of the new
            // list.
            _currentIndex = 0;
        }

        // ===== INavigationZone =====

        public void FocusFirst()
        {
            if (_items.Count == 0) return;
            UpdateSelection(0);
        }

        /// <summary>
        /// Vuelven de un overlay: el foco vuelve a la cuenta donde se estaba, no a la primera.
        /// </summary>
        public void RestoreFocus()
        {
            if (_items.Count == 0) return;
            UpdateSelection(_currentIndex);
        }

        public bool MoveFocus(Direction direction)
        {
            // With no accounts every direction returns false. Left and Right always return false.
            if (_items.Count == 0) return false;

            int newIndex = _currentIndex;
            switch (direction)
            {
                case Direction.Up:
                    if (_currentIndex > 0) newIndex = _currentIndex - 1;
                    break;

                case Direction.Down:
                    if (_currentIndex < _items.Count - 1) newIndex = _currentIndex + 1;
                    break;

                default:
                    return false;
            }

            if (newIndex == _currentIndex) return false;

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

            // Bounds are checked because the old index may no longer fit the list.
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;

            // Clamping keeps the new index valid even when a caller passes one out of range.
            _currentIndex = Math.Clamp(index, 0, _items.Count - 1);
            _items[_currentIndex].IsSelected = true;


            //Con la seleccion por triggers la pantalla se queda donde estaba y la cuenta enfocada queda fuera del recorrido.
            if (accountsList.ItemContainerGenerator.ContainerFromIndex(_currentIndex) is FrameworkElement container)
                container.BringIntoView();
        }

        // ===== hints de la parte inferior =====

        public List<ContextualAction> GetAvailableActions()
        {
            var actions = new List<ContextualAction>
            {
                new()
                {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("back"),
                    Callback = Return
                }
            };

            // The account row: A signs in (Steam's link) or out.
            if (_currentIndex < _items.Count && _items[_currentIndex] is SessionAccountRow account)
            {
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = account.ActionText,
                    Callback = () => Execute(vm => vm.OnSessionActionCommand, account)
                });
                return actions;
            }

            // A row that is not a store account offers only Back.
            if (CurrentRow() is not { } row)
                return actions;

            //Mientras la conexion no cierra, B lleva el hint de volver y no hay nada mas que ofrecer.
            if (row.IsBusy)
                return actions;

            actions.Add(new ContextualAction
            {
                InputButton = UIAction.A,
                Label = row.ActionText,
                Callback = () => Execute(vm => vm.OnPrimaryActionCommand, row)
            });

            // Unlink appears only where the store offers it for a linked account (StoreUnlink). Switch
            // account appears only when the row asks for the picker.
            if (row.CanUnlink)
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.X,
                    Label = LocalizationManager.GetString("store_account_unlink"),
                    Callback = () => Execute(vm => vm.OnUnlinkCommand, row)
                });

            if (row.ShowAccountPicker)
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.Y,
                    Label = LocalizationManager.GetString("store_account_action_different_account"),
                    Callback = () => Execute(vm => vm.OnDifferentAccountCommand, row)
                });

            return actions;
        }

        public void HandleAction(UIAction inputButton)
        {
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        // ===== helpers =====

        /// <summary>La fila enfocada si es de una tienda; si no, null.</summary>
        private StoreAccountRow CurrentRow()
        {
            if (_currentIndex < 0 || _currentIndex >= _items.Count) return null;
            return _items[_currentIndex] as StoreAccountRow;
        }

        private void Execute(Func<StoreAccountsViewModel, ICommand> command, INavigableItem row)
        {
            // The command is rechecked with CanExecute at press time, because the row's state may
            // have changed since the hint was drawn.
            if (DataContext is StoreAccountsViewModel vm && command(vm).CanExecute(row))
                command(vm).Execute(row);
        }

        /// <summary>
        /// The selection is cleared first so no row stays highlighted after focus moves to zone 0.
        /// </summary>
        private void Return()
        {
            ClearSelection();
            NavigationManager.Instance.SetCurrentZone(0);
            NavigationManager.Instance.FocusCurrentZone();
        }
    }
}
