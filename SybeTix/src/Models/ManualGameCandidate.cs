namespace SybeTix.Models;

/// <summary>
/// One row in the manual-add candidate list. This value represents the stable UI identity and also
/// carries the launch-specific metadata the scanner already discovered, such as Store launch URLs.
/// </summary>
public sealed record ManualGameCandidate
{
    /// <summary>
    /// Shown in the list only. Rows are identified by ExePath and Arguments, not by this name.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Canonical Launcher import form. Store games are identified by their AUMID/launch URI when the
    /// display name is not stable.
    /// </summary>
    public string ExePath { get; init; } = string.Empty;

    /// <summary>
    /// Empty when the target needs no arguments, for example a launch URI.
    /// </summary>
    public string Arguments { get; init; } = string.Empty;

    /// <summary>
    /// Cover-art cache key, carried through selection to registration, so icons are looked up by this
    /// key rather than by the row's position in the candidate list.
    /// </summary>
    public string IconCacheKey { get; init; } = string.Empty;
}
