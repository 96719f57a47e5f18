/*
 * Two option shapes for combo boxes: ComboBoxItemX is a bindable, navigable item whose selection
 * raises PropertyChanged, and ComboOption is a plain id and text pair.
 */
using System.ComponentModel;
using SybeTix.Interface;

namespace SybeTix.Models
{
    public class ComboBoxItemX : INotifyPropertyChanged, INavigableItem
    {
        /// <summary>
        /// Only IsSelected notifies; id and OptionText are read once by bindings.
        /// </summary>
        public string id { get; set; }
        public string OptionText { get; set; }
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Routes through IsSelected so a selection made by navigation also reaches bound views.
        /// </summary>
        public void SetSelected(bool selected)
        {
            IsSelected = selected;
        }

        public void FocusItem()
        {

        }
    }

    public class ComboOption
    {
        public string Id { get; set; }
        public string Texto { get; set; }

        public override string ToString() => Texto; // por si quieres mostrar directamente el texto
    }
}
