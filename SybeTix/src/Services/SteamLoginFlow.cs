using SybeTix.Controls;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>
/// The Steam sign-in window's lifecycle: one attempt at a time, a polling loop
/// the user can cancel, and the overlay released once the attempt ends.
/// </summary>
public static class SteamLoginFlow
{
    private const string Tag = "[SteamLoginFlow]";

    private static CancellationTokenSource? _cts;
    private static ObdaVelOAuthOverlay? _overlay;

    /// <summary>
    /// Begins a sign-in attempt and returns the token the poll loop must observe. A
    /// previous attempt still running is cancelled rather than raced.
    /// </summary>
    public static CancellationToken Begin(TimeSpan timeout)
    {
        lock (_gate)
        {
            if (_cts != null)
            {
                Logger.Instance.Log($"{Tag} a previous attempt was still running — cancelling it before starting a new one");
                // The old source is cancelled but not disposed before it is replaced; its poll
                // loop sees cancellation on the token it already holds.
                CancelLocked("superseded by a new attempt");
            }

            // The timeout is armed on the source itself, so a timed-out attempt shows up on the
            // same token as a user cancellation.
            _cts = new CancellationTokenSource(timeout);
            Logger.Instance.Log($"{Tag} attempt started (timeout {timeout.TotalMinutes:F0} min)");
            return _cts.Token;
        }
    }

    public static void AttachOverlay(ObdaVelOAuthOverlay overlay)
    {
        lock (_gate) { _overlay = overlay; }
    }

    /// <summary>
    /// The sign-in page SessionManager shows, inside the app: an overlay on the UI thread (WebView2
    /// is a single-thread object), attached to the running attempt; B on it cancels the attempt.
    /// The server must receive the callback, so the overlay lets it load.
    /// </summary>
    public static void ShowPage(string url)
    {
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var overlay = new ObdaVelOAuthOverlay(new OAuthOverlayOptions(url, IsObdaVelAuthCallback)
            {
                RedirectMode = OAuthRedirectMode.ReadPageOnCompletion,
                StatusLabelKey = "signin_steam_overlay",
                OnCancelled = CancelFromUser,
            });
            AttachOverlay(overlay);
            _ = overlay.ShowAsync();
        });
    }

    /// <summary>
    /// User-initiated dismissal cancels the polling loop. The overlay is still
    /// released by <see cref="End"/>.
    /// </summary>
    public static void CancelFromUser()
    {
        lock (_gate)
        {
            // With no attempt running, a dismissal does nothing; the overlay is left for End to
            // release.
            if (_cts == null) return;
            Logger.Instance.Log($"{Tag} overlay dismissed by the user — cancelling the polling loop");
            CancelLocked("dismissed by the user");
        }
    }

    /// <summary>
    /// The one place the overlay is released. Released whether the poll
    /// resolved, timed out, or was cancelled, so a failed sign-in never strands the
    /// window in its progress state. Idempotent: a second call releases nothing.
    /// </summary>
    public static void End()
    {
        ObdaVelOAuthOverlay? overlay;
        lock (_gate)
        {
            overlay = _overlay;
            _overlay = null;
            _cts?.Dispose();
            _cts = null;
        }

        // Closed outside the lock, so the overlay's close handling cannot deadlock against a call
        // that needs the gate.
        overlay?.CloseFromFlow();
    }

    /// <summary>
    /// The callback that ends the authorisation round trip must arrive over
    /// https, on the app's API host, at <c>/auth/{platform}/callback</c>.
    /// </summary>
    public static bool IsObdaVelAuthCallback(Uri? uri)
    {
        if (uri == null)
        {
            return false;
        }

        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!uri.Host.Equals(ApiHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Trailing slashes are trimmed first, so "/auth/x/callback/" is accepted; the part between
        // the two segments is not checked.
        var path = uri.AbsolutePath.TrimEnd('/');
        return path.StartsWith("/auth/", StringComparison.OrdinalIgnoreCase)
            && path.EndsWith("/callback", StringComparison.OrdinalIgnoreCase);
    }

    private const string ApiHost = "api.obdavel.example";

    private static readonly object _gate = new();

    private static void CancelLocked(string reason)
    {
        try
        {
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Disposed a moment ago by a superseded attempt; nothing left to stop.
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} cancel ({reason}) failed: {ex.Message}");
        }
    }
}
