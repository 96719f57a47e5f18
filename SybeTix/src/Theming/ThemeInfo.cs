namespace SybeTix.Theming;

/// <summary>
/// Immutable after construction; defaults give empty strings and a Dark base.
/// </summary>
public sealed class ThemeInfo
{
    /// <summary>Stable identifier.</summary>
    public string Id { get; init; } = "";

    /// <summary>Name shown to the user.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>"Dark" or "Light".</summary>
    public string Base { get; init; } = "Dark";

    /// <summary>Theme author. Null when unset.</summary>
    public string Author { get; init; }

    /// <summary>Where the theme was discovered.</summary>
    public ThemeSource Source { get; init; }
}
