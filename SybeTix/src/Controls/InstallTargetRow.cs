/*
 * Row model for a drive picker. Each row carries an InstallTargetReader.Target together with its
 * label, detail text, icon and enabled flag, all set when the row is created; only IsSelected
 * changes after that and reports the change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using SybeTix.Interface;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Controls
{
    /// <summary>
    /// One install location in a drive picker: an <see cref="INotifyPropertyChanged"/> row per choice.
    /// </summary>
    public sealed class InstallTargetRow : INavigableItem, INotifyPropertyChanged
    {
        /// <summary>
        /// Marked required, so every object initializer must set Target.
        /// </summary>
        public required InstallTargetReader.Target Target { get; init; }

        public string Label { get; init; } = string.Empty;
        public string Detail { get; init; } = string.Empty;
        public Geometry? Icon { get; init; }

        public bool IsEnabled { get; init; } = true;

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the current value again is ignored, so PropertyChanged fires only on
                // real changes.
                if (_isSelected == value) return;
                _isSelected = value;
                Notify();
            }
        }

        public void SetSelected(bool selected) => IsSelected = selected;
        public void FocusItem() { }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
