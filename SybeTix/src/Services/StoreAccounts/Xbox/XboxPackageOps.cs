using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// State of one package operation: its kind, percent, error code and when it last changed.
/// </summary>
public readonly record struct XboxPackageStatus(
    XboxPackageOp Op, double Percent, int ErrorCode, DateTime ChangedUtc);

/// <summary>Pure bookkeeping for install, update and uninstall operations.</summary>
public static class XboxPackageOperations
{
    public static readonly TimeSpan FailedLinger = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Fold one progress callback in. Returns true when the status map changed. A success completion
    /// removes the entry and reports it through <paramref name="completed"/>; the caller forgets
    /// transient state there.
    /// </summary>
    public static bool Apply(
        IDictionary<string, XboxPackageStatus> map, string pfn, XboxPackageOp op,
        double percent, bool isComplete, int errorCode, DateTime nowUtc, out bool completed)
    {
        completed = false;
        if (string.IsNullOrEmpty(pfn))
        {
            return false;
        }

        // Success removes the entry outright; completed is true even when no entry existed, so the
        // caller still clears transient state.
        if (isComplete && errorCode == 0)
        {
            completed = true;
            return map.Remove(pfn);
        }

        if (isComplete)
        {
            // Failure stores the raw percent and the error code and keeps the entry until Prune
            // drops it FailedLinger (6 s) later.
            map[pfn] = new XboxPackageStatus(XboxPackageOp.Failed, percent, errorCode, nowUtc);
            return true;
        }

        // ChangedUtc differs on every callback, so compare without it.
        XboxPackageStatus incoming = new(op, Math.Clamp(percent, 0, 100), 0, nowUtc);
        if (map.TryGetValue(pfn, out XboxPackageStatus current))
        {
            XboxPackageStatus comparable = incoming with { ChangedUtc = current.ChangedUtc };
            // Record equality on the remaining fields; an unchanged op and percent reports no
            // change so the UI is not refreshed.
            if (current == comparable)
            {
                return false;
            }
        }

        map[pfn] = incoming;
        return true;
    }

    /// <summary>Drop failed entries past <see cref="FailedLinger"/>; true when anything was removed.</summary>
    public static bool Prune(IDictionary<string, XboxPackageStatus> map, DateTime nowUtc)
    {
        List<string> stale = map
            .Where(kv => kv.Value.Op == XboxPackageOp.Failed && nowUtc - kv.Value.ChangedUtc >= FailedLinger)
            .Select(kv => kv.Key)
            .ToList();
        foreach (string key in stale)
        {
            map.Remove(key);
        }

        return stale.Count > 0;
    }

    /// <summary>True unless cloud saves are known to be supported.</summary>
    public static bool ShouldWarnAboutSaves(bool? supportsCloudSaves) => !supportsCloudSaves.GetValueOrDefault();

    /// <summary>One support-log line for content left on disk after an uninstall.</summary>
    public static string OrphanLine(string path, int files, long bytes)
        => $"content path still present after uninstall '{path}' {files} files, {FormatSize(bytes)}";

    /// <summary>Binary byte formatting for the orphan log line.</summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        string[] units = ["KB", "MB", "GB", "TB"];
        double size = bytes;
        int unit = -1;
        // Example: 1536 bytes divides once to 1.5 and prints "1.5 KB"; the loop stops at TB, so
        // larger sizes show as many TB.
        do
        {
            size /= 1024;
            unit++;
        }
        while (size >= 1024 && unit < units.Length - 1);

        return $"{size:0.##} {units[unit]}";
    }

    public static XboxPackageStatus? Status(IReadOnlyDictionary<string, XboxPackageStatus> map, string pfn)
        => !string.IsNullOrEmpty(pfn) && map.TryGetValue(pfn, out XboxPackageStatus status) ? status : null;
}
