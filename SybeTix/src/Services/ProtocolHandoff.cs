using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>
/// Asks another application to show something through one of several protocol links,
/// launching at most one and recording which of them was tried.
///
/// A protocol handler can be registered under different forms depending on the
/// installation, so callers assemble the candidate list as data - see
/// <see cref="StoreAccounts.ProtocolHandoffCandidates"/> - and this type turns that list into
/// at most one launch while emitting exactly one outcome line for every candidate it tries.
/// </summary>
public static class ProtocolHandoff
{
    /// <summary>
    /// Replaces the launch itself when set, so the ordering and the stop rule can be
    /// exercised from a test without a real launch.
    /// </summary>
    public static Func<Uri, Task<(bool Success, string Error)>>? LaunchOverride;

    /// <summary>
    /// Tries each candidate in order and stops at the first that reports launched.
    ///
    /// A candidate the protocol rejects is a normal outcome, not an error: it is logged as
    /// not-launched and the next one is tried, because the point of trying several at all is
    /// that one of them is expected to fail on some installations. A null or whitespace
    /// candidate is skipped without a log line - it is how a caller expresses "this form is
    /// not available" and would otherwise flood the log with one entry per unset path.
    /// </summary>
    /// <param name="allowShellFallback">
    /// Falls back to a plain <c>ShellExecute</c> when the UWP route is refused up front,
    /// reports failure, or throws, for schemes whose handler is a desktop app. Without it the
    /// UWP route's status probe keeps the system from answering an unhandled scheme with a
    /// picker asking the user to choose an app.
    /// </param>
    public static async Task<bool> LaunchAsync(
        string tag, string label, IEnumerable<string?> candidates, bool allowShellFallback = false)
    {
        foreach (var candidate in candidates)
        {
            // A blank candidate is skipped with no log line, so unset forms do not flood the log.
            if (string.IsNullOrWhiteSpace(candidate)) continue;

            Uri uri;
            // A string that is not an absolute URI throws here and is logged as a failure, and the
            // next candidate is then tried.
            try { uri = new Uri(candidate); }
            catch (Exception ex)
            {
                Logger.Instance.LogError(
                    StoreAccounts.ProtocolHandoffCandidates.Line(tag, label, candidate, ok: false, ex.GetType().Name));
                continue;
            }

            // ConfigureAwait(false) means the logging and any later candidates may run on a pool
            // thread.
            var (launched, error) = await TryLaunchAsync(uri, allowShellFallback).ConfigureAwait(false);
            Logger.Instance.Log(StoreAccounts.ProtocolHandoffCandidates.Line(tag, label, candidate, launched, error));

            if (launched) return true;
        }
        return false;
    }

    private static async Task<(bool Success, string? Error)> TryLaunchAsync(Uri uri, bool allowShellFallback)
    {
        // When the override is set it fully replaces both the UWP route and the shell fallback.
        if (LaunchOverride is { } launch)
            return await launch(uri).ConfigureAwait(false);

        try
        {
            var status = await Windows.System.Launcher.QueryUriSupportAsync(
                uri, Windows.System.LaunchQuerySupportType.Uri);

            // The probe runs before any launch, so an unhandled scheme is refused here instead of
            // showing the app picker.
            if (status != Windows.System.LaunchQuerySupportStatus.Available)
            {
                // A shell open can still be handled when nothing claims the scheme in this
                // package context; otherwise the refusal itself is the result.
                return allowShellFallback ? ShellExecute(uri) : (false, $"handler {status}");
            }

            var succeeded = await Windows.System.Launcher.LaunchUriAsync(uri);
            if (succeeded) return (true, null);

            return allowShellFallback ? ShellExecute(uri) : (false, "LaunchUriAsync returned false");
        }
        catch (Exception ex)
        {
            if (allowShellFallback) return ShellExecute(uri);
            return (false, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static (bool Success, string? Error) ShellExecute(Uri uri)
    {
        try
        {
            // UseShellExecute hands the URI to the shell, which chooses the desktop handler
            // registered for the scheme.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString())
                { UseShellExecute = true });
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, $"shell {ex.GetType().Name}: {ex.Message}");
        }
    }
}
