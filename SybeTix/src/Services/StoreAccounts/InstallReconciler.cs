using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;
using SybeTix.ZDCard;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// Joins the local games table with each connected store's owned identities, writing the installed
/// game id on every pairing. Any change triggers one complete re-join, newest request coalesced.
/// </summary>
public static class InstallReconciler
{
   private const string Tag = "[InstallReconciler]";

   /// <summary>
   /// Gate guards _running, _rerun and _rerunReasons; only one RunLoop exists at a time.
   /// </summary>
   private static readonly object Gate = new();
   private static bool _running;
   private static bool _rerun;
   private static readonly List<string> _rerunReasons = new();

   /// <summary>
   /// Card detection, for callers that may run before the card service has ever been started: the
   /// reconciler must see the card state it knows, not its "unknown" default.
   /// </summary>
   public static Func<Task>? EnsureCardsKnownAsync;

   /// <summary>Fires when a reconcile has finished, games changed or not.</summary>
   public static event Action? Completed;

   /// <summary>
   /// A sweep that left card rows alone because the card state was unknown owes one more pass once
   /// the state is known. Cleared by the pass that follows.
   /// </summary>
   private static bool _leftRowsAlone;

   /// <summary>Whether the card enumeration before a sweep has been attempted.</summary>
   private static bool _cardsEnumerated;

   /// <summary>
   /// Queue one reconcile. Safe from any thread, cheap to call spuriously: the worst case is a second
   /// identical sweep. Reasons are logged, not branched on.
   /// </summary>
   public static void Request(string reason)
   {
      lock (Gate)
      {
         if (_running)
         {
            if (!_rerun) Logger.Instance.Log($"[InstallReconciler] requested ({reason}) while running; one follow-up run queued");
            // Requests that arrive while running collapse into one follow-up pass, with their
            // distinct reasons joined by '+'.
            _rerun = true;
            if (!_rerunReasons.Contains(reason)) _rerunReasons.Add(reason);
            return;
         }
         _running = true;
      }
      // The sweep does database and package work, so it runs off the caller's thread.
      Task.Run(() => RunLoop(reason));
   }

   private static void RunLoop(string reason)
   {
      while (true)
      {
         try
         {
            // A failing pass is logged and the loop still checks for a queued rerun, so _running
            // is always reset.
            RunOnce(reason);
         }
         catch (Exception ex)
         {
            Logger.Instance.LogError($"{Tag} run failed ({reason}): {ex.Message}");
         }

         lock (Gate)
         {
            // The flag is cleared under the same lock that Request sets it under, so a request can
            // never slip between the check and the exit.
            if (!_rerun)
            {
               _running = false;
               return;
            }
            _rerun = false;
            reason = string.Join("+", _rerunReasons);
            _rerunReasons.Clear();
         }
      }
   }

   /// <summary>
   /// App start: re-run the pass when the card state later transitions to known, so a sweep that ran
   /// before the first enumeration compares against real card facts.
   /// </summary>
   public static void Start()
   {
      // Unsubscribing first keeps a repeated Start from attaching the handler twice.
      SDCardState.BecameKnown -= OnCardsBecameKnown;
      SDCardState.BecameKnown += OnCardsBecameKnown;
   }

   private static void OnCardsBecameKnown()
   {
      // Only a sweep that left rows alone earns a rerun when the cards become known; otherwise the
      // event is ignored.
      if (!_leftRowsAlone) return;
      _leftRowsAlone = false;
      Request("cards known");
   }

