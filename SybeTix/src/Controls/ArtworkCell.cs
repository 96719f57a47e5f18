/*
 * Wraps one artwork candidate for a navigable grid. Setting Thumbnail or IsSelected raises
 * PropertyChanged with that property's name, so bindings refresh. SetSelected is the navigation
 * entry point onto IsSelected. ShowOfficialBadge compares the candidate's Source
 * case-insensitively and is false when there is no candidate.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using SybeTix.Interface;
using SybeTix.Services;

namespace SybeTix.Controls
{
    /// <summary>
    /// Gamepad/keyboard navigation item for an artwork candidate grid cell.
    /// </summary>
    public class ArtworkCell : INavigableItem, INotifyPropertyChanged
    {
        public ArtworkCandidate? Candidate { get; init; }
        public bool ShowOfficialBadge =>
            string.Equals(Candidate?.Source, "steam_official", System.StringComparison.OrdinalIgnoreCase);
        public bool IsSkeleton { get; init; }

        private ImageSource? _thumbnail;
        public ImageSource? Thumbnail
        {
            get => _thumbnail;
            set { _thumbnail = value; Notify(); }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; Notify(); }
        }

        public void SetSelected(bool selected) => IsSelected = selected;
        public void FocusItem() { }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the name of the calling setter, such as "Thumbnail".
        /// </summary>
        private void Notify([CallerMemberName] string p = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        public string OfficialBadgeText { get; init; } = string.Empty;
    }
}
