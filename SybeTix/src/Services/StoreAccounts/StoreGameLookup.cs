/*
 * Resolves a library Game to its store provider and key, and from those to its owned-game row.
 * Skeleton, provisional and recent-app entries are rejected before StoreKeyRule is asked, so
 * FindOwnedGame returns null for them without a database lookup.
 */
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts;

public static class StoreGameLookup
{
    public static bool TryGetStoreKey(Game game, out StoreProvider provider, out string key)
    {
        provider = StoreProvider.Xbox;
        key = string.Empty;
        if (game == null || game.IsSkeleton || game.IsProvisional || game is RecentAppItem)
            return false;
        return StoreKeyRule.TryGetKey(game.LibrarySource, game.PackageFamilyId, game.gameId, out provider, out key);
    }

    public static OwnedGame? FindOwnedGame(Game game)
    {
        if (!TryGetStoreKey(game, out var provider, out var key)) return null;
        return DatabaseHelper.GetOwnedGame(provider, key);
    }
}
