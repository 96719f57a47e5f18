/*
 * Chooses the identifier that keys a game in its store: Xbox entries use the package family id and
 * Steam entries the game id, with the source matched ignoring case. Any other source, or a blank
 * id for its store, returns false with an empty key and provider left at Xbox, so callers must
 * check the result rather than the provider.
 */
namespace SybeTix.Services.StoreAccounts;

public static class StoreKeyRule
{
    public static bool TryGetKey(string? librarySource, string? packageFamilyId, string? gameId, out StoreProvider provider, out string key)
    {
        provider = StoreProvider.Xbox;
        key = string.Empty;

        if (string.Equals(librarySource, "Xbox", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(packageFamilyId))
        {
            provider = StoreProvider.Xbox;
            key = packageFamilyId;
            return true;
        }

        if (string.Equals(librarySource, "Steam", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(gameId))
        {
            provider = StoreProvider.Steam;
            key = gameId;
            return true;
        }

        return false;
    }
}
