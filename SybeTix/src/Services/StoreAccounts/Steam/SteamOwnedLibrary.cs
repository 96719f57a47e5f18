using System.Collections.Generic;

namespace SybeTix.Services.StoreAccounts.Steam;

// A title on the signed-in account's own library.
public sealed record SteamOwnedTitle(
    long AppId,
    string Name,
    int PlaytimeMinutes,
    int? PlaytimeWindowsMinutes,
    long? LastPlayed,
    string? IconUrl,
    bool HasStats,
    string? InstallDir = null);

// The owned library as answered. Filtered is the count of entries left out
// of Games.
public sealed record SteamOwnedPayload(
    bool Linked,
    string? Visibility,
    long FetchedAt,
    bool Stale,
    int Filtered,
    IReadOnlyList<SteamOwnedTitle> Games);
