using System.ComponentModel;
using SybeTix.Interface;

namespace SybeTix.Models;

/// <summary>
/// A menu row that can be navigated to and toggled. Bindings follow IsSelected through
/// PropertyChanged.
/// </summary>
public class ContextMenuItem : INotifyPropertyChanged, INavigableItem
{
    /// <summary>Stable verb key (e.g. "checkout_create_url").</summary>
    public string? Id { get; set; }
    public string? Label { get; set; }
    /// <summary>
    /// On/off state of the row; raises <see cref="PropertyChanged"/> on every set.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Raised even when the value does not change, so a repeated SetSelected still refreshes
        // bindings.
        set { _isSelected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); }
    }

    /// <summary>Preload image paths; empty = no glyph rendered (a stated state, not a fallback).</summary>
    public string IconPath { get; set; } = string.Empty;
    public string IconPathSelected { get; set; } = string.Empty;

    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetSelected(bool selected) => IsSelected = selected;
    /// <summary>
    /// Intentionally empty: focus stays with the menu, not the row.
    /// </summary>
    public void FocusItem() { } // no control keyboard focus on a menu row
}
