/*
 * Obtains Xbox Live credentials in two stages: a Microsoft Live token call that redeems an
 * authorization code or a refresh token, then AuthorizeAsync, which trades the resulting access
 * token for a user token and then an XSTS token with the user hash, xuid and gamertag.
 * AuthorizeAsync needs the MsTokenResponse produced by RedeemCodeAsync or RefreshAsync. All
 * traffic goes through SendAsync, which turns transport failures into NetworkError. Non-OK
 * statuses are mapped by ClassifyHttp, or by the XErr code for an XSTS 401. The exception's Reason
 * and IsTransient let callers tell a retryable outage from a rejected credential.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SybeTix.Services.StoreAccounts.Xbox;

// Raised by both ends of the auth chain. Carries the failure class so callers
// can tell a retryable outage from a dead credential.
internal sealed class XboxAuthException : Exception
{
    public XboxAuthException(LinkFailureReason reason, string detail) : base(detail)
    {
        Reason = reason;
    }

    public LinkFailureReason Reason { get; }

    // Network is the only transient class.
    public bool IsTransient => Reason == LinkFailureReason.NetworkError;

    // Marks a rejection of the stored credential itself, as opposed to a
    // rejection that may succeed on a later attempt.
    public bool CredentialsRejected { get; init; }
}

// Microsoft Live OAuth code redemption plus the Xbox Live user-token and XSTS
// calls.
internal sealed class XboxAuthClient
{
    public const string ClientId = "YOUR_XBOX_LIVE_CLIENT_ID";

    // Fixed desktop-flow redirect Microsoft Live accepts for public clients.
    public const string RedirectUri = "https://login.live.com/oauth20_desktop.srf";

    public const string Scope = "Xboxlive.signin Xboxlive.offline_access";

    private const string TokenEndpoint = "https://login.live.com/oauth20_token.srf";
    private const string UserAuthEndpoint = "https://user.auth.xboxlive.com/user/authenticate";
    private const string XstsEndpoint = "https://xsts.auth.xboxlive.com/xsts/authorize";

    // XSTS XErr values for an account without an Xbox profile and for a child
    // account.
    private const long XErrNoXboxProfile = 2148916233L;
    private const long XErrChildAccount = 2148916238;

    private readonly HttpClient _http;

    public XboxAuthClient(HttpClient http)
    {
        _http = http;
    }

    // Exchanges an authorization code for access + refresh tokens.
    public Task<MsTokenResponse> RedeemCodeAsync(string code, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = RedirectUri,
            ["scope"] = Scope,
        };

        // The grant string only labels this step in error messages; the grant type itself travels
        // in the form.
        return PostTokenAsync(form, "authorization_code", ct);
    }

    // Mints a new access token from a stored refresh token.
    public Task<MsTokenResponse> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["client_id"] = ClientId,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["redirect_uri"] = RedirectUri,
            ["scope"] = Scope,
        };

        return PostTokenAsync(form, "refresh_token", ct);
    }

    // MS access token -> Xbox Live user token -> XSTS. Two chained POSTs. The
    // XSTS response also carries the profile (gamertag + xid) and the user hash.
    public async Task<XboxTokens> AuthorizeAsync(MsTokenResponse ms, CancellationToken ct)
    {
        // PostTokenAsync checks only access_token, so a response without refresh_token is rejected
        // here. The refresh token is needed because it is carried into XboxTokens for later
        // refreshes.
        if (string.IsNullOrEmpty(ms.AccessToken) || string.IsNullOrEmpty(ms.RefreshToken))
            throw new XboxAuthException(LinkFailureReason.ProviderRejected,
                "token response missing access_token or refresh_token");

        // PostJsonAsync serializes with default JsonSerializer options, so these property names go
        // out exactly as written, in PascalCase. RpsTicket is the access token prefixed with "d=".
        var userRequest = new
        {
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT",
            Properties = new
            {
                AuthMethod = "RPS",
                SiteName = "user.auth.xboxlive.com",
                RpsTicket = "d=" + ms.AccessToken,
            },
        };

        // "1" is sent as the x-xbl-contract-version header. The step name appears in error
        // messages and only "xsts" selects the XErr mapping.
        var user = await PostJsonAsync<XblAuthResponse>(UserAuthEndpoint, "1", userRequest, "user.auth", ct)
            .ConfigureAwait(false);

        if (string.IsNullOrEmpty(user.Token))
            throw new XboxAuthException(LinkFailureReason.ProviderRejected,
                "user.auth returned no token");

        var xstsRequest = new
        {
            RelyingParty = "http://xboxlive.com",
            TokenType = "JWT",
            Properties = new
            {
                UserTokens = new[] { user.Token },
                SandboxId = "RETAIL",
            },
        };

        // The step must be the literal "xsts" for PostJsonAsync to map a 401 by its XErr code.
        var xsts = await PostJsonAsync<XblAuthResponse>(XstsEndpoint, "1", xstsRequest, "xsts", ct)
            .ConfigureAwait(false);

        // Only the first xui claim is used. The null-conditionals make a missing DisplayClaims or
        // Xui yield null, which triggers the ProviderRejected throw below.
        var xui = xsts.DisplayClaims?.Xui?.FirstOrDefault();
        if (string.IsNullOrEmpty(xsts.Token) || xui is null
            || string.IsNullOrEmpty(xui.Uhs) || string.IsNullOrEmpty(xui.Xid))
            throw new XboxAuthException(LinkFailureReason.ProviderRejected,
                "xsts response missing Token or DisplayClaims.xui[0].uhs/xid");

        // A missing gamertag becomes an empty string. A missing NotAfter is taken as one hour from
        // now.
        return new XboxTokens
        {
            RefreshToken = ms.RefreshToken,
            XstsToken = xsts.Token,
            Uhs = xui.Uhs,
            Xuid = xui.Xid,
            Gamertag = xui.Gtg ?? string.Empty,
            XstsNotAfter = xsts.NotAfter ?? DateTimeOffset.UtcNow.AddHours(1),
        };
    }

    private async Task<MsTokenResponse> PostTokenAsync(
        Dictionary<string, string> form, string grant, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(form),
        };

        // SendAsync returns the status and body for any HTTP status and throws only on transport
        // failure or cancellation.
        var (status, bytes) = await SendAsync(request, $"token({grant})", ct).ConfigureAwait(false);

        MsTokenResponse? parsed = null;
        // The body is parsed whatever the status, so that an error field can go into the exception
        // message.
        try { parsed = JsonSerializer.Deserialize<MsTokenResponse>(bytes, XboxJson.Options); }
        catch (JsonException) { /* malformed body falls through to classification */ }

        // Success needs a 200 status, a parsed body and a non-empty access token. For example, a
        // 200 without access_token reaches ClassifyHttp(200) and becomes ProviderRejected.
        if (status == HttpStatusCode.OK && parsed is not null
            && !string.IsNullOrEmpty(parsed.AccessToken))
        {
            return parsed;
        }

        throw new XboxAuthException(ClassifyHttp(status),
            $"token({grant}) HTTP {(int)status} error={parsed?.Error ?? "none"}");
    }

    private async Task<T> PostJsonAsync<T>(string url, string contractVersion, object body,
                                          string step, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };

        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Add("x-xbl-contract-version", contractVersion);

        var (status, bytes) = await SendAsync(request, step, ct).ConfigureAwait(false);

        // A 200 whose body is the JSON literal null deserializes to null and becomes
        // ProviderRejected. Malformed JSON becomes Unknown. The XboxAuthException thrown inside
        // the try is not a JsonException, so the catch lets it pass.
        if (status == HttpStatusCode.OK)
        {
            try
            {
                var body2 = JsonSerializer.Deserialize<T>(bytes, XboxJson.Options);
                if (body2 is null)
                    throw new XboxAuthException(LinkFailureReason.ProviderRejected,
                        $"{step} returned an empty body");
                return body2;
            }
            catch (JsonException ex)
            {
                throw new XboxAuthException(LinkFailureReason.Unknown,
                    $"{step} returned unparseable JSON ({ex.Message})");
            }
        }

        // XSTS signals the no-Xbox-profile and child-account cases with a 401 and
        // an XErr code, so read XErr and map it before falling back to the
        // generic classifier.
        if (status == HttpStatusCode.Unauthorized && step == "xsts")
        {
            // xerr stays 0 when the body is unparseable or lacks XErr, which maps to
            // ProviderRejected.
            long xerr = 0;
            try
            {
                var error = JsonSerializer.Deserialize<XstsErrorResponse>(bytes, XboxJson.Options);
                xerr = error?.XErr ?? 0;
            }
            catch (JsonException) { /* unknown XErr falls through to ProviderRejected */ }

            var reason = xerr switch
            {
                XErrNoXboxProfile => LinkFailureReason.NoXboxProfile,
                XErrChildAccount => LinkFailureReason.ChildAccount,
                _ => LinkFailureReason.ProviderRejected,
            };

            throw new XboxAuthException(reason, $"xsts HTTP 401 XErr={xerr}");
        }

        throw new XboxAuthException(ClassifyHttp(status), $"{step} HTTP {(int)status}");
    }

    private async Task<(HttpStatusCode Status, byte[] Bytes)> SendAsync(
        HttpRequestMessage request, string step, CancellationToken ct)
    {
        try
        {
            // The body is read fully into memory before the response is disposed, so callers never
            // hold the response.
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            return (response.StatusCode, bytes);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            throw new XboxAuthException(LinkFailureReason.NetworkError,
                step + " unreachable (" + ex.GetType().Name + ")");
        }
    }

    private static LinkFailureReason ClassifyHttp(HttpStatusCode status)
    {
        // 503, 429 and 408 map to NetworkError, the only class IsTransient treats as retryable.
        // 400, 401 and 403 map to ProviderRejected.
        if ((int)status >= 500
            || status == HttpStatusCode.TooManyRequests
            || status == HttpStatusCode.RequestTimeout)
            return LinkFailureReason.NetworkError;

        return LinkFailureReason.ProviderRejected;
    }
}
