using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// One install progress reading, from the queue or from a checkpoint. Identity is the package
/// family name where there is one, otherwise the product id.
/// </summary>
public readonly record struct ProgressReading(
    string Key,
    ProgressSource Source,
    string? PackageFamilyName,
    string? ProductId,
    XboxInstallState State,
    long Bytes,
    long TotalBytes,
    bool HasProgress);

public static class XboxProgressJoin
{
    /// <summary>The checkpoints no queue group speaks for, appended to the queue's own rows.</summary>
    public static List<ProgressReading> Merge(
        IReadOnlyList<ProgressReading> queue, IReadOnlyList<ProgressReading> checkpoints)
    {
        // Queue rows are always kept; checkpoints are only added, never replace a queue row.
        var rows = new List<ProgressReading>(queue);
        if (checkpoints.Count == 0) return rows;

        var queuedPfns = new HashSet<string>(
            queue.Where(q => !string.IsNullOrEmpty(q.PackageFamilyName))
                .Select(q => q.PackageFamilyName!), StringComparer.OrdinalIgnoreCase);
        var queuedIds = new HashSet<string>(
            queue.Where(q => !string.IsNullOrEmpty(q.ProductId))
                .Select(q => q.ProductId!), StringComparer.OrdinalIgnoreCase);
        foreach (var checkpoint in checkpoints)
        {
            // A checkpoint with a family name is matched on that name only; its product id is used
            // only when it has no family name.
            if (!string.IsNullOrEmpty(checkpoint.PackageFamilyName))
            {
                if (queuedPfns.Contains(checkpoint.PackageFamilyName)) continue;
            }
            else if (!string.IsNullOrEmpty(checkpoint.ProductId) &&
                     queuedIds.Contains(checkpoint.ProductId!))
            {
                continue;
            }
            rows.Add(checkpoint);
        }
        return rows;
    }

    /// <summary>Whether two readings name the same install - the rule for carrying one across polls.</summary>
    public static bool SameInstall(ProgressReading a, ProgressReading b)
    {
        // The family name decides whenever both readings have one; two readings with neither name
        // nor id never match.
        if (!string.IsNullOrEmpty(a.PackageFamilyName) && !string.IsNullOrEmpty(b.PackageFamilyName))
            return string.Equals(a.PackageFamilyName, b.PackageFamilyName, StringComparison.OrdinalIgnoreCase);
        return !string.IsNullOrEmpty(a.ProductId) && !string.IsNullOrEmpty(b.ProductId)
               && string.Equals(a.ProductId, b.ProductId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The window a checkpoint's numbers are withheld after a cancel, while it still names the package.</summary>
    public static readonly TimeSpan CancelSuppression = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long the queue's item may stay without data before the checkpoint drives again.
    /// </summary>
    public static readonly TimeSpan ItemSilence = TimeSpan.FromSeconds(5);

    /// <summary>True while a cancel's suppression window still covers this checkpoint.</summary>
    public static bool IsSuppressed(DateTime? cancelledUtc, DateTime nowUtc)
        => cancelledUtc is { } cancelled && nowUtc - cancelled < CancelSuppression;

    /// <summary>
    /// Which source drives the status text and heading. Without a queue item the checkpoint
    /// drives; with a queue item and no checkpoint, or an item that reported within
    /// <see cref="ItemSilence"/>, the queue drives; otherwise the checkpoint does.
    /// </summary>
    public static ProgressSource Driver(
        bool holdsItem, DateTime? itemLastDataUtc, bool checkpointPresent, DateTime nowUtc)
    {
        // No queue row of its own to defer to - the checkpoint is all there is.
        if (!holdsItem) return ProgressSource.Checkpoint;

        // No checkpoint to weigh against, so the queue drives.
        if (!checkpointPresent) return ProgressSource.Queue;

        // The queue's item reported recently, so it drives.
        if (itemLastDataUtc is { } lastData && nowUtc - lastData < ItemSilence)
            return ProgressSource.Queue;

        // The item has gone silent; the checkpoint drives.
        return ProgressSource.Checkpoint;
    }

    /// <summary>
    /// Whether a checkpoint's row earns a log line, by its install state and the bucket its
    /// percentage sits in - started, and each ten percent it crosses. The caller keeps the
    /// decile it was last logged at.
    /// </summary>
    public static bool ShouldLogItemStatus(XboxInstallState? loggedState, int loggedDecile,
        XboxInstallState state, bool hasProgress, double percent, out int decile)
    {
        // Example: 37.9% gives decile 3, and 100% or more gives 10. Without progress the decile is
        // -1.
        decile = hasProgress ? Math.Clamp((int)Math.Floor(percent / 10.0), 0, 10) : -1;
        // A change of state always logs, even when the decile is the same or lower.
        if (loggedState != state) return true;
        // Only a rise in decile logs, so falling back within a state stays quiet.
        return decile > loggedDecile;
    }

    /// <summary>
    /// Whether a checkpoint row with no matching queue item is to be adopted: its product id is
    /// owned, or its package family name is already known.
    /// </summary>
    public static bool ShouldAdopt(string? productId, string? pfn,
        IReadOnlySet<string> ownedProductIds, IReadOnlySet<string> knownPfns)
    {
        // Ownership by product id is checked first; either match alone is enough to adopt.
        if (!string.IsNullOrEmpty(productId) && ownedProductIds.Contains(productId)) return true;
        return !string.IsNullOrEmpty(pfn) && knownPfns.Contains(pfn);
    }

    /// <summary>
    /// How a transfer ended. A cancel whose package is still installed, while the queue item has
    /// not ended, is recorded as completed; every other ending stands as it is.
    /// </summary>
    public static XboxInstallEnding EndingOf(
        XboxInstallEnding lifecycle, bool packageInstalled, bool itemEnded = false)
    {
        // A package that stayed installed after a cancel means the install really finished; once
        // the item itself has ended, the cancel stands.
        if (lifecycle == XboxInstallEnding.Cancelled && packageInstalled && !itemEnded)
            return XboxInstallEnding.Completed;
        return lifecycle;
    }
}
