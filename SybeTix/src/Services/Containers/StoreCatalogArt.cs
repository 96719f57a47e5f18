using System.Text.Json;

namespace SybeTix.Services.Containers;

/// <summary>
/// Art for a catalogue entry's single <c>StoreId</c> from a store catalogue's own image list, so the
/// wide hero banner and the square poster can each come from their own renditions. The source is
/// Xbox's display catalog.
/// </summary>
public static class StoreCatalogArt
{
    /// <summary>Whether artwork is looked up in the store catalogue.</summary>
    public const bool ArtworkStoreCatalogEnabled = true;

    /// <summary>
    /// The endpoint query for one id, shared by the panel's preview and the launch hook so they
    /// can never disagree about what a given id resolves to.
    /// </summary>
    public static string UrlFor(string storeId)
        => $"https://displaycatalog.mp.microsoft.com/v7.0/products?bigIds={Uri.EscapeDataString(storeId)}&market=US&languages=en-US";

    /// <summary>
    /// The purposes in the order the launch visuals want them (hero: wide banner first).
    /// Exposed so the launch hook asks for the same ordering.
    /// </summary>
    public static readonly string[] HeroPurposes = { "SuperHeroArt", "TitledHeroArt", "Screenshot" };

    /// <summary>The square purposes, in the same order the visuals want them.</summary>
    public static readonly string[] PosterPurposes = { "Poster", "BoxArt", "Tile" };

    /// <summary>One catalogue product, reduced to what the launch visuals and the preview use.</summary>
    public sealed record Pick(string? Title, string? HeroUrl, string? PosterUrl)
    {
        /// <summary>True when the response carried no usable image at all (a dead id).</summary>
        public bool IsEmpty => HeroUrl is null && PosterUrl is null;
    }

    /// <summary>
    /// Reads one catalogue response into a hero pick and a poster pick plus the platform's own
    /// title. Images are gathered from the product's localised properties and anything alongside
    /// them (the same pool as the panel preview reads); protocol-relative URLs are made absolute.
    /// Malformed JSON, a missing <c>Products</c> array, or a payload with no images all come
    /// back null for the lookup to treat as a miss.
    /// </summary>
    public static Pick? Parse(string? json)
    {
        // Empty input is a miss, the same as malformed JSON.
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("Products", out var products)
                || products.ValueKind != JsonValueKind.Array
                || products.GetArrayLength() == 0)
                return null;

            // The query asks for a single id, so only the first product is read.
            var product = products[0];

            string? title = null;
            var images = new List<(string Purpose, string Url, long Area)>();

            if (product.TryGetProperty("LocalizedProperties", out var localized)
                && localized.ValueKind == JsonValueKind.Array
                && localized.GetArrayLength() > 0)
            {
                var localization = localized[0];
                if (localization.TryGetProperty("ProductTitle", out var t)
                    && t.ValueKind == JsonValueKind.String)
                    title = t.GetString();
                // Localised images are collected before the product-level ones. The pick later
                // sorts by area only, so this order decides only between images of equal size.
                Collect(localization, images);
            }
            Collect(product, images);

            return new Pick(
                string.IsNullOrWhiteSpace(title) ? null : title.Trim(),
                First(images, HeroPurposes),
                First(images, PosterPurposes));
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Entries missing a purpose or URL are skipped; a missing or non-integer width or height gives
    /// area 0, which sorts last.
    /// </summary>
    private static void Collect(JsonElement owner, List<(string Purpose, string Url, long Area)> into)
    {
        if (!owner.TryGetProperty("Images", out var imgs) || imgs.ValueKind != JsonValueKind.Array)
            return;

        foreach (var img in imgs.EnumerateArray())
        {
            if (img.ValueKind != JsonValueKind.Object) continue;

            string? purpose = img.TryGetProperty("ImagePurpose", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            string? uri = img.TryGetProperty("Uri", out var u) && u.ValueKind == JsonValueKind.String
                ? u.GetString() : null;

            if (string.IsNullOrWhiteSpace(purpose) || string.IsNullOrWhiteSpace(uri)) continue;

            long w = img.TryGetProperty("Width", out var wProp) && wProp.TryGetInt64(out var wv) ? wv : 0;
            long h = img.TryGetProperty("Height", out var hProp) && hProp.TryGetInt64(out var hv) ? hv : 0;

            into.Add((purpose!, Absolute(uri!), w * h));
        }
    }

    /// <summary>
    /// Purposes are tried in the order given, and a later purpose is used only when no image has an
    /// earlier one.
    /// </summary>
    private static string? First(List<(string Purpose, string Url, long Area)> images, string[] order)
    {
        foreach (var purpose in order)
        {
            // Largest rendition of that purpose, so the launch visuals are crisp on a 4K single
            // screen instead of shipping the smallest image that happens to share the name.
            var hit = images
                .Where(i => string.Equals(i.Purpose, purpose, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.Area)
                .FirstOrDefault();
            // The default tuple from an empty match has a null Url, which is how "no image of this
            // purpose" is detected.
            if (hit.Url is not null) return hit.Url;
        }

        // Null means no purpose in the list matched. When both hero and poster are null,
        // Pick.IsEmpty reports a dead id.
        return null;
    }

    // The catalogue ships image URLs protocol-relative ("//store-images.s-microsoft.com/…");
    // loaders (WPF's Uri, browsers) need an explicit scheme.
    public static string Absolute(string uri) => uri.StartsWith("//", StringComparison.Ordinal) ? "https:" + uri : uri;
}
