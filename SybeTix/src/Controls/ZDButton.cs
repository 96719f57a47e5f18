/*
 * A Button that can act as a navigation item. IsSelected raises PropertyChanged so a template or
 * binding can show the highlight. An Icon dependency property supplies an image shown before the
 * content. Zones select it through IsSelected or SetSelected, and gamepad focus never moves
 * keyboard focus.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SybeTix.Interface;

namespace SybeTix.Controls
{
    public class ZDButton : Button, INotifyPropertyChanged, INavigableItem
    {
        private bool isSelected;

        public string id { get; set; }

        static ZDButton()
        {
            // Overriding the default style key makes WPF look up a theme style keyed to ZDButton
            // instead of using the plain Button style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ZDButton),
                new FrameworkPropertyMetadata(typeof(ZDButton)));
        }

        /// <summary>
        /// Icon shown before the Content in the default template (Themes/Generic.xaml).
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(ImageSource), typeof(ZDButton), new PropertyMetadata(null));

        public ImageSource Icon
        {
            get => (ImageSource)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool IsSelected
        {
            get => isSelected;
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }


        public new event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        public void SetSelected(bool selected) => IsSelected = selected;
        public void FocusItem() { }
    }
}
