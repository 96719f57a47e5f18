/*
 * Defines a lookless WPF battery gauge whose appearance comes from the default style keyed to its
 * own type. Percentage, charging and plugged-in state are dependency properties, and each change
 * triggers a re-render.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SybeTix.Controls
{
    public class BatteryControl : Control
    {
        public static readonly DependencyProperty BatteryPercentageProperty =
            DependencyProperty.Register(nameof(BatteryPercentage), typeof(int), typeof(BatteryControl),
                new FrameworkPropertyMetadata(100, FrameworkPropertyMetadataOptions.AffectsRender, null, new CoerceValueCallback(CoerceBatteryPercentage)));

        public static readonly DependencyProperty IsChargingProperty =
            DependencyProperty.Register(nameof(IsCharging), typeof(bool), typeof(BatteryControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsPluggedInProperty =
            DependencyProperty.Register(nameof(IsPluggedIn), typeof(bool), typeof(BatteryControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Points the default style key at this type, so the theme's BatteryControl style supplies
        /// the template.
        /// </summary>
        static BatteryControl()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BatteryControl),
                new FrameworkPropertyMetadata(typeof(BatteryControl)));
        }

        public int BatteryPercentage
        {
            get => (int)GetValue(BatteryPercentageProperty);
            set => SetValue(BatteryPercentageProperty, value);
        }

        private static object CoerceBatteryPercentage(DependencyObject d, object baseValue)
        {
            // Every write is clamped to 0..100, so 150 is stored as 100 and -5 as 0. A non-int
            // base value becomes 0.
            var integer = (baseValue is int intValue) ? intValue : 0;
            return Math.Clamp(integer, 0, 100);
        }

        public bool IsCharging
        {
            get
            {
                return (bool)GetValue(IsChargingProperty);
            }
            set
            {
                // Writing charging through this setter copies the same value into IsPluggedIn, so
                // false unplugs too. Bindings write IsChargingProperty directly and leave
                // IsPluggedIn unchanged.
                SetValue(IsPluggedInProperty, value);
                SetValue(IsChargingProperty, value);
            }
        }

        public bool IsPluggedIn
        {
            get => (bool)GetValue(IsPluggedInProperty);
            set => SetValue(IsPluggedInProperty, value);
        }
    }
}
