/*
 * Holds one row of the add-to-group list: either a group, or the create tile when IsCreateAction
 * is set. Its membership and highlight flags notify bindings when they change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SybeTix.Interface;
using SybeTix.Models;

namespace SybeTix.Controls
{
    public class GroupCheckItem : INavigableItem, INotifyPropertyChanged
    {
        private bool _isMember;
        private bool _isSelected;

        public Group Group { get; init; }
        public bool IsCreateAction { get; init; }
        public string Label { get; init; } = string.Empty;

        /// <summary>
        /// Both setters notify even when the value is unchanged.
        /// </summary>
        public bool IsMember { get => _isMember; set { _isMember = value; Notify(); } }
        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(); } }

        public void SetSelected(bool selected) { IsSelected = selected; }
        /// <summary>
        /// Does nothing; the overlay scrolls rows into view itself.
        /// </summary>
        public void FocusItem() { }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify([CallerMemberName] string p = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
