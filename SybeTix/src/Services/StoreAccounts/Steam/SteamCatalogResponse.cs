using System.Text.Json;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// The entries one batched <c>GET /steam/catalog?appids=a,b,…</c> call returned,
/// plus the optional status the body carried.
/// </summary>
public sealed record SteamCatalogPayload(
    IReadOnlyList<SteamCatalogEntry> Games,
    string? Status);

/// <summary>
/// The wire contract of the <c>GET /steam/catalog</c> metadata proxy: request URL,
/// batch size, freshness and parsing.
/// </summary>
public static class SteamCatalogResponse
{
    /// <summary>How long a positive answer stays fresh.</summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromDays(7);

    /// <summary>How many appids one caller asks the proxy about per request.</summary>
    public const int MaxBatch = 100;

    /// <summary>
    /// Whether an answer stamped at <paramref name="fetchedAt"/> (UTC) is due for
    /// a re-fetch — <c>null</c> stamps are always due.
    /// </summary>
    public static bool NeedsRefresh(DateTime? fetchedAt, DateTime nowUtc) =>
        fetchedAt is not DateTime t || nowUtc - t >= Ttl;

    /// <summary>
    /// Splits <paramref name="appIds"/> into batches of at most
    /// <paramref name="max"/>, in order, each id once (blank ids dropped).
    /// </summary>
    public static List<List<string>> Batches(IEnumerable<string> appIds, int max = MaxBatch)
    {
        // A zero or negative cap would otherwise never open a new batch after the first, so it is
        // clamped to one id per batch.
        if (max < 1) max = 1;
        var result = new List<List<string>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A null sequence yields an empty list rather than a throw.
        foreach (var raw in appIds ?? Enumerable.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var id = raw.Trim();
            // Duplicates are compared after trimming, so " 10" and "10" count as one id; the first
            // occurrence fixes its batch position.
            if (!seen.Add(id)) continue;
            // A new batch opens only when the last one is full, e.g. 250 distinct ids with max 100
            // give batches of 100, 100 and 50.
            if (result.Count == 0 || result[^1].Count >= max) result.Add(new List<string>());
            result[^1].Add(id);
        }
        return result;
    }

    /// <summary>
    /// The request URL for one batch — appids joined with a bare comma, no URL
    /// encoding.
    /// </summary>
    public static string BuildUrl(IEnumerable<string> appIds) =>
        "https://api.obdavel.example/steam/catalog?appids=" +
        string.Join(',', appIds);

    /// <summary>
    /// Parses a 200 body into its present entries. A malformed body, a non-object
    /// root, or an absent <c>games</c> array yields an empty payload — never a throw.
    /// </summary>
    /// <remarks>
    /// Every primitive is read through a <see cref="JsonValueKind"/>-checked getter
    /// that returns null on mismatch, so a value of the wrong kind reads as absent.
    /// </remarks>
    public static SteamCatalogPayload Parse(string body)
    {
        var games = new List<SteamCatalogEntry>();
        // A blank body short-circuits before JsonDocument.Parse, which would throw on empty input.
        if (string.IsNullOrWhiteSpace(body))
            return new SteamCatalogPayload(games, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new SteamCatalogPayload(games, null);

            // A missing or non-array games property still returns the root status, so a body like
            // {"status":"x"} yields no entries but keeps its status.
            if (root.TryGetProperty("games", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var g in arr.EnumerateArray())
                {
                    // Non-object rows are skipped one by one; the rest of the array is still read.
                    if (g.ValueKind != JsonValueKind.Object) continue;
                    var appId = Int64Of(g, "appid");
                    // A row without a sane positive appid cannot be applied to
                    // anything — skip it rather than mint an unapplyable entry.
                    if (appId is not { } id || id <= 0) continue;
                    games.Add(new SteamCatalogEntry(
                        id,
                        Int64Of(g, "whId"),
                        StringOf(g, "title"),
                        StringOf(g, "posterUrl"),
                        StringOf(g, "heroUrl"),
                        StringOf(g, "logoUrl"),
                        StringOf(g, "synopsis"),
                        StringOf(g, "genres"),
                        StringOf(g, "developer"),
                        StringOf(g, "publisher"),
                        StringOf(g, "releaseDate"),
                        Int64Of(g, "igdbId"),
                        PlaytimeOf(g),
                        Int64Of(g, "sizeOnDiskBytes")));
                }
            }
            // The status is read from the root only after the games loop, so it never affects
            // which entries are kept.
            return new SteamCatalogPayload(games, StringOf(root, "status"));
        }
        catch (JsonException)
        {
            return new SteamCatalogPayload(games, null);
        }
    }

    /// <summary>
    /// The <c>errorCode</c> (or <c>error</c>) of a JSON object body, or <c>null</c>
    /// when the body is not that shape — diagnostic only.
    /// </summary>
    public static string? ErrorCodeOf(string? body)
    {
        // Blank input returns null without trying JSON parsing.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                ? StringOf(doc.RootElement, "errorCode") ?? StringOf(doc.RootElement, "error")
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static SteamCatalogPlaytime? PlaytimeOf(JsonElement parent)
    {
        if (!parent.TryGetProperty("playtime", out var pt) || pt.ValueKind != JsonValueKind.Object)
            return null;
        var time = new SteamCatalogPlaytime(
            Int32Of(pt, "mainSeconds"),
            Int32Of(pt, "extraSeconds"),
            Int32Of(pt, "completionistSeconds"),
            StringOf(pt, "source"));
        // A playtime object with no usable field collapses to null, so callers never see an empty
        // playtime.
        return time.HasAny ? time : null;
    }

    private static int? Int32Of(JsonElement parent, string name)
    {
        var v = Int64Of(parent, name);
        // Zero, negative and values above int.MaxValue all read as absent, e.g. 3000000000 seconds
        // yields null rather than a wrapped int.
        return v is > 0 and <= int.MaxValue ? (int)v.Value : null;
    }

    private static long? Int64Of(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt64(out var i)
            ? i
            : null;

    private static string? StringOf(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() is { } s && !string.IsNullOrWhiteSpace(s) ? s : null
            : null;
}
