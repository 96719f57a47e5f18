using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// One URL the loader may try, with the shape it is expected to have.
/// </summary>
public readonly record struct SteamArtCandidate(string Url, SteamArtShape Shape);

/// <summary>
/// The pure half of the Steam cover loader: ordered, de-duplicated candidate URLs per kind, built from the
/// catalog fields and the Steam CDN, and the CDN/mirror host-twin mapping.
/// </summary>
public static class SteamArt
{
    public const string CdnBase = "https://cdn.cloudflare.steamstatic.com/steam/apps";
    public const string MirrorBase = "https://shared.akamai.steamstatic.com/store_item_assets/steam/apps";

    /// <summary>
    /// Poster candidates: the catalog poster, the CDN's portrait library art, then the landscape fallbacks
    /// (catalog hero, library hero, header).
    /// </summary>
    public static List<SteamArtCandidate> PosterCandidates(string appId, string? catalogPosterUrl, string? catalogHeroUrl)
    {
        var list = new List<SteamArtCandidate>();
        if (!string.IsNullOrWhiteSpace(catalogPosterUrl))
            list.Add(new SteamArtCandidate(catalogPosterUrl, SteamArtShape.Portrait));
        // Without an appid no CDN address can be formed, so only the catalog poster, if any, is
        // offered.
        if (string.IsNullOrWhiteSpace(appId))
            return Dedupe(list);
        list.Add(new SteamArtCandidate($"{CdnBase}/{appId}/library_600x900_2x.jpg", SteamArtShape.Portrait));
        list.Add(new SteamArtCandidate($"{CdnBase}/{appId}/library_600x900.jpg", SteamArtShape.Portrait));
        // The catalog hero sits after both portrait CDN files and before the CDN landscape files,
        // so portrait art is tried first.
        if (!string.IsNullOrWhiteSpace(catalogHeroUrl))
            list.Add(new SteamArtCandidate(catalogHeroUrl, SteamArtShape.Landscape));
        list.Add(new SteamArtCandidate($"{CdnBase}/{appId}/library_hero.jpg", SteamArtShape.Landscape));
        list.Add(new SteamArtCandidate($"{CdnBase}/{appId}/header.jpg", SteamArtShape.Landscape));
        return Dedupe(list);
    }

    /// <summary>
    /// Hero candidates: the catalog hero, then the CDN's library hero and header, all landscape.
    /// </summary>
    public static List<SteamArtCandidate> HeroCandidates(string appId, string? catalogHeroUrl)
    {
        var list = new List<SteamArtCandidate>();
        if (!string.IsNullOrWhiteSpace(catalogHeroUrl))
            list.Add(new SteamArtCandidate(catalogHeroUrl, SteamArtShape.Landscape));
        if (string.IsNullOrWhiteSpace(appId))
            return Dedupe(list);
        list.Add(new SteamArtCandidate($"{CdnBase}/{appId}/library_hero.jpg", SteamArtShape.Landscape));
        list.Add(new SteamArtCandidate($"{CdnBase}/{appId}/header.jpg", SteamArtShape.Landscape));
        return Dedupe(list);
    }

    /// <summary>
    /// The host twin of a URL: CDN and mirror swapped with the identical suffix, null when neither base
    /// matches.
    /// </summary>
    public static string? MirrorOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        if (url.StartsWith(CdnBase, StringComparison.OrdinalIgnoreCase))
            return MirrorBase + url[CdnBase.Length..];
        if (url.StartsWith(MirrorBase, StringComparison.OrdinalIgnoreCase))
            return CdnBase + url[MirrorBase.Length..];
        return null;
    }

    /// <summary>
    /// True when the URL starts with either Steam asset base.
    /// </summary>
    public static bool IsCdnUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url) &&
        (url.StartsWith(CdnBase, StringComparison.OrdinalIgnoreCase) ||
         url.StartsWith(MirrorBase, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when both sides are positive and the image is wider than it is tall.
    /// </summary>
    public static bool IsLandscape(int pixelWidth, int pixelHeight) =>
        pixelWidth > 0 && pixelHeight > 0 && pixelWidth > pixelHeight;

    /// <summary>
    /// True only when a chain that reached its end may be remembered as having no art: no candidate failed
    /// in transport and nobody cancelled.
    /// </summary>
    public static bool MayRecordExhausted(bool anyTransportFailure, bool cancelled) =>
        !anyTransportFailure && !cancelled;

    private static List<SteamArtCandidate> Dedupe(List<SteamArtCandidate> list)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Blank URLs are dropped and the first occurrence keeps its place and shape; comparison
        // ignores case, so a catalog URL equal to a CDN URL keeps the catalog entry's shape.
        return list.Where(c => !string.IsNullOrWhiteSpace(c.Url) && seen.Add(c.Url)).ToList();
    }
}

