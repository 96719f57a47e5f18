#nullable enable
using System.ComponentModel;

namespace SybeTix.Controls;

/// <summary>
/// One entry of the achievements list as the overlay's template shows it. Text fields left null
/// hide their line; only IsSelected changes after the row is built.
/// </summary>
public sealed class AchievementRow : INotifyPropertyChanged
{
    private bool _isSelected;

    public string AchievementId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? DateText { get; init; }
    public string? PointsText { get; init; }
    public string? RarityText { get; init; }
    public string? ProgressText { get; init; }
    public double ProgressFraction { get; init; }
    public string? ThumbUrl { get; init; }
    public bool IsLocked { get; init; }
    public bool IsMasked { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
