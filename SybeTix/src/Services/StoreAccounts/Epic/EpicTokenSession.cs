using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Epic;

/// <summary>
/// The refresh-and-rotation state machine: one live access token, expiry
/// honoured with a skew, an authorized call answered 401 gets ONE refresh and
/// ONE retry, then the failure is handed back to the caller.
/// </summary>
/// <remarks>
/// The refreshed pair replaces the old one AND the refreshed pair is what
/// gets persisted.
/// </remarks>
internal sealed class EpicTokenSession : IEpicAuthorizedRequests
{
    /// <summary>How early a token near its expiry is treated as expired, so a request started now does not die mid-flight.</summary>
    public static readonly TimeSpan ExpirySkew = TimeSpan.FromMinutes(5);

    private const string Tag = "[EpicAccountProvider]";
    private readonly Func<EpicTokens?> _load;
    private readonly Action<EpicTokens> _save;
    private readonly Action _delete;
    private readonly Func<EpicTokens, CancellationToken, Task<EpicTokens>> _refresh;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The live tokens; seeded from storage on first use, null when there are none.</summary>
    private EpicTokens? _tokens;

    /// <summary>
    /// Bumped by <see cref="ClearAsync"/>: a refresh whose result arrives after
    /// an Unlink is discarded, not written over the deletion.
    /// </summary>
    private int _epoch;

