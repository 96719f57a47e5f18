/*
 * Shows a themed top bar icon that swaps to its selected image, and reports clicks and taps
 * through one static event. A change to either BtnType or IsSelected rebuilds the icon from the
 * current theme's icon variant.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SybeTix.Interface;
using SybeTix.Theming;

namespace SybeTix.Controls
{
    /// <summary>
    /// Top bar button; BtnType names the view it opens ("library", "settings") and its icon,
    /// Images/{theme}/{BtnType}-icon.png, with the -selected variant while selected.
    /// </summary>
    public partial class IconButton : UserControl, INavigableItem
    {
        /// <summary>
        /// Static, so one handler receives clicks from every button, with the sender and its
        /// BtnType.
        /// </summary>
        public static event Action<IconButton, string> ItemClicked;

        public static readonly DependencyProperty BtnTypeProperty =
            DependencyProperty.Register(nameof(BtnType), typeof(string), typeof(IconButton),
                new PropertyMetadata(string.Empty, OnBtnTypeChanged));

        public string BtnType
        {
            get => (string)GetValue(BtnTypeProperty);
            set => SetValue(BtnTypeProperty, value);
        }

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(IconButton),
                new PropertyMetadata(false, OnIsSelectedChanged));

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public IconButton()
        {
            InitializeComponent();
        }

        private static void OnBtnTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as IconButton)?.UpdateIcon();
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as IconButton)?.UpdateIcon();
        }

        private void UpdateIcon()
        {
            // Until BtnType is set, no icon is loaded; the BtnType change callback then draws the
            // first one.
            if (string.IsNullOrEmpty(BtnType)) return;
            // For BtnType "library" while selected, the pack URI below resolves to
            // Images/{variant}/library-icon-selected.png in the application's resources.
            string suffix = IsSelected ? "-icon-selected" : "-icon";
            // The theme variant is read only here, so the image follows a theme change only on the
            // next BtnType or IsSelected change. Each update creates a new BitmapImage.
            iconImage.Source = new BitmapImage(new Uri($"pack://application:,,,/Images/{ThemeManager.CurrentIconVariant}/{BtnType}{suffix}.png"));
        }

        // INavigableItem
        public void SetSelected(bool selected) => IsSelected = selected;

        /// <summary>
        /// This takes keyboard focus, which WPF grants only if the control is focusable.
        /// </summary>
        public void FocusItem() => Focus();

        /// <summary>
        /// Mouse-up events promoted from touch or stylus carry a StylusDevice and are skipped. A
        /// tap therefore raises ItemClicked once, from Root_TouchUp, not twice.
        /// </summary>
        private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { if (e.StylusDevice == null) ItemClicked?.Invoke(this, BtnType); }

        private void Root_TouchUp(object sender, TouchEventArgs e) => ItemClicked?.Invoke(this, BtnType);
    }
}
