using System.IO;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>
/// Reads the disks a player can see: the system drive, the fixed ones, and the
/// removable volumes, classified by what each of them is. Tolerant drive by
/// drive: a drive that isn't ready, fails or doesn't answer in time is
/// skipped, never an error. Nothing is cached here.
/// </summary>
public static class DiskSpaceReader
{
    public static async Task<List<DiskInfo>> ReadAsync()
    {
        string? systemRoot = null;
        // Without a system root no drive is classified as System; the reading still goes on.
        try { systemRoot = Path.GetPathRoot(Environment.SystemDirectory); } catch { }

        DriveInfo[] drives;
        // Listing drives can block, so it runs off the caller's thread.
        try { drives = await Task.Run(DriveInfo.GetDrives).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[DiskSpace] could not list the drives: {ex.Message}");
            return new List<DiskInfo>();
        }

        // Network, optical and other drive types are never shown.
        var kept = drives.Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable).ToList();
        // Drives are read in parallel, so one slow drive costs at most its own timeout rather than
        // adding up.
        var read = await Task.WhenAll(kept.Select(d => ReadOneAsync(d, systemRoot))).ConfigureAwait(false);
        // Skipped drives come back as null and are dropped, so the list may be empty.
        return read.Where(r => r != null).Select(r => r!).ToList();
    }

    private static async Task<DiskInfo?> ReadOneAsync(DriveInfo drive, string? systemRoot)
    {
        var (answered, info) = await TaskTimeout.WaitAsync(Task.Run(() =>
        {
            try
            {
                // IsReady is checked inside the timed task because asking it can itself stall.
                if (!drive.IsReady)
                    return null;

                int? busType = null;
                DiskKind kind;
                // The system drive counts as System even when its type is Removable.
                if (string.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase))
                    kind = DiskKind.System;
                else if (drive.DriveType == DriveType.Removable)
                {
                    busType = StorageBus.Query(drive.Name);
                    // A marker file on the volume forces Card regardless of the bus the system
                    // reports.
                    var knownCard = File.Exists(Path.Combine(drive.Name, ".ZDCard"));
                    kind = DiskSpaceRules.ClassifyRemovable(busType, knownCard);
                }
                else
                    kind = DiskKind.Fixed;

                return new DiskInfo(drive.Name, kind, drive.AvailableFreeSpace, drive.TotalSize, drive.DriveFormat, busType);
            }
            catch
            {
                return null;
            }
        }), DiskSpaceRules.PerDriveTimeout).ConfigureAwait(false);

        // A drive that doesn't answer is left running in the background; its late result is thrown
        // away.
        if (!answered)
            Logger.Instance.LogDebug($"[DiskSpace] drive={drive.Name.TrimEnd('\\')} skipped (no answer in {DiskSpaceRules.PerDriveTimeout.TotalSeconds:0} s)");

        return answered ? info : null;
    }
}
