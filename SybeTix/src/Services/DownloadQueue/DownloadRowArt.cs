using System;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.DownloadQueue;

/// <summary>
/// A row's art: the cached file, the url it comes from, or neither.
/// </summary>
public readonly record struct DownloadRowArtSet(string? LocalPath, string? Url)
{
    public bool HasAnything => LocalPath is not null || Url is not null;
}

/// <summary>
/// One row's art, worked out the same way everywhere it is shown.
/// </summary>
public static class DownloadRowArt
{
    public const int TileWidth = 400;

    /// <summary>
    /// The installed cover when it is on disk; otherwise the owned row's tile url,
    /// with its cached file when that file exists.
    /// </summary>
    public static DownloadRowArtSet For(string? installedArtPath, OwnedGame? owned,
        string? steamChainWinner, Func<string, string?> cachedFile, Func<string, bool> fileExists)
    {
        // A cover path that is set but missing on disk falls through to the owned tile rather than
        // showing a broken image.
        if (!string.IsNullOrWhiteSpace(installedArtPath) && fileExists(installedArtPath))
            return new DownloadRowArtSet(installedArtPath, null);
        if (owned is null) return default;

        // A Steam art chain winner beats the owned tile.
        string? url = steamChainWinner ?? StoreAccounts.OwnedArtUrl.ForOwnedTile(owned, TileWidth);
        if (url is null) return default;

        // The url is kept even when no cached file exists, so the caller can fetch it; only a file
        // confirmed on disk is returned as local.
        string? file = cachedFile(url);
        if (file is not null && !fileExists(file)) file = null;
        return new DownloadRowArtSet(file, url);
    }
}
