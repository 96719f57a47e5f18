using System;
using System.Collections.Generic;
using SybeTix.Data;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// A value type, so a default instance has both paths null and From at its default; HasAnything is
/// false for it.
/// </summary>
public readonly record struct OwnedTileArtChoice(string? Url, string? LocalPath, OwnedTileArtFrom From)
{
    /// <summary>True when there is anything to fetch or decode.</summary>
    public bool HasAnything => Url != null || LocalPath != null;
}

/// <summary>
/// Picks an owned row's tile art by walking the fallback
/// tiers IN ORDER and taking the first that has something. The tiers
/// are an ORDER, not a preference set: 2 only applies when 1 has
/// nothing, 3 only when 1 and 2 have nothing.
///
/// Pure: the caller supplies the cover-file check so this stays testable
/// and does no I/O of its own.
/// </summary>
public static class OwnedTileArt
{
    /// <param name="ownedUrl">
    /// The client's synced artUrl. Trusted as given.
    /// </param>
    /// <param name="installedCoverPath">
    /// The Games-row entry's cover on disk, or null.
    /// </param>
    /// <param name="catalogUrl">
    /// The Store catalog's portrait, if an answer is held this session.
    /// </param>
    /// <param name="fileExists">
    /// Whether the cover path is really on disk, injected so this stays
    /// testable and does no file-system I/O of its own.
    /// </param>
    public static OwnedTileArtChoice Pick(
        string? ownedUrl, string? installedCoverPath, string? catalogUrl,
        Func<string, bool> fileExists)
    {
        // Whitespace-only counts as absent at every tier, so a blank synced URL falls through to
        // the cover on disk rather than winning tier 1.
        if (!string.IsNullOrWhiteSpace(ownedUrl))
            return new(ownedUrl, null, OwnedTileArtFrom.OwnedRow);
        // fileExists is only called when a path is present, so the injected check never sees null
        // or blank input.
        if (!string.IsNullOrWhiteSpace(installedCoverPath) && fileExists(installedCoverPath!))
            return new(null, installedCoverPath, OwnedTileArtFrom.InstalledCover);
        if (!string.IsNullOrWhiteSpace(catalogUrl))
            return new(catalogUrl, null, OwnedTileArtFrom.CatalogSession);
        // The None choice is returned rather than null, so callers always get a From to log.
        return new(null, null, OwnedTileArtFrom.None);
    }
}

/// <summary>
/// Resolves ownedGame_fallbacks tiers 2 and 3 for the panel. Tier 2 was
/// missing outright: OwnedTileArt.Pick reads installedCoverPath, but
/// nothing ever supplied it, so an owned row with no art came out with
/// none even when a cover sat on disk from the Games row on the other
/// side of the window.
///
/// A static rather than handed down, because the panel's whole tile-art
/// pipeline resolves under its own lock from a static and takes no
/// constructor input; matching it keeps this reachable from there
/// without reworking every call site.
/// </summary>
public static class OwnedTileFallbackArt
{
    private const string Tag = "[OwnedTileArt]";
    private static readonly object Gate = new();
    /// <summary>
    /// Keys compare ignoring case, so provider names or ids differing only in case share one cached
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, string?> Covers =
        new(StringComparer.OrdinalIgnoreCase);

