namespace SybeTix.Models;

/// <summary>
/// Represents a group of games organized by a rule (Platform, Genre, etc.)
/// </summary>
public class Group
{
    public int Id { get; set; }
    /// <summary>
    /// User-visible name. For system groups this is the English fallback; <see cref="NameKey"/>
    /// translates it on display.
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// Localization key resolved when the name is displayed. Set for system groups only;
    /// user-created groups carry <see cref="Name"/> directly and leave this null.
    /// </summary>
    public string? NameKey { get; set; }
    /// <summary>
    /// The rule's meaning depends on Type.
    /// </summary>
    public string? Type { get; set; } // "system", "manual", or "smart"
    /// <summary>
    /// For example, "Platform:1" means platform with id 1.
    /// </summary>
    public string? Rule { get; set; } // Filter condition (e.g. "Platform:1" or "Genre:5")
    /// <summary>
    /// All display flags default off, so a new group appears nowhere until it is enabled.
    /// </summary>
    public bool ShowAsTab { get; set; } = false;
    public int SortOrder { get; set; }
    public bool IsSystem { get; set; } = false;
    public bool ShowOnHome { get; set; } = false;
    public int HomeSortOrder { get; set; } = 0;
}
