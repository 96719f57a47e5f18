using System.Linq;

namespace SybeTix.Services.StoreAccounts.Xbox;

internal static class XboxImageUrl
{
    // Image box sizes the image host serves; a request is snapped up to the first box at least as wide.
    internal static readonly (int W, int H)[] AllowedBoxes = { (64, 64), (128, 128), (150, 84), (200, 200), (424, 424), (480, 270), (854, 480), (1280, 720), (1366, 768), (1920, 1080) };

    private const string ImageHost = "images-eds-ssl.xboxlive.com";

    /// <summary>
    /// A blank url or a non-positive width returns the url as given.
    /// </summary>
    public static string? Sized(string? url, int minWidth)
    {
        if (string.IsNullOrWhiteSpace(url) || minWidth <= 0)
            return url;

        // Only urls on the image host are resized; anything else is returned unchanged.
        if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri) || !uri.Host.Equals(ImageHost, System.StringComparison.OrdinalIgnoreCase))
            return url;

        (int W, int H)? box = null;
        // Boxes are checked in array order, so a request of 300 gets (424, 424) and 150 gets (150,
        // 84), not (200, 200).
        foreach (var candidate in AllowedBoxes)
        {
            if (candidate.W >= minWidth) { box = candidate; break; }
        }
        // Widths above 1920 match no box and leave the url unchanged.
        if (box is null)
            return url;

        // Existing w/h parameters are replaced rather than appended, so the query never carries them twice.
        var kept = uri.Query.TrimStart('?').Split('&', System.StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !IsParam(p, "w") && !IsParam(p, "h"));
        var query = string.Join("&", kept.Append($"w={box.Value.W}").Append($"h={box.Value.H}"));

        // The fragment is dropped; path and remaining query pairs are kept.
        return $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath}?{query}";
    }

    /// <summary>
    /// Matches both "w" with no value and "w=..." but not "width=...".
    /// </summary>
    private static bool IsParam(string pair, string name)
        => pair.Equals(name, System.StringComparison.OrdinalIgnoreCase) || pair.StartsWith(name + "=", System.StringComparison.OrdinalIgnoreCase);
}