   private static void RunOnce(string reason)
   {
      // The card state must be known before the sweep looks at it; enumerate first when nothing has.
      EnsureCardsKnown();
      XboxInstalledTitleRow.EnsureInstalled();
      var rows = DatabaseHelper.GetInstalledStoreKeyRows();
      var insertedCards = SDCardState.Snapshot();
      // The snapshot and the known flag are read once so every store in this pass judges against
      // the same card facts.
      var cardsKnown = SDCardState.IsKnown;
      var runUtc = DateTime.UtcNow;

      // Xbox installs whose card left and whose package is not registered on this device have nothing
      // left to launch: they are cleared. A registered package is an install regardless.
      var cleared = InstallMatching.XboxCardRowsNotRegistered(
         rows, insertedCards, cardsKnown, IsPackageFamilyRegistered, out var registrationUnknown);
      if (cleared.Count > 0)
      {
         var goneIds = cleared.Select(r => r.DbId).ToHashSet();
         // Cleared rows are taken out before matching so no store pairs an identity with a row
         // that was just cleared.
         rows = rows.Where(r => !goneIds.Contains(r.DbId)).ToList();
         ClearGoneCardGames(cleared);
      }

      // Rows whose package registration could not be checked are described as kept, not as
      // still registered.
      var keepThisPass = registrationUnknown.Select(r => r.DbId).ToHashSet();
      foreach (var store in Enum.GetValues<StoreProvider>())
      {
         var matches = InstallMatching.BuildMatches(
            store, rows, insertedCards, cardsKnown,
            out var duplicates, out var onRemovedCard,
            out var removedRows, out var cardRowsLeftAlone);
         var counts = DatabaseHelper.ReconcileInstalledGameIds(store, matches);
         // Stores with no owned titles are skipped, and so is their card bookkeeping below.
         if (counts is not { Owned: not 0 }) continue;

         Logger.Instance.Log(
            $"{Tag} provider={store.ToString().ToLowerInvariant()} owned={counts.Value.Owned} installed-matched={counts.Value.Matched} " +
            $"cleared={counts.Value.Cleared} (changed={counts.Value.Changed}, installed-with-key={matches.Count}" +
            $"{(duplicates > 0 ? $", duplicate-installs={duplicates}" : "")}" +
            $"{(onRemovedCard > 0 ? $", on-removed-card={onRemovedCard}" : "")}) reason={reason}");
         if (onRemovedCard > 0) LogRemovedCardDetail(removedRows, insertedCards, runUtc, keepThisPass);
         if (cardRowsLeftAlone > 0)
         {
            // Set from a worker thread and read when the card state becomes known; the follow-up
            // pass depends on it.
            _leftRowsAlone = true;
            Logger.Instance.Log($"{Tag} card state unknown (enumeration never ran, failed or timed out); " +
               $"left {cardRowsLeftAlone} card row(s) linked for provider={store.ToString().ToLowerInvariant()} " +
               "and will reconcile again when it is known");
         }
      }

      Completed?.Invoke();
      // Only clearing changes the library's contents; plain re-linking just raises Completed.
      if (cleared.Count > 0) GameLibraryOrchestrator.Instance.NotifyLibraryChanged();
   }

   /// <summary>
   /// Whether the device has the package registered. <c>FindPackagesForUser(string.Empty)</c> asks for
   /// the current user's packages; <c>null</c> when the check could not be made.
   /// </summary>
   private static bool? IsPackageFamilyRegistered(string pfn)
   {
      try
      {
         var manager = new Windows.Management.Deployment.PackageManager();
         // An empty user id means the current user; any match counts the family as registered.
         return manager.FindPackagesForUser(string.Empty, pfn).Any();
      }
      catch (Exception ex)
      {
         // Logged once per session.
         if (!_registrationErrorLogged)
         {
            _registrationErrorLogged = true;
            Logger.Instance.LogError($"{Tag} FindPackagesForUser failed ({ex.GetType().Name} hr=0x{ex.HResult:X8}: {ex.Message}); " +
                                     "Xbox games on a removed card stay installed (logged once)");
         }
         // Null keeps every Xbox card row, because a failed check is never treated as "not
         // registered".
         return null;
      }
   }

   private static bool _registrationErrorLogged;

