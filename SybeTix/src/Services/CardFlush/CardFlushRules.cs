using System;
using System.Collections.Generic;

namespace SybeTix.Services.CardFlush;

/// <summary>One finished reset.</summary>
public sealed record CardFlushResult(string Root, CardFlushOutcome Outcome, long Ms, int Error)
{
    public static CardFlushResult NotACard(string root) => new(root, CardFlushOutcome.NotACard, 0, 0);
}

/// <summary>
/// What happens to a second reset request while one is running: requests for the same
/// root are folded rather than overlapped.
/// </summary>
public sealed class FlushFolding
{
    /// <summary>
    /// A key is present while a reset runs. Its value says whether a follow-up is queued. Any
    /// number of requests during one run fold into a single follow-up.
    /// </summary>
    private readonly Dictionary<string, bool> _running = new(StringComparer.OrdinalIgnoreCase);

    public FlushAdmission Request(string root)
    {
        if (!_running.TryGetValue(root, out var pending)) { _running[root] = false; return FlushAdmission.StartNow; }
        if (!pending) { _running[root] = true; return FlushAdmission.RunAfterCurrent; }
        return FlushAdmission.JoinedPending;
    }

    /// <summary>True when another reset was asked for while this one ran.</summary>
    public bool Finished(string root)
    {
        // Finishing a root that is not running reports no follow-up.
        if (!_running.TryGetValue(root, out var pending)) return false;
        // The root stays marked busy because the caller starts the queued reset now.
        if (pending) { _running[root] = false; return true; }
        _running.Remove(root);
        return false;
    }

    public bool IsBusy(string root) => _running.ContainsKey(root);
}

public static class CardFlushRules
{
    /// <summary>
    /// The one volume root the string names, as "X:\", or null if it does not name one.
    /// </summary>
    public static string? VolumeRootOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // For example, "\\?\D:\Games" becomes "D:\Games", which gives "D:\".
        var trimmed = path.Trim();
        // A \\?\ prefix on a long path and a \\.\ prefix on a device path are not
        // drive designators.
        if (trimmed.StartsWith(@"\\?\", StringComparison.Ordinal)
            || trimmed.StartsWith(@"\\.\", StringComparison.Ordinal))
            trimmed = trimmed[4..];
        // Only "D:" or "D:" followed by a separator names a root. "D:foo", which is relative to
        // the drive's current folder, gives null.
        if (trimmed.Length < 2 || trimmed[1] != ':' || !char.IsAsciiLetter(trimmed[0])) return null;
        if (trimmed.Length > 2 && trimmed[2] != '\\' && trimmed[2] != '/') return null;
        // Invariant uppercase: a drive letter is ASCII.
        return $"{char.ToUpperInvariant(trimmed[0])}:\\";
    }

    /// <summary>Same volume, compared by the key above rather than by string.</summary>
    public static bool SameRoot(string? a, string? b)
    {
        var ra = VolumeRootOf(a);
        // If either side names no volume, the result is false, so two nulls are not the same root.
        return ra is not null && VolumeRootOf(b) is { } rb && string.Equals(ra, rb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a device root is one the reset is allowed to name: a drive root that is not
    /// the system volume and is either held by the watcher or removable with a marker.
    /// </summary>
    public static bool IsCard(string? root, string systemRoot, bool watcherHoldsIt, bool removableWithMarker) =>
        VolumeRootOf(root) is not null && !SameRoot(root, systemRoot) && (watcherHoldsIt || removableWithMarker);

    /// <summary>The errors that mean the volume went away rather than that access failed.</summary>
    public static bool MeansVolumeGone(int win32Error) => win32Error is 2 or 3 or 15 or 21 or 55 or 1112;
}
