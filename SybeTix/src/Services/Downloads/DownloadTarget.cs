using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.Downloads;

/// <summary>
/// What a downloader can find and fetch: the owning account's
/// <see cref="StoreProvider"/>, the provider's own identifier for the game,
/// and the store-side product id when one is known.
/// </summary>
/// <remarks>
/// <see cref="ProductId"/> is null for a game with no store-side product id.
/// </remarks>
public sealed record DownloadTarget(StoreProvider Provider, string Key, string? ProductId)
{
    /// <summary>
    /// Builds the target for an owned game.
    /// </summary>
    public static DownloadTarget For(OwnedGame owned) => new(owned.Provider, owned.ProviderGameId, owned.StoreProductId);
}
