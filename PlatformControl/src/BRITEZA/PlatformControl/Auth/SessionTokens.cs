using System.Text.Json.Serialization;

namespace BRITEZA.PlatformControl.Auth;

/// <summary>Where the ObdaVel session stands for the rest of the app.</summary>
public enum SessionStatus
{
    /// <summary>Nothing stored: no one has signed in on this machine.</summary>
    SignedOut,
    /// <summary>The server confirmed the session this run.</summary>
    SignedIn,
    /// <summary>A stored session the server could not be asked about (offline); kept as it is.</summary>
    Unverified,
    /// <summary>Asking the server again after it could not be reached.</summary>
    Reconnecting,
    /// <summary>The server ended the session (signed out elsewhere, refresh refused); nothing is stored any more.</summary>
    LoggedOut,
}

public enum AuthResultKind
{
    Success,
    Cancelled,
    NetworkError,
    Failed,
}

public sealed record AuthResult(AuthResultKind Kind, string? Error = null);

/// <summary>What <see cref="SessionManager.EnsureValidTokenAsync"/> does with the stored tokens.</summary>
public enum TokenAction
{
    /// <summary>The access token is good: send it.</summary>
    Use,
    /// <summary>Ask the server for a new access token with the refresh token.</summary>
    Refresh,
    /// <summary>Nothing usable is stored: a sign-in is needed.</summary>
    SignIn,
}

/// <summary>The stored session as the server issued it (JSON at rest, DPAPI-protected).</summary>
public sealed class SessionTokens
{
    /// <summary>A token this close to its expiry is refreshed before use, so a request never carries one that lapses in flight.</summary>
    public static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(60);

    [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    [JsonPropertyName("access_expires_at")] public DateTime AccessExpiresAt { get; set; }
    [JsonPropertyName("provider")] public string? Provider { get; set; }
    [JsonPropertyName("steam_id")] public string? SteamId64 { get; set; }

    public bool IsSteam => string.Equals(Provider, "steam", StringComparison.OrdinalIgnoreCase);

    /// <summary>True while the access token is still accepted by the server (expiry not reached).</summary>
    public bool AccessValidAt(DateTime utcNow)
        => !string.IsNullOrEmpty(AccessToken) && utcNow < AccessExpiresAt;

    /// <summary>
    /// The first use in a run always refreshes, which is how the server confirms the stored
    /// session; after that the access token is used until it comes within <see cref="ExpirySkew"/>
    /// of its expiry. Without a refresh token an expired access token needs a new sign-in.
    /// </summary>
    public TokenAction Decide(DateTime utcNow, bool verifiedThisRun)
    {
        bool canRefresh = !string.IsNullOrEmpty(RefreshToken);
        if (!canRefresh && !AccessValidAt(utcNow)) return TokenAction.SignIn;
        if (!verifiedThisRun || AccessExpiresAt - utcNow < ExpirySkew)
            return canRefresh ? TokenAction.Refresh : TokenAction.Use;
        return TokenAction.Use;
    }

    /// <summary>Reads the server's token answer: access_token, refresh_token (kept when absent), expires_in seconds, provider, steam_id.</summary>
    public static SessionTokens FromServer(System.Text.Json.JsonElement body, DateTime utcNow, string? previousRefresh)
    {
        string? Str(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
        int expiresIn = body.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 0;
        return new SessionTokens
        {
            AccessToken = Str("access_token"),
            RefreshToken = Str("refresh_token") ?? previousRefresh,
            AccessExpiresAt = utcNow.AddSeconds(expiresIn),
            Provider = Str("provider"),
            SteamId64 = Str("steam_id"),
        };
    }
}
