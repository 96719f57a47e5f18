/*
 * Stateless helpers for showing Game Pass entries beside owned games: sorting, matching against
 * owned rows, log and label text, and conversion to an OwnedGame. Callers supply the ownership
 * lookups and the optional catalog session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Services.StoreAccounts.GamePass
{
    public static class GamePassLibrary
    {
        /// <summary>
        /// Drops null entries, puts leaving-soon entries first, then sorts by title (a null title
        /// counts as empty) and finally by input position. Example: B, A, C(leaving) becomes C, A,
        /// B.
        /// </summary>
        public static List<GamePassEntry> Order(IEnumerable<GamePassEntry> entries,
                                                IComparer<string> titleComparer = null)
        {
            var cmp = titleComparer ?? StringComparer.CurrentCultureIgnoreCase;
            return entries
                .Where(e => e != null)
                .Select((e, n) => (e, n))
                .OrderBy(x => x.e.LeavingSoon ? 0 : 1)
                .ThenBy(x => x.e.Title ?? string.Empty, cmp)
                .ThenBy(x => x.n)
                .Select(x => x.e)
                .ToList();
        }

        /// <summary>
        /// The store id is tried before the title id, so an entry matching both counts as
        /// ByStoreId. Blank ids skip their lookup, so the delegates never receive them.
        /// </summary>
        public static GamePassMatch MatchOf(GamePassEntry entry,
                                            Func<string, bool> ownedHasStoreId,
                                            Func<string, bool> ownedHasTitleId)
        {
            if (entry == null) return GamePassMatch.None;
            if (!string.IsNullOrWhiteSpace(entry.StoreId) && ownedHasStoreId(entry.StoreId))
                return GamePassMatch.ByStoreId;
            if (!string.IsNullOrWhiteSpace(entry.XboxTitleId) && ownedHasTitleId(entry.XboxTitleId))
                return GamePassMatch.ByTitleId;
            return GamePassMatch.None;
        }

        /// <summary>
        /// The unmatched count is derived by subtraction: total 10 with 6 by storeId and 2 by
        /// titleId reports 2 matched nothing.
        /// </summary>
        public static string MatchLine(int total, int byStoreId, int byTitleId, int installed)
            => $"{total} products: {byStoreId} matched an owned row by storeId, {byTitleId} by xboxTitleId only, "
             + $"{total - byStoreId - byTitleId} matched nothing; {installed} already installed";

        /// <summary>
        /// Leaving soon takes priority over recently added.
        /// </summary>
        public static string MarkKeyFor(GamePassEntry entry)
        {
            if (entry == null) return null;
            if (entry.LeavingSoon) return "gamepass_leaving_soon";
            if (entry.RecentlyAdded) return "gamepass_recently_added";
            return null;
        }

        /// <summary>
        /// Example: ("All", 12) gives "All (12)".
        /// </summary>
        public static string PillText(string label, int count) => label + " (" + count + ")";

        /// <summary>
        /// The product must not be null. StoreId fills both ProviderGameId and StoreProductId. With
        /// no session, or if Enrich returns null, the unenriched seed is returned; nowUtc defaults
        /// to the current UTC time.
        /// </summary>
        public static OwnedGame AsOwned(GamePassEntry product, XboxCatalogSession session = null, DateTime? nowUtc = null)
        {
            var seed = new OwnedGame
            {
                Provider = StoreProvider.Xbox,
                ProviderGameId = product.StoreId,
                StoreProductId = product.StoreId,
                ProviderTitleId = product.XboxTitleId,
                Title = product.Title,
                PosterUrl = product.PosterUrl,
                IgdbId = product.IgdbId
            };
            return session?.Enrich(seed, nowUtc ?? DateTime.UtcNow) ?? seed;
        }
    }
}