    public EpicTokenSession(
        Func<EpicTokens?> load,
        Action<EpicTokens> save,
        Action delete,
        Func<EpicTokens, CancellationToken, Task<EpicTokens>> refresh,
        Func<DateTimeOffset>? now = null)
    {
        _load = load ?? throw new ArgumentNullException(nameof(load));
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _delete = delete ?? throw new ArgumentNullException(nameof(delete));
        _refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Whether a held access token must be replaced before use; a pure
    /// function so the skew rule is pinned without a token store.
    /// </summary>
    public static bool NeedsRefresh(EpicTokens tokens, DateTimeOffset now, bool force)
        => force || tokens.AccessExpiresAt - ExpirySkew <= now;

    /// <summary>Whether the refresh token itself is past its expiry (the one case no refresh can recover).</summary>
    public static bool RefreshTokenExpired(EpicTokens tokens, DateTimeOffset now)
        => tokens.RefreshExpiresAt <= now;

    /// <summary>
    /// A token fit for immediate use: the held one while it is comfortably
    /// inside its lifetime, otherwise a freshly rotated pair that has already
    /// been persisted. A refresh the endpoint rejects is
    /// <see cref="EpicAuthException.CredentialsRejected"/>, a transient one
    /// is not, so the caller never has to guess.
    /// </summary>
    /// <exception cref="EpicAuthException">Nothing is stored, the refresh token expired, the refresh was rejected, or rotation could not be persisted.</exception>
    public async Task<EpicTokens> GetValidAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        // Every read and rotation of _tokens runs under this gate, so concurrent callers never
        // start two refreshes of the same refresh token.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This reloads from storage whenever nothing is held, including after ClearAsync or
            // after a rotation that could not be saved.
            _tokens ??= _load();
            if (_tokens is null)
            {
                throw new EpicAuthException(LinkFailureReason.ProviderRejected, "no stored tokens")
                {
                    CredentialsRejected = true,
                };
            }

            var now = _now();
            // With AccessExpiresAt at 12:00 and the five-minute skew, the held token is returned
            // until 11:54:59 and refreshed from 11:55 on.
            if (!NeedsRefresh(_tokens, now, forceRefresh))
            {
                return _tokens;
            }
            // This is checked only once a refresh is needed, so a live access token is still
            // handed out after its refresh token lapses.
            if (RefreshTokenExpired(_tokens, now))
            {
                throw new EpicAuthException(LinkFailureReason.ProviderRejected, "refresh token expired")
                {
                    CredentialsRejected = true,
                };
            }

            // The epoch is captured before the await so that an Unlink landing while the refresh
            // is in flight can be detected afterwards.
            var epoch = Volatile.Read(ref _epoch);
            EpicTokens refreshed;
            // Only non-transient failures are rewrapped as CredentialsRejected; a transient
            // EpicAuthException propagates unchanged.
            try
            {
                refreshed = await _refresh(_tokens, ct).ConfigureAwait(false);
            }
            catch (EpicAuthException e) when (!e.IsTransient)
            {
                throw new EpicAuthException(e.Reason, "refresh rejected: " + e.Message)
                {
                    CredentialsRejected = true,
                };
            }
            // ClearAsync bumps the epoch before it waits on the gate, so a mismatch here means
            // storage is about to be deleted and must not be rewritten.
            if (epoch != Volatile.Read(ref _epoch))
            {
                throw new EpicAuthException(LinkFailureReason.Cancelled, "unlinked during refresh")
                {
                    CredentialsRejected = true,
                };
            }

            // Rotation must be PERSISTED before the new access token is
            // handed to anyone.
            try
            {
                _save(refreshed);
            }
            catch (Exception e)
            {
                // The unsaved pair is dropped rather than kept, so the next call rereads whatever
                // storage still holds.
                _tokens = null;
                Logger.Instance.LogError(
                    $"[EpicAccountProvider] refresh FAILED: the rotated tokens could not be saved ({e.GetType().Name}); the new access token is not used and the account must be signed in again");
                throw new EpicAuthException(LinkFailureReason.Unknown, $"refresh not persisted ({e.GetType().Name})");
            }
            _tokens = refreshed;
            Logger.Instance.Log($"{Tag} tokens refreshed (access valid until {refreshed.AccessExpiresAt:u})");
            return refreshed;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Persists a freshly upgraded token set and installs it as the live one.</summary>
    public async Task StoreLinkAsync(EpicTokens tokens, CancellationToken ct)
    {
        // The pair is saved before it is installed, so a failed save leaves the live tokens
        // untouched.
        ArgumentNullException.ThrowIfNull(tokens);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _save(tokens);
            _tokens = tokens;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Forgets the tokens in memory and on disk (the Unlink path).</summary>
    public async Task ClearAsync()
    {
        // The epoch is bumped before the wait, because an in-flight refresh holds the gate and
        // must see the change when it resumes.
        Interlocked.Increment(ref _epoch);
        // There is no cancellation token here, so an Unlink always completes and waits out any
        // refresh in progress.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _tokens = null;
            _delete();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends one authorized request: a 401 triggers exactly one forced
    /// refresh and one retry, and a second 401 surfaces as
    /// <see cref="EpicAuthException"/>.
    /// </summary>
    /// <param name="build">Builds a fresh request each attempt (requests are single-use).</param>
    /// <param name="send">Sends a request and returns its response.</param>
    /// <param name="step">Read-only for the log line.</param>
    public async Task<byte[]> SendAuthorizedAsync(
        Func<HttpRequestMessage> build,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        string step,
        CancellationToken ct)
    {
        // There are at most two attempts, and only the second forces a refresh.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var tokens = await GetValidAsync(forceRefresh: attempt > 0, ct).ConfigureAwait(false);
            // An HttpRequestMessage cannot be sent twice, so each attempt builds and disposes its
            // own.
            using var request = build();
            EpicAuthClient.Authorize(request, tokens.AccessToken);

            HttpResponseMessage response;
            try
            {
                response = await send(request, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
            {
                // An OperationCanceledException not caused by ct, such as an HttpClient timeout,
                // is classed as NetworkError.
                throw new EpicAuthException(LinkFailureReason.NetworkError, $"{step} unreachable ({e.GetType().Name})");
            }

            // This disposes the response on every path, including the continue into the retry.
            using (response)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (attempt == 0)
                    {
                        // An access token revoked before its expiry: one
                        // refresh, one retry.
                        Logger.Instance.Log($"{Tag} {step} HTTP 401; refreshing once and retrying");
                        continue;
                    }
                    throw new EpicAuthException(LinkFailureReason.ProviderRejected, $"{step} HTTP 401 after refresh")
                    {
                        CredentialsRejected = true,
                    };
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new EpicAuthException(
                        EpicAuthClient.Classify(response.StatusCode), $"{step} HTTP {(int)response.StatusCode}");
                }
                return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            }
        }
        // Attempt 1 always returns or throws, so the loop never ends normally.
        throw new InvalidOperationException("unreachable");
    }

    /// <summary>
    /// The verifier's status, judged from what the session knows. A rejected
    /// refresh is TokenExpired; a transient failure is not a broken account.
    /// </summary>
    public static AccountStatus StatusFor(bool tokensStored, EpicAuthException? failure)
    {
        // A missing token set outranks any failure; with nothing stored, the account is simply not
        // linked.
        if (!tokensStored)
        {
            return AccountStatus.NotLinked;
        }
        if (failure is null)
        {
            // Tokens stored and no failure reported: live.
            return AccountStatus.Linked;
        }
        // Transient is ProviderDown; a rejection is the sign-in offer.
        return failure.IsTransient ? AccountStatus.ProviderDown : AccountStatus.TokenExpired;
    }
}
