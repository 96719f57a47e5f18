/*
 * Turns a group's stored rule JSON into a game filter and tells whether that rule covers an owned
 * library. BuildPredicate and TryGetOwnedScope check the same keys in the same order (hidden,
 * type, flag, then store), so the first key present decides and any later key is ignored. Apply
 * wraps BuildPredicate as a filter over a sequence. A blank, unrecognized or unparsable rule
 * matches no game.
 */
using SybeTix.Models;
using SybeTix.Services.StoreAccounts;

namespace SybeTix.Services;

/// <summary>Evaluates a game group's rule JSON: the special permanent rules and the
/// store rules.</summary>
public static class GroupRuleEvaluator
{
    /// <summary>
    /// The delegates capture only values already read from the document, such as the store string,
    /// never the document itself, so they stay usable after the using block disposes it.
    /// </summary>
    public static System.Func<Game, bool> BuildPredicate(string ruleJson)
    {
        if (string.IsNullOrWhiteSpace(ruleJson))
        {
            return _ => false;
        }

        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(ruleJson);
            System.Text.Json.JsonElement root = doc.RootElement;

            if (root.TryGetProperty("hidden", out System.Text.Json.JsonElement hiddenEl))
            {
                // {"hidden":true} selects only hidden games, while any other value, false
                // included, selects none; every other rule below leaves hidden games out.
                return hiddenEl.ValueKind == System.Text.Json.JsonValueKind.True
                    ? new System.Func<Game, bool>(g => g.IsHidden)
                    : _ => false;
            }
            if (root.TryGetProperty("type", out System.Text.Json.JsonElement typeEl))
            {
                // GetString throws when "type" is not a JSON string or null, and the catch below
                // turns that into no membership.
                return typeEl.GetString() == "all"
                    ? new System.Func<Game, bool>(g => !g.IsHidden)
                    : _ => false;
            }
            // Flag rules: computed membership, not a property comparison.
            if (root.TryGetProperty("flag", out System.Text.Json.JsonElement flagEl))
            {
                return flagEl.GetString() == "smartprofile"
                    ? new System.Func<Game, bool>(g => !g.IsHidden && g.IsAutoPilotPlus)
                    : _ => false;
            }

            // Store rules ({"store":"xbox"|...}): membership is the library source.
            if (root.TryGetProperty("store", out System.Text.Json.JsonElement storeEl))
            {
                string storeVal = storeEl.GetString();
                // The comparison ignores case, so {"store":"Xbox"} matches a LibrarySource of
                // "xbox"; a JSON null value matches nothing.
                return storeVal != null
                    ? new System.Func<Game, bool>(g => !g.IsHidden
                        && string.Equals(g.LibrarySource, storeVal, System.StringComparison.OrdinalIgnoreCase))
                    : _ => false;
            }

            return _ => false;
        }
        catch
        {
            return _ => false; // Never crash on a malformed rule; treat as no membership.
        }
    }

    /// <summary>True when the rule scopes to an owned library: a store rule, which sets
    /// <paramref name="provider"/>, or the all-games rule, which leaves it null.</summary>
    public static bool TryGetOwnedScope(string ruleJson, out StoreProvider? provider)
    {
        provider = null;
        if (string.IsNullOrWhiteSpace(ruleJson))
        {
            return false;
        }
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(ruleJson);
            System.Text.Json.JsonElement root = doc.RootElement;
            // Hidden and flag rules are never an owned scope, even if they also carry a store key,
            // because they are checked before it.
            if (root.TryGetProperty("hidden", out _))
            {
                return false;
            }
            if (root.TryGetProperty("type", out System.Text.Json.JsonElement typeEl))
            {
                return typeEl.GetString() == "all";
            }
            if (root.TryGetProperty("flag", out _))
            {
                return false;
            }
            // The store name is parsed ignoring case; an unknown name returns false and leaves
            // provider null.
            if (root.TryGetProperty("store", out System.Text.Json.JsonElement storeEl)
                && System.Enum.TryParse(storeEl.GetString(), true, out StoreProvider parsed))
            {
                provider = parsed;
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Filters a sequence by a group's rule.</summary>
    public static System.Collections.Generic.IEnumerable<Game> Apply(
        string ruleJson, System.Collections.Generic.IEnumerable<Game> games)
    {
        if (games == null)
        {
            return System.Linq.Enumerable.Empty<Game>();
        }
        // The rule is parsed once here, but Where is deferred, so games are filtered only when the
        // result is enumerated.
        return System.Linq.Enumerable.Where(games, BuildPredicate(ruleJson));
    }
}
