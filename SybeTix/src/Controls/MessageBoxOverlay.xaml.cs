/*
 * Shows an overlay with a title, a body text and a row of options built from ComboOption items,
 * each turned into a ComboBoxItemX row that is bound to OptionsList and also kept in a navigation
 * list. Directional input moves one highlighted index left or right. Button A reports the
 * highlighted row, and button B either calls the cancel handler or reports the last row. Mouse
 * clicks find their row by matching the button's Tag against row ids. After any callback the
 * overlay closes itself only if it is still the top overlay, since the callback may already have
 * replaced it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// Lógica de interacción para MessageBoxOverlay.xaml
    /// </summary>
    public partial class MessageBoxOverlay : UserControl, INavigationZone
    {
        /// <summary>
        /// Receives the chosen ComboBoxItemX row, not the original ComboOption.
        /// </summary>
        public Action<object>? OnSelected;
        public ObservableCollection<ComboBoxItemX> comboBoxItems { get; set; }
        /// <summary>
        /// Holds the same row objects as comboBoxItems in the same order, so an index here also
        /// names the visible row.
        /// </summary>
        private readonly List<INavigableItem> _items;
        private int _currentIndex = 0;

        public Action? OnCancelled;

        public IVistaNavegable? Navegador { get; set; } = null;
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        public ObdaVel.Navigation.NavigationLayer? OverlayNavLayer { get; set; }




        public MessageBoxOverlay(IEnumerable? items, object? SelectedItem, string title, string body)
        {
            InitializeComponent();

            // Turns literal backslash-n sequences into real line breaks, so a text such as
            // "Line1\nLine2" stored with escaped newlines shows as two lines.
            ControlTitle.Text = title.Replace("\\n", Environment.NewLine);
            ControlBody.Text = body.Replace("\\n", Environment.NewLine);


            comboBoxItems = new ObservableCollection<ComboBoxItemX>();
            _items = new List<INavigableItem>();

            if (items != null)
            {
                int displayIndex = 1;
                int itemIndex = 0;

                // An empty id means nothing is preselected, and the check below relies on that.
                string selectedId = "";

                // Only a ComboOption can preselect a row; any other value leaves the highlight at
                // row 0.
                if(SelectedItem is ComboOption)
                {
                    var combo = SelectedItem as ComboOption;
                    selectedId = combo.Id;
                }

                foreach (var item in items)
                {
                    // Every item must be a ComboOption, because a direct cast of any other type
                    // throws InvalidCastException.
                    var comboOption = (ComboOption)item;

                    var row = new ComboBoxItemX
                    {
                        id = comboOption.Id,
                        OptionText = comboOption.Texto,
                        IsSelected = false
                    };

                    if (selectedId != "" && comboOption.Id == selectedId)
                    {
                        row.IsSelected = true;
                        // The highlight starts on the preselected row. For example, if the third
                        // option's id matches, _currentIndex becomes 2 and FocusFirst marks that
                        // row.
                        _currentIndex = itemIndex;
                    }

                    comboBoxItems.Add(row);
                    _items.Add(row);

                    displayIndex++;
                    itemIndex++;
                }

                OptionsList.ItemsSource = comboBoxItems;
            }
        }

        private void Option_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var id = (string)btn.Tag;

                // The loop does not stop at the first match, so each row with this id is reported.
                foreach (var item in comboBoxItems)
                {

                    if (id == item.id)
                    {
                        OnSelected?.Invoke(item);
                    }
                }

                CloseIfStillCurrent();

            }


        }

        /// <summary>
        /// Cierra este overlay solo si sigue siendo el overlay activo del NavigationManager.
        /// Evita cerrar el overlay que pudiera abrirse desde OnSelected / OnCancelled.
        /// </summary>
        private void CloseIfStillCurrent()
        {
            // This is a reference comparison against the top of the overlay stack.
            if (NavigationManager.Instance.PeekOverlay() == this)
            {
                MainWindow.Instance.HideOverlay();
            }
            else
            {
                Logger.Instance.Log("[MessageBoxOverlay] auto-cierre omitido — el handler ya cerró este overlay");
            }
        }


        public void FocusFirst()
        {
            UpdateSelection(_currentIndex);
        }

        public bool MoveFocus(Direction direction)
        {
            int newIndex = _currentIndex;

            Logger.Instance.Log($"[MessageBoxOverlay] - MoveFocus - curIndex:{_currentIndex} direction:{direction}");

            // Only Left and Right are handled. Returning false at either end, or for any other
            // direction, tells the caller the move was not consumed. With 3 rows at index 2, Right
            // returns false.
            if (direction == Direction.Left && _currentIndex > 0)
            {
                newIndex--;
            }
            else if (direction == Direction.Right && _currentIndex < _items.Count - 1)
            {
                newIndex++;
            }
            else
            {
                return false;
            }

            UpdateSelection(newIndex);
            return true;
        }


        public void ClearSelection()
        {
            // Only the flags are reset. _currentIndex is kept, so a later UpdateSelection clears
            // that row again and then marks the new one.
            foreach (var item in _items)
            {
                item.IsSelected = false;
            }
        }

        private void UpdateSelection(int index)
        {
            Logger.Instance.Log($"[MessageBoxOverlay] - UpdateSelection - curIndex:{_currentIndex} index:{index}");
            // Clearing the old row before marking the new one keeps exactly one row selected. Both
            // indexes must be in range; a list with no options has nothing to select.
            if (_items.Count == 0)
            {
                return;
            }
            _items[_currentIndex].IsSelected = false;
            _currentIndex = index;
            _items[_currentIndex].IsSelected = true;
        }



        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public List<ContextualAction> GetAvailableActions()
        {
            return new List<ContextualAction>
            {
                new ContextualAction
                {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("done"),
                    Callback = () => Done()
                },
                new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = LocalizationManager.GetString("select"),
                    Callback = () =>
                    {
                        Select((ComboBoxItemX)_items[_currentIndex]);
                    }
                }
            };
        }

        public void HandleAction(UIAction inputButton)
        {
            // The action list is rebuilt on every call, and a button with no matching action does
            // nothing.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void Done()
        {
            if (OnCancelled != null)
            {
                OnCancelled();
                CloseIfStillCurrent();
            }
            else
            {
                // Without a cancel handler, B counts as choosing the last option. With options
                // "Yes" and "No", it reports "No".
                OnSelected?.Invoke((ComboBoxItemX)_items[_items.Count - 1]);
                CloseIfStillCurrent();
            }
        }

        private void Select(ComboBoxItemX row)
        {
            OnSelected?.Invoke(row);
            CloseIfStillCurrent();
        }
    }
}
