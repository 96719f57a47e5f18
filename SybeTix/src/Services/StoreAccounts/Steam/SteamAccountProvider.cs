/*
 * Gets a Steam user's owned games and per-game achievements by calling a server proxy with the
 * session's bearer token. A link exists only while the app session is a Steam session that carries
 * a Steam id, and linking runs the Steam sign-in inside a time-limited flow. GetOwnedGamesAsync
 * checks the session, fetches through FetchAsync, caches the status it maps from the answer, and
 * turns each unusable outcome into SteamOwnedUnavailableException with a failure kind.
 * RequestRefresh sets a one-shot flag that the next owned-games fetch consumes. Achievement
 * failures return an empty list and are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRITEZA.PlatformControl.Auth;
using SybeTix.Data;
using SybeTix.Localization;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam
{
    // Steam owned games through the server proxy.
    //   GET /steam/owned   the server answers with the owned games, privacy already filtered
    //
    // The ObdaVel session is the link: LinkAsync routes to the existing sign in with
    // Steam, and UnlinkAsync is a no op because signing out lives in Settings > Account.
    public sealed class SteamAccountProvider : IStoreAccountProvider
    {
        private const string Tag = "[SteamProvider]";
        private const string OwnedUrl = "https://api.obdavel.example/steam/owned";

        // One shared HttpClient, 30 second timeout.
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Null until a link attempt or an owned-games fetch sets it; GetStatusAsync reads it only
        /// while the session is a Steam session.
        /// </summary>
        private AccountStatus? _lastKnownStatus;
        /// <summary>
        /// Cleared by FetchAsync before its request goes out, so one RequestRefresh asks for one
        /// sync even if that request then fails.
        /// </summary>
        private bool _forceRefresh;

        // App ids whose "nothing stored" reason was already logged.
        private static readonly HashSet<string> NotStorableLogged = new HashSet<string>(StringComparer.Ordinal);

        public StoreProvider Provider => StoreProvider.Steam;

        public StoreCapabilities Capabilities =>
            StoreCapabilities.OwnedGames
            | StoreCapabilities.Playtime
            | StoreCapabilities.Achievements
            | StoreCapabilities.AchievementRarity
            | StoreCapabilities.InstallHeadless
            | StoreCapabilities.InstallViaProtocol
            | StoreCapabilities.UninstallHeadless;

        public bool RequiresServerProxy => true;

        // The next GET /steam/owned asks the server to sync before it answers.
        public void RequestRefresh()
        {
            _forceRefresh = true;
        }

        // Cheap local check, no server call.
        public Task<AccountStatus> GetStatusAsync()
        {
            // The cached status wins here, so a ProfilePrivate from the last fetch is still
            // reported while the session stays linked; with nothing cached the answer is Linked.
            if (SessionIsSteam(out _))
            {
                return Task.FromResult(_lastKnownStatus ?? AccountStatus.Linked);
            }

            if (App.Session is null || App.Session.Status == SessionStatus.SignedOut)
            {
                return Task.FromResult(AccountStatus.NotLinked);
            }

            // A signed-in session that is not from Steam falls back to the stored account row, and
            // to NotLinked when there is no row.
            return Task.FromResult(DatabaseHelper.GetStoreAccount(StoreProvider.Steam)?.Status ?? AccountStatus.NotLinked);
        }

        public async Task<LinkResult> LinkAsync(LinkOptions options, CancellationToken ct)
        {
            if (SessionIsSteam(out _))
            {
                Logger.Instance.Log("[SteamProvider] already linked: the ObdaVel session is the link");
                _lastKnownStatus = AccountStatus.Linked;
                return new LinkResult { Status = AccountStatus.Linked };
            }

            // No Steam session: the existing sign in with Steam is the link.
            Logger.Instance.Log("[SteamProvider] not signed in: routing to the existing sign in with Steam");
            // Begin is always paired with End in the finally block, so the flow ends on success,
            // failure or cancellation.
            var flowToken = SteamLoginFlow.Begin(TimeSpan.FromMinutes(3));
            try
            {
                // The linked token stops the sign-in when either the caller's token or the flow's
                // token is cancelled.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, flowToken);
                var result = await App.Auth.LoginWithSteamAsync(linked.Token).ConfigureAwait(false);
                Logger.Instance.Log($"{Tag} sign in finished {result.Kind}");
                // Success alone is not enough: the session left behind must also pass
                // SessionIsSteam, so a successful sign-in that yields a non-Steam session gives
                // NotLinked with reason Failed.
                var isLinked = result.Kind == AuthResultKind.Success && SessionIsSteam(out _);
                _lastKnownStatus = isLinked ? AccountStatus.Linked : AccountStatus.NotLinked;
                return new LinkResult
                {
                    Status = _lastKnownStatus.Value,
                    WasCancelled = result.Kind == AuthResultKind.Cancelled,
                    Reason = isLinked
                        ? LinkFailureReason.None
                        : result.Kind == AuthResultKind.NetworkError ? LinkFailureReason.Network : LinkFailureReason.Failed
                };
            }
            catch (OperationCanceledException)
            {
                Logger.Instance.Log("[SteamProvider] sign in cancelled");
                return new LinkResult
                {
                    Status = AccountStatus.NotLinked,
                    WasCancelled = true,
                    Reason = LinkFailureReason.Cancelled
                };
            }
            finally
            {
                SteamLoginFlow.End();
            }
        }

        public Task UnlinkAsync()
        {
            // Nothing changes here, including the cached status.
            Logger.Instance.Log($"{Tag} unlink is not offered for Steam: the ObdaVel session is the link, and signing out lives in Settings > Account");
            return Task.CompletedTask;
        }

        public async Task<IReadOnlyList<OwnedGame>> GetOwnedGamesAsync(CancellationToken ct)
        {
            if (!SessionIsSteam(out var steamId64))
            {
                _lastKnownStatus = AccountStatus.NotLinked;
                throw new SteamOwnedUnavailableException(SteamFetchFailure.NotLinked, "no ObdaVel session, or a session that did not come from Steam");
            }

            SteamClientAccount.LogMatch(steamId64);

            var payload = await FetchAsync(ct).ConfigureAwait(false);
            // The status is cached before the checks below, so a private or unlinked answer is
            // what GetStatusAsync reports afterwards.
            var status = SteamOwnedMapping.StatusFor(payload);
            _lastKnownStatus = status;

            if (status == AccountStatus.ProfilePrivate)
            {
                Logger.Instance.Log($"{Tag} Game details is private: no rows written, stored library kept as it is");
                // Throwing rather than returning an empty list means no list reaches the caller to
                // be written over the stored library.
                throw new SteamOwnedUnavailableException(SteamFetchFailure.ProfilePrivate, "the Steam profile's Game details are private");
            }

            if (status == AccountStatus.NotLinked)
            {
                throw new SteamOwnedUnavailableException(SteamFetchFailure.NotLinked, "the server says the account is not linked");
            }

            // A stale copy takes the transient path: the stored rows and their playtimes stay.
            if (payload.Stale)
            {
                Logger.Instance.Log($"{Tag} the server answered with a stale copy: stored rows and playtimes kept");
                throw new SteamOwnedUnavailableException(SteamFetchFailure.Transient, "the server's copy is stale");
            }

            var owned = SteamOwnedMapping.ToOwnedGames(payload);
            // client-filtered is the payload's game count minus the mapped count; for example 120
            // games mapped to 117 logs client-filtered=3.
            Logger.Instance.Log($"{Tag} owned={owned.Count} server-filtered={payload.Filtered} " +
                                $"client-filtered={payload.Games.Count - owned.Count} fetchedAt={payload.FetchedAt}");
            return owned;
        }

        // Test seam: tests swap the network for canned payloads through this. Null in production.
        public static Func<string, string, Task<string>>? AchievementsFetchOverride { get; set; }

        /// <summary>
        /// An empty array comes back for a blank id, a missing token or a non-success HTTP status;
        /// exceptions from SendAsync itself are not caught here.
        /// </summary>
        public async Task<IReadOnlyList<Achievement>> GetAchievementsAsync(string providerGameId, CancellationToken ct)
        {
            var achievements = Array.Empty<Achievement>();
            if (string.IsNullOrWhiteSpace(providerGameId))
            {
                return achievements;
            }

            // The language follows the current UI culture's two-letter code, mapped through
            // LangFor, and the same value goes to the override and the log line.
            var lang = SteamAchievementsResponse.LangFor(LocalizationManager.CurrentCulture.TwoLetterISOLanguageName);
            var url = SteamAchievementsResponse.BuildUrl(providerGameId, lang);

            // Tests inject the raw body here instead of a network call.
            if (AchievementsFetchOverride is { } testFetch)
            {
                // The override path skips the token check and the HTTP request entirely.
                return Handle(SteamAchievementsResponse.Parse(await testFetch(providerGameId, lang).ConfigureAwait(false), providerGameId),
                              providerGameId, lang);
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Both checks must pass: EnsureValidTokenAsync must report success and the session
            // must still hold a non-blank access token.
            if (!await App.Auth.EnsureValidTokenAsync(ct).ConfigureAwait(false) || string.IsNullOrWhiteSpace(App.Session?.AccessToken))
            {
                Logger.Instance.Log($"{Tag} achievements - no valid access token; not fetched");
                return achievements;
            }
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", App.Session.AccessToken);

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The error code is read from the body and shown in the log only when ErrorCodeOf
                // finds one.
                var code = SteamAchievementsResponse.ErrorCodeOf(body);
                Logger.Instance.Log($"{Tag} achievements - appid {providerGameId} http={(int)resp.StatusCode}{(code == null ? "" : $" code={code}")}; not fetched");
                return achievements;
            }

            return Handle(SteamAchievementsResponse.Parse(body, providerGameId), providerGameId, lang);
        }

        /// <summary>
        /// NotStorableLogged is static, so it is shared by every instance. Add returns false for an
        /// id already present, which keeps repeats silent; the Remove below re-arms logging once
        /// that id gets a storable answer. For example, two private answers for one app id log
        /// once, and a storable answer followed by another private one logs again.
        /// </summary>
        private IReadOnlyList<Achievement> Handle(SteamAchievementsPayload payload, string appId, string lang)
        {
            if (!payload.CanStore)
            {
                // Not linked server side or a private profile: nothing is stored, and the
                // reason is logged once per app id until a storable answer comes back.
                if (NotStorableLogged.Add(appId))
                {
                    Logger.Instance.Log($"{Tag} achievements - appid {appId} " +
                                        $"{(payload.Linked ? "profile is private" : "account not linked server-side")}; " +
                                        "nothing stored (logged once)");
                }
                return Array.Empty<Achievement>();
            }

            NotStorableLogged.Remove(appId);
            Logger.Instance.Log($"{Tag} achievements - appid {appId} lang={lang} " +
                                $"got={payload.Achievements.Count} unlocked={payload.Unlocked} total={payload.Total}" +
                                (payload.Stale ? " (server cache)" : string.Empty));
            return payload.Achievements;
        }

        private async Task<SteamOwnedPayload> FetchAsync(CancellationToken ct)
        {
            // Reading the flag and clearing it before any await makes the refresh one-shot.
            var refresh = _forceRefresh;
            _forceRefresh = false;
            var url = refresh ? OwnedUrl + "?refresh=1" : OwnedUrl;
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // A missing or invalid token counts as Transient, not NotLinked, so it does not change
            // the cached status.
            if (!await App.Auth.EnsureValidTokenAsync(ct).ConfigureAwait(false) || string.IsNullOrWhiteSpace(App.Session?.AccessToken))
            {
                throw new SteamOwnedUnavailableException(SteamFetchFailure.Transient, "no valid access token for this request");
            }
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", App.Session.AccessToken);

            HttpResponseMessage resp;
            try
            {
                resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any send failure other than an OperationCanceledException becomes Transient
                // carrying only the exception's type name; cancellations propagate unchanged.
                throw new SteamOwnedUnavailableException(SteamFetchFailure.Transient, $"request failed: {ex.GetType().Name}");
            }

            using (resp)
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode)
                {
                    // ReadErrorCode yields null for a body that is not JSON or has no errorCode,
                    // and the mapping picks the failure from that code; the cached status then
                    // follows the failure.
                    var failure = SteamOwnedMapping.FailureForErrorCode(ReadErrorCode(body));
                    _lastKnownStatus = SteamOwnedMapping.StatusFor(failure);
                    var message = $"{Tag} /steam/owned http={(int)resp.StatusCode} -> {failure}";
                    if (failure == SteamFetchFailure.KeyRejected)
                    {
                        // A rejected key is a server-side misconfiguration: logged as an error.
                        Logger.Instance.LogError(message);
                    }
                    else
                    {
                        Logger.Instance.Log(message);
                    }
                    throw new SteamOwnedUnavailableException(failure, $"http {(int)resp.StatusCode}");
                }

                // A success status with 204 or a blank body is still unusable and is reported as
                // Transient.
                if (resp.StatusCode == System.Net.HttpStatusCode.NoContent || string.IsNullOrWhiteSpace(body))
                {
                    throw new SteamOwnedUnavailableException(SteamFetchFailure.Transient, "empty response");
                }

                try
                {
                    return SteamOwnedResponse.Parse(body);
                }
                catch (Exception ex)
                {
                    // Parse errors are wrapped as Transient with the exception's type and message,
                    // so callers see one exception type for every failed fetch.
                    throw new SteamOwnedUnavailableException(SteamFetchFailure.Transient, $"unreadable response: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        private static string? ReadErrorCode(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                // GetString throws when errorCode is not a JSON string, and the catch below turns
                // that into null as well.
                return doc.RootElement.TryGetProperty("errorCode", out var code) ? code.GetString() : null;
            }
            catch
            {
                return null;
            }
        }

        // Linked means a Steam session that carries a Steam id.
        private static bool SessionIsSteam(out string? steamId64)
        {
            // The out value is set from the session even when the method returns false, and is
            // null when there is no session.
            steamId64 = App.Session?.SteamId64;
            return App.Session is not null && App.Session.IsSteam && !string.IsNullOrWhiteSpace(steamId64);
        }
    }
}
