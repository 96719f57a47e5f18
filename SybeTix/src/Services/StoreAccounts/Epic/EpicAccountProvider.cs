/*
 * Links, checks, syncs and unlinks an Epic store account, and serves authorized Epic requests to
 * the download and launch code. Sign-in shows a WebView2 overlay on the UI dispatcher, reads an
 * authorization code from its final page, exchanges the code for tokens, and stores them through
 * an EpicTokenSession. That session is built over a token store under the user data folder and the
 * auth client's refresh. Every authorized call goes through SendAuthorizedAsync, so the session
 * alone holds and refreshes tokens while one static HttpClient sends. Install sizes verified
 * during the run are memoized in a static dictionary shared by all instances.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows;
using System.Windows.Interop;
using SybeTix.Controls;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Data;
using SybeTix.Localization;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Epic;

/// <summary>
/// Besides the general store-account contract, this class implements the Epic launch-account view.
/// Those members are explicit interface implementations, so they are reachable only through an
/// IEpicLaunchAccount reference.
/// </summary>
public sealed class EpicAccountProvider : IStoreAccountProvider, IEpicLaunchAccount
{
    private const string Tag = "[EpicAccountProvider]";
    // One per process, shared by every instance of the provider.
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    // Install sizes already verified in this run, by "namespace:catalogItemId".
    private static readonly ConcurrentDictionary<string, long> InstallSizeThisRun = new();

    /// <summary>
    /// Assigned in the constructor rather than inline, because a C# field initializer cannot
    /// reference the instance fields _store and _auth that the session's delegates are bound to.
    /// </summary>
    private readonly EpicTokenSession _session;
    /// <summary>
    /// Uses the shared static client, so token exchange and refresh share its 30-second timeout.
    /// </summary>
    private readonly EpicAuthClient _auth = new(Http);
    private readonly EpicTokenStore _store = new(
        Path.Combine(AppPaths.UserDataRoot, "accounts"));

    public EpicAccountProvider()
    {
        // The session reads, writes and removes tokens only through these store delegates, and it
        // renews them through the auth client's refresh.
        _session = new EpicTokenSession(
            _store.Load,
            _store.Save,
            _store.Delete,
            _auth.RefreshAsync);
    }

    public StoreProvider Provider => StoreProvider.Epic;

    /// <summary>
    /// OR-ed flags that callers test bit by bit; a new capability is one more term here.
    /// </summary>
    public StoreCapabilities Capabilities =>
        StoreCapabilities.OwnedGames
        | StoreCapabilities.Playtime
        | StoreCapabilities.Achievements
        | StoreCapabilities.AchievementRarity;

    /// <summary>
    /// False because every request leaves from this process through the static HttpClient.
    /// </summary>
    public bool RequiresServerProxy => false;

    public bool OffersUnlink => true;

    // UI-only fields: read instead of testing the provider by name.
    public AchievementPointsUnit PointsUnit => AchievementPointsUnit.Xp;
    public bool ProgressIsPercent => true;

    /// <summary>
    /// Runs up to two overlay attempts, exchanges the code, clears the old data if a different
    /// account signs in, saves the tokens, then saves the account row.
    /// </summary>
    public async Task<LinkResult> LinkAsync(LinkOptions options, CancellationToken ct)
    {
        Logger.Instance.Log($"{Tag} LinkAsync - started");

        // A final page that carries no code is re-opened once: a fresh
        // visit usually finishes the hand-off the page was waiting for.
        string? code = null;
        // The loop ends when a code is found or after attempt 2. Attempt 2 without a code returns
        // Failed, so the loop never falls through with code still null.
        for (var attempt = 1; attempt <= 2 && code is null; attempt++)
        {
            OAuthOverlayResult overlay;
            try
            {
                // Any exception from the overlay ends linking as Unknown, with no second attempt.
                overlay = await ShowSignInOverlayAsync();
            }
            catch (Exception ex)
            {
                return Failed(LinkFailureReason.Unknown, $"sign-in overlay failed ({ex.GetType().Name})");
            }

            // A user close, an unsuccessful navigation and a missing page text all count as a
            // dismissal, which gives NotLinked with WasCancelled set.
            if (overlay.WasCancelled || !overlay.Succeeded || overlay.PageText is null)
                return Cancelled("overlay dismissed");

            // Only a Code outcome is used; any other outcome leads to a retry or, on attempt 2, a
            // ProviderRejected failure.
            var finalPage = EpicAuthPage.ParseFinalPage(overlay.PageText);
            if (finalPage.Outcome == EpicPageOutcome.Code)
            {
                code = finalPage.Code;
                break;
            }

            Logger.Instance.Log($"{Tag} LinkAsync - final page without a code ({finalPage}), attempt {attempt} of 2");
            if (attempt == 2)
                return Failed(LinkFailureReason.ProviderRejected,
                    $"final page without an authorization code twice (last: {finalPage})");
        }
        // The null-forgiving operator holds because the loop above either sets code or returns.
        var authorizationCode = code!;

        try
        {
            // Only from this point is ct observed; the overlay steps above do not take it.
            var tokens = await _auth.ExchangeCodeAsync(authorizationCode, ct);
            var existing = DatabaseHelper.GetStoreAccount(Provider);
            // Clears data only when a stored user id exists and differs. For example, stored "A"
            // and new "B" clears it, while a first link or a relink of "A" keeps the data.
            if (!string.IsNullOrEmpty(existing?.ProviderUserId)
                && existing.ProviderUserId != tokens.AccountId)
            {
                // A different account link is a different library: nothing
                // of the previous account's games may carry over.
                Logger.Instance.Log($"{Tag} LinkAsync - a different account was linked; clearing the previous one's data");
                DatabaseHelper.ClearStoreAccountData(Provider);
                // Nulling the row makes LinkedAt start at now and LastSyncAt start empty for the
                // new account.
                existing = null;
            }

            try
            {
                // Tokens are saved before the Linked row is written, so a save failure returns
                // before the database claims a link. Cancellation is let through to the outer
                // handler.
                await _session.StoreLinkAsync(tokens, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Failed(LinkFailureReason.Unknown, $"tokens could not be saved ({ex.GetType().Name})");
            }

            // Relinking the same account keeps its original LinkedAt and its last sync time.
            var account = new StoreAccount
            {
                Provider = Provider,
                ProviderUserId = tokens.AccountId,
                DisplayName = tokens.DisplayName,
                Status = AccountStatus.Linked,
                LinkedAt = existing?.LinkedAt ?? DateTime.UtcNow,
                LastSyncAt = existing?.LastSyncAt,
            };
            DatabaseHelper.SaveStoreAccount(account);
            Logger.Instance.Log("[EpicAccountProvider] LinkAsync - linked");
            return new LinkResult
            {
                Status = AccountStatus.Linked,
                Account = account,
                Reason = LinkFailureReason.None,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Cancelled("cancelled during token exchange");
        }
        catch (EpicAuthException ex)
        {
            // The auth client's exception already carries the failure reason to report.
            return Failed(ex.Reason, ex.Message);
        }
        catch (Exception ex)
        {
            return Failed(LinkFailureReason.Unknown, $"unexpected {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Tokens go first; cookie clearing logs its own failures, so the catalog is cleared even when
    /// the cookies are not.
    /// </summary>
    public async Task UnlinkAsync()
    {
        await _session.ClearAsync();
        // The WebView2 cookies are part of the link, and the catalog cache
        // goes with the tokens.
        await ClearEpicCookiesAsync();
        DatabaseHelper.ClearEpicCatalog();
        Logger.Instance.Log("[EpicAccountProvider] UnlinkAsync - tokens deleted");
    }

    // Logging only on the failure paths: a Linked answer has nothing
    // diagnostic to record. An expired access token refreshes on the
    // next request here.
    public async Task<AccountStatus> GetStatusAsync()
    {
        // With no stored tokens the answer is NotLinked, with no network call.
        if (!_store.Exists)
            return AccountStatus.NotLinked;
        try
        {
            // Succeeds when the tokens are valid, possibly after a refresh by the session.
            await _session.GetValidAsync();
            return AccountStatus.Linked;
        }
        catch (EpicAuthException ex)
        {
            // Whether tokens remain is read again after the failure, not reused from the check
            // above.
            var status = EpicTokenSession.StatusFor(_store.Exists, ex);
            Logger.Instance.Log($"{Tag} GetStatusAsync - {status}: {ex.Message}");
            return status;
        }
    }

    /// <summary>
    /// Reads every library page, resolves catalog entries through the database cache, adds playtime
    /// and stored no-achievement answers, then builds the owned list.
    /// </summary>
    public async Task<IReadOnlyList<OwnedGame>> GetOwnedGamesAsync(CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        try
        {
            // Each request is passed as a factory rather than a message because an
            // HttpRequestMessage can be sent only once; the session builds it when it sends.
            var records = await EpicLibrary.ReadAllPagesAsync(
                (cursor, token) => SendAuthorizedAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, EpicLibrary.LibraryUrl(cursor)),
                    "library", token),
                ct);

            // The resolver loads and saves the catalog cache through the database and fetches
            // missing entries with authorized catalog requests.
            var resolver = new EpicCatalogResolver(
                DatabaseHelper.LoadEpicCatalog,
                DatabaseHelper.SaveEpicCatalog,
                (ns, ids, token) => SendAuthorizedAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, EpicLibrary.CatalogUrl(ns, ids)),
                    "catalog", token));
            var resolution = await resolver.ResolveAsync(EpicLibrary.KeysToResolve(records), ct);

            // This may be null, which BuildOwned receives as "no playtime answer this sync".
            var playtime = await FetchPlaytimeAsync(ct);
            // Games already stored as having no achievements keep that answer.
            var known = EpicAchievements.KnownWithoutAchievements(DatabaseHelper.GetOwnedGames(Provider), DateTime.UtcNow);

            // The counts come back through the out parameter and are used only for the log line
            // below.
            var owned = EpicLibrary.BuildOwned(records, resolution.Entries, playtime, DateTime.UtcNow, out var counts, known);
            Logger.Instance.Log($"{Tag} library - {counts}");
            Logger.Instance.Log($"{Tag} catalog - {resolution}; {(DateTime.UtcNow - started).TotalSeconds:F1}s in all");
            return owned;
        }
        catch (EpicAuthException ex) when (ex.IsTransient || ex.CredentialsRejected)
        {
            throw new EpicSyncStoppedException(EpicTokenSession.StatusFor(true, ex), ex.Message);
        }
    }

    // Returns null when the fetch could not produce an answer, so the
    // stored minutes are left where they are and the next sync retries.
    private async Task<IReadOnlyDictionary<string, int>?> FetchPlaytimeAsync(CancellationToken ct)
    {
        try
        {
            // The account id is needed to build the playtime URL.
            var tokens = await _session.GetValidAsync(ct: ct);
            var body = await SendAuthorizedAsync(
                () => new HttpRequestMessage(HttpMethod.Get, EpicLibrary.PlaytimeUrl(tokens.AccountId)),
                "playtime", ct);
            // Repeated appNames are skipped by the parser, and only their number is logged.
            var parsed = EpicLibrary.ParsePlaytime(body, out var repeated);
            Logger.Instance.Log($"{Tag} playtime - {parsed.Count} entr{(parsed.Count == 1 ? "y" : "ies")}"
                + (repeated > 0 ? $", {repeated} repeated appName(s) ignored" : ""));
            return parsed;
        }
        catch (EpicAuthException ex) when (!ex.CredentialsRejected)
        {
            Logger.Instance.Log($"{Tag} playtime - not fetched ({ex.Message}); stored minutes are kept");
            return null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException)
        {
            Logger.Instance.Log($"{Tag} playtime - answer unreadable ({ex.GetType().Name}); stored minutes are kept");
            return null;
        }
    }

    /// <summary>
    /// Gathers the stored row, a locale from the UI language and format culture, and callbacks for
    /// the account id, the GraphQL request, the no-achievements answer and logging.
    /// </summary>
    public Task<IReadOnlyList<Achievement>> GetAchievementsAsync(string providerGameId, CancellationToken ct)
    {
        // The tokens are held and refreshed by _session alone; this only
        // asks which account the request is for.
        return EpicAchievementsSync.GetAsync(
            providerGameId,
            DatabaseHelper.GetOwnedGame(Provider, providerGameId),
            EpicAchievements.LocaleFor(LocalizationManager.CurrentCulture.TwoLetterISOLanguageName, LocalizationManager.FormatCulture.Name),
            async token => (await _session.GetValidAsync(ct: token).ConfigureAwait(false)).AccountId,
            (body, step, token) => SendAuthorizedAsync(() => EpicAchievements.GraphQlRequest(body), step, token),
            () =>
            {
                // Marks the game as having no achievements and stamps when that was learned.
                DatabaseHelper.SetSupportsAchievements(Provider, providerGameId, false);
                DatabaseHelper.SetAchievementsFetchedAt(Provider, providerGameId, DateTime.UtcNow);
            },
            line => Logger.Instance.Log(line),
            ct);
    }

    /// <summary>Sends <paramref name="build"/>'s request with the stored
    /// session's tokens; see
    /// <see cref="EpicTokenSession.SendAuthorizedAsync"/>.</summary>
    internal Task<byte[]> SendAuthorizedAsync(Func<HttpRequestMessage> build, string step, CancellationToken ct)
        => _session.SendAuthorizedAsync(build, (request, token) => Http.SendAsync(request, token), step, ct);

    /// <summary>The stored session, for the download engine. See
    /// <see cref="IEpicAuthorizedRequests"/>.</summary>
    internal IEpicAuthorizedRequests DownloadRequests => _session;

    /// <summary>Install size for one owned game: a size verified earlier
    /// in this run is returned as is; otherwise it is resolved from the
    /// stored size and the game's manifest location. <c>null</c> means
    /// the row has no catalog ids or no size could be resolved.
    /// </summary>
    internal async Task<long?> InstallSizeAsync(OwnedGame owned, CancellationToken ct)
    {
        // A row lacking any of the namespace, item id or app name gets no size, since all three
        // build the location URL.
        var namespaceId = owned.CatalogNamespace;
        var catalogItemId = owned.CatalogItemId;
        if (string.IsNullOrEmpty(namespaceId) || string.IsNullOrEmpty(catalogItemId) || string.IsNullOrEmpty(owned.ProviderGameId))
        {
            Logger.Instance.Log($"[EpicInstallSize] {owned.ProviderGameId}: no catalog ids on the owned row; no size");
            return null;
        }
        // For example, namespace "ns1" and item "item9" give the key "ns1:item9".
        var key = namespaceId + ":" + catalogItemId;
        // A memo hit skips both the database and the network.
        if (InstallSizeThisRun.TryGetValue(key, out var sizeThisRun))
            return sizeThisRun;

        // The stored catalog entry may already carry a size that ResolveAsync can answer from.
        var catalogEntry = DatabaseHelper.GetEpicInstallSize(namespaceId, catalogItemId);
        var locationsUrl = EpicInstallSize.LocationUrl(namespaceId, catalogItemId, owned.ProviderGameId);

        // Two fetchers are passed: an authorized manifest-location request, and a plain CDN
        // download without tokens that yields null on a non-success status instead of throwing.
        var answer = await EpicInstallSize.ResolveAsync(
            owned.ProviderGameId,
            catalogEntry,
            () => SendAuthorizedAsync(
                () => new HttpRequestMessage(HttpMethod.Get, locationsUrl),
                "Epic manifest location", ct),
            async cdn =>
            {
                // The response is disposed once its body has been read.
                using var response = await Http.GetAsync(cdn, ct).ConfigureAwait(false);
                return response.IsSuccessStatusCode
                    ? await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false)
                    : null;
            },
            line => Logger.Instance.Log(line),
            ct).ConfigureAwait(false);

        // No answer means no size, and nothing is memoized.
        if (answer is null)
            return null;

        // Only a fresh answer is written back; a false result means no catalog row existed to hold
        // it.
        if (!answer.FromCache)
        {
            var stored = DatabaseHelper.SetEpicInstallSize(namespaceId, catalogItemId, answer.Bytes, answer.Build);
            if (!stored)
                Logger.Instance.Log($"[EpicInstallSize] {owned.ProviderGameId}: {key} is not in the catalog cache; the size is shown, not kept");
        }
        // Only a verified size is memoized for the rest of the run.
        if (answer.Verified)
            InstallSizeThisRun[key] = answer.Bytes;
        // An unverified or unstored size is still returned to the caller for this call.
        return answer.Bytes;
    }

    /// <summary>Whether there are stored tokens.</summary>
    internal bool HasStoredLink => _store.Exists;

    /// <summary>
    /// An authorized fetch of the asset list, returned as raw bytes for the caller to parse.
    /// </summary>
    internal Task<byte[]> AssetListAsync(CancellationToken ct)
        => SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, EpicUpdateRules.AssetListUrl),
            "Epic asset list", ct);

    /// <summary>
    /// Sends the same manifest-location request that InstallSizeAsync uses, without any caching.
    /// </summary>
    internal Task<byte[]> LiveLocationAsync(string ns, string catalogItemId, string appName, CancellationToken ct)
        => SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, EpicInstallSize.LocationUrl(ns, catalogItemId, appName)),
            "Epic manifest location", ct);

    // IEpicLaunchAccount implementation: the download engine's view of this link.
    bool IEpicLaunchAccount.HasStoredLink => _store.Exists;

    /// <summary>
    /// The session may refresh before answering; AccountId is asserted non-null.
    /// </summary>
    async Task<EpicLaunchIdentity> IEpicLaunchAccount.IdentityAsync(CancellationToken ct)
    {
        var tokens = await _session.GetValidAsync(ct: ct).ConfigureAwait(false);
        return new EpicLaunchIdentity(tokens.AccountId!, tokens.DisplayName);
    }

    /// <summary>
    /// One catalog fetch for one item; null when the answer lacks that item, otherwise its
    /// ownership-token flag, which may itself be null.
    /// </summary>
    async Task<bool?> IEpicLaunchAccount.OwnershipFlagAsync(string ns, string catalogItemId, CancellationToken ct)
    {
        var body = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, EpicLibrary.CatalogUrl(ns, new[] { catalogItemId })),
            "catalog", ct).ConfigureAwait(false);
        var entries = EpicLibrary.ParseCatalog(body, ns, DateTimeOffset.UtcNow);
        if (!entries.TryGetValue(catalogItemId, out var entry))
            return null;
        // Caching the entry lets CatalogEntryForInstallAsync later answer from the cache.
        DatabaseHelper.SaveEpicCatalog(new[] { entry });
        return entry.OwnershipToken;
    }

    /// <summary>
    /// The same session object that DownloadRequests exposes.
    /// </summary>
    IEpicAuthorizedRequests IEpicLaunchAccount.Requests => _session;

    /// <summary>
    /// A plain send with the shared client; no tokens are added here.
    /// </summary>
    Task<HttpResponseMessage> IEpicLaunchAccount.SendAsync(HttpRequestMessage request, CancellationToken ct) => Http.SendAsync(request, ct);

    /// <summary>The one game's catalog entry, from the cached catalog
    /// when it already carries the install attributes and from one fetch
    /// by id otherwise. The row's own namespace is part of the key. Null
    /// only when neither produced an answer.
    /// </summary>
    internal async Task<EpicCatalogEntry?> CatalogEntryForInstallAsync(string ns, string catalogItemId, CancellationToken ct)
    {
        // The cache is keyed by the (namespace, item id) pair.
        var cached = DatabaseHelper.LoadEpicCatalog().GetValueOrDefault((ns, catalogItemId));
        // A cached entry without install attributes still triggers a fetch.
        if (cached is not null && cached.HasInstallAttributes)
            return cached;

        var body = await SendAuthorizedAsync(
            () => new HttpRequestMessage(HttpMethod.Get, EpicLibrary.CatalogUrl(ns, new[] { catalogItemId })),
            "catalog", ct);
        var answer = EpicLibrary.ParseCatalog(body, ns, DateTimeOffset.UtcNow);
        // When the fetch lacks the item, the cached entry (which may be null) is the answer.
        if (!answer.TryGetValue(catalogItemId, out var fresh))
        {
            Logger.Instance.Log($"{Tag} install catalog - {ns}:{catalogItemId} missing from the answer; "
                + (cached is not null ? "the cached entry is used without its folder name" : "no entry"));
            return cached;
        }
        // The fresh entry replaces the cached one for later calls.
        DatabaseHelper.SaveEpicCatalog(new[] { fresh });
        Logger.Instance.Log($"{Tag} install catalog - {ns}:{catalogItemId} refreshed (folder name {(fresh.FolderName is not null ? "present" : "absent")}, "
            + $"ownership token {(fresh.OwnershipToken == true ? "required" : "not required")})");
        return fresh;
    }

    // Runs the overlay on the UI dispatcher: the overlay's
    // WebView2/HwndSource are single-thread objects.
    private static Task<OAuthOverlayResult> ShowSignInOverlayAsync() =>
        Application.Current.Dispatcher.InvokeAsync(() =>
            new ObdaVelOAuthOverlay(new OAuthOverlayOptions(
                EpicAuthPage.LoginUrl,
                EpicAuthPage.IsRedirectPage)
            {
                RedirectMode = OAuthRedirectMode.ReadPageOnCompletion,
                StatusLabelKey = "signin_epic_overlay",
            }).ShowAsync()).Task.Unwrap();

    /// <summary>
    /// Opens a hidden WebView2 controller on the main window only to reach its cookie manager.
    /// </summary>
    private static async Task ClearEpicCookiesAsync()
    {
        // A cookie on the overlay's WebView2 profile would survive a
        // tokens-only unlink and let the next visit sign back into the
        // same account silently. A failure here degrades to the tokens
        // being gone anyway, so it is logged rather than escalated.
        try
        {
            // With no WPF application there is no dispatcher, so nothing is cleared.
            var window = Application.Current;
            if (window is null)
                return;
            await window.Dispatcher.InvokeAsync(async () =>
            {
                var main = MainWindow.Instance;
                if (main is null)
                    return;
                // A window that has no handle yet cannot host a controller.
                var handle = new WindowInteropHelper(main).Handle;
                if (handle == IntPtr.Zero)
                    return;
                var environment = await WebView2Shared.CreateEnvironmentAsync();
                var controller = await environment.CreateCoreWebView2ControllerAsync(handle);
                try
                {
                    controller.IsVisible = false;
                    var manager = controller.CoreWebView2.CookieManager;
                    // An empty URI asks WebView2 for every cookie; the domain filter keeps the
                    // Epic ones.
                    var cookies = (await manager.GetCookiesAsync(string.Empty))
                        .Where(c => EpicAuthPage.IsEpicCookieDomain(c.Domain))
                        .ToList();
                    foreach (var cookie in cookies)
                        manager.DeleteCookie(cookie);
                    // Leading dots are trimmed and duplicates compared case-insensitively, so
                    // ".example.com" and "example.com" appear once.
                    var domains = string.Join(", ", cookies.Select(c => c.Domain.TrimStart('.')).Distinct(StringComparer.OrdinalIgnoreCase));
                    Logger.Instance.Log($"{Tag} UnlinkAsync - cleared {cookies.Count} Epic cookie(s){(cookies.Count > 0 ? $" ({domains})" : "")}");
                }
                finally
                {
                    // Closing in finally releases the hidden controller even when deletion throws.
                    controller.Close();
                }
            }).Task.Unwrap();
        }
        catch (Exception ex)
        {
            // Unwrap lets failures inside the dispatcher lambda reach this catch.
            Logger.Instance.LogError($"{Tag} UnlinkAsync - Epic cookies not cleared ({ex.GetType().Name}); the next email sign-in may not ask for credentials");
        }
    }

    /// <summary>
    /// A cancel is logged as an ordinary line and returns NotLinked with both WasCancelled and the
    /// Cancelled reason set.
    /// </summary>
    private static LinkResult Cancelled(string detail)
    {
        Logger.Instance.Log($"{Tag} LinkAsync - cancelled: {detail}");
        return new LinkResult
        {
            Status = AccountStatus.NotLinked,
            WasCancelled = true,
            Reason = LinkFailureReason.Cancelled,
            Detail = detail,
        };
    }

    /// <summary>
    /// A failure is logged as an error, and WasCancelled keeps its default.
    /// </summary>
    private static LinkResult Failed(LinkFailureReason reason, string detail)
    {
        Logger.Instance.LogError($"{Tag} LinkAsync - failed ({reason}): {detail}");
        return new LinkResult
        {
            Status = AccountStatus.NotLinked,
            Reason = reason,
            Detail = detail,
        };
    }
}
