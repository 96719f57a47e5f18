/*
 * A two-state switch: a knob slides between left margins 5 and 45 over 150 ms, and the track takes
 * the selection or dark theme color. A user toggle comes from a mouse click, a touch, or a gamepad
 * confirm. It flips IsChecked and redraws, then raises Toggled and after it ValueChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SybeTix.Input;

namespace SybeTix.Controls
{
    public partial class ToggleControl : UserControl
    {
        public bool IsChecked { get; private set; }

        public event RoutedEventHandler Toggled;

        public ToggleControl()
        {
            InitializeComponent();
            UpdateVisual();
        }

        public void Toggle()
        {
            IsChecked = !IsChecked;
            UpdateVisual();
            Toggled?.Invoke(this, new RoutedEventArgs());
            ValueChanged?.Invoke(IsChecked);
        }
        /// <summary>
        /// Sets the state and redraws without raising Toggled or ValueChanged, so code can sync the
        /// control silently.
        /// </summary>
        public void SetChecked(bool state)
        {
            IsChecked = state; 
            UpdateVisual(); 
        }

        private void UpdateVisual()
        {
            bool checked1 = IsChecked;
            var targetColor = checked1 ? (Color)FindResource("zd_SelectionColor") : (Color)FindResource("zd_ItemDarkColor");

            // The animation targets the knob's left margin only; for example, checked gives
            // Thickness(45, 5, 0, 0).
            var anim = new ThicknessAnimation
            {
                To = new Thickness(checked1 ? 45 : 5, 5, 0, 0),
                Duration = TimeSpan.FromMilliseconds(150)
            };
            Knob.BeginAnimation(MarginProperty, anim);

            Background.Background = new SolidColorBrush(targetColor);
        }

        /// <summary>
        /// Mouse events promoted from stylus or touch carry a StylusDevice and are skipped, so a
        /// tap toggles only once through Root_TouchUp.
        /// </summary>
        private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { if (e.StylusDevice == null) Toggle(); }

        private void Root_TouchUp(object sender, TouchEventArgs e) => Toggle();


        // ── Gamepad interface ──
        public void OnGamepadConfirm() => Toggle();

        public event Action<bool> ValueChanged;

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ToggleControl ctrl)
                ctrl.ValueChanged?.Invoke((bool)e.NewValue);
        }

    }




}