    // The source picked, remembered once per row. The pipeline re-runs on
    // every refresh and picks the same answer every time, which made this
    // stub read "InstalledCover" over and over.
    private static readonly Dictionary<string, OwnedTileArtFrom> Said =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tier 2: the Games row's entry for this game, looked up by its
    /// native store key. OwnedGame carries no cover field, so this is
    /// the whole source of truth for it.
    /// </summary>
    public static string? InstalledCover(OwnedGame owned)
    {
        if (owned == null || string.IsNullOrWhiteSpace(owned.ProviderGameId)) return null;

        // The key is built outside the lock because it only reads the row.
        var key = Key(owned);
        // A cached null is a real answer: a row found to have no cover is not looked up again
        // until Forget runs.
        lock (Gate)
        {
            // The pipeline runs on every refresh and the answer does not
            // move; asking the database `Count` times logged that many looks.
            if (Covers.TryGetValue(key, out var cached)) return cached;
        }

        // The lock is released during the database call, so two threads can look up the same key
        // at once; both write the same key afterwards and the later write stands.
        string? path = null;
        try
        {
            // OwnedGame.Provider, not a hard-coded one. A Steam row's
            // ProviderGameId is an appid, not a package family name, so
            // always asking FindGameByPackageFamily matched nothing for a
            // Steam row.
            var game = owned.Provider == StoreProvider.Xbox
                ? DatabaseHelper.FindGameByPackageFamily(owned.ProviderGameId)
                : DatabaseHelper.FindGameByStoreKey(owned.Provider.ToString(), owned.ProviderGameId);
            // A blank DisplayGridPath is stored as null so Pick sees one kind of absence.
            path = string.IsNullOrWhiteSpace(game?.DisplayGridPath) ? null : game!.DisplayGridPath;
        }
        catch (Exception ex)
        {
            // A failed lookup is cached as null like a miss, so it is not retried until Forget.
            Logger.Instance.LogError($"{Tag} could not look up a cover for '{owned.Title}': {ex.Message}");
        }

        // The lock is taken again only to store the result, keeping database time outside the
        // lock.
        lock (Gate) Covers[key] = path;
        return path;
    }

    /// <summary>
    /// Tier 3 fallback. OwnedTileArt.Pick's catalogUrl is supplied by
    /// this, and only when <see cref="XboxCatalogService.Session"/>
    /// already holds an answer, so reaching here never issues a network
    /// call. No TTL: the client's synced art governs from the next Sync
    /// once it exists.
    /// </summary>
    public static string? CatalogPoster(OwnedGame owned, int decodeWidth)
    {
        // Only Xbox rows have a catalog session to consult; any other provider gets no tier 3.
        if (owned == null || owned.Provider != StoreProvider.Xbox) return null;

        if (!XboxCatalogService.Session.TryGet(owned.StoreProductId, out var hit))
            return null;

        // Poster is preferred; the hero image is used only when the poster URL is null.
        return OwnedArtUrl.ForTile(hit!.PosterUrl ?? hit.HeroUrl, decodeWidth);
    }

    /// <summary>
    /// Says where a row's art came from once, when it is not the
    /// client's own - a MyGames row carries its art already and is not
    /// news.
    /// </summary>
    public static void Note(OwnedGame? owned, OwnedTileArtChoice choice)
    {
        if (owned == null) return;

        var key = Key(owned);
        lock (Gate)
        {
            // A repeat of the same source is silent, but a change of source for a row is recorded
            // and logged again.
            if (Said.TryGetValue(key, out var from) && from == choice.From) return;
            Said[key] = choice.From;
        }

        // The source is still remembered for OwnedRow, so a later change away from it is reported.
        if (choice.From == OwnedTileArtFrom.OwnedRow) return;

        Logger.Instance.Log($"{Tag} '{owned.Title ?? owned.ProviderGameId}' " +
            $"({owned.Provider} {owned.ProviderGameId}): art from {Describe(choice.From)}");
    }

    private static string Describe(OwnedTileArtFrom from) => from switch
    {
        OwnedTileArtFrom.OwnedRow => "the owned row",
        OwnedTileArtFrom.InstalledCover => "the Games row's cover on disk",
        OwnedTileArtFrom.CatalogSession => "the Store catalog answer held this session",
        _ => "nowhere: the row has no art, there is no cover on disk and the catalog has not answered",
    };

    /// <summary>
    /// Example key: "Steam:440". Provider is part of the key so equal ids from two stores stay
    /// apart.
    /// </summary>
    private static string Key(OwnedGame owned) => $"{owned.Provider}:{owned.ProviderGameId}";

    /// <summary>Clears memoized lookups on a fresh panel open.</summary>
    public static void Forget()
    {
        // Both caches clear together so the next open both looks up and logs afresh.
        lock (Gate)
        {
            Covers.Clear();
            Said.Clear();
        }
    }
}
