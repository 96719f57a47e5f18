namespace SybeTix.Services.StoreAccounts.Steam;

public sealed record SteamCatalogPlaytime(
    int? MainSeconds = null,
    int? ExtraSeconds = null,
    int? CompletionistSeconds = null,
    string? Source = null)
{
    /// <summary>
    /// Zero and negative seconds count as no data, same as null.
    /// </summary>
    public bool HasAny =>
        MainSeconds is > 0 || ExtraSeconds is > 0 || CompletionistSeconds is > 0;
}

public sealed record SteamCatalogEntry(
    long AppId,
    long? WhId = null,
    string? Title = null,
    string? PosterUrl = null,
    string? HeroUrl = null,
    string? LogoUrl = null,
    string? Synopsis = null,
    string? Genres = null,
    string? Developer = null,
    string? Publisher = null,
    string? ReleaseDate = null,
    long? IgdbId = null,
    SteamCatalogPlaytime? Playtime = null,
    long? SizeOnDiskBytes = null)
{
    /// <summary>
    /// Any one of developer, publisher or release date is enough; whitespace-only text counts as
    /// missing.
    /// </summary>
    public bool HasCredits =>
        !string.IsNullOrWhiteSpace(Developer) ||
        !string.IsNullOrWhiteSpace(Publisher) ||
        !string.IsNullOrWhiteSpace(ReleaseDate);

    public bool HasSynopsis => !string.IsNullOrWhiteSpace(Synopsis);
    public bool HasPoster => !string.IsNullOrWhiteSpace(PosterUrl);
    public bool HasHero => !string.IsNullOrWhiteSpace(HeroUrl);
}

/// <summary>
/// What a credit-catalog batch completion reports: how many rows were applied,
/// how many ids the server answered about as not-known, and whether the
/// network was held off.
/// </summary>
public readonly record struct SteamCatalogBatchOutcome(int Rows, int Absent, bool HeldOff);

/// <summary>
/// The two readings a batch outcome feeds: a change notification carries
/// rows; attempted marking carries rows, the absent replies or a held-off
/// network.
/// </summary>
public static class SteamCatalogSignal
{
    /// <summary>
    /// Only applied rows count as a change; absent ids alone raise no notification.
    /// </summary>
    public static bool Changed(SteamCatalogBatchOutcome outcome) => outcome.Rows > 0;
    /// <summary>
    /// Absent replies and a held-off network count as answered even with no rows, so those ids are
    /// still marked attempted.
    /// </summary>
    public static bool Answered(SteamCatalogBatchOutcome outcome) =>
        outcome.Rows > 0 || outcome.Absent > 0 || outcome.HeldOff;
}
