/*
 * A tile labelled "See all" with the total count in parentheses, selectable like other navigable
 * items. IsSelected is a dependency property, so XAML can bind or trigger on it, and clicks or
 * taps raise one static event that passes the tile.
 */
using System.Windows;
using System.Windows.Input;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Sound;
using SybeTix.Util;

namespace SybeTix.Controls
{
    public partial class SeeAllTile : System.Windows.Controls.UserControl, INavigableItem
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(SeeAllTile), new PropertyMetadata(false));
        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

        /// <summary>
        /// Static, so every handler sees every SeeAllTile and uses the argument to tell which was
        /// pressed.
        /// </summary>
        public static event System.Action<SeeAllTile>? ItemClicked;

        public void SetSelected(bool selected) => IsSelected = selected;
        /// <summary>
        /// Does nothing; the highlight comes from IsSelected.
        /// </summary>
        public void FocusItem() { }

        public SeeAllTile(int totalCount)
        {
            InitializeComponent();
            seeAllLabel.Text = LocalizationManager.GetString("home_see_all") ?? "See all";
            countLabel.Text = $"({totalCount})";
        }

        /// <summary>
        /// WPF also raises mouse events for taps, with StylusDevice set, so those are skipped and a
        /// tap raises ItemClicked only once, from TouchUp.
        /// </summary>
        private void Root_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.StylusDevice == null) ItemClicked?.Invoke(this); }
        private void Root_TouchUp(object sender, System.Windows.Input.TouchEventArgs e) => ItemClicked?.Invoke(this);
    }
}
