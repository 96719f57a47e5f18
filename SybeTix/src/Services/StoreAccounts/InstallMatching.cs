using System;
using System.Collections.Generic;

namespace SybeTix.Services.StoreAccounts;

/// <summary>The key columns of one <c>Game</c> row, in their database form.</summary>
/// <param name="DbId">The row's key.</param>
/// <param name="LibrarySource">The stored provider name, exactly as the column holds it (case kept).</param>
/// <param name="PackageFamilyId">The stored family/appid column.</param>
/// <param name="CardId">The mount it is installed from.</param>
/// <param name="GameId">The stored per-install id; <c>null</c> when the caller does not have it.</param>
public readonly record struct InstalledRow(
   int DbId, string LibrarySource, string PackageFamilyId, string CardId, string? GameId = null);

/// <summary>
/// Pairs owned identities with local install rows. Lives apart from the reconciler so the whole
/// match is swept over plain values, with no database and no card.
/// </summary>
public static class InstallMatching
{
   /// <summary>
   /// Builds the identity-to-row-key map from a catalog sweep. The key columns already hold the
   /// provider identity, so each one is canonicalized through the one shared rule and compared.
   /// <para>
   /// Several provider installs of one identity is routine: the lowest <c>DbId</c> keeps the match
   /// and the rest are counted.
   /// </para>
   /// </summary>
   /// <param name="provider">The store you are building for; rows of any other store are ignored.</param>
   /// <param name="installed">Every row whose key columns are populated.</param>
   /// <param name="insertedCardIds">The cards currently mounted.</param>
   /// <param name="duplicates">How many provider-matched rows lost to another on the same identity.</param>
   /// <param name="onRemovedCard">How many provider-matched rows sit on a card that is not inserted.</param>
   public static Dictionary<string, string> BuildMatches(
      StoreProvider provider,
      IEnumerable<InstalledRow> installed,
      IReadOnlySet<string> insertedCardIds,
      out int duplicates,
      out int onRemovedCard) =>
      BuildMatches(provider, installed, insertedCardIds, out duplicates, out onRemovedCard,
         out _);

   /// <summary>
   /// The same match as <see cref="BuildMatches(StoreProvider, IEnumerable{InstalledRow}, IReadOnlySet{string}, out int, out int)"/>,
   /// plus the rows on a card that was not mounted, returned instead of only counted.
   /// </summary>
   public static Dictionary<string, string> BuildMatches(
      StoreProvider provider,
      IEnumerable<InstalledRow> installed,
      IReadOnlySet<string> insertedCardIds,
      out int duplicates,
      out int onRemovedCard,
      out List<InstalledRow> onRemovedCardRows) =>
      BuildMatches(provider, installed, insertedCardIds, cardsKnown: true, out duplicates,
         out onRemovedCard, out onRemovedCardRows, out _);

