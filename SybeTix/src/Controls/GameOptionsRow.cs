/*
 * A bindable row for a game options list that holds an id, a label, an optional subtitle, an
 * enabled flag and editing state. Each mutable property raises PropertyChanged from its setter so
 * that bound views refresh. IsSelected and SetSelected share one setter.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SybeTix.Interface;

namespace SybeTix.Controls
{
    public class GameOptionsRow : INavigableItem, INotifyPropertyChanged
    {
        public string Id { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;

        private string _subtitle = string.Empty;
        /// <summary>
        /// A change here also notifies HasSubtitle, because that derived value has no setter of its
        /// own to raise it.
        /// </summary>
        public string Subtitle
        {
            get => _subtitle;
            set
            {
                _subtitle = value;
                Notify(nameof(Subtitle));
                Notify(nameof(HasSubtitle));
            }
        }
        public bool HasSubtitle => !string.IsNullOrEmpty(Subtitle);

        private bool _isEnabled = true;
        public bool IsEnabled { get => _isEnabled; set { _isEnabled = value; Notify(nameof(IsEnabled)); } }

        private bool _isEditing;
        public bool IsEditing { get => _isEditing; set { _isEditing = value; Notify(nameof(IsEditing)); } }

        private string _editText = string.Empty;
        public string EditText { get => _editText; set { _editText = value; Notify(nameof(EditText)); } }

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(nameof(IsSelected)); } }
        public void SetSelected(bool selected) => IsSelected = selected;
        /// <summary>
        /// Empty body: focusing a row changes nothing, and selection shows only through IsSelected.
        /// </summary>
        public void FocusItem() { }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills p when it is omitted, but every setter here passes the property
        /// name explicitly.
        /// </summary>
        private void Notify([CallerMemberName] string p = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
