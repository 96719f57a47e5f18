namespace SybeTix.Services;
/// <summary>A game's cached overview metadata.</summary>
/// <param name="ProviderGameId">The provider's id for the game.</param>
/// <param name="Text">The metadata itself.</param>
public sealed record OwnedMetadataRecord(
    string Provider,
    string ProviderGameId,
    int WhId,
    long IgdbId,
    GameMetadataText Text,
    long FetchedAt)
{
    /// <summary>
    /// True when the record carries any text.
    /// </summary>
    public bool HasText => Text?.HasAny == true;

    /// <summary>
    /// True when the record carries text but lacks a description or an IGDB id.
    /// </summary>
    public bool IsIncomplete => HasText
        && (!GameMetadataText.HasValue(Text!.Description) || IgdbId <= 0);
}

/// <summary>
/// Whether to refresh one game's metadata, whether to check the server for it, and why.
/// </summary>
public readonly record struct OwnedMetadataRefresh(bool Ask, bool CheckServer, string? Reason)
{
    /// <summary>
    /// No refresh asked, no server check, and no reason.
    /// </summary>
    public static OwnedMetadataRefresh None => new(Ask: false, CheckServer: false, Reason: null);
}
