namespace SybeTix.Processes;

/// <summary>
/// A single answer to "is this the same game" for the services that need to decide it.
/// </summary>
public static class GameIdentityRule
{
    /// <summary>
    /// The same instance always counts. After that, a matching positive WhId, then a matching
    /// positive DbId. Last, a matching store and game id, compared without case.
    /// </summary>
    public static bool Same(bool sameInstance, Ids a, Ids b)
    {
        // The checks run strongest first, and the first one that matches decides the result.
        if (sameInstance) return true;
        // Zero or negative ids mean no id, so two entries that both lack a WhId are not treated as
        // the same game.
        if (a.WhId > 0 && a.WhId == b.WhId) return true;
        if (a.DbId > 0 && a.DbId == b.DbId) return true;
        // Only a's fields are checked for empty. If a has values, a null or different Store or
        // GameId on b compares unequal.
        return !string.IsNullOrEmpty(a.Store) && !string.IsNullOrEmpty(a.GameId)
            && a.Store.Equals(b.Store, StringComparison.OrdinalIgnoreCase)
            && a.GameId.Equals(b.GameId, StringComparison.OrdinalIgnoreCase);
    }

    public readonly record struct Ids(int WhId, int DbId, string Store, string GameId);
}
