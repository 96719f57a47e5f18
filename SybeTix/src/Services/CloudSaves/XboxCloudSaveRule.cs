using System;
using System.Globalization;
using System.Linq;

namespace SybeTix.Services.CloudSaves;

/// <summary>
/// What a title's save index says about the account.
///
///   Pending: the header is still 2 after the session has been offline long enough.
///   Synced:  the header is 3.
///   Unknown: the header is 2 while online or not offline long enough, the index is
///            unreadable or empty, or the header has a value never measured.
/// </summary>
public static class XboxCloudSaveRule
{
    // How long the session must have been offline before a header of 2 counts as pending.
    public static readonly TimeSpan OfflinePendingAfter = TimeSpan.FromSeconds(60);

    public static CloudSaveStatus Evaluate(XboxSaveIndex? index, string? readError, TimeSpan? offlineFor, DateTime? uploadsSince = null)
    {
        if (index is null)
            return CloudSaveStatus.Unknown($"index unreadable ({readError ?? "missing"})");
        int total = index.Entries.Count;
        if (total == 0)
            return CloudSaveStatus.Unknown($"index flag={index.HeaderFlag} with no saves");
        // Entry state 1 is counted as uploaded; this only feeds the diagnostic text, not the
        // verdict.
        int uploaded = index.Entries.Count(e => e.State == 1);
        // Max over nullable values skips nulls, so this is null only when no etag gave a time.
        DateTime? newestEntry = index.Entries.Max(e => e.ServerWriteUtc);
        bool uploadObserved = uploadsSince is { } launch &&
            newestEntry is { } latest && latest.ToLocalTime() >= launch;
        string breakdown = string.Join(",", index.Entries.Select(e => e.State));
        string newest = newestEntry is { } _t ? _t.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) : "none";
        string detail = $"{uploaded}/{total} uploaded, entry states {breakdown}, newest etag {newest}";
        switch (index.HeaderFlag)
        {
            // A header of 2 becomes pending only after the session has been offline at least sixty
            // seconds; a short drop stays unknown.
            case XboxSaveIndex.FlagPending
                when offlineFor is { } timeOffline && timeOffline >= OfflinePendingAfter:
                return new(CloudSaveState.Pending, null, $"index flag=2, {detail}, offline for {timeOffline.TotalSeconds:0} s", uploadObserved);
            // Reached when online or not yet offline long enough; the cause records which.
            case XboxSaveIndex.FlagPending:
            {
                string offline = offlineFor is { } elsewhereOffline
                    ? $", offline for {elsewhereOffline.TotalSeconds:0} s"
                    : ", online";
                return new(
                    CloudSaveState.Unknown,
                    null,
                    "index flag=2, " + detail + offline,
                    uploadObserved);
            }
            case XboxSaveIndex.FlagSynced:
                // Only a synced verdict carries a time, the newest etag time in local time, which
                // may still be null.
                return new(CloudSaveState.Synced, newestEntry?.ToLocalTime(), $"index flag=3, {detail}", uploadObserved);
        }
        // Header values other than 2 and 3 give no verdict rather than a guess.
        return CloudSaveStatus.Unknown($"index flag={index.HeaderFlag} never measured, {detail}");
    }
}
