using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SybeTix.Interface;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// One announcement card: its artwork with the card's title overlaid along the bottom edge,
    /// a small dismiss button and a selection ring. A failed image load falls back to a plain
    /// plate and is logged. Clicking or tapping the card activates it; the dismiss button reports
    /// a separate dismiss request.
    /// </summary>
    public partial class AnnouncementCardView : UserControl, INavigableItem
    {
        /// <summary>
        /// Same tag as the row control, so card and row messages appear together in the log.
        /// </summary>
        private const string LogTag = "[AnnouncementRow]";

        /// <summary>
        /// A dependency property, so the SelectionRing trigger, bound by ElementName to Root,
        /// reacts to changes.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(AnnouncementCardView), new PropertyMetadata(false));

        public AnnouncementCardView(AnnouncementCard card)
        {
            InitializeComponent();
            Card = card;
            titleText.Text = card.Title;
            LoadImage(card.ImageSource);
        }

        public AnnouncementCard Card { get; }

        /// <summary>Raised when the card is clicked or tapped.</summary>
        public event Action<AnnouncementCardView> Activated;

        /// <summary>Raised when the card's dismiss button is clicked or tapped.</summary>
        public event Action<AnnouncementCardView> DismissRequested;

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        private void LoadImage(string source)
        {
            try
            {
                // Throwing here sends an empty or whitespace source down the same fallback path as
                // a load failure.
                if (string.IsNullOrWhiteSpace(source)) throw new ArgumentException("empty image source");
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(source, UriKind.RelativeOrAbsolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad; // decode now so a bad file fails here
                // Decoding at 440 pixels wide, which is more than the 290-wide card, keeps memory
                // low while leaving room for UniformToFill cropping.
                bitmap.DecodePixelWidth = 440;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();
                cardImage.Source = bitmap;
            }
            catch (Exception e)
            {
                // Any failure, including a bad URI, is logged; the image is hidden and the plain
                // plate is shown, so the card stays at its size with its title.
                Logger.Instance.LogError($"{LogTag} image load failed for '{source}': {e.Message} — using fallback plate");
                cardImage.Source = null;
                cardImage.Visibility = Visibility.Collapsed;
                fallbackPlate.Visibility = Visibility.Visible;
            }
        }

        private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { if (e.StylusDevice == null) Activated?.Invoke(this); }

        private void Root_TouchUp(object sender, TouchEventArgs e) => Activated?.Invoke(this);

        // The dismiss button sits above the card's root. Mark the event Handled so the root
        // click gesture doesn't also fire for a dismiss tap/click.
        private void Dismiss_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (e.StylusDevice == null) DismissRequested?.Invoke(this);
        }

        private void Dismiss_TouchUp(object sender, TouchEventArgs e)
        {
            e.Handled = true;
            DismissRequested?.Invoke(this);
        }

        public void SetSelected(bool selected) => IsSelected = selected;

        /// <summary>
        /// The card cannot take keyboard focus; focusing it only scrolls it into view.
        /// </summary>
        public void FocusItem() => BringIntoView();
    }
}
