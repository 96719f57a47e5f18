/*
 * Trades an authorization code or a refresh token for an EpicTokens pair at Epic's token endpoint.
 * Both public calls build a form and go through RequestTokensAsync. It posts the form with the
 * client registration as Basic credentials. Every failure other than the caller's own cancellation
 * becomes an EpicAuthException, whose Reason comes from Classify or marks an unreadable answer.
 * Expiry times are computed from the moment the answer arrived.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Services.StoreAccounts.Epic;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// The calls to Epic's account service: the authorization code from the sign-in page and a refresh
/// token, each traded for a token pair at the token endpoint.
/// </summary>
internal sealed class EpicAuthClient
{
    public const string TokenUrl = "https://account-public-service-prod03.ol.epicgames.com/account/api/oauth/token";

    // The launcher client registration the sign-in page and the token endpoint know this app by.
    public const string ClientId = "YOUR_EPIC_CLIENT_ID";
    /// <summary>
    /// Combined with ClientId into the Basic header of every token request.
    /// </summary>
    private const string ClientSecret = "YOUR_EPIC_CLIENT_SECRET";

    private readonly HttpClient _http;

    public EpicAuthClient(HttpClient http) => _http = http ?? throw new ArgumentNullException(nameof(http));

    /// <summary>Puts the account's bearer token on one request.</summary>
    public static void Authorize(HttpRequestMessage request, string accessToken)
        => request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

    /// <summary>
    /// A refused status as a link failure: a timeout, throttling or a server fault is transient
    /// (NetworkError), a 4xx refusal is the provider rejecting the request.
    /// </summary>
    public static LinkFailureReason Classify(HttpStatusCode status) => (int)status switch
    {
        408 or 429 or >= 500 => LinkFailureReason.NetworkError,
        >= 400 => LinkFailureReason.ProviderRejected,
        _ => LinkFailureReason.Unknown,
    };

    /// <summary>
    /// A refused code surfaces as an EpicAuthException whose Reason Classify took from the status,
    /// for instance 400 as ProviderRejected.
    /// </summary>
    public Task<EpicTokens> ExchangeCodeAsync(string code, CancellationToken ct)
        => RequestTokensAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["token_type"] = "eg1",
        }, "code exchange", ct);

    /// <summary>
    /// Only the refresh token of the given pair is sent; the answer is a whole new EpicTokens.
    /// </summary>
    public Task<EpicTokens> RefreshAsync(EpicTokens tokens, CancellationToken ct)
        => RequestTokensAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = tokens.RefreshToken,
            ["token_type"] = "eg1",
        }, "refresh", ct);

    private async Task<EpicTokens> RequestTokensAsync(Dictionary<string, string> form, string step, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, TokenUrl) { Content = new FormUrlEncodedContent(form) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.ASCII.GetBytes(ClientId + ":" + ClientSecret)));
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            throw new EpicAuthException(LinkFailureReason.NetworkError, $"{step} unreachable ({e.GetType().Name})");
        }
        using (response)
        {
            // Classify maps the status: 408, 429 and 5xx give NetworkError, other 4xx give
            // ProviderRejected, and anything else gives Unknown.
            if (!response.IsSuccessStatusCode)
                throw new EpicAuthException(Classify(response.StatusCode), $"{step} HTTP {(int)response.StatusCode}");
            var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // Expiries are relative to this moment: an expires_in of 7200 gives an AccessExpiresAt
            // two hours after the answer was read.
            var now = DateTimeOffset.UtcNow;
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A missing required property throws KeyNotFoundException, and a value of the
                // wrong JSON kind throws InvalidOperationException. Only displayName is optional;
                // when absent it becomes empty.
                var tokens = new EpicTokens
                {
                    AccessToken = root.GetProperty("access_token").GetString() ?? "",
                    AccessExpiresAt = now.AddSeconds(root.GetProperty("expires_in").GetDouble()),
                    RefreshToken = root.GetProperty("refresh_token").GetString() ?? "",
                    RefreshExpiresAt = now.AddSeconds(root.GetProperty("refresh_expires").GetDouble()),
                    AccountId = root.GetProperty("account_id").GetString() ?? "",
                    DisplayName = root.TryGetProperty("displayName", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "",
                };
                // Null values pass the reads above as "". This check is what rejects a pair with
                // no access token, refresh token or account id.
                if (tokens.AccessToken.Length == 0 || tokens.RefreshToken.Length == 0 || tokens.AccountId.Length == 0)
                    throw new FormatException("empty token field");
                return tokens;
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                // An unreadable answer is reported as Unknown rather than as a network or provider
                // failure.
                throw new EpicAuthException(LinkFailureReason.Unknown, $"{step} answer unreadable ({e.GetType().Name})");
            }
        }
    }
}
