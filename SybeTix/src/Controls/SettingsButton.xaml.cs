/*
 * A settings menu entry that derives its look from two flags: IsSelected for navigation focus and
 * IsTurnedOn for the chosen entry. ApplyLayout recomputes the border brushes whenever Text,
 * IsSelected or IsTurnedOn changes. Mouse and touch input, along with becoming selected, are
 * reported through static ItemHovered and ItemClicked events that carry the button and its ID, so
 * one subscription hears every instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SybeTix.Interface;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// Logica di interazione per SettingsButton.xaml
    /// </summary>
    public partial class SettingsButton : UserControl, INavigableItem
    {
        /// <summary>
        /// Static, so handlers receive events from every SettingsButton and stay attached
        /// independently of any single instance.
        /// </summary>
        public static event Action<SettingsButton, string> ItemHovered;
        public static event Action<SettingsButton, string> ItemClicked;

        /// <summary>
        /// ApplyLayout raises ItemHovered, and a handler that changes Text or the flags would
        /// re-enter it; the guard makes nested calls return at once.
        /// </summary>
        private bool _isApplyingLayout = false;
        /// <summary>
        /// Identifier sent with both events; SettingsControl passes it to SettingsView.SetView.
        /// </summary>
        public static readonly DependencyProperty IDProperty =
        DependencyProperty.Register("ID", typeof(string), typeof(SettingsButton),
        new PropertyMetadata(string.Empty));

        public string ID
        {
            get => (string)GetValue(IDProperty);
            set => SetValue(IDProperty, value);
        }

        public SettingsButton()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(SettingsButton),
                new PropertyMetadata(string.Empty, OnTextChanged));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SettingsButton ctrl)
            {
                ctrl?.ApplyLayout();
            }
                
        }

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool),
                typeof(SettingsButton),
                new PropertyMetadata(false, OnIsSelectedChanged));

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // llamamos al mismo método de layout
            (d as SettingsButton)?.ApplyLayout();
        }

        #region isturnedon
        public static readonly DependencyProperty IsTurnedOnProperty =
            DependencyProperty.Register(
                nameof(IsTurnedOn),
                typeof(bool),
                typeof(SettingsButton),
                new PropertyMetadata(false, OnIsTurnedOnChanged));

        public bool IsTurnedOn
        {
            get => (bool)GetValue(IsTurnedOnProperty);
            set => SetValue(IsTurnedOnProperty, value);
        }

        private static void OnIsTurnedOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SettingsButton)?.ApplyLayout();
        }
        #endregion
        // INavigableItem
        public void SetSelected(bool selected)
        {
            IsSelected = selected;
        }

        public void FocusItem()
        {
            Focus();
        }

        /// <summary>
        /// Brush rules: turned on and not selected uses the selected background with the small
        /// border highlighted; any selected state uses the selection brush on the large border and
        /// announces a hover; neither flag clears both. When both flags are true, smallBorder keeps
        /// whatever brush it had before.
        /// </summary>
        private void ApplyLayout()
        {
            if (_isApplyingLayout)
                return;

            _isApplyingLayout = true;
            try
            {
                // An empty Text leaves the label's current text in place.
                if(Text != "")
                    ctrlText.Text = Text;

                if (IsTurnedOn && !IsSelected)
                {
                    bigBorder.Background = (Brush)FindResource("zd_SettingBackgroundSelectedBrush");                    
                    smallBorder.Background = (Brush)FindResource("zd_SelectionBrush");
                }

                // Both branches reduce to IsSelected alone.
                if ((!IsTurnedOn && IsSelected) || IsTurnedOn && IsSelected)
                {
                    ItemHovered?.Invoke(this, ID);
                    bigBorder.Background = (Brush)FindResource("zd_SelectionBrush");                    
                }
                if (!IsTurnedOn && !IsSelected)
                {
                    bigBorder.Background = Brushes.Transparent;                    
                    smallBorder.Background = Brushes.Transparent;
                }
            }
            finally
            {
                _isApplyingLayout = false;
            }
        }

        private void bigBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from touch carry a StylusDevice and are skipped, because
            // TouchUp already raises ItemClicked for them.
            if (e.StylusDevice == null) ItemClicked?.Invoke(this, ID);
        }

        private void bigBorder_TouchUp(object sender, TouchEventArgs e)
        {
            ItemClicked?.Invoke(this, ID);
        }

        private void bigBorder_TouchDown(object sender, TouchEventArgs e)
        {
            ItemHovered?.Invoke(this, ID);
        }

        private void bigBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            ItemHovered?.Invoke(this, ID);
        }
    }
}
