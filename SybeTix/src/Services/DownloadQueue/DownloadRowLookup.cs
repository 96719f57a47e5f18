using System;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Services.DownloadQueue;

/// <summary>
/// Every question the download queue puts to the library about one row, answered in
/// the one order every caller wants: the package family first, because an Xbox game
/// has up to three rows that share one product id, and only a family names exactly one
/// install location row. Steam and GOG rows carry the store id only, so they are found
/// by it. An Xbox product id alone settles nothing and never enters a search.
/// </summary>
/// <remarks>
/// Installed is not collection membership: an Xbox game that is only on the account
/// has an owned row and no installed one, and no caller of this class treats those two
/// facts as the same.
/// </remarks>
public static class DownloadRowLookup
{
    /// <summary>One decision per (provider, id, family), shared with Play and Reveal.</summary>
    public static DownloadRowIdentity IdentityOf(DownloadQueueRow row)
        => DownloadRowIdentityRule.For(row.Provider, row.ProviderGameId,
            row.PackageFamilyId ?? PackageFamilyProbe(row.Provider, row.ProviderGameId));

    /// <summary>
    /// The installed library row a download row refers to, or null when there is none.
    /// For Xbox that is only ever a match by family: a bare product id names every
    /// MSIX row of the same product too, and one of those is not what was installed.
    /// </summary>
    public static Game? GameFor(DownloadQueueRow row)
    {
        // The family is tried first; on a miss a Steam or GOG row falls back to its store id,
        // while an Xbox row has a null GameId and gets null.
        DownloadRowIdentity id = IdentityOf(row);
        if (id.PackageFamilyId is not null)
        {
            Game? byFamily = DatabaseHelper.FindGameByPackageFamily(id.PackageFamilyId);
            if (byFamily is not null) return byFamily;
        }
        return id.GameId is null ? null
            : DatabaseHelper.FindGameByStoreKey(row.Provider, id.GameId);
    }

    /// <summary>
    /// The owned row behind a download row. For Xbox it is completed from the catalog
    /// session, or built from the session when there is no owned row.
    /// </summary>
    public static OwnedGame? OwnedFor(DownloadQueueRow row)
    {
        // A provider name outside the enum yields no owned row rather than a guess.
        if (!Enum.TryParse<StoreProvider>(row.Provider, ignoreCase: true, out StoreProvider provider))
            return null;
        DownloadRowIdentity id = IdentityOf(row);
        OwnedGame? owned = null;
        try { owned = DatabaseHelper.GetOwnedGame(provider, id.OwnedKey); }
        catch { /* a missing row name is a cosmetic miss, never a reason to kill the caller */ }
        // Only Xbox rows are completed from the catalog session; others return the database row as
        // read, possibly null.
        if (provider != StoreProvider.Xbox) return owned;
        var set = XboxCatalogService.Session;
        // With no owned row, the session builds one from the product id, family and title, so an
        // account-only Xbox game can still show art.
        return owned is null
            ? set.RowFor(row.ProviderGameId, id.PackageFamilyId, row.Title, DateTime.UtcNow)
            : set.Enrich(owned, DateTime.UtcNow);
    }

    /// <summary>Is the row's game actually on this machine, as the library sees it?</summary>
    public static bool InstalledInLibrary(DownloadQueueRow row)
    {
        try
        {
            DownloadRowIdentity id = IdentityOf(row);
            // A known family decides installed status alone; the store id is not consulted as a
            // second chance.
            if (id.PackageFamilyId is not null)
                return DatabaseHelper.InstalledGameExistsByPackageFamily(id.PackageFamilyId);
            return id.GameId is not null
                && DatabaseHelper.InstalledGameExists(row.Provider, id.GameId);
        }
        catch { return false; }
    }

    /// <summary>The art chain every caller walks, as <see cref="DownloadRowArt.For"/> ranks it.</summary>
    /// <param name="cachedFile">
    /// Where a url's file would be cached, decided by the caller.
    /// </param>
    public static DownloadRowArtSet ArtFor(DownloadQueueRow row, Func<string, string?> cachedFile)
    {
        Game? game = GameFor(row);
        OwnedGame? owned = OwnedFor(row);

        // Steam rows take the winner of their own art chain when there is one.
        string? steamChain = owned?.Provider is StoreProvider.Steam
            ? SteamArtChain.Winner(owned.ProviderGameId) : null;
        DownloadRowArtSet art = DownloadRowArt.For(game?.DisplayGridPath, owned,
            steamChain, cachedFile, System.IO.File.Exists);
        LogArtSource(row, game, owned, art);
        return art;
    }

    /// <summary>Logs where a row's art comes from, once per row key.</summary>
    private static void LogArtSource(DownloadQueueRow row, Game? game,
        OwnedGame? owned, DownloadRowArtSet art)
    {
        // The set is locked only for the add, so two threads asking about the same key log once,
        // and logging itself happens outside the lock.
        lock (ArtLogged)
        {
            if (!ArtLogged.Add(row.Key)) return;
        }
        // The cover counts as installed only when the returned path equals the game's grid path,
        // since the owned tile can also return a local file.
        string source = art.LocalPath is not null && game?.DisplayGridPath == art.LocalPath
            ? "installed cover"
            : owned is not null
                ? art.HasAnything
                    ? art.LocalPath is null ? "owned row, fetching" : "owned row, already cached"
                    : "none (the owned row carries no art url)"
                : "none (no owned row and nothing in the catalog session)";
        Logger.Instance.Log($"[DownloadQueue] art for '{row.Title}' ({row.Provider} {row.ProviderGameId}): {source}");
    }

    /// <summary>Lets the next art lookup for this key log its source again.</summary>
    public static void ForgetArtLog(string key)
    {
        lock (ArtLogged)
        {
            ArtLogged.Remove(key);
        }
    }

    /// <summary>
    /// Finds the package family of an Xbox row that carries none, from the install
    /// progress service by product first and by package second. Other stores get null.
    /// </summary>
    public static Func<string, string, string?> PackageFamilyProbe { get; set; } = (provider, providerGameId) =>
        string.Equals(provider, "Xbox", StringComparison.OrdinalIgnoreCase)
            ? XboxInstallProgressService.ForProduct(providerGameId)?.PackageFamilyName
              ?? XboxInstallProgressService.ForPackage(providerGameId)?.PackageFamilyName
            : null;

    /// <summary>
    /// Keys compare case-insensitively, so row keys differing only in case share one log entry.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ArtLogged
        = new(StringComparer.OrdinalIgnoreCase);
}
