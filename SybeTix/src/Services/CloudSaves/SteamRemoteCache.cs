using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SybeTix.Util;

namespace SybeTix.Services.CloudSaves;

/// <summary>
/// One file's row from <c>userdata/&lt;account&gt;/&lt;appid&gt;/remotecache.vdf</c>.
///
/// <c>syncstate</c> 1 is in sync, 3 means the cloud copy is older than the local one.
/// </summary>
public sealed record SteamRemoteFile(string Name, int SyncState, long Time, long RemoteTime);

public static class SteamRemoteCache
{
    public const string FileName = "remotecache.vdf";

    public const int StateInSync = 1;
    public const int StateToUpload = 3;

    /// <summary>Null when there is no node for <paramref name="appId"/>.</summary>
    public static IReadOnlyList<SteamRemoteFile>? Parse(string text, string appId)
    {
        var root = Vdf.Parse(text).Node(appId);
        // A missing AppID node returns null, which Evaluate reports as Unknown, unlike an empty
        // list.
        if (root is null) return null;
        var files = new List<SteamRemoteFile>();
        foreach (var (key, node) in root.Children)
        {
            if (node.Value is not null) continue;       // a scalar, not a file row
            // Rows without an integer syncstate are skipped, while a missing time or remotetime
            // becomes 0.
            if (node.Int("syncstate") is not int state) continue;
            files.Add(new SteamRemoteFile(key, state, node.Long("time") ?? 0, node.Long("remotetime") ?? 0));
        }
        return files;
    }

    /// <summary>
    /// Decides from the app's current rows only.
    ///
    /// Unknown rather than Synced when a row's state is neither in sync nor to upload,
    /// or when an in-sync row's time differs from its remote time.
    /// </summary>
    public static CloudSaveStatus Evaluate(IReadOnlyList<SteamRemoteFile>? files)
    {
        if (files is null) return CloudSaveStatus.Unknown($"remotecache.vdf has no node for this AppID");
        var n = files.Count;
        if (n == 0) return CloudSaveStatus.Unknown($"remotecache.vdf lists no files");
        // Any state other than 1 or 3 makes the whole result Unknown, even when other rows would
        // decide it.
        var outside = files.Where(f => f.SyncState is not (StateInSync or StateToUpload)).ToList();
        if (outside.Count > 0)
            return CloudSaveStatus.Unknown($"remotecache.vdf syncstate {string.Join(",", outside.Select(f => f.SyncState).Distinct())} " +
                $"on {outside.Count}/{n} files, never measured");
        var toUpload = files.Count(f => f.SyncState == StateToUpload);
        // A single row waiting to upload is enough to report Failed.
        if (toUpload > 0)
            return new CloudSaveStatus(CloudSaveState.Failed, null,
                $"remotecache.vdf: {toUpload}/{n} files syncstate {StateToUpload} (cloud copy older than the local one)", false);
        // Reached only when every file is syncstate 1.
        if (files.Any(f => f.Time != f.RemoteTime))
            return CloudSaveStatus.Unknown("remotecache.vdf: syncstate 1 with time != remotetime, never measured");
        // RemoteTime is taken as Unix seconds; the newest one across the files becomes the Synced
        // time in local time.
        var newest = DateTimeOffset.FromUnixTimeSeconds(files.Max(f => f.RemoteTime)).LocalDateTime;
        return new CloudSaveStatus(CloudSaveState.Synced, newest,
            $"remotecache.vdf: {n}/{n} files syncstate {StateInSync}, " +
            $"newest cloud copy written {newest.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}", false);
    }
}
