using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BRITEZA.PlatformControl.Auth;

/// <summary>
/// The client side of the ObdaVel sign-in. Keeps the session (DPAPI-protected, beside the app's
/// other token stores in %LOCALAPPDATA%\ObdaVel), refreshes it against the API before use, and
/// runs the sign-in with Steam (the sign-in page does the Steam part; the server hands the session
/// back when the callback reached it). Status changes are raised through PropertyChanged.
/// </summary>
public sealed class SessionManager : INotifyPropertyChanged
{
    private const string ApiBase = "https://api.obdavel.example";
    private const string FileName = "session.tokens";
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("ObdaVel.Auth.Session.v1");
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    private readonly string _directory;
    private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
    private SessionTokens? _tokens;
    private bool _verifiedThisRun;
    private SessionStatus _status;

    public event PropertyChangedEventHandler? PropertyChanged;

    public SessionManager()
    {
        _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaVel");
        _tokens = Load();
        _status = _tokens == null ? SessionStatus.SignedOut : SessionStatus.Unverified;
    }

    public SessionStatus Status
    {
        get => _status;
        private set
        {
            if (_status == value) return;
            _status = value;
            Raise(nameof(Status));
        }
    }

    /// <summary>
    /// Shows the sign-in page at the given address; the app hands in its own page. Unset, the
    /// system browser opens it.
    /// </summary>
    public Action<string>? ShowSignInPage { get; set; }

    public string? AccessToken => _tokens?.AccessToken;
    public string? SteamId64 => _tokens?.SteamId64;
    public bool IsSteam => _tokens?.IsSteam == true;

    /// <summary>
    /// True when <see cref="AccessToken"/> may be sent now, refreshing it first when it is near
    /// expiry or not yet confirmed this run. An unreachable server leaves the session stored and
    /// Unverified; a refused refresh ends it (LoggedOut).
    /// </summary>
    public async Task<bool> EnsureValidTokenAsync(CancellationToken ct = default)
    {
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var tokens = _tokens;
            if (tokens == null) return false;
            switch (tokens.Decide(DateTime.UtcNow, _verifiedThisRun))
            {
                case TokenAction.Use:
                    return true;
                case TokenAction.SignIn:
                    End(SessionStatus.LoggedOut);
                    return false;
            }

            if (Status == SessionStatus.Unverified && _verifiedThisRun) Status = SessionStatus.Reconnecting;
            try
            {
                using var response = await Http.PostAsJsonAsync(ApiBase + "/auth/refresh",
                    new Dictionary<string, string?> { ["refresh_token"] = tokens.RefreshToken }, ct).ConfigureAwait(false);
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.BadRequest)
                {
                    End(SessionStatus.LoggedOut);
                    return false;
                }
                response.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                Adopt(SessionTokens.FromServer(doc.RootElement, DateTime.UtcNow, tokens.RefreshToken));
                return true;
            }
            catch (Exception e) when (e is HttpRequestException or JsonException || (e is TaskCanceledException && !ct.IsCancellationRequested))
            {
                // Offline or a server hiccup: the session is kept, and the old token still goes out
                // while the server would still take it.
                Status = SessionStatus.Unverified;
                _verifiedThisRun = true;
                return tokens.AccessValidAt(DateTime.UtcNow);
            }
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Sign-in with Steam: shows the API's Steam sign-in page (<see cref="ShowSignInPage"/>) and polls the API
    /// for the session it creates once Steam sent the user back to /auth/steam/callback.
    /// Cancelling the token ends the wait (Cancelled).
    /// </summary>
    public async Task<AuthResult> LoginWithSteamAsync(CancellationToken ct = default)
    {
        string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        try
        {
            string page = ApiBase + "/auth/steam/start?state=" + state;
            if (ShowSignInPage is { } show) show(page);
            else Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
            while (true)
            {
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                using var response = await Http.PostAsJsonAsync(ApiBase + "/auth/steam/poll",
                    new Dictionary<string, string> { ["state"] = state }, ct).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.Accepted) continue;   // the user is still on Steam
                if (!response.IsSuccessStatusCode)
                    return new AuthResult(AuthResultKind.Failed, $"HTTP {(int)response.StatusCode}");
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                var tokens = SessionTokens.FromServer(doc.RootElement, DateTime.UtcNow, null);
                if (string.IsNullOrEmpty(tokens.AccessToken))
                    return new AuthResult(AuthResultKind.Failed, "no session in the answer");
                await _refreshGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try { Adopt(tokens); }
                finally { _refreshGate.Release(); }
                return new AuthResult(AuthResultKind.Success);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new AuthResult(AuthResultKind.Cancelled);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new AuthResult(AuthResultKind.NetworkError, e.GetType().Name);
        }
        catch (Exception e)
        {
            return new AuthResult(AuthResultKind.Failed, e.GetType().Name);
        }
    }

    private void Adopt(SessionTokens tokens)
    {
        bool idChanged = !string.Equals(tokens.SteamId64, _tokens?.SteamId64, StringComparison.Ordinal);
        _tokens = tokens;
        _verifiedThisRun = true;
        Save(tokens);
        Raise(nameof(AccessToken));
        if (idChanged) { Raise(nameof(SteamId64)); Raise(nameof(IsSteam)); }
        Status = SessionStatus.SignedIn;
    }

    /// <summary>
    /// Ends the session: the stored tokens are deleted and Status becomes <paramref name="status"/>
    /// (LoggedOut when the user signs out, as when the server ends it).
    /// </summary>
    public void End(SessionStatus status)
    {
        _tokens = null;
        try { File.Delete(FilePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        Raise(nameof(AccessToken));
        Raise(nameof(SteamId64));
        Raise(nameof(IsSteam));
        Status = status;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private string FilePath => Path.Combine(_directory, FileName);

    private SessionTokens? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            try { return JsonSerializer.Deserialize<SessionTokens>(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception)
        {
            // Another user's or a damaged blob reads as no session.
            return null;
        }
    }

    private void Save(SessionTokens tokens)
    {
        Directory.CreateDirectory(_directory);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(tokens);
        try
        {
            string temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            File.Move(temp, FilePath, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