   /// <summary>
   /// The same match, plus a <paramref name="cardsKnown"/> gate and a report of the rows it left alone.
   /// <para>
   /// While the card state no longer knows what is mounted, a card is judged not inserted merely
   /// because nothing answered: such rows are counted as left alone instead of as on a removed card.
   /// </para>
   /// </summary>
   public static Dictionary<string, string> BuildMatches(
      StoreProvider provider,
      IEnumerable<InstalledRow> installed,
      IReadOnlySet<string> insertedCardIds,
      bool cardsKnown,
      out int duplicates,
      out int onRemovedCard,
      out List<InstalledRow> onRemovedCardRows,
      out int cardRowsLeftAlone)
   {
      // Every out value is set before the loop, so a call with no rows returns an empty map with
      // all counts zero.
      duplicates = 0;
      onRemovedCard = 0;
      cardRowsLeftAlone = 0;
      onRemovedCardRows = new List<InstalledRow>();
      // identity -> winning DbId (the lowest one).
      var best = new Dictionary<string, int>(StringComparer.Ordinal);

      foreach (var row in installed)
      {
         // A row whose key fails the rule is not a match for this store, never a guess.
         if (!StoreKeyRule.TryGetKey(row.LibrarySource, row.PackageFamilyId, row.GameId,
               out var rowProvider, out var key) || rowProvider != provider)
            continue;

         // A row with no card id counts as inserted, so internal-storage installs always take part
         // in the match.
         var onInsertedCard = !IsOnRemovedCard(row.CardId, insertedCardIds);
         // With the card state unknown, a row on an unanswered card is only counted as left alone
         // and still competes for the match, so its link is not dropped.
         if (!onInsertedCard && !cardsKnown)
         {
            cardRowsLeftAlone++;
         }
         else if (!onInsertedCard)
         {
            onRemovedCard++;
            onRemovedCardRows.Add(row);
         }

         // A removed-card row still competes for the identity; the card check above only counts it
         // and never skips it.
         if (best.TryGetValue(key, out var currentDbId))
         {
            duplicates++;
            // Equal or higher ids lose, so the lowest DbId wins regardless of the order rows
            // arrive in. Example: ids 7, 3, 9 for one identity give 3, with duplicates=2.
            if (row.DbId >= currentDbId)
               continue;
         }

         best[key] = row.DbId;
      }

      // DbIds are written with the invariant culture so the text key never depends on the user's
      // number format.
      var matches = new Dictionary<string, string>(best.Count, StringComparer.Ordinal);
      foreach (var (key, dbId) in best)
         matches[key] = dbId.ToString(System.Globalization.CultureInfo.InvariantCulture);
      return matches;
   }

   /// <summary>
   /// Whether the row's card is not mounted. A row without a card is never on a removed card.
   /// </summary>
   public static bool IsOnRemovedCard(string? cardId, IReadOnlySet<string> insertedCardIds) =>
      !string.IsNullOrEmpty(cardId) && !insertedCardIds.Contains(cardId);

   /// <summary>
   /// The Xbox rows the reconciler should clear: on a card that is not inserted, and whose package is
   /// not registered on the device either. A registered Xbox package is an install.
   /// </summary>
   /// <param name="installed">Every row with the store key columns.</param>
   /// <param name="insertedCardIds">The cards currently mounted.</param>
   /// <param name="cardsKnown">
   /// Whether the card state reflects a real enumeration. While it does not, a card is judged not
   /// inserted merely because nothing answered, and no row may be cleared.
   /// </param>
   /// <param name="isRegistered">
   /// The device package check; <c>true</c>/<c>false</c>, or <c>null</c> when it could not be asked
   /// (cached per family).
   /// </param>
   /// <param name="checkFailed">The rows whose package check could not be asked.</param>
   public static List<InstalledRow> XboxCardRowsNotRegistered(
      IEnumerable<InstalledRow> installed,
      IReadOnlySet<string> insertedCardIds,
      bool cardsKnown,
      Func<string, bool?> isRegistered,
      out List<InstalledRow> checkFailed)
   {
      var gone = new List<InstalledRow>();
      checkFailed = new List<InstalledRow>();
      // An unknown card state can make every card look removed, so nothing is cleared until a real
      // enumeration has run.
      if (!cardsKnown)
         return gone;

      // Keys are compared ignoring case so one package family is asked about once even when rows
      // spell it differently.
      var registration = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
      foreach (var row in installed)
      {
         if (!StoreKeyRule.TryGetKey(row.LibrarySource, row.PackageFamilyId, row.GameId,
                out var rowProvider, out var key) || rowProvider != StoreProvider.Xbox)
            continue;
         if (!IsOnRemovedCard(row.CardId, insertedCardIds))
            continue;

         if (!registration.TryGetValue(key, out var registered))
            registration[key] = registered = isRegistered(key);
         switch (registered)
         {
            // A row whose check failed is reported but never cleared; only a definite "not
            // registered" clears it.
            case null:
               checkFailed.Add(row);
               break;
            case false:
               gone.Add(row);
               break;
         }
      }
      return gone;
   }
}
