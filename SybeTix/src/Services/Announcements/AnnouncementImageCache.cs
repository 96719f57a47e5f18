using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Util;

namespace SybeTix.Services.Announcements
{
    /// <summary>
    /// Local cache of campaign announcement artwork, fetched in the background by
    /// <see cref="RemoteAnnouncementSource"/> and read synchronously when the banner renders.
    /// Files live as <see cref="AppPaths.AnnouncementCacheDir"/>/&lt;id&gt; with an extension
    /// matching the validated content-type, so a local file path can be handed to the banner
    /// card. Every failure path is non-fatal: a card with a missing/uncached image renders
    /// without one. Prune is mark-and-sweep per discovery fetch: files for announcement ids
    /// the server no longer returns are deleted.
    /// </summary>
    public static class AnnouncementImageCache
    {
        private const string Tag = "[RemoteAnnouncements]";

        /// <summary>A card without its image is the documented degrade path, so a slow image host must not hold the fetch open.</summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(10);

        /// <summary>Campaign artwork budget — 2MB is generous and bounds a hostile host.</summary>
        private const long MaxImageBytes = 2L * 1024 * 1024;

        private static string CacheDir { get { return AppPaths.AnnouncementCacheDir; } }

        /// <summary>Local file path for an announcement's image if one is cached (any supported extension), else null.</summary>
        public static string GetCachedPath(string id)
        {
            try
            {
                string[] exts = { ".jpg", ".png" };
                for (int i = 0; i < exts.Length; i++)
                {
                    string candidate = Path.Combine(CacheDir, id + exts[i]);
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError(Tag + " GetCachedPath(" + id + ") failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Downloads <paramref name="imageUrl"/> into the cache under <paramref name="id"/> if not
        /// already present; returns the local path (null on any failure). Only allowlisted URLs
        /// are fetched, and the content-type is gated to jpeg/png.
        /// </summary>
        public static async Task<string> EnsureCachedAsync(string id, string imageUrl, HttpClient http)
        {
            // A hit under either extension returns without any network call, so a cached image is
            // never refreshed even if the remote artwork changes.
            string existing = GetCachedPath(id);
            if (existing != null) return existing;

            // Checked again here even though the caller already validated the URL, so this method
            // cannot be used to fetch from other hosts.
            if (!AnnouncementLinkPolicy.IsAllowed(imageUrl))
            {
                Logger.Instance.LogError(Tag + " refused image download outside the allowlist: " + imageUrl);
                return null;
            }

            string tempPath = null;
            try
            {
                // One token covers the headers, the body read and the file write, so the whole
                // download is bounded by DownloadTimeout and not just the first byte.
                using (var cts = new CancellationTokenSource(DownloadTimeout))
                using (HttpResponseMessage resp = await http.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        Logger.Instance.Log(Tag + " image " + id + " download → HTTP " + (int)resp.StatusCode);
                        return null;
                    }
                    // The extension comes from the response content-type, not from the URL, so
                    // only .jpg or .png files ever land in the cache.
                    string ext = ExtForContentType(resp.Content.Headers.ContentType?.MediaType);
                    if (ext == null)
                    {
                        Logger.Instance.Log(Tag + " image " + id + " rejected content-type '" + resp.Content.Headers.ContentType?.MediaType + "'");
                        return null;
                    }
                    long? declaredLength = resp.Content.Headers.ContentLength;
                    // A declared Content-Length over 2 MB (2,097,152 bytes) is rejected before any
                    // body bytes are read.
                    if (declaredLength.HasValue && declaredLength.GetValueOrDefault() > MaxImageBytes)
                    {
                        Logger.Instance.Log(Tag + " image " + id + " too large (Content-Length " + declaredLength
                            + " > " + MaxImageBytes + ") — skipped");
                        return null;
                    }
                    string finalPath = Path.Combine(CacheDir, id + ext);
                    // A concurrent prefetch for the same id may have finished after the check at
                    // the top; its file is reused instead of overwritten.
                    if (File.Exists(finalPath)) return finalPath; // lost the race to a concurrent prefetch

                    // Stream to a uniquely-named temp file then move: a card render mid-write
                    // must never get a truncated image, and the running byte count below
                    // guards the size bound even when no Content-Length was announced.
                    tempPath = finalPath + ".tmp-" + Guid.NewGuid().ToString("N");
                    await using (Stream src = await resp.Content.ReadAsStreamAsync(cts.Token))
                    await using (var dst = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = await src.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                        {
                            total += read;
                            // Returning here leaves tempPath set, so the finally block deletes the
                            // partial file.
                            if (total > MaxImageBytes)
                            {
                                Logger.Instance.Log(Tag + " image " + id + " exceeded " + MaxImageBytes + " bytes mid-stream — aborted");
                                return null;
                            }
                            await dst.WriteAsync(buffer, 0, read, cts.Token);
                        }
                    }
                    // File.Move throws if finalPath appeared in the meantime; the catch then
                    // returns null and the finally deletes the temp file.
                    File.Move(tempPath, finalPath);
                    // Cleared so the finally block does not delete the file that now sits at
                    // finalPath.
                    tempPath = null;
                    Logger.Instance.Log(Tag + " cached image " + id + ext);
                    return finalPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError(Tag + " image " + id + " download failed: " + ex.Message);
                return null;
            }
            finally
            {
                if (tempPath != null) TryDelete(tempPath);
            }
        }

        /// <summary>Mark-and-sweep: deletes cached images whose announcement id is absent from <paramref name="keepIds"/>.</summary>
        public static void Prune(System.Collections.Generic.IEnumerable<string> keepIds)
        {
            try
            {
                // Ids are compared case-insensitively, matching Windows file-name comparison.
                var keep = new System.Collections.Generic.HashSet<string>(keepIds, StringComparer.OrdinalIgnoreCase);
                foreach (string file in Directory.GetFiles(CacheDir))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    // Only finished cache files are considered; ".tmp-" files from an interrupted
                    // download are never pruned here.
                    if (ext != ".jpg" && ext != ".png") continue;
                    string id = Path.GetFileNameWithoutExtension(file);
                    if (!keep.Contains(id))
                    {
                        TryDelete(file);
                        Logger.Instance.Log(Tag + " pruned stale cache file " + Path.GetFileName(file));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError(Tag + " prune failed: " + ex.Message);
            }
        }

        private static string ExtForContentType(string mediaType)
        {
            // Media type is matched case-insensitively; a missing header gives null and so a
            // rejection.
            switch (mediaType?.ToLowerInvariant())
            {
                case "image/jpeg": return ".jpg";
                case "image/png": return ".png";
                default: return null;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { /* best-effort */ }
        }
    }
}
