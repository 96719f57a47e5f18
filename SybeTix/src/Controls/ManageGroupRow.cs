/*
 * Row model for a group management list, wrapping a group or a create action, with grab, selection
 * and move flags the view observes.
 */
using System.ComponentModel;
using SybeTix.Models;
using SybeTix.Interface;

namespace SybeTix.Controls
{
    public class ManageGroupRow : INavigableItem, INotifyPropertyChanged
    {
        public string DisplayName { get; init; } = string.Empty;
        public Group? Group { get; init; }
        public bool IsCreateAction { get; init; }
        public string? Note { get; init; }
        public bool HasNote => !string.IsNullOrWhiteSpace(Note);
        public bool IsSystem => Group?.IsSystem ?? false;
        /// <summary>
        /// False for the create action, a system group, or a row with no group.
        /// </summary>
        public bool IsUserGroup => !(Group?.IsSystem ?? true) && !IsCreateAction;
        private bool _isGrabbed;
        /// <summary>
        /// These setters notify even when the value is unchanged.
        /// </summary>
        public bool IsGrabbed { get => _isGrabbed; set { _isGrabbed = value; Notify(); } }
        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set { _isSelected = value; Notify(); } }
        private bool _canMoveUp;
        public bool CanMoveUp { get => _canMoveUp; set { _canMoveUp = value; Notify(); } }
        private bool _canMoveDown;
        public bool CanMoveDown { get => _canMoveDown; set { _canMoveDown = value; Notify(); } }

        /// <summary>
        /// Goes through IsSelected, so the view is notified.
        /// </summary>
        public void SetSelected(bool selected) { IsSelected = selected; }
        public void FocusItem() { }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string p = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
