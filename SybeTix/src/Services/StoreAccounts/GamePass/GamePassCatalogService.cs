/*
 * Keeps one process-wide copy of the Game Pass catalog, fetched over HTTP and shared behind a
 * lock. EnsureAsync does nothing while a fetch is running or the copy is fresh and non-empty.
 * Otherwise it walks GamePassCatalog's ladder of market/language pairs, sending each through
 * SendAsync until one answers 200 or the ladder says stop. A non-empty payload replaces the cache,
 * stamps the fetch time and raises Changed; empty answers, failed rungs and exceptions leave the
 * earlier copy in place. Entries, Contains and IsFresh read under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Storage;
using SybeTix.Localization;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.GamePass
{
    public static class GamePassCatalogService
    {
        private const string Tag = "[GamePass]";

        /// <summary>
        /// Guards _cached, _fetchedAt and _inFlight together.
        /// </summary>
        private static readonly object Gate = new object();
        private static GamePassPayload _cached;
        private static DateTime? _fetchedAt;
        /// <summary>
        /// Set under Gate when a fetch starts and cleared in the finally block, so concurrent
        /// callers return at once instead of waiting or fetching twice.
        /// </summary>
        private static bool _inFlight;

        /// <summary>
        /// Raised only after the cache is replaced. Because of ConfigureAwait(false), it may fire
        /// on a thread other than the caller's.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// When set, SendAsync returns its result for every rung and skips both the token check and
        /// the HTTP call.
        /// </summary>
        public static Func<string, string, Task<(int StatusCode, string Body)>> FetchOverride { get; set; }

        private static readonly HttpClient Http = BuildClient();

        private static HttpClient BuildClient()
        {
            // gzip and deflate bodies are decompressed automatically. Hitting the 30-second
            // timeout raises an exception, which EnsureAsync catches and logs.
            var http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                       | System.Net.DecompressionMethods.Deflate
            });
            http.Timeout = TimeSpan.FromSeconds(30);
            return http;
        }

        public static IReadOnlyList<GamePassEntry> Entries
        {
            // Falls back to an empty array when the payload has no product list.
            get { lock (Gate) return _cached.Products ?? Array.Empty<GamePassEntry>(); }
        }

        public static bool Contains(string storeId)
        {
            // Blank ids are never contained. Otherwise the cached entries are scanned linearly for
            // a case-insensitive store id match.
            return !string.IsNullOrWhiteSpace(storeId)
                && Entries.Any(e => string.Equals(e.StoreId, storeId, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsFresh
        {
            get
            {
                // False until a fetch has succeeded; after that, true while the elapsed time is
                // under GamePassCatalog.Ttl.
                lock (Gate)
                    return _fetchedAt.HasValue && DateTime.UtcNow - _fetchedAt.Value < GamePassCatalog.Ttl;
            }
        }

        public static string Market()
        {
            // Falls back to "US" if the region lookup or the mapping throws.
            try { return GamePassCatalog.MarketFrom(RegionInfo.CurrentRegion?.TwoLetterISORegionName); }
            catch { return "US"; }
        }

        public static string Lang(string market)
        {
            // A null language is passed on, and the logs show it as "(market default)".
            try { return GamePassCatalog.LangFor(LocalizationManager.CurrentCulture?.TwoLetterISOLanguageName, market); }
            catch { return null; }
        }

        public static async Task EnsureAsync()
        {
            lock (Gate)
            {
                if (_inFlight) return;
                // IsFresh takes Gate again; C# locks are reentrant, so this does not deadlock.
                if (IsFresh && _cached.HasAnything) return;
                _inFlight = true;
            }

            try
            {
                string market = Market();
                string lang = Lang(market);
                var clock = Stopwatch.StartNew();

                foreach (var (tryMarket, tryLang) in GamePassCatalog.Ladder(market, lang))
                {
                    var (status, body) = await SendAsync(tryMarket, tryLang).ConfigureAwait(false);

                    if (status == 200)
                    {
                        var payload = GamePassCatalog.Parse(body);
                        // Leaves the ladder without trying further rungs; the finally block still
                        // clears _inFlight.
                        if (!payload.HasAnything)
                        {
                            Logger.Instance.Log($"{Tag} {tryMarket}/{tryLang ?? "(market default)"} answered 200 with nothing in it; keeping the copy we had");
                            return;
                        }

                        // Payload and timestamp are swapped together, so readers never see a new
                        // payload paired with the old time.
                        lock (Gate) { _cached = payload; _fetchedAt = DateTime.UtcNow; }
                        Logger.Instance.Log(
                            $"{Tag} {payload.Count} products for {payload.Market}/{payload.Lang} " +
                            $"({payload.Products.Count(p => p.CloudPlayable)} cloud, {payload.Products.Count(p => p.LeavingSoon)} leaving soon, {payload.Products.Count(p => p.RecentlyAdded)} recently added)" +
                            $"{(payload.Stale ? ", server copy is stale" : "")}" +
                            $" in {clock.ElapsedMilliseconds} ms");
                        Changed?.Invoke();
                        return;
                    }

                    string errorCode = GamePassCatalog.ErrorCodeOf(body);
                    Logger.Instance.Log($"{Tag} {tryMarket}/{tryLang ?? "(market default)"} http={status}{(errorCode == null ? "" : " code=" + errorCode)}");
                    // Also covers status 0, which SendAsync returns when no access token is
                    // available.
                    if (!GamePassCatalog.ShouldTryNextRung(status)) break;
                }

                // Reached when the ladder runs out or a rung breaks out of it.
                lock (Gate)
                    Logger.Instance.Log(_cached.HasAnything
                        ? $"{Tag} no answer; still showing the {_cached.Count} products from before"
                        : $"{Tag} no answer and nothing cached; the tab stays hidden");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} fetch failed: {ex.GetType().Name} {ex.Message}");
            }
            finally
            {
                lock (Gate) _inFlight = false;
            }
        }

        private static async Task<(int StatusCode, string Body)> SendAsync(string market, string lang)
        {
            // Copied to a local so that clearing the property between the null check and the call
            // cannot invoke null.
            var fake = FetchOverride;
            if (fake != null) return await fake(market, lang).ConfigureAwait(false);

            using var request = new HttpRequestMessage(HttpMethod.Get, GamePassCatalog.BuildUrl(market, lang));
            // The token is checked again on every rung; the request built above is disposed by
            // using even on this early return.
            if (!await App.Auth.EnsureValidTokenAsync().ConfigureAwait(false) || string.IsNullOrWhiteSpace(App.Session?.AccessToken))
            {
                Logger.Instance.Log($"{Tag} skipped: no valid access token");
                return (0, null);
            }
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", App.Session.AccessToken);

            // Non-success status codes do not throw here; the code and body go back to
            // EnsureAsync, which decides on the next rung.
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return ((int)response.StatusCode, body);
        }
    }
}
