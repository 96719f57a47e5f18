using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SybeTix.Models;

namespace SybeTix.Controls
{
    /// <summary>
    /// Row of filter pills stepped with the bumpers. The selected pill is the BumperButton whose
    /// IsSelected is true; a click or a bumper step moves that flag and raises FilterClicked with
    /// the pill's Id.
    /// </summary>
    public partial class BumperPillNavigation : UserControl
    {
        /// <summary>
        /// Raised with the newly selected pill and its Id.
        /// </summary>
        public event Action<BumperButton, string> FilterClicked;

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(BumperPillNavigation),
                new PropertyMetadata(null));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public BumperPillNavigation()
        {
            InitializeComponent();
        }

        private List<BumperButton> Buttons => ItemsSource?.OfType<BumperButton>().ToList() ?? new List<BumperButton>();

        /// <summary>
        /// Moves the selection one pill left (-1) or right (+1). There is no wrap: at either end
        /// nothing changes and false is returned.
        /// </summary>
        public bool NavigateBumpers(int direction)
        {
            var buttons = Buttons;
            if (buttons.Count == 0) return false;
            int current = buttons.FindIndex(b => b.IsSelected);
            int next = current < 0 ? 0 : current + Math.Sign(direction);
            if (next < 0 || next >= buttons.Count || next == current) return false;
            Select(buttons[next]);
            return true;
        }

        private void Select(BumperButton button)
        {
            foreach (var b in Buttons) b.IsSelected = ReferenceEquals(b, button);
            FilterClicked?.Invoke(button, button.Id);
        }

        private void Pill_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { if (e.StylusDevice == null) PillClicked(sender); }

        private void Pill_TouchUp(object sender, TouchEventArgs e) => PillClicked(sender);

        private void PillClicked(object sender)
        {
            if (sender is FrameworkElement { DataContext: BumperButton button }) Select(button);
        }
    }
}
