using System;
using System.Collections.Generic;
using System.Linq;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam;

// Picking the Steam account a game is installed under from the machine's list
// of Steam login users. The account picked becomes the manifest's LastOwner.
// Pure: no paths, no registry.
public static class SteamLoginUsers
{
    // The account that most recently logged in on this machine: the recorded
    // MostRecent flag when Steam set one, else the greatest Timestamp, else the
    // only account there is. Null when none can be picked.
    public static string? PickAccount(IReadOnlyDictionary<string, VdfNode> users)
    {
        if (users.Count == 0)
        {
            return null;
        }
        // Any MostRecent "1" wins before timestamps are looked at. If several accounts carry it,
        // dictionary order decides.
        foreach (var (id, node) in users)
        {
            if (node.String("MostRecent") == "1")
            {
                return id;
            }
        }
        string? best = null;
        long bestStamp = long.MinValue;
        foreach (var (id, node) in users)
        {
            // An unparsable or missing Timestamp is skipped. With equal stamps the first one seen
            // is kept, since the comparison is strict.
            if (long.TryParse(node.String("Timestamp"), out var stamp) && stamp > bestStamp)
            {
                bestStamp = stamp;
                best = id;
            }
        }
        if (best is not null)
        {
            return best;
        }
        // Used when no account has a usable stamp; with several accounts and none usable the
        // result is null.
        return users.Count == 1 ? users.Keys.First() : null;
    }
}
