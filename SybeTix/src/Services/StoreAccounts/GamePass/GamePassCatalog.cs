/*
 * Builds catalog request URLs for a store market and language, orders fallback (market, language)
 * attempts, and turns JSON response bodies into typed entries. Callers derive a market with
 * MarketFrom and a language with LangFor, then walk the pairs from Ladder, passing each to
 * BuildUrl. Per the ShouldTryNextRung check, only a 400 status moves on to the next pair. A
 * successful body goes to Parse and a failed one to ErrorCodeOf. Both parsers return empty results
 * instead of throwing on blank, non-object or malformed JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SybeTix.Services.StoreAccounts.GamePass;

public sealed record GamePassEntry(
    string   StoreId,
    string   XboxTitleId,
    string   Title,
    string   Publisher,
    string?  PosterUrl,
    string?  TileUrl,
    IReadOnlyList<string> Categories,
    bool     CloudPlayable,
    string?  XCloudTitleId,
    bool     LeavingSoon,
    bool     RecentlyAdded,
    long?    IgdbId);

public readonly record struct GamePassPayload(
    string?             Market,
    string?             Lang,
    DateTime?           FetchedAt,
    bool                Stale,
    IReadOnlyList<GamePassEntry> Products,
    string?             Status)
{
    public int  Count        => Products.Count;
    public bool HasAnything  => Products.Count > 0;
}

public static class GamePassCatalog
{
    public const string Endpoint      = "https://api.catalog-service.example/gamepass/catalog";
    public static readonly TimeSpan Ttl = TimeSpan.FromHours(1);
    public const string FallbackMarket = "US";

    public static readonly IReadOnlyList<string> KnownLocales = new[] { "en-US", "es-MX" };

    /// <summary>
    /// A null, empty or whitespace language drops the lang parameter entirely rather than sending
    /// an empty one.
    /// </summary>
    public static string BuildUrl(string market, string lang) =>
        string.IsNullOrWhiteSpace(lang)
            ? $"{Endpoint}?market={Uri.EscapeDataString(market)}"
            : $"{Endpoint}?market={Uri.EscapeDataString(market)}&lang={Uri.EscapeDataString(lang)}";

    /// <summary>
    /// Anything that is not exactly two letters after trimming falls back to the default market; "
    /// gb " gives "GB", but "GBR" gives "US".
    /// </summary>
    public static string MarketFrom(string twoLetterRegion)
    {
        if (string.IsNullOrWhiteSpace(twoLetterRegion) || twoLetterRegion.Trim().Length != 2)
            return FallbackMarket;
        return twoLetterRegion.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Joins a lowercased language to the uppercased market, so ("ES", "mx") gives "es-MX". The
    /// result is not checked against KnownLocales.
    /// </summary>
    public static string? LangFor(string twoLetterAppLanguage, string market)
    {
        if (string.IsNullOrWhiteSpace(twoLetterAppLanguage))
            return null;
        var baseLang = twoLetterAppLanguage.Trim().ToLowerInvariant();
        return baseLang + "-" + market.ToUpperInvariant();
    }

    public static string? DefaultLocaleFor(string twoLetterAppLanguage) =>
        (twoLetterAppLanguage ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "en" => "en-US",
            "es" => "es-MX",
            _    => null,
        };

    /// <summary>
    /// Returns distinct pairs in attempt order, comparing market and language case-insensitively
    /// and treating a null language like an empty one. For market "MX" with "en-GB", the steps are
    /// (MX, en-US), (MX, en-GB), (MX, null) and (US, en-US). The second en-US step is skipped as a
    /// duplicate.
    /// </summary>
    public static IReadOnlyList<(string Market, string? Lang)> Ladder(string market, string? lang)
    {
        var steps = new List<(string, string?)>();
        void Add(string m, string? l)
        {
            if (string.IsNullOrWhiteSpace(m)) return;
            if (steps.Exists(s => string.Equals(s.Item1, m, StringComparison.OrdinalIgnoreCase)
                               && string.Equals(s.Item2 ?? "", l ?? "", StringComparison.OrdinalIgnoreCase)))
                return;
            steps.Add((m, l));
        }

        // An English locale outside KnownLocales tries the supported English locale before the
        // requested one.
        if (BaseLanguageOf(lang) == "en" && !IsKnownLocale(lang))
            Add(market, DefaultLocaleFor("en"));

        Add(market, lang);

        var baseLang = BaseLanguageOf(lang);
        if (baseLang is not null)
            Add(market, DefaultLocaleFor(baseLang));

        // Tries the market with no language before leaving the market.
        Add(market, null);

        // The final step is always the fallback market in English, unless that pair was already
        // added.
        Add(FallbackMarket, DefaultLocaleFor("en"));

        return steps;
    }

    public static bool IsKnownLocale(string? locale) =>
        locale is not null && KnownLocales.Contains(locale.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the lowercased two-letter part before the first dash, or null when that part is not
    /// two characters; "EN-gb" gives "en", and "eng" gives null.
    /// </summary>
    public static string? BaseLanguageOf(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale)) return null;
        var trimmed = locale.Trim();
        var dash = trimmed.IndexOf('-');
        var primary = dash > 0 ? trimmed[..dash] : trimmed;
        if (primary.Length != 2) return null;
        return primary.ToLowerInvariant();
    }

    /// <summary>
    /// Only 400 advances the ladder; any other failure status ends the walk.
    /// </summary>
    public static bool ShouldTryNextRung(int statusCode) => statusCode == 400;

    /// <summary>
    /// Products without a usable storeId are skipped. A missing title falls back to the storeId,
    /// and missing or non-boolean flags read as false.
    /// </summary>
    public static GamePassPayload Parse(string? body)
    {
        var products = new List<GamePassEntry>();
        if (string.IsNullOrWhiteSpace(body))
            return new GamePassPayload(null, null, default, false, products, null);

        try
        {
            // Invalid JSON throws here, before any product is added, and is caught below.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new GamePassPayload(null, null, default, false, products, null);

            if (root.TryGetProperty("products", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var storeId = StringOf(item, "storeId");
                    if (storeId is null) continue;
                    products.Add(new GamePassEntry(
                        StoreId:        storeId,
                        XboxTitleId:    StringOf(item, "xboxTitleId"),
                        Title:          StringOf(item, "title") ?? storeId,
                        Publisher:      StringOf(item, "publisher"),
                        PosterUrl:      StringOf(item, "posterUrl"),
                        TileUrl:        StringOf(item, "tileUrl"),
                        Categories:     StringsOf(item, "categories"),
                        CloudPlayable:  BoolOf(item, "cloudPlayable") ?? false,
                        XCloudTitleId:  StringOf(item, "xcloudTitleId"),
                        LeavingSoon:    BoolOf(item, "leavingSoon")  ?? false,
                        RecentlyAdded:  BoolOf(item, "recentlyAdded")?? false,
                        IgdbId:         Int64Of(item, "igdbId")));
                }
            }

            return new GamePassPayload(
                Market:    StringOf(root, "market"),
                Lang:      StringOf(root, "lang"),
                FetchedAt: DateOf(root, "fetchedAt"),
                Stale:     BoolOf(root, "stale") ?? false,
                Products:  products,
                Status:    StringOf(root, "status"));
        }
        catch (JsonException)
        {
            // Malformed JSON yields the same empty, non-stale payload as a blank body.
            return new GamePassPayload(null, null, default, false, products, null);
        }
    }

    /// <summary>
    /// Prefers "errorCode" and falls back to "error". Non-string, blank or unparseable values give
    /// null.
    /// </summary>
    public static string? ErrorCodeOf(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return StringOf(doc.RootElement, "errorCode") ?? StringOf(doc.RootElement, "error");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only non-empty string elements in order. A missing or non-array property gives an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<string> StringsOf(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var node) || node.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var list = new List<string>();
        foreach (var e in node.EnumerateArray())
            if (e.ValueKind == JsonValueKind.String)
            {
                var s = e.GetString();
                if (s is { Length: > 0 }) list.Add(s);
            }
        return list;
    }

    /// <summary>
    /// A timestamp without an offset is taken as UTC; one with an offset is converted to UTC.
    /// Unparseable text gives null.
    /// </summary>
    private static DateTime? DateOf(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var node) || node.ValueKind != JsonValueKind.String)
            return null;
        return DateTime.TryParse(node.GetString(), CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)
            ? dt
            : null;
    }

    /// <summary>
    /// Fractional numbers or values outside the long range give null instead of throwing.
    /// </summary>
    private static long? Int64Of(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var node)
            || node.ValueKind != JsonValueKind.Number
            || !node.TryGetInt64(out var n))
            return null;
        return n;
    }

    private static bool? BoolOf(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var node)
            ? node.ValueKind switch
              {
                  JsonValueKind.True  => true,
                  JsonValueKind.False => false,
                  _                   => null,
              }
            : null;

    /// <summary>
    /// Empty and whitespace-only strings count as missing. This is why a blank storeId causes Parse
    /// to skip that product.
    /// </summary>
    private static string? StringOf(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.String
            ? node.GetString() is { Length: > 0 } s && !string.IsNullOrWhiteSpace(s) ? s : null
            : null;
}
