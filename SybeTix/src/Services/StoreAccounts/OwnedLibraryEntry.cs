using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// One configured provider catalog title for the Library, including titles with no matching local
/// install row.
/// </summary>
public sealed class OwnedLibraryEntry
{
   public OwnedLibraryEntry(OwnedGame owned) => Owned = owned;

   /// <summary>The catalog identity.</summary>
   public OwnedGame Owned { get; internal set; }

   /// <summary>The marker key for this entry.</summary>
   public string? MarkKey { get; init; }

   /// <summary>The store provider behind this entry.</summary>
   public StoreProvider Provider => Owned.Provider;

   /// <summary>The provider game/package identity used for marking and launch.</summary>
   public string ProviderGameId => Owned.ProviderGameId;

   /// <summary>Display title, falling back to the provider id when the catalog did not provide one.</summary>
   public string Title => !string.IsNullOrWhiteSpace(Owned.Title) ? Owned.Title : Owned.ProviderGameId;

   /// <summary>
   /// The provider identity as a Game-table carrier: <c>LibrarySource</c> and
   /// <c>PackageFamilyId</c> are the same columns the indexed rows keep, so a card row gets the
   /// same identity key and reconciles through the one shared rule.
   /// </summary>
   public SybeTix.Models.Game ToStoreIdentityGame() => new()
   {
      Title = Title,
      LibrarySource = Provider.ToString(),
      PackageFamilyId = ProviderGameId,
      LastPlayed = Owned.LastPlayed,
   };
}
