namespace SybeTix.Models;

/// <summary>
/// One card of the home announcement strip (HOME-2).
/// </summary>
public class AnnouncementCard
{
    /// <summary>Stable identity; the key the dismissals are remembered under.</summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>Ordering only — higher sorts first. Never decides what shows.</summary>
    public int Priority { get; init; }

    /// <summary>Text shown on the card.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Image shown on the card.</summary>
    public string ImageSource { get; init; } = string.Empty;

    /// <summary>What a dismissal applies to.</summary>
    public DismissScope DismissScope { get; init; }

    /// <summary>Owns the click.</summary>
    public Action? Activate { get; init; }
}
