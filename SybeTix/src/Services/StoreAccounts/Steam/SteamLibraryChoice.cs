namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// The registered Steam libraries and the library path chosen last.
/// </summary>
public sealed record SteamLibraryChoice(IReadOnlyList<SteamLibraryTarget> Libraries, string? LastPath);
