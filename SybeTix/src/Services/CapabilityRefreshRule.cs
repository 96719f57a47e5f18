using System;
using System.Globalization;

namespace SybeTix.Services;

/// <summary>How a capability refresh pass closes: recorded as done, given up (also recorded), or left pending.</summary>
public enum CapabilityRefreshClose
{
    Complete,
    GaveUp,
    Pending
}

/// <summary>
/// The whole-library capability refresh, decided over plain values: what the acknowledged-capabilities
/// record says, whether the server's declared revision needs a refresh from zero, from when a resumed
/// pass counts, and how a pass closes. The record is one line: the acknowledged revision, or
/// "pending|since|failedPasses|revision" while a refresh for that revision is under way.
/// </summary>
public static class CapabilityRefreshRule
{
    /// <summary>Passes with failed rows after which the refresh is recorded as done anyway.</summary>
    public const int MaxFailedPasses = 3;

    private const string PendingMark = "pending";

    /// <summary>The stored record: an acknowledged revision, or a refresh pending for one.</summary>
    public sealed record Record(string Acknowledged, string PendingFor, long Since, int FailedPasses);

    /// <summary>Null for no record or an empty one.</summary>
    public static Record Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string[] parts = text.Trim().Split('|', 4);
        if (parts.Length == 4 && parts[0] == PendingMark
            && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long since)
            && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int failed))
            return new Record(null, parts[3], since, failed);
        return new Record(text.Trim(), null, 0, 0);
    }

    public static string FormatAcknowledged(string declared) => declared ?? string.Empty;

    public static string FormatPending(long since, int failedPasses, string declared)
        => string.Join("|", PendingMark, since.ToString(CultureInfo.InvariantCulture),
            failedPasses.ToString(CultureInfo.InvariantCulture), declared ?? string.Empty);

    /// <summary>A declared revision that is not the acknowledged one needs a refresh; no declaration needs none.</summary>
    public static bool NeedsFullRefresh(Record stored, string declared)
        => !string.IsNullOrWhiteSpace(declared) && !string.Equals(stored?.Acknowledged, declared, StringComparison.Ordinal);

    private static bool PendingFor(Record stored, string declared)
        => stored?.PendingFor != null && string.Equals(stored.PendingFor, declared, StringComparison.Ordinal);

    /// <summary>The start of the pass: the stored one when a refresh for the same revision is pending, else now.</summary>
    public static long RefreshSince(Record stored, string declared, long now)
        => PendingFor(stored, declared) ? stored.Since : now;

    /// <summary>Passes with failed rows so far for this revision.</summary>
    public static int FailedPassesFor(Record stored, string declared)
        => PendingFor(stored, declared) ? stored.FailedPasses : 0;

    /// <summary>
    /// The updatedAt a game is asked with: during a refresh, a game already answered since the pass
    /// began keeps its sync time and every other is asked from zero; otherwise its sync time.
    /// </summary>
    public static long UpdatedAtToSend(bool refreshing, long since, long? metadataSyncedAt)
    {
        long synced = metadataSyncedAt ?? 0;
        return !refreshing || synced >= since ? synced : 0;
    }

    /// <summary>
    /// A complete pass without failed rows is Complete; a complete pass with failed rows that uses
    /// up the allowed passes is GaveUp; anything else stays Pending.
    /// </summary>
    public static CapabilityRefreshClose CloseOf(bool completed, int failed, int failedBefore)
    {
        if (!completed) return CapabilityRefreshClose.Pending;
        if (failed == 0) return CapabilityRefreshClose.Complete;
        return failedBefore + 1 >= MaxFailedPasses ? CapabilityRefreshClose.GaveUp : CapabilityRefreshClose.Pending;
    }

    /// <summary>Only a completed pass with failed rows counts as a failed pass; an interruption does not.</summary>
    public static int FailedPassesAfter(bool completed, int failed, int failedBefore)
        => completed && failed > 0 ? failedBefore + 1 : failedBefore;
}
