using System.ComponentModel;
using System.Runtime.CompilerServices;
using SybeTix.Interface;
using SybeTix.Services;

namespace SybeTix.Controls;

// Shared row/element types for the "Add a Game" wizard overlay.

/// <summary>A detected app shown in a wizard results list. Mutable (INotifyPropertyChanged)
/// and an INavigableItem.</summary>
public sealed class AddGameRow : INavigableItem, INotifyPropertyChanged
{
    /// <summary>
    /// Only these init-only fields come from detection; the notifying properties below can change
    /// while the row is shown.
    /// </summary>
    public required InstalledAppsService.InstalledAppInfo Info { get; init; }
    public string ExePath { get; init; } = string.Empty;
    public string Arguments { get; init; } = string.Empty;
    public string Secondary { get; init; } = string.Empty;
    public bool IsPinned { get; init; }

    private string _displayName = string.Empty;
    public string DisplayName
    {
        get => _displayName;
        set { _displayName = value; Notify(); }
    }

    private string? _iconPath;
    public string? IconPath
    {
        get => _iconPath;
        set { _iconPath = value; Notify(); }
    }

    /// <summary>
    /// A plain field with no change notification; bindings never see it, so it can only serve as a
    /// flag read in code.
    /// </summary>
    public bool IconRequested;

    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set { _isChecked = value; Notify(); }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; Notify(); }
    }

    /// <summary>
    /// Only IsSelected changes here, which raises PropertyChanged so a bound highlight updates.
    /// </summary>
    public void SetSelected(bool selected) => IsSelected = selected;

    /// <summary>
    /// Left empty: selection is drawn from IsSelected, not from WPF keyboard focus.
    /// </summary>
    public void FocusItem()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so each setter raises its own name
    /// without a string literal.
    /// </summary>
    private void Notify([CallerMemberName] string p = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}

/// <summary>A summary line shown at the end of each wizard step.</summary>
public sealed class AddGameResultRow
{
    public string Message { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public bool IsProblem { get; init; }
}
