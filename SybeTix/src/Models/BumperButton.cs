/*
 * A bindable bumper entry that is either a text button or an image, whose type, selection and logo
 * raise PropertyChanged so bound views redraw.
 */
using System.ComponentModel;

namespace SybeTix.Models
{
    public class BumperButton : INotifyPropertyChanged
    {
        public ButtonType Type
        {
            get => buttonType;
            set
            {
                // Type notifies only on a real change, while IsSelected and LogoPath notify on
                // every set, even when the value is the same.
                if (buttonType != value)
                {
                    buttonType = value;
                    OnPropertyChanged(nameof(Type));
                }
            }
        }
        /// <summary>
        /// Text and Id raise no change notification, so a bound view will not pick up later edits
        /// to them.
        /// </summary>
        public string Text { get; set; }
        public string Id { get; set; }
        private ButtonType buttonType;
        private bool isSelected = false;

        public bool IsSelected
        {
            get => isSelected;
            set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
        private string _logoPath;
        public string LogoPath
        {
            get => _logoPath;
            set
            {
                _logoPath = value;
                OnPropertyChanged(nameof(LogoPath));
            }
        }
        public enum ButtonType
        {
            Button,
            Image
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
