using System.Net.Http;
using SybeTix.Util;
using System.IO;

namespace SybeTix.Services;

/// <summary>
/// Downloads an image URL into a cache directory and returns the local path.
/// https-only, a 10s <c>CancellationTokenSource.CancelAfter</c> so a cancelled
/// request and a timed-out one are distinguishable, a size cap checked against
/// Content-Length and enforced while streaming, a Content-Type allow-list, and
/// an atomic write-then-move so a partial file is never left in place.
/// </summary>
public sealed class RemoteImageCache
{
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The default size cap. Enforced twice: against the declared Content-Length
    /// before a byte is read, and while streaming, because a header can always
    /// be absent or wrong.
    /// </summary>
    private const long DefaultMaxImageBytes = 2 * 1024 * 1024;

    private readonly string _tag;
    private readonly Func<string> _cacheDir;
    private readonly bool _keepOnlyLatest;
    private readonly long _maxImageBytes;

    // One client for the process — a per-request HttpClient leaks sockets.
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // The client timeout equals the linked CancelAfter; if the client's timer fired first, it
        // would surface as an OperationCanceledException the handler reports as a timeout.
        var http = new HttpClient { Timeout = DownloadTimeout }; // belt-and-braces under the link CTS
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"ObdaVel/{BRITEZA.PlatformControl.Auth.AppVersionProvider.Current} (Windows)");
        return http;
    }

    /// <summary>Deduplicates concurrent requests for one URL.</summary>
    private static readonly SingleFlight<(string?, FetchOutcome)> Flights = new();

    /// <param name="tag">Log prefix, e.g. "[GameCatalog]" / "[TrophyAchievements]".</param>
    /// <param name="cacheDir">Supplies the directory on every call, so a caller
    /// that moves its cache is followed.</param>
    /// <param name="keepOnlyLatest">Delete every other file in the cache
    /// directory once a new one lands.</param>
    public RemoteImageCache(string tag, Func<string> cacheDir, bool keepOnlyLatest, long maxImageBytes = DefaultMaxImageBytes)
    {
        _tag = tag;
        _cacheDir = cacheDir;
        _keepOnlyLatest = keepOnlyLatest;
        _maxImageBytes = maxImageBytes;
    }

    /// <summary>
    /// The cached file for this URL, without touching the network. Probes the two
    /// extensions the allow-listed content types map to, so a caller can use a
    /// cached file synchronously.
    /// </summary>
    public string? GetCachedPath(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        try
        {
            foreach (var ext in new[] { ".jpg", ".png" })
            {
                // The directory is re-read for every extension, so a move of the cache between the
                // two probes is followed.
                var local = Path.Combine(_cacheDir(), KeyFor(url) + ext);
                if (File.Exists(local))
                {
                    return local;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{_tag} GetCachedPath failed: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Returns the local cached file for this URL, downloading it first if it
    /// isn't already cached. Returns null if the scheme isn't https, the content
    /// type isn't an allowed image, the request fails or times out, the payload
    /// is too large, or the wait is cancelled.
    /// </summary>
    public async Task<string?> EnsureCachedAsync(string url, CancellationToken ct = default)
        => (await EnsureCachedWithOutcomeAsync(url, ct).ConfigureAwait(false)).Path;

    /// <summary>
    /// <see cref="EnsureCachedAsync(string, CancellationToken)"/> plus the
    /// outcome, so the caller can tell why a URL has no cached file.
    /// <paramref name="quietNotFound"/> logs a terminal HTTP 404/410 as
    /// information instead of as an error.
    /// </summary>
    public async Task<(string? Path, FetchOutcome Outcome)> EnsureCachedWithOutcomeAsync(
        string url, CancellationToken ct = default, bool quietNotFound = false)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return (null, FetchOutcome.Rejected);
        }

        var cached = GetCachedPath(url);
        if (cached != null)
        {
            return (cached, FetchOutcome.Ok);
        }

        // One download per URL even when two callers ask for the same image at
        // the same time. The flight runs on its OWN token: one caller's
        // cancellation must not cancel the shared download for the others. The
        // caller's wait stays cancellable.
        var flightKey = _cacheDir() + "|" + url;
        try
        {
            return await Flights.RunAsync(flightKey, () => DownloadOnceAsync(url, CancellationToken.None, quietNotFound), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The caller's own wait was cancelled.
            return (null, FetchOutcome.Cancelled);
        }
    }

    private async Task<(string? Path, FetchOutcome Outcome)> DownloadOnceAsync(string url, CancellationToken ct, bool quietNotFound)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return (null, FetchOutcome.Rejected);
        }

        // Checked again inside the flight, because a flight that finished just before this one
        // started may already have written the file.
        var cached = GetCachedPath(url);
        if (cached != null)
        {
            return (cached, FetchOutcome.Ok);
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // The host is logged instead of the full URL; an unparseable URL leaves uri null and
            // logs "unparseable".
            Logger.Instance.LogError($"{_tag} refused a non-https URL (host {uri?.Host ?? "unparseable"})");
            return (null, FetchOutcome.Rejected);
        }
        string key = KeyFor(url);

        // Written to a per-request path and moved into place once the download
        // completes, so two callers racing the same key never stream into the
        // same file and a partial write is never visible. Any failure below
        // deletes it; after a successful move the path is gone.
        string? tempPath = null;
        try
        {
            // Link the 10 s CancelAfter timeout to the caller's token, so a
            // cancellation by the caller is told apart from a timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(DownloadTimeout);
            using var resp = await Http.GetAsync(
                uri,
                HttpCompletionOption.ResponseHeadersRead,
                cts.Token);

            if (!resp.IsSuccessStatusCode)
            {
                // A 404 or 410 is terminal: the art does not exist where the URL
                // points, so no retry can change the answer.
                var terminal = resp.StatusCode == System.Net.HttpStatusCode.NotFound
                            || resp.StatusCode == System.Net.HttpStatusCode.Gone;
                var line = $"{_tag} download failed: HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} from {uri.Host}";
                if (terminal && quietNotFound)
                {
                    Logger.Instance.Log(line);
                }
                else
                {
                    Logger.Instance.LogError(line);
                }

                // Gone separates the 404 and 410 answers no retry can change from other HTTP
                // failures.
                return (null, terminal ? FetchOutcome.Gone : FetchOutcome.FetchFailed);
            }

            var ext = ExtForContentType(resp.Content.Headers.ContentType?.MediaType);
            if (ext == null)
            {
                Logger.Instance.LogError($"{_tag} rejected content-type '{resp.Content.Headers.ContentType?.MediaType}'");
                return (null, FetchOutcome.Rejected);
            }

            // Early-out on Content-Length if the host honours it (most CDNs do).
            if (resp.Content.Headers.ContentLength is { } declared && declared > _maxImageBytes)
            {
                Logger.Instance.LogError($"{_tag} too large (Content-Length {declared} > {_maxImageBytes})");
                return (null, FetchOutcome.Rejected);
            }

            // The extension comes from the content type, so one URL can be cached only as .jpg or
            // .png, which are the two names GetCachedPath probes.
            var finalPath = Path.Combine(_cacheDir(), key + ext);

            // Another download already finished this file: use it instead of
            // streaming a second copy.
            if (File.Exists(finalPath))
            {
                return (finalPath, FetchOutcome.Ok);
            }

            // The GUID suffix makes the temporary name unique for each request even when two of
            // them write the same key.
            tempPath = finalPath + ".tmp-" + Guid.NewGuid().ToString("N");
            long written = 0;
            await using (var source = await resp.Content.ReadAsStreamAsync(cts.Token))
            await using (var dest = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cts.Token)) > 0)
                {
                    written += read;
                    if (written > _maxImageBytes)
                    {
                        Logger.Instance.LogError($"{_tag} aborted: exceeded {_maxImageBytes} bytes while streaming");
                        // Returning here still runs the finally block below, which deletes the
                        // partly written temporary file.
                        return (null, FetchOutcome.Rejected);
                    }

                    await dest.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                }
            } // dispose = flush + close, before the file becomes visible in place

            // With overwrite, a racing download that finished first is replaced by identical
            // content instead of making this move throw.
            File.Move(tempPath, finalPath, overwrite: true);
            // Cleared so the finally block does not delete the file that has just been moved into
            // place.
            tempPath = null;

            if (_keepOnlyLatest)
            {
                // Pruning runs only after the move, so the new file is never missing while older
                // ones are removed.
                PruneOthers(key);
            }

            Logger.Instance.Log($"{_tag} cached {written} bytes from {uri.Host} → '{finalPath}'");
            return (finalPath, FetchOutcome.Ok);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Logger.Instance.Log($"{_tag} download cancelled");
            return (null, FetchOutcome.Cancelled);
        }
        catch (OperationCanceledException)
        {
            // CancelAfter fired — a timeout, not a cancellation by the caller.
            Logger.Instance.LogError($"{_tag} download timed out after {DownloadTimeout.TotalSeconds:F0}s");
            return (null, FetchOutcome.TransportFailure);
        }
        catch (HttpRequestException ex)
        {
            Logger.Instance.LogError($"{_tag} network failure: {ex.Message}");
            return (null, FetchOutcome.TransportFailure);
        }
        catch (IOException ex)
        {
            // Disk full mid-stream, sharing violation on the cache directory, and
            // similar.
            Logger.Instance.LogError($"{_tag} io failure for '{url}' (temp '{tempPath ?? "none"}'): {ex.Message}");
            return (null, FetchOutcome.TransportFailure);
        }
        catch (UnauthorizedAccessException ex)
        {
            Logger.Instance.LogError($"{_tag} access denied for '{url}' (temp '{tempPath ?? "none"}'): {ex.Message}");
            return (null, FetchOutcome.TransportFailure);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{_tag} unexpected failure ({ex.GetType().Name}) for '{url}': {ex.Message}");
            return (null, FetchOutcome.TransportFailure);
        }
        finally
        {
            // No partial file may survive a failure.
            if (tempPath != null)
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch { /* best-effort cleanup of a temp file this request owns */ }
            }
        }
    }

    private void PruneOthers(string keepKey)
    {
        try
        {
            foreach (var file in Directory.GetFiles(_cacheDir()))
            {
                // Matching on the name without its extension keeps both a .jpg and a .png of the
                // kept key.
                if (!Path.GetFileNameWithoutExtension(file).Equals(keepKey, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception ex)
        {
            // A file still in use simply is not pruned this round; say so rather
            // than swallow it silently.
            Logger.Instance.Log($"{_tag} prune skipped: {ex.Message}");
        }
    }

    private static string KeyFor(string url)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)), 0, 16).ToLowerInvariant();

    private static string? ExtForContentType(string? mediaType) => mediaType switch
    {
        "image/jpeg" => ".jpg",
        "image/jpg" => ".jpg",
        "image/png" => ".png",
        _ => null,
    };
}