   private static void ClearGoneCardGames(List<InstalledRow> rows)
   {
      // Titles are read before the rows are cleared, because the log lines and manifest entries
      // need them afterwards.
      var titles = DatabaseHelper.GetCardDiagnostics(rows.Select(r => r.DbId).ToList())
         .ToDictionary(d => d.DbId, d => d.Title);
      DatabaseHelper.ClearUninstalledCardGames(rows.Select(r => r.DbId).ToList());
      foreach (var r in rows)
      {
         titles.TryGetValue(r.DbId, out var title);
         Logger.Instance.Log($"[CardGames] '{title ?? $"dbId={r.DbId}"}' store=xbox cardId={r.CardId} " +
                             "source=reconciler (card out: pfn not registered, cleared)");
      }

      // Remove the cleared games from the card manifests as well.
      var entries = rows.Select(r => (CardId: r.CardId ?? string.Empty, r.GameId ?? string.Empty,
         Store: r.LibrarySource ?? "Xbox", Title: titles.TryGetValue(r.DbId, out var t) && t is not null
            ? t : r.GameId ?? r.PackageFamilyId ?? "?")).ToList();
      // Manifest removal runs in the background; the database clear above has already happened.
      _ = Task.Run(() => GameScanner.RemoveFromCardManifests(entries, true));
   }

   private static void EnsureCardsKnown()
   {
      // Enumeration is attempted at most once per session, even when it fails, so a missing card
      // service cannot stall every pass.
      if (_cardsEnumerated || SDCardState.IsKnown || EnsureCardsKnownAsync is null) return;
      _cardsEnumerated = true;
      try
      {
         // Blocks this worker thread until detection finishes, so the snapshot read next reflects
         // it.
         EnsureCardsKnownAsync().GetAwaiter().GetResult();
         Logger.Instance.Log($"{Tag} card detection had not run yet; enumerated first, inserted=" +
                             Describe(SDCardState.Snapshot()));
      }
      catch (Exception ex)
      {
         Logger.Instance.LogError($"{Tag} could not enumerate cards before reconciling: {ex.Message}");
      }
   }

   private static void LogRemovedCardDetail(List<InstalledRow> rows, IReadOnlySet<string> insertedCards,
      DateTime runUtc, IReadOnlySet<int> registrationUnknown)
   {
      // This is only logging; an error here must not abort the reconcile.
      try
      {
         var details = DatabaseHelper.GetCardDiagnostics(rows.Select(r => r.DbId).ToList())
            .ToDictionary(d => d.DbId);
         foreach (var row in rows)
         {
            details.TryGetValue(row.DbId, out var d);
            // An Xbox row with a package family whose check ran was kept because it is still registered.
            var stillRegistered = string.Equals(row.LibrarySource, "Xbox", StringComparison.OrdinalIgnoreCase) &&
                                  !string.IsNullOrWhiteSpace(row.PackageFamilyId) &&
                                  !registrationUnknown.Contains(row.DbId);
            Logger.Instance.Log($"[CardGames] '{d.Title ?? $"dbId={row.DbId}"}' store={(row.LibrarySource ?? "?").ToLowerInvariant()} " +
                                $"cardId={row.CardId} source=reconciler " +
                                (stillRegistered
                                   ? "(card out: pfn still registered, kept)"
                                   : "(card out: kept installed, not cleared)"));
         }
         var lines = rows.Select(row =>
         {
            details.TryGetValue(row.DbId, out var d);
            return $"dbId={row.DbId} '{d.Title ?? "?"}' card={row.CardId ?? "(none)"} " +
                   $"installedDevice={d.InstalledDeviceId} path={d.InstalledPath ?? "?"}";
         });
         Logger.Instance.Log(
            $"{Tag} on-removed-card detail: inserted={Describe(insertedCards)} " +
            $"(cards known at {SDCardState.LastUpdatedUtc?.ToString("HH:mm:ss.fff") ?? "never"}, {SDCardState.UpdateCount} update(s); " +
            $"run at {runUtc:HH:mm:ss.fff}) | {string.Join(" | ", lines)}");
      }
      catch (Exception ex)
      {
         Logger.Instance.LogError($"{Tag} could not describe the skipped rows: {ex.Message}");
      }
   }

   private static string Describe(IReadOnlySet<string> cards) =>
      cards.Count > 0 ? string.Join(",", cards) : "(none)";
}
