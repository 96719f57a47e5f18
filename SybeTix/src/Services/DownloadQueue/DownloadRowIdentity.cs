using System;
using SybeTix.Data;
using SybeTix.Services.StoreAccounts;

namespace SybeTix.Services.DownloadQueue;

/// <summary>
/// The three keys one download row can be named by. Steam and GOG rows are named by
/// their store id; an Xbox row by its package family when it has one. <see cref="OwnedKey"/>
/// is the one the owned table is keyed on, and falls back to the product id.
/// </summary>
public readonly record struct DownloadRowIdentity(
    string? GameId, string? PackageFamilyId, string? OwnedKey);

/// <summary>
/// Which ids one row carries, worked out once per row.
/// </summary>
/// <remarks>
/// Xbox rows carry the package family only, every other store carries the store id only.
/// </remarks>
public static class DownloadRowIdentityRule
{
    public static DownloadRowIdentity For(string provider, string providerGameId,
        string? packageFamilyName)
    {
        // An Xbox row with a blank family keeps the product id only as the owned-table key, never
        // as a search id.
        if (string.Equals(provider, "Xbox", StringComparison.OrdinalIgnoreCase))
        {
            string? family = string.IsNullOrWhiteSpace(packageFamilyName)
                ? null : packageFamilyName;
            // Without a family, OwnedKey falls back to the product id, so an Xbox row is never
            // left with no key at all.
            return new DownloadRowIdentity(null, family, family ?? providerGameId);
        }
        // Non-Xbox rows use the store id for both the library search and the owned table.
        return new DownloadRowIdentity(providerGameId, null, providerGameId);
    }
}
