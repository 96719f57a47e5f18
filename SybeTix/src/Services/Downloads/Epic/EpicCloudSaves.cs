using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SybeTix.Services.Downloads.Epic;

// Epic Cloud Saves over the GameSave Web API.

/// <summary>A declared save folder, kept verbatim.</summary>
public sealed record EpicCloudSaveFolder(
    string Raw,
    IReadOnlyList<string> Include,
    IReadOnlyList<string> Exclude,
    string? RawMac = null)
{
    /// <summary>Splits a catalog list on the comma the attribute uses; empty in, empty out.</summary>
    public static IReadOnlyList<string> SplitList(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Array.Empty<string>() :
        value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>What GameSave gives back for one stored object.</summary>
public sealed record EpicCloudObject(string Key, long Size, DateTimeOffset? LastModified, string ReadLink,
                                     string? Hash = null);

/// <summary>The write links for an upload, the throttled flag, and the account's size ceilings.</summary>
public sealed record EpicWriteLinks(
    IReadOnlyDictionary<string, string> Links,
    bool FolderThrottled,
    long MaxFileSizeBytes,
    long MaxFolderSizeBytes);

/// <summary>One file found in the local save folder.</summary>
public sealed record EpicLocalSaveFile(string Rel, long Size, DateTime LastWriteUtc, string Sha1);

/// <summary>What was synced last, per game.</summary>
public sealed class EpicSaveBaseline
{
    public string Manifest { get; init; } = "";          // the manifest that was synced
    /// <summary>
    /// Keys compare case-insensitively, so paths that differ only in case count as one file.
    /// </summary>
    public Dictionary<string, string> Files { get; init; } =   // relative path to sha1
        new(StringComparer.OrdinalIgnoreCase);
    public DateTimeOffset SyncedAt { get; init; }
    /// <summary>True while this device's save is kept as pending.</summary>
    public bool LocalPending { get; init; }

    /// <summary>The folder (and its lists) this save was synced from, 0.1.20.40 on, so the saves
    /// row compares the local folder by the same rules.</summary>
    public string? Folder { get; init; }
    /// <summary>
    /// Include and Exclude stay null in a baseline without a folder, and RecordedFolder then uses
    /// empty lists.
    /// </summary>
    public List<string>? Include { get; init; }
    public List<string>? Exclude { get; init; }

    /// <summary>This baseline with the folder it was made from stamped on.</summary>
    public EpicSaveBaseline WithFolder(EpicCloudSaveFolder lists) => new()
    {
        Manifest = Manifest,
        SyncedAt = SyncedAt,
        Files = new Dictionary<string, string>(Files, StringComparer.OrdinalIgnoreCase),
        LocalPending = LocalPending,
        Folder = lists.Raw,
        Include = lists.Include.ToList(),
        Exclude = lists.Exclude.ToList(),
    };

    /// <summary>The recorded folder; null for a baseline made before 0.1.20.40.</summary>
    public EpicCloudSaveFolder? RecordedFolder() => string.IsNullOrEmpty(Folder) ? null :
        new EpicCloudSaveFolder(Folder, Include ?? new(), Exclude ?? new());
}

/// <summary>
/// The row kind comes from the first rule that matches, in the order below.
/// </summary>
public static class EpicCloudSaveRow
{
    /// <summary>The library's save row: the local save folder compared with the last synced baseline.</summary>
    public static EpicCloudRow Read(bool obdaVelCopy, bool? declaresCloudSaves, string appName,
        EpicSaveStore store, string accountId, IEpicSaveFolderRoots roots)
    {
        // Order matters: the catalog check comes first, then the launcher check, and appName must
        // pass IsPlainName before it reaches the store.
        if (declaresCloudSaves != true) return new(EpicCloudRowKind.None, null,
            "the catalog names no cloud save folder");
        if (!obdaVelCopy) return new(EpicCloudRowKind.ByLauncher, null, "installed by Epic's launcher");
        if (!EpicCloudSaveRules.IsPlainName(appName)) return new(EpicCloudRowKind.None, null,
            "appName is not a plain name");
        var baseline = store.ReadBaseline(appName);
        if (baseline is null) return new(EpicCloudRowKind.SyncsWhenPlayed, null, "no baseline yet");
        // An upload that was never verified outranks the baseline, so the row stays Pending even
        // when the local files would match.
        if (store.ReadSent(appName).Count > 0) return new(EpicCloudRowKind.Pending, null,
            "an upload was not verified (.sent.json)");
        if (baseline.LocalPending) return new(EpicCloudRowKind.Pending, null,
            "this device's save is kept as pending");

        var recorded = baseline.RecordedFolder();
        // Without a recorded folder there are no lists to compare by, so the baseline alone stands
        // as Synced.
        if (recorded is null) return new(EpicCloudRowKind.Synced, baseline.SyncedAt,
            "baseline without its folder (before 0.1.20.40); local files not compared");

        // A null accountId is passed on as an empty string.
        var folder = EpicCloudSaveRules.Resolve(recorded.Raw, accountId ?? string.Empty, roots, out string? unresolved);
        // A folder that resolves outside the user profile gets the same None row as an
        // unresolvable variable.
        if (folder is null || !EpicCloudSaveRules.IsInsideProfile(folder, roots.UserProfile))
            return new(EpicCloudRowKind.None, null, unresolved is not null
                ? "save folder variable " + unresolved + " not resolvable here"
                : "save folder not usable");

        List<EpicLocalSaveFile> local;
        try
        {
            local = EpicCloudSaveRules.ListLocal(folder, recorded.Include, recorded.Exclude);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures become a None row; any other exception leaves Read.
            return new(EpicCloudRowKind.None, null, "save folder unreadable (" + ex.GetType().Name + ")");
        }

        // Only an unchanged hash set gives Synced, dated by the baseline's SyncedAt; every Pending
        // row carries a null date.
        if (!EpicCloudSaveRules.LocalChanged(baseline, EpicCloudSaveRules.Hashes(local)))
            return new(EpicCloudRowKind.Synced, baseline.SyncedAt,
                $"{local.Count} local file(s) match {baseline.Manifest}");
        return new(EpicCloudRowKind.Pending, null, $"{local.Count} local file(s) differ from {baseline.Manifest}");
    }
}

/// <summary>What the cloud asks before a stored game is played: the cloud copy and the local one
/// side by side.</summary>
public sealed record EpicCloudSaveQuestion(
    DateTimeOffset? CloudDate, long CloudBytes,
    DateTime? LocalNewestUtc, long LocalBytes);
