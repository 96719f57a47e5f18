namespace SybeTix.Services.Downloads.Epic;

using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>A title's installed size, the build it was read for, whether it came from the cache, and whether the live location named that build's manifest.</summary>
public sealed record EpicInstallSizeAnswer(long Bytes, string Build, bool FromCache, bool Verified = true);

// The size a catalog title takes on disk, taken from its manifest. The size depends on the build, so a
// cached answer is valid while the location answer names the same build.
public static class EpicInstallSize
{
    public static string LocationUrl(string ns, string catalogItemId, string appName) =>
        "https://launcher-public-service-prod06.ol.epicgames.com/launcher/api/public/assets/v2/platform/Windows" + $"/namespace/{ns}/catalogItem/{catalogItemId}/app/{appName}/label/Live";

    /// <summary>Which build and manifest a catalog item's Live label names, and the URLs the manifest is served from, each with its query parameters.</summary>
    public sealed record Location(string Build, string Hash, IReadOnlyList<string> ManifestUrls);

    /// <summary>Null when the answer does not parse or names no build, hash or manifest.</summary>
    public static Location? ParseLocation(byte[] body)
    {
        JsonObject? element;
        try
        {
            // Only the first element is read. A body that is not a JSON object, that has no
            // "elements" array, or whose first entry is not an object, gives null.
            element = (JsonNode.Parse(body)?["elements"] as JsonArray)?.FirstOrDefault() as JsonObject;
        }
        catch (JsonException) { return null; }
        if (element is null) return null;
        var build = element["buildVersion"]?.ToString() ?? "";
        // Lower-cased because ResolveAsync compares it with a lower-case hex SHA-1 digest.
        var hash = element["hash"]?.ToString()?.ToLowerInvariant() ?? "";
        var urls = new List<string>();
        var manifests = element["manifests"] as JsonArray ?? new JsonArray();
        foreach (var location in manifests.OfType<JsonObject>())
        {
            var uri = location["uri"]?.ToString() ?? "";
            // An entry without a uri is skipped; the others still count.
            if (uri.Length == 0) continue;
            var query = location["queryParams"] as JsonArray;
            // Example: uri "m" with params a=1 and b=2 gives "m?a=1&b=2".
            urls.Add(query is { Count: > 0 }
                ? uri + "?" + string.Join("&", query.OfType<JsonObject>().Select(p => $"{p["name"]}={p["value"]}"))
                : uri);
        }
        return build.Length == 0 || hash.Length == 0 || urls.Count == 0 ? null : new Location(build, hash, urls);
    }

    /// <summary>The cached answer still stands: a size was read for this same build, and the live location names it again.</summary>
    public static bool CacheStands((long Bytes, string Build)? cached, string liveBuild) =>
        cached is { Bytes: > 0 } c && string.Equals(c.Build, liveBuild, StringComparison.Ordinal);

    // The answer with its provenance: Verified says the live location named the manifest this number was
    // read from. A kept number the live location could not confirm is unverified.
    public static async Task<EpicInstallSizeAnswer?> ResolveAsync(
        string appName, (long Bytes, string Build)? cached,
        Func<Task<byte[]>> location, Func<string, Task<byte[]>> download, Action<string> log,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Location? live;
        try
        {
            // Cancellation through ct propagates. Any other OperationCanceledException, such as a
            // client timeout, counts as an unread location and falls back to the cache.
            live = ParseLocation(await location().ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or IEpicRequestFailure)
        {
            log($"[EpicInstallSize] {appName}: manifest location not read ({ex.GetType().Name})" +
                (cached is { } c ? $"; cached {c.Bytes:N0} B (build {c.Build}) shown" : ""));
            // The kept number is still returned, but marked unverified because the live build
            // could not be checked.
            return cached is { } k ? new(k.Bytes, k.Build, true, Verified: false) : null;
        }
        if (live is null)
        {
            log($"[EpicInstallSize] {appName}: the location answer names no build, hash or manifest");
            return cached is { } k ? new(k.Bytes, k.Build, true, Verified: false) : null;
        }
        // Same build as the cached read: no download, and the answer counts as verified.
        if (CacheStands(cached, live.Build))
            return new(cached!.Value.Bytes, live.Build, true);
        foreach (var url in live.ManifestUrls)
        {
            ct.ThrowIfCancellationRequested();
            byte[]? body;
            try { body = await download(url).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException) { body = null; }
            // This still stops the loop if ct fired while the download swallowed its own
            // cancellation.
            ct.ThrowIfCancellationRequested();
            // A body whose digest differs from the location's hash is treated like a failed
            // download, and the next URL is tried.
            if (body is null || Convert.ToHexString(SHA1.HashData(body)).ToLowerInvariant() != live.Hash) continue;
            long installed;
            try { installed = EpicManifest.Parse(body).InstalledSize; }
            catch (EpicManifestException ex)
            {
                // A manifest that passes the hash but that the reader does not support makes the build
                // unpriceable: no other CDN is tried.
                log($"[EpicInstallSize] {appName}: manifest for build {live.Build} unreadable ({ex.Reason})");
                break;
            }
            log($"[EpicInstallSize] {appName}: {installed:N0} B installed for build {live.Build}" +
                (cached is { } c ? $" (was {c.Bytes:N0} B for build {c.Build})" : " (first read)"));
            return new(installed, live.Build, FromCache: false);
        }
        // Reached when every URL failed or mismatched, and also after the unreadable-manifest
        // break above.
        log($"[EpicInstallSize] {appName}: no CDN returned the manifest for build {live.Build}" +
            (cached is { } s ? $"; cached {s.Bytes:N0} B (build {s.Build}) shown" : ""));
        return cached is { } kept ? new(kept.Bytes, kept.Build, true, Verified: false) : null;
    }
}
