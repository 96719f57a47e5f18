using System.Text.Json.Serialization;
using SybeTix.Data;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Util;

namespace SybeTix.Models;

/// <summary>
/// Represents an application (launcher or system tool) in the library.
/// </summary>
public class App : ILibraryItem
{
    public int Id { get; set; }
    public string? AppType { get; set; } 
    public string? LaunchKind { get; set; } 
    public string? Title { get; set; }
    /// <summary>
    /// When set, <see cref="DisplayTitle"/> resolves this key through LocalizationManager instead of <see cref="Title"/>.
    /// </summary>
    public string? TitleKey { get; set; }
    public string? LaunchTarget { get; set; }
    public string? Arguments { get; set; }
    /// <summary>
    /// Icon path; used for the tile image when <see cref="TileImagePath"/> is empty.
    /// </summary>
    public string? IconPath { get; set; }
    public string? TileImagePath { get; set; } 
    public bool LaunchOnStartup { get; set; } 
    public string? ExtraData { get; set; } 
    public bool IsBuiltIn { get; set; }
    public int SortOrder { get; set; }
    public long? LastLaunched { get; set; } 
    /// <summary>
    /// Unix timestamp (seconds UTC) — same contract as <c>Game.DateAdded</c>.
    /// </summary>
    public long? DateAdded { get; set; }
    /// <summary>
    /// Whether launching this app counts it into the RECENT row.
    /// </summary>
    public bool CountsAsRecent { get; set; }
    [JsonIgnore]
    public string DisplayTitle =>
        string.IsNullOrEmpty(TitleKey) ? Title : LocalizationManager.GetString(TitleKey) ?? Title;
    [JsonIgnore]
    public string? TileImage => AppPaths.ResolveImagePath(
        string.IsNullOrEmpty(TileImagePath) ? IconPath : TileImagePath);
    [JsonIgnore]
    public DateTime? LastActivity => LastLaunched.HasValue
        ? DateTimeOffset.FromUnixTimeSeconds(LastLaunched.Value).LocalDateTime
        : null;
    /// <summary>
    /// Explicit implementation: the public DateAdded stays in its stored seconds form, while
    /// library sorting sees a local DateTime.
    /// </summary>
    DateTime? ILibraryItem.DateAdded => DateAdded.HasValue
        ? DateTimeOffset.FromUnixTimeSeconds(DateAdded.Value).LocalDateTime
        : null;
    [JsonIgnore]
    public bool IsApp => true;
}
