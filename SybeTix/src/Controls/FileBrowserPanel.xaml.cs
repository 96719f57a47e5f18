using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Interface;

namespace SybeTix.Controls
{
    public enum FileBrowserEntryKind { Parent, Folder, File, Drive, Truncated }

    /// <summary>
    /// One row in the file list. Implements <see cref="INavigableItem"/> so controller
    /// navigation can drive the file list, and <see cref="INotifyPropertyChanged"/> for
    /// the selection highlight.
    /// </summary>
    public class FileBrowserEntry : INavigableItem, INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to empty rather than null so bindings and path handling never see null for rows
        /// built without these values.
        /// </summary>
        public string Name { get; init; } = string.Empty;
        public string FullPath { get; init; } = string.Empty;
        public FileBrowserEntryKind Kind { get; init; }
        /// <summary>True when the row is a drive AND that drive is removable media (SD card / USB stick / etc).</summary>
        public bool IsRemovableDrive { get; init; }

        private bool _isSelected;

        /// <summary>Truncated rows are informational only — never selectable.</summary>
        public bool IsSelectable => Kind != FileBrowserEntryKind.Truncated;

        /// <summary>True for removable-drive rows — the chevron position renders a card-reader glyph instead.</summary>
        public bool ShowSdIcon => Kind == FileBrowserEntryKind.Drive && IsRemovableDrive;
        /// <summary>
        /// Parent and drive rows both lead somewhere new when chosen, so they show the chevron;
        /// removable drives also set ShowSdIcon, and the view decides which of the two renders.
        /// </summary>
        public bool ShowChevron => Kind == FileBrowserEntryKind.Parent || Kind == FileBrowserEntryKind.Drive;
        public string Glyph => Kind switch
        {
            FileBrowserEntryKind.Folder => "📁",
            FileBrowserEntryKind.File => "📄",
            FileBrowserEntryKind.Drive => IsRemovableDrive ? string.Empty : "💽",
            _ => string.Empty    // parent + truncated rows show no left-side glyph
        };

        public bool IsSelected
        {
            get => _isSelected;
            // The setter raises PropertyChanged on every assignment, even when the value is
            // unchanged, so repeated SetSelected calls still re-notify the highlight binding.
            set { _isSelected = value; Notify(); }
        }
        public void SetSelected(bool selected) => IsSelected = selected;
        public void FocusItem() { /* row highlight is driven by IsSelected */ }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in "IsSelected" when called from that setter, so the event names
        /// the bound property without a hard-coded string.
        /// </summary>
        private void Notify([CallerMemberName] string p = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