/// <summary>
/// Session memory of each title's winning art URL and of the titles that had no art on any candidate.
/// Concurrency-safe; cleared by <see cref="Forget"/>.
/// </summary>
public static class SteamArtChain
{
    private const string Tag = "[SteamArt]";

    // appid → the winning URL; the first recorded winner is kept.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Winners =
        new(StringComparer.Ordinal);
    // appid → recorded once every candidate missed.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Exhausted =
        new(StringComparer.Ordinal);

    /// <summary>The decided winner's URL for this title, or null while none is decided.</summary>
    public static string? Winner(string? appId) =>
        !string.IsNullOrWhiteSpace(appId) && Winners.TryGetValue(appId, out var url) ? url : null;

    /// <summary>True once a chain has missed every candidate for this title and recorded the miss.</summary>
    public static bool IsExhausted(string? appId) =>
        !string.IsNullOrWhiteSpace(appId) && Exhausted.ContainsKey(appId);

    /// <summary>First decided winner wins; later calls keep the original.</summary>
    public static void RecordWinner(string? appId, string? url)
    {
        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(url))
            return;
        // TryAdd makes the first recorder win under concurrency and logs only once per title.
        if (Winners.TryAdd(appId, url))
            Util.Logger.Instance.Log($"{Tag} appid {appId} art resolved: {Describe(url)}");
    }

    public static void RecordExhausted(string? appId)
    {
        if (string.IsNullOrWhiteSpace(appId))
            return;
        // The no-art record is logged once per title; repeat calls are silent.
        if (Exhausted.TryAdd(appId, true))
            Util.Logger.Instance.Log($"{Tag} appid {appId} has no art on any candidate; the title plate stays");
    }

    /// <summary>
    /// Forgets a title's winner when it is a Steam-hosted URL, together with its no-art record. A title
    /// without a winner only loses its no-art record. True when a winner was forgotten.
    /// </summary>
    public static bool ForgetCdnWinner(string? appId)
    {
        if (string.IsNullOrWhiteSpace(appId))
            return false;
        // With no winner, the miss record alone is cleared so a later chain may try again.
        if (!Winners.TryGetValue(appId, out var winner))
        {
            Exhausted.TryRemove(appId, out _); // a miss record, not a winner: nothing else to forget
            return false;
        }
        // A winner from outside Steam's hosts is kept along with its no-art record; only CDN or
        // mirror winners are given up.
        if (!IsCdn(winner))
            return false;
        // TryRemove can lose to a concurrent caller that removed the same entry after the read
        // above; only the caller that removed it logs and returns true.
        if (!Winners.TryRemove(appId, out _))
            return false; // a racing caller already forgot it
        Exhausted.TryRemove(appId, out _);
        Util.Logger.Instance.Log($"{Tag} appid {appId} forgets its cdn art: the catalog now has a poster");
        return true;
    }

    public static bool IsCdn(string? url) => SteamArt.IsCdnUrl(url);

    /// <summary>
    /// Clears winners and miss records alike; the two clears are not one atomic step, so a
    /// concurrent record may land between them.
    /// </summary>
    public static void Forget()
    {
        Winners.Clear();
        Exhausted.Clear();
    }

    // Steam-hosted URLs print as "cdn", anything else as "catalog", with the file segment.
    private static string Describe(string url)
    {
        var cut = url.LastIndexOf('/');
        // A URL ending in "/" or having no slash prints whole rather than an empty segment.
        var segment = cut >= 0 && cut < url.Length - 1 ? url[(cut + 1)..] : url;
        var host = url.StartsWith(SteamArt.CdnBase, StringComparison.OrdinalIgnoreCase) ||
                   url.StartsWith(SteamArt.MirrorBase, StringComparison.OrdinalIgnoreCase)
            ? "cdn"
            : "catalog";
        return $"{host} ({segment})";
    }
}
