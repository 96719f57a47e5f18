using System.IO;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// The art an Xbox install needs, decided in full — pure, no disk.
///
/// The file cache and the existence check are passed in, so the decision (which URL, which
/// cached file, is there a blurred twin, is there a poster?) is testable by value.
/// </summary>
public sealed record XboxDownloadArtSet(
    string Title,
    string? PosterUrl,
    string? PosterPath,
    string? HeroPath,
    string? BlurredHeroPath)
{
    /// <summary>Whether a cached poster file was found.</summary>
    public bool HasPoster => PosterPath is not null;
}

/// <summary>
/// Picks the poster and hero art for an <i>owned</i> Xbox game and resolves them to cached files.
/// </summary>
public static class XboxDownloadArt
{
    /// <summary>The width requested for the poster tile.</summary>
    public const int TileWidth = 400;

    /// <summary>
    /// The width requested for the hero image, used both to build its URL and so to pick its cached
    /// file.
    /// </summary>
    public const int HeroWidth = 1920;

    /// <summary>
    /// Returns a set with null paths when a URL is missing or the cache has no file for it; only
    /// the blurred path is checked on disk, through fileExists.
    /// </summary>
    public static XboxDownloadArtSet For(OwnedGame owned, Func<string, string?> cachedFile, Func<string, bool> fileExists)
    {
        // Falls back to the provider id so the set always carries a non-blank title when the id is
        // set.
        var title = string.IsNullOrWhiteSpace(owned.Title) ? owned.ProviderGameId : owned.Title;

        // The poster from the OWNED set, not the catalogue set.
        var poster = OwnedArtUrl.ForOwnedTile(owned, TileWidth);
        string? posterPath = poster is null ? null : cachedFile(poster);

        var heroUrl = OwnedArtUrl.ForTile(owned.HeroUrl, HeroWidth);
        string? heroPath = heroUrl is null ? null : cachedFile(heroUrl);

        // The blurred twin sits next to the hero; it is only used when it exists.
        string? blurred = heroPath is null ? null : BlurredPathOf(heroPath);
        // A blurred path is kept only when the file is there, so callers can use it without
        // checking again.
        if (blurred is not null && !fileExists(blurred)) blurred = null;

        return new XboxDownloadArtSet(title, poster, posterPath, heroPath, blurred);
    }

    /// <summary><c>{cache}/{key}-c-{size}.jpg</c> → <c>{cache}/{key}-c-{size}_blur.jpg</c></summary>
    public static string BlurredPathOf(string sharpPath)
    {
        // A bare file name has no directory; the blurred twin then stays a bare name too.
        var dir = Path.GetDirectoryName(sharpPath) ?? string.Empty;
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(sharpPath) + "_blur" + Path.GetExtension(sharpPath));
    }
}
