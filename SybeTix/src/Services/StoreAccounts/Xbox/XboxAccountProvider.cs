using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using SybeTix.Controls;
using SybeTix.Data;
using SybeTix.Localization;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Xbox
{
    /// <summary>
    /// Managed sign-in and PC Game Pass library for Xbox/Microsoft.
    /// The user gets an in-app WebView2 window (<see cref="ObdaVelOAuthOverlay"/>) that runs
    /// Microsoft's own login page and watches every navigation; when Microsoft sends
    /// the browser to <c>login.live.com/oauth20_desktop.srf?code=..</c> the window closes
    /// and returns the redirect here.
    ///
    /// Flow: the overlay for the sign-in URL → the Live code → Live→XUL→XSTS → XUID +
    /// gamertag → tokens in the provider-owned <see cref="XboxTokenStore"/> (never in the
    /// database). From there <see cref="GetOwnedGamesAsync"/> reads the library via
    /// titlehub + userstats, and <see cref="GetAchievementsAsync"/> reads the achievements
    /// of an owned title.
    /// </summary>
    public sealed class XboxAccountProvider : IStoreAccountProvider
    {
        private const string Tag = "[XboxAccountProvider]";

        private const string AuthorizeEndpoint = "https://login.live.com/oauth20_authorize.srf";

        private const string TitleHubUrl = "https://titlehub.xboxlive.com/users/xuid({0})/titles/titlehistory/decoration/detail";
        private const string UserStatsUrl = "https://userstats.xboxlive.com/batch";
        private const string AchievementsUrl = "https://achievements.xboxlive.com/users/xuid({0})/achievements";

        /// "Force the picker on the next link": set by unlink, cleared by a successful link.
        private const string ForcePickerSettingKey = "storeaccounts.xbox.force_account_picker";

        /// Titles per userstats POST.
        private const int PlaytimeChunkSize = 100;

        /// Page cap for the continuationToken walk.
        private const int MaxAchievementPages = 50;

        private readonly XboxAuthClient _auth = new XboxAuthClient(Http);

        /// In-memory copy of the token set. The on-disk store is the source of truth across
        /// restarts; this only saves re-reading it on every call. EVERY read/write
        /// of it goes through <see cref="_tokenGate"/>.
        private XboxTokens _tokens;
        private readonly SemaphoreSlim _tokenGate = new SemaphoreSlim(1, 1);

        /// Bumped by Unlink. A refresh that finishes after an unlink must not publish its
        /// tokens; checked inside the gate before publishing a refreshed set.
        private int _epoch;

        /// <summary>Expire the in-memory copy this long before the token says it does, so a GET in flight never goes out the door already dead.</summary>
        private static readonly TimeSpan ExpirySkew = TimeSpan.FromMinutes(5);

        /// <summary>One HttpClient shared across provider instances.</summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public StoreProvider Provider => StoreProvider.Xbox;

        public StoreCapabilities Capabilities =>
            StoreCapabilities.OwnedGames |
            StoreCapabilities.Playtime |
            StoreCapabilities.Achievements |
            StoreCapabilities.InstallHeadless |
            StoreCapabilities.UninstallHeadless |
            StoreCapabilities.DownloadProgress |
            StoreCapabilities.AccountPicker |
            StoreCapabilities.CancelDownload;

        public bool RequiresServerProxy => false;

        public bool OffersUnlink => true;

        public AchievementPointsUnit PointsUnit => AchievementPointsUnit.Gamerscore;

        public async Task<LinkResult> LinkAsync(LinkOptions options, CancellationToken ct)
        {
            if (options == null) options = LinkOptions.Default;

            /// Forced after an unlink (the user just left an account on purpose) or on request.
            bool pickerPersisted = DatabaseHelper.GetAppSettingInt(ForcePickerSettingKey, 0) == 1;
            bool forcePicker = options.ForceAccountPicker || pickerPersisted;

            Logger.Instance.Log($"{Tag} LinkAsync - picker:{forcePicker} (explicit:{options.ForceAccountPicker} afterUnlink:{pickerPersisted})");

            OAuthOverlayResult signIn;
            try
            {
                signIn = await ShowSignInOverlayAsync(BuildAuthorizeUrl(forcePicker));
            }
            catch (Exception ex)
            {
                return Failed(LinkFailureReason.Unknown, "sign-in overlay failed (" + ex.GetType().Name + ")");
            }

            /// A dismissed overlay is a cancellation, not a failure.
            if (signIn.WasCancelled || !signIn.Succeeded || signIn.RedirectUri == null)
            {
                Logger.Instance.Log("[XboxAccountProvider] LinkAsync - sign-in dismissed by the user");
                return Cancelled("overlay dismissed");
            }

            NameValueCollection query = HttpUtility.ParseQueryString(signIn.RedirectUri.Query);
            string code = query["code"];
            string error = query["error"];
            bool removed = string.Equals(query["removed"], "true", StringComparison.OrdinalIgnoreCase);

            // A declined consent (access_denied) stays Cancelled; a temporary Microsoft error
            // is reported as a network problem, anything else as Unknown.
            if (string.IsNullOrEmpty(code))
            {
                if (string.Equals(error, "access_denied", StringComparison.OrdinalIgnoreCase))
                    return Cancelled("consent declined (access_denied)");
                // Only these two OAuth error values count as temporary; any other error, or no
                // error at all, becomes Unknown.
                LinkFailureReason reason = error == "temporarily_unavailable" || error == "server_error"
                    ? LinkFailureReason.NetworkError
                    : LinkFailureReason.Unknown;
                return Failed(reason, $"redirect without code (error={error ?? "none"} removed={removed})");
            }

            try
            {
                MsTokenResponse msTokens = await _auth.RedeemCodeAsync(code, ct);
                XboxTokens tokens = await _auth.AuthorizeAsync(msTokens, ct);

                /// Re-linking as a DIFFERENT account must not leave the old account's games and
                /// achievements behind. Re-linking the SAME account leaves its progress alone.
                StoreAccount prior = DatabaseHelper.GetStoreAccount(Provider);
                string priorUserId = prior?.ProviderUserId;
                // Compared by XUID: linking the same account again keeps its stored games,
                // achievements, LinkedAt and LastSyncAt, and only a different XUID wipes the
                // previous data.
                if (!string.IsNullOrEmpty(priorUserId) && priorUserId != tokens.Xuid)
                {
                    Logger.Instance.Log("[XboxAccountProvider] LinkAsync - a different account was linked; clearing the previous one's data");
                    DatabaseHelper.ClearStoreAccountData(Provider);
                    prior = null;
                }

                // The new set is saved under the gate so it cannot interleave with a refresh or an
                // unlink writing the same store.
                await _tokenGate.WaitAsync(ct);
                try
                {
                    XboxTokenStore.Save(tokens);
                    _tokens = tokens;
                }
                finally { _tokenGate.Release(); }

                StoreAccount linked = new StoreAccount
                {
                    Provider = Provider,
                    ProviderUserId = tokens.Xuid,
                    DisplayName = tokens.Gamertag,
                    Status = AccountStatus.Linked,
                    LinkedAt = prior?.LinkedAt ?? DateTime.UtcNow,
                    LastSyncAt = prior?.LastSyncAt,
                };
                DatabaseHelper.SaveStoreAccount(linked);

                /// The user chose an account: the picker drops out of the default path.
                DatabaseHelper.SetAppSettingInt(ForcePickerSettingKey, 0);

                Logger.Instance.Log("[XboxAccountProvider] LinkAsync - linked");
                return new LinkResult { Status = AccountStatus.Linked, Account = linked, Reason = LinkFailureReason.None };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return Cancelled("cancelled during token exchange");
            }
            catch (XboxAuthException ex)
            {
                return Failed(ex.Reason, ex.Message);
            }
            catch (Exception ex)
            {
                return Failed(LinkFailureReason.Unknown, "unexpected " + ex.GetType().Name);
            }
        }

        public async Task UnlinkAsync()
        {
            // Incremented before taking the gate so a refresh already holding the gate sees the
            // change when it compares epochs, and refuses to publish.
            Interlocked.Increment(ref _epoch);
            await _tokenGate.WaitAsync();
            try
            {
                _tokens = null;
                XboxTokenStore.Delete();
            }
            finally { _tokenGate.Release(); }

            // The next link shows the account picker.
            DatabaseHelper.SetAppSettingInt(ForcePickerSettingKey, 1);

            Logger.Instance.Log("[XboxAccountProvider] UnlinkAsync - tokens deleted, next link will show the account picker");
        }

        /// <summary>
        /// Reports whether the stored tokens are still usable, refreshing them if needed.
        /// A network failure is reported as ProviderDown, a credential refusal as LinkExpired.
        /// </summary>
        public async Task<AccountStatus> GetStatusAsync()
        {
            // Checked without the gate or any network call so an unlinked provider never triggers
            // a refresh attempt.
            if (!XboxTokenStore.Exists)
                return AccountStatus.NotLinked;

            try
            {
                 await GetValidTokensAsync(false, CancellationToken.None);
                 return AccountStatus.Linked;
            }
            catch (XboxAuthException ex) when (ex.IsTransient)
            {
                // Can't refresh without the network, so the set may well be perfectly good.
                Logger.Instance.Log($"[XboxAccountProvider] GetStatusAsync - unreachable: {ex.Message}");
                return AccountStatus.ProviderDown;
            }
            catch (XboxAuthException ex)
            {
                // The set did not work.
                Logger.Instance.Log($"[XboxAccountProvider] GetStatusAsync - credentials rejected: {ex.Message}");
                // The store is checked again because the link may have been removed while the
                // refresh ran; a missing store means NotLinked rather than an expired link.
                return XboxTokenStore.Exists ? AccountStatus.LinkExpired : AccountStatus.NotLinked;
            }
        }
        /// <summary>Every owned title, with playtime where the provider reports it.</summary>
        public async Task<IReadOnlyList<OwnedGame>> GetOwnedGamesAsync(CancellationToken ct)
        {
            XboxTokens tokens = await GetValidTokensAsync(false, ct);

            /// titlehub is the roster; userstats only reports titles it has stats for, so a
            /// title with no playtime record simply carries null. Playtime is joined by TITLE id.
            List<XboxTitle> games = await FetchLibraryAsync(tokens.Xuid, ct);
            Dictionary<string, int> playtimes = await FetchPlaytimeAsync(tokens.Xuid, games, ct);

            var owned = new List<OwnedGame>(games.Count);
            foreach (XboxTitle g in games)
            {
                owned.Add(new OwnedGame
                {
                    Provider = Provider,
                    ProviderGameId = g.Pfn,
                    ProviderTitleId = g.TitleId,
                    Title = g.Name,
                    PlaytimeMinutes = playtimes.TryGetValue(g.TitleId, out int minutes) ? minutes : (int?)null,
                    LastPlayed = g.LastPlayed,
                    IconUrl = g.IconUrl,
                    StoreProductId = g.StoreProductId,
                    SupportsAchievements = g.SupportsAchievements,
                    SupportsCloudSaves = g.SupportsCloudSaves,
                    SyncedAt = DateTime.UtcNow,
                });
            }
            return owned;
        }

        /// <summary>
        /// One titlehub call for the whole roster, mapped and de-duplicated by XboxMapping.MapLibrary.
        /// </summary>
        private async Task<List<XboxTitle>> FetchLibraryAsync(string xuid, CancellationToken ct)
        {
            byte[] bytes = await SendDataAsync(() =>
            {
                string url = string.Format(CultureInfo.InvariantCulture, TitleHubUrl, xuid);
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("x-xbl-contract-version", "2");
                request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(LocalizationManager.CurrentCulture.Name));
                request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue("en-US", 0.5));
                return request;
            }, "titlehub", ct);

            // A response with no titles array yields an empty library instead of a null reference.
            List<TitleHubTitle> raw = Deserialize<TitleHubResponse>(bytes, "titlehub").Titles
                ?? new List<TitleHubTitle>();
            List<XboxTitle> games = XboxMapping.MapLibrary(raw, out int collapsed);
            Logger.Instance.Log($"{Tag} titlehub - {raw.Count} titles, {games.Count} kept (PC + pfn){(collapsed > 0 ? $", {collapsed} duplicate pfn(s) collapsed" : "")}");
            return games;
        }

        /// <summary>
        /// Playtime per title, keyed by TITLE id. A failed chunk is logged and skipped.
        /// </summary>
        private async Task<Dictionary<string, int>> FetchPlaytimeAsync(string xuid, List<XboxTitle> titles, CancellationToken ct)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Title ids are de-duplicated case-insensitively, matching the result dictionary's
            // comparer, so one id is never requested in two chunks.
            List<string> titleIds = titles.Select(t => t.TitleId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Ceiling division: 250 distinct titles with a chunk size of 100 gives 3 chunks (100,
            // 100, 50); 0 titles gives 0 chunks and no request.
            int chunks = (titleIds.Count + PlaytimeChunkSize - 1) / PlaytimeChunkSize;
            int failed = 0;
            for (int skip = 0; skip < titleIds.Count; skip += PlaytimeChunkSize)
            {
                var chunk = titleIds.Skip(skip).Take(PlaytimeChunkSize).ToList();
                try
                {
                    var body = new { arrangebyfield = "xuid", xuids = new[] { xuid }, stats = chunk.Select(id => new { name = "MinutesPlayed", titleId = id }).ToArray() };
                    byte[] bytes = await SendDataAsync(
                        () => new HttpRequestMessage(HttpMethod.Post, UserStatsUrl)
                        {
                            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
                            Headers = { { "x-xbl-contract-version", "2" } },
                        }, "userstats", ct);
                    foreach (KeyValuePair<string, int> kv in XboxMapping.ReadPlaytimes(Deserialize<UserStatsResponse>(bytes, "userstats")))
                    {
                        // Indexer assignment, not Add, so an id reported twice overwrites instead
                        // of throwing.
                        result[kv.Key] = kv.Value;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    /// The titles in this chunk keep their stored playtime.
                    failed++;
                    Logger.Instance.LogError($"{Tag} userstats - chunk {skip / PlaytimeChunkSize + 1}/{chunks} ({chunk.Count} titles) FAILED, their stored playtime is kept: {DescribeFailure(ex)}");
                }
            }
            Logger.Instance.Log($"{Tag} userstats - {result.Count} of {titleIds.Count} titles returned playtime in {chunks} chunk(s){(failed > 0 ? $", {failed} chunk(s) failed" : "")}");
            return result;
        }

        public async Task<IReadOnlyList<Achievement>> GetAchievementsAsync(string providerGameId, CancellationToken ct)
        {
            /// The owned record supplies the titleId the achievements endpoint needs.
            OwnedGame owned = DatabaseHelper.GetOwnedGame(Provider, providerGameId);
            /// Not in the owned library: no request is made.
            if (owned == null)
            {
                Logger.Instance.Log($"[XboxAccountProvider] achievements - {providerGameId} is not in the owned library; no request");
                return Array.Empty<Achievement>();
            }
            // Titles flagged as having no achievements return empty without reading tokens or
            // sending a request.
            if (!owned.SupportsAchievements) return Array.Empty<Achievement>();
            if (string.IsNullOrEmpty(owned.ProviderTitleId))
            {
                /// Before the first library sync the owned record has no titleId at all, and
                /// there is nothing to send.
                Logger.Instance.Log($"[XboxAccountProvider] achievements - {providerGameId} has no titleId yet (pending a library sync); no request");
                return Array.Empty<Achievement>();
            }
            XboxTokens tokens = await GetValidTokensAsync(false, ct);
            // The titleId is escaped since it comes from stored data; maxItems fixes the page size
            // at 100.
            string baseUrl = string.Format(CultureInfo.InvariantCulture, AchievementsUrl, tokens.Xuid)
                + $"?titleId={Uri.EscapeDataString(owned.ProviderTitleId)}&maxItems=100";

            var result = new List<Achievement>();
            /// The walk is bounded two ways: a repeated continuation token and a page cap.
            var seenTokens = new HashSet<string>(StringComparer.Ordinal);
            string token = null;
            int pages = 0;
            int revoked = 0;

            var progressTally = new XboxProgressTally();

            do
            {
                // The cap is checked before each request, so at most 50 pages are fetched; the
                // 51st iteration stops and returns what was collected.
                if (++pages > MaxAchievementPages)
                {
                    Logger.Instance.LogError($"{Tag} achievements - {providerGameId} exceeded {MaxAchievementPages} pages; stopping with {result.Count}");
                    break;
                }
                // The first page has no continuationToken parameter; later pages append the
                // escaped token to the same base URL.
                string page = token == null ? baseUrl : baseUrl + "&continuationToken=" + Uri.EscapeDataString(token);
                AchievementsResponse response = Deserialize<AchievementsResponse>(await SendDataAsync(() =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, page);
                    request.Headers.Add("x-xbl-contract-version", "2");
                    request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(LocalizationManager.CurrentCulture.Name));
                    request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue("en-US", 0.5));
                    return request;
                }, "achievements", ct), "achievements");

                // A page without an achievements array contributes nothing but paging still
                // continues.
                foreach (XboxAchievement a in response.Achievements ?? new List<XboxAchievement>())
                {
                    if (a.IsRevoked)
                    {
                        /// Revoked entries are counted and skipped.
                        revoked++;
                        continue;
                    }
                    Achievement mapped = XboxMapping.MapAchievement(providerGameId, a, msg => Logger.Instance.Log($"{Tag} achievements - {msg}"), progressTally);
                    // MapAchievement can return null, and those entries are dropped without being
                    // counted as revoked.
                    if (mapped != null) result.Add(mapped);
                }

                token = response.PagingInfo?.ContinuationToken;
                // HashSet.Add returns false for a token already seen, which stops a server that
                // loops between pages; an empty token ends the loop through the while condition.
                if (!string.IsNullOrEmpty(token) && !seenTokens.Add(token))
                {
                    Logger.Instance.LogError($"{Tag} achievements - {providerGameId} repeated a continuation token; stopping with {result.Count}");
                    break;
                }
            } while (!string.IsNullOrEmpty(token));

            Logger.Instance.Log($"{Tag} achievements - {providerGameId}: {result.Count} in {pages} page(s){(revoked > 0 ? $", {revoked} revoked skipped" : "")}");
            /// Whole-walk verdict, after every page is counted.
            Logger.Instance.Log($"{Tag} progress - '{owned.Title}': {progressTally.Describe()}");
            return result;
        }

        /// <summary>
        /// The ONE place tokens are read or refreshed. Loads the stored set if needed, returns it
        /// while the XSTS is still valid, otherwise refreshes and publishes a new set.
        /// </summary>
        private async Task<XboxTokens> GetValidTokensAsync(bool forceRefresh, CancellationToken ct)
        {
            // Everything below, including the network refresh, runs inside the gate, so concurrent
            // callers with an expired set wait for one refresh instead of each redeeming the
            // refresh token.
            await _tokenGate.WaitAsync(ct);
            try
            {
                // Lazy load from disk on first use or after an unlink nulled the copy. If the
                // store is empty this stays null and the next check throws.
                if (_tokens == null) _tokens = XboxTokenStore.Load();
                if (_tokens == null)
                    throw new XboxAuthException(LinkFailureReason.ProviderRejected, "no stored tokens") { CredentialsRejected = true };
                // The skew makes a token count as expired five minutes early: with XstsNotAfter at
                // 12:00 UTC, a call at 11:56 refreshes instead of reusing the set. forceRefresh
                // skips this check entirely, which is how a 401 retry gets a new set even when the
                // clock says the old one is fine.
                if (!forceRefresh && _tokens.XstsNotAfter - ExpirySkew > DateTimeOffset.UtcNow)
                    return _tokens;

                // The epoch is sampled before the refresh's network calls. UnlinkAsync increments
                // it before waiting on the gate, so an unlink that starts while this refresh is in
                // flight is seen in the comparison below even though it cannot clear _tokens until
                // the gate is released.
                int epoch = Volatile.Read(ref _epoch);

                /// A non-transient refusal during refresh means the stored credentials are rejected.
                XboxTokens fresh;
                try
                {
                    MsTokenResponse ms = await _auth.RefreshAsync(_tokens.RefreshToken, ct);
                    fresh = await _auth.AuthorizeAsync(ms, ct);
                }
                catch (XboxAuthException ex) when (!ex.IsTransient)
                {
                    // CredentialsRejected marks this as a refusal of the stored set rather than an
                    // outage; transient failures pass through unchanged so callers can report
                    // ProviderDown instead of LinkExpired.
                    throw new XboxAuthException(ex.Reason, "refresh rejected: " + ex.Message) { CredentialsRejected = true };
                }

                // An unlink that ran during the refresh must win: publishing here would write the
                // token store back to disk right after it was deleted, silently re-linking the
                // account.
                if (epoch != Volatile.Read(ref _epoch))
                    throw new XboxAuthException(LinkFailureReason.Cancelled, "unlinked during refresh") { CredentialsRejected = true }; /// don't publish over an unlink.

                XboxTokenStore.Save(fresh);
                _tokens = fresh;
                Logger.Instance.Log("[XboxAccountProvider] tokens refreshed silently");
                return fresh;
            }
            finally { _tokenGate.Release(); }
        }

        /// <summary>
        /// One Xbox Live call with 401 recovery: on a 401 the tokens are refreshed ONCE and the
        /// call is retried; a second 401 is ProviderRejected. 5xx and 429 are reported as
        /// NetworkError, other failures as Unknown.
        /// </summary>
        private async Task<byte[]> SendDataAsync(Func<HttpRequestMessage> build, string step, CancellationToken ct)
        {
            // At most two attempts: the first uses the cached set, the second forces a refresh.
            // Any status other than 401 returns or throws on the first pass.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                XboxTokens tokens = await GetValidTokensAsync(forceRefresh: attempt > 0, ct);
                // build() is called fresh each attempt because a sent HttpRequestMessage cannot be
                // sent again.
                using (HttpRequestMessage request = build())
                {
                    // TryAddWithoutValidation is needed because the XBL3.0 scheme value does not
                    // parse as a standard Authorization header.
                    request.Headers.TryAddWithoutValidation("Authorization", "XBL3.0 x=" + tokens.Uhs + ";" + tokens.XstsToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    HttpResponseMessage response;
                    try { response = await Http.SendAsync(request, ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
                    {
                        throw new XboxAuthException(LinkFailureReason.NetworkError, $"{step} unreachable ({ex.GetType().Name})");
                    }
                    using (response)
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            if (attempt == 0) continue;   /// forced refresh above, exactly one retry
                            throw new XboxAuthException(LinkFailureReason.ProviderRejected, step + " HTTP 401 after refresh")
                            {
                                CredentialsRejected = true,
                            };
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            int code = (int)response.StatusCode;
                            LinkFailureReason reason = code >= 500 || code == 429
                                ? LinkFailureReason.NetworkError      /// an outage, not an expired link
                                : LinkFailureReason.Unknown;
                            throw new XboxAuthException(reason, $"{step} HTTP {code}");
                        }
                        return await response.Content.ReadAsByteArrayAsync(ct);
                    }
                }
            }
            // Only reached if the loop bound changes; every path inside the loop returns,
            // continues once, or throws.
            throw new InvalidOperationException("unreachable");
        }
        private static string BuildAuthorizeUrl(bool forcePicker)
        {
            /// `prompt=login` forces the account picker.
            StringBuilder url = new StringBuilder(AuthorizeEndpoint)
                .Append("?client_id=").Append(Uri.EscapeDataString("YOUR_XBOX_LIVE_CLIENT_ID"))
                .Append("&response_type=code")
                .Append("&scope=").Append(Uri.EscapeDataString("Xboxlive.signin Xboxlive.offline_access"))
                .Append("&redirect_uri=").Append(Uri.EscapeDataString("https://login.live.com/oauth20_desktop.srf"));
            // Without this parameter the sign-in page can reuse a signed-in session silently,
            // which is why an unlink sets the forced-picker flag.
            if (forcePicker) url.Append("&prompt=login");
            return url.ToString();
        }
        private static bool IsDesktopRedirect(Uri uri)
        {
            // All three parts must match, compared case-insensitively, so a page on the same host
            // with another path does not end the sign-in.
            return uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && uri.Host.Equals("login.live.com", StringComparison.OrdinalIgnoreCase)
                && uri.AbsolutePath.Equals("/oauth20_desktop.srf", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<OAuthOverlayResult> ShowSignInOverlayAsync(string url)
        {
            // The code arrives INSIDE the Live redirect.
            return await await Application.Current.Dispatcher.InvokeAsync(() =>
                new ObdaVelOAuthOverlay(new OAuthOverlayOptions(url, IsDesktopRedirect)
                {
                    RedirectMode = OAuthRedirectMode.CancelOnMatch,
                    StatusLabelKey = "signin_xbox_overlay",
                }).ShowAsync());
        }

        private static LinkResult Cancelled(string detail)
        {
            Logger.Instance.Log($"[XboxAccountProvider] LinkAsync - cancelled: {detail}");
            return new LinkResult { Status = AccountStatus.NotLinked, WasCancelled = true, Reason = LinkFailureReason.Cancelled, Detail = detail };
        }

        private static LinkResult Failed(LinkFailureReason reason, string detail)
        {
            Logger.Instance.LogError($"{Tag} LinkAsync - failed ({reason}): {detail}");
            return new LinkResult { Status = AccountStatus.NotLinked, Reason = reason, Detail = detail };
        }

        private static T Deserialize<T>(byte[] utf8, string step) where T : class
        {
            try
            {
                T value = JsonSerializer.Deserialize<T>(utf8, XboxJson.Options);
                // A JSON body of null deserializes to null without throwing, so it is turned into
                // the same Unknown failure as a missing body.
                if (value == null)
                    throw new XboxAuthException(LinkFailureReason.Unknown, step + " returned an empty body");
                return value;
            }
            catch (JsonException ex)
            {
                /// Unknown rather than a credential refusal: an unparseable body is not
                /// evidence the link is dead.
                throw new XboxAuthException(LinkFailureReason.Unknown, step + " returned unparseable JSON (" + ex.Message + ")");
            }
        }

        private static string DescribeFailure(Exception ex)
            => ex is XboxAuthException xa ? xa.Message : ex.GetType().Name;
    }
}
