/*
 * Keeps a setting's shown text in step with SelectedItem and lets the user change it through an
 * overlay. A click or a touch opens a MessageBoxOverlay over ItemsSource. The item picked there is
 * matched back to a ComboOption by Id, stored in SelectedItem, and reported through ValueChanged.
 * The change callback on SelectedItem rewrites the label, so a value bound from outside also shows
 * up.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SybeTix.Models;
using SybeTix.Navigation;

namespace SybeTix.Controls
{
    /// <summary>
    /// Setting value picked from a list of ComboOption: shows the selected option's text and opens
    /// the options in a MessageBoxOverlay. A pick sets SelectedItem and raises ValueChanged with
    /// the option's Id (SettingRowCtrl saves it).
    /// </summary>
    public partial class ComboBoxControl : UserControl
    {
        public event Action<string> ValueChanged;

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(ComboBoxControl),
                new PropertyMetadata(null));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Two-way by default, so a pick written to SelectedItem also flows back to whatever the
        /// control is bound to.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(ComboOption), typeof(ComboBoxControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        public ComboOption SelectedItem
        {
            get => (ComboOption)GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public ComboBoxControl()
        {
            InitializeComponent();
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null or non-ComboOption value leaves the label empty rather than stale.
            if (d is ComboBoxControl combo)
                combo.selectedText.Text = (e.NewValue as ComboOption)?.Texto ?? string.Empty;
        }

        /// <summary>
        /// Opens the option list with the current option preselected; MessageBoxOverlay closes
        /// itself after the pick.
        /// </summary>
        public void OpenItemOverlay()
        {
            if (ItemsSource == null) return;
            var overlay = new MessageBoxOverlay(ItemsSource, SelectedItem, string.Empty, string.Empty)
            {
                OnSelected = chosen =>
                {
                    // The overlay hands back its own item type. A pick whose id matches no
                    // ComboOption in ItemsSource changes nothing and raises nothing.
                    if (chosen is not ComboBoxItemX item) return;
                    var option = ItemsSource.OfType<ComboOption>().FirstOrDefault(o => o.Id == item.id);
                    if (option == null) return;
                    // Set before ValueChanged runs, so a handler already reads the new option, and
                    // the label has already updated through OnSelectedItemChanged.
                    SelectedItem = option;
                    ValueChanged?.Invoke(option.Id);
                }
            };
            MainWindow.Instance.ShowOverlay(overlay);
            NavigationManager.Instance.PushOverlay(overlay);
        }

        /// <summary>
        /// A touch also raises promoted mouse events that carry a StylusDevice; skipping those
        /// opens the overlay once per tap, from the touch handler.
        /// </summary>
        private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { if (e.StylusDevice == null) OpenItemOverlay(); }

        private void Root_TouchUp(object sender, TouchEventArgs e) => OpenItemOverlay();
    }
}
