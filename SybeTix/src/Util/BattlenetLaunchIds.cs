using System;
using System.Collections.Generic;

namespace SybeTix.Util
{
    /// <summary>
    /// Translates canonical Battle.net product codes (stored lowercased, e.g. "wow",
    /// "s2") to the codes Battle.net's launcher actually understands (e.g. "WoW", "S2"). They differ
    /// in case for most games and outright for some (e.g. "pinta" -> "PNTA").
    /// <para>
    /// Passing the lowercase code straight to BattleNet.exe just opens the client instead of starting
    /// the game.
    /// </para>
    /// </summary>
    public static class BattlenetLaunchIds
    {
        // InternalName => launch code.
        private static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["wow"] = "WoW", ["diablo3"] = "D3", ["s2"] = "S2", ["s1"] = "S1", ["hs_beta"] = "WTCG",
            ["heroes"] = "Hero", ["prometheus"] = "Pro", ["viper"] = "VIPR", ["odin"] = "ODIN",
            ["w3"] = "W3", ["lazarus"] = "LAZR", ["zeus"] = "ZEUS", ["wlby"] = "WLBY", ["osi"] = "OSI",
            ["rtro"] = "RTRO", ["fore"] = "FORE", ["anbs"] = "ANBS", ["auks"] = "AUKS", ["fen"] = "Fen",
            ["fenris"] = "Fen", ["d1"] = "D1", ["w1r"] = "W1R", ["w2r"] = "W2R", ["w1"] = "W1",
            ["w2"] = "W2", ["gryphon"] = "GRY", ["aris"] = "ARIS", ["scorpio"] = "SCOR",
            ["arkansas"] = "ARK", ["libra"] = "LBRA", ["pinta"] = "PNTA", ["aqua"] = "AQUA"
        };

        /// <summary>
        /// The code to hand BattleNet.exe for <paramref name="uid"/>. Known product
        /// codes are canonicalised; anything else is upper-cased.
        /// </summary>
        public static string ResolveLaunchId(string uid)
        {
            // Null, empty and whitespace codes come back unchanged rather than upper-cased.
            if (string.IsNullOrWhiteSpace(uid))
                return uid;
            // The map ignores case, so "WOW" and "wow" both give "WoW"; unknown codes are
            // upper-cased, e.g. "abcd" becomes "ABCD".
            return Map.TryGetValue(uid, out string canonical) ? canonical : uid.ToUpperInvariant();
        }
    }
}
