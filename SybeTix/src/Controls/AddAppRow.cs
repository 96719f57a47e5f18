/*
 * Holds one import candidate: init-only properties fix its launch details, while DisplayName,
 * IconPath, IsChecked and IsSelected raise PropertyChanged through Notify so bound views update.
 * Navigation changes selection only through SetSelected.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using SybeTix.Interface;
using SybeTix.Services;

namespace SybeTix.Controls;

/// <summary>A candidate row in the Library Add-page import list.</summary>
public sealed class AddAppRow : INavigableItem, INotifyPropertyChanged
{
    private string _displayName = string.Empty;
    private string _iconPath;
    /// <summary>
    /// Plain public field, so setting it raises no PropertyChanged.
    /// </summary>
    public bool IconRequested;           // not bindable
    private bool _isChecked;
    private bool _isSelected;

    public InstalledAppsService.InstalledAppInfo Info { get; init; }
    /// <summary>
    /// Unless set at creation, a row describes a user executable launched as an exe.
    /// </summary>
    public string AppType { get; init; } = "user_exe";
    public string LaunchKind { get; init; } = "exe";
    public string LaunchTarget { get; init; } = string.Empty;
    public string Arguments { get; init; }
    public bool IsPinned { get; init; }

    public string DisplayName
    {
        get => _displayName;
        // Raises PropertyChanged on every set, even when the value is unchanged.
        set { _displayName = value; Notify(); }
    }

    public string Secondary { get; init; } = string.Empty;

    public string IconPath
    {
        get => _iconPath;
        set { _iconPath = value; Notify(); }
    }

    public bool IsChecked
    {
        get => _isChecked;
        set { _isChecked = value; Notify(); }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; Notify(); }
    }

    // INavigableItem — no focus chrome on this page
    public void SetSelected(bool selected) => IsSelected = selected;
    /// <summary>
    /// Does nothing, so navigation changes only the IsSelected flag.
    /// </summary>
    public void FocusItem() { }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills p with the calling property's name, e.g. "IsChecked" when set from
    /// IsChecked.
    /// </summary>
    private void Notify([CallerMemberName] string p = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
