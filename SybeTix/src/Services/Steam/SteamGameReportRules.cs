using System.Text.Json;

namespace SybeTix.Services.Steam;

// The pure rules behind reporting what Steam has installed to the catalog, kept apart from the service that scans and posts them so they can be tested without a Steam install or a network.

public static class SteamGameReportRules
{
    // Where the report goes.
    public const string Endpoint = "https://api.catalog.example/games";

    // The store name the catalog files Steam games under.
    public const string Store = "Steam";

    // installDir is no longer than an NTFS path component, and is free of the characters Windows will not allow in one (and of the path separators outright — it is a directory's name, not a path). The rule is what keeps a garbage manifest out of the catalog.
    public const int InstallDirMaxLength = 255;

    // Reject rather than clamp: a size outside the range is left out of the report, and 0 counts as unknown.
    public const long SizeMaxExclusive = 2_199_023_255_552; // 2 TiB

    // buildid, as Steam writes it in the manifest: an unsigned 32-bit number.
    public const long BuildIdMax = 4_294_967_295;

    /// <summary>
    /// Characters Windows rejects in a file name; control characters are refused separately below.
    /// </summary>
    private const string Forbidden = "<>:\"|?*";

    public static bool IsValidInstallDir(string? value) =>
        !string.IsNullOrEmpty(value)
        && value.Length <= InstallDirMaxLength
        // Trim() is all whitespace, so this is the "no surrounding whitespace" rule. Steam emits exact names; this is defence against a twice-quoted file.
        && value == value.Trim()
        // Win32 strips a trailing dot, so these two collide with something else on disk.
        && !value.EndsWith('.')
        && value != "."
        && value != ".."
        && !value.Contains('/') && !value.Contains('\\')
        && value.All(c => !char.IsControl(c) && !Forbidden.Contains(c));

    /// <summary>
    /// Zero, negative and null all fail, so an unknown size is never reported.
    /// </summary>
    public static bool IsValidSize(long? bytes) =>
        bytes is > 0 && bytes < SizeMaxExclusive;

    /// <summary>
    /// Zero fails too, because an unparsed buildid reads as 0.
    /// </summary>
    public static bool IsValidBuildId(long? buildId) =>
        buildId is >= 1 and <= BuildIdMax;

    /// <summary>
    /// char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
    /// </summary>
    public static bool IsValidAppId(string? appId) =>
        !string.IsNullOrWhiteSpace(appId) && appId.All(char.IsDigit);

    // The whole report, or null when the manifest gives nothing worth sending.
    public static SteamGameReport? Build(
        string? appId, string? name, string? installDir, long? sizeOnDisk, long? buildId, bool fullyInstalled)
    {
        if (!IsValidAppId(appId))
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        // Tools, runtimes and SDKs are not games. One rule, owned by SteamCatalogRules, so the picker's filter and this one cannot drift apart.
        if (SteamCatalogRules.IsNotAGame(name))
        {
            return null;
        }

        // A bad install dir is dropped on its own, so the rest of the report still goes out.
        var dir = IsValidInstallDir(installDir) ? installDir : null;

        // Byte counts only on Steam's own completion bit, and only when the matching sides are also valid: a half-downloaded game must not be reported as though it were installed.
        long? size = null, build = null;
        // Size and build are kept or dropped together; a valid size with a zero build sends
        // neither.
        if (fullyInstalled && IsValidSize(sizeOnDisk) && IsValidBuildId(buildId))
        {
            size = sizeOnDisk;
            build = buildId;
        }

        // appId and name are trimmed, so surrounding whitespace never reaches the catalog or the
        // record keys.
        var report = new SteamGameReport(appId.Trim(), name.Trim(), dir, size, build);
        // A report that carries nothing beyond its id and name is not sent.
        return report.HasAnything ? report : null;
    }

    // The POST body:
    // {name, store:"Steam", store_id: appid, installdir?, sizeOnDiskBytes?, buildid?}
    public static string BodyOf(SteamGameReport report)
    {
        using var stream = new System.IO.MemoryStream();
        // The writer must be disposed, which flushes it, before the stream is read below.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("name", report.Name);
            json.WriteString("store", Store);
            json.WriteString("store_id", report.AppId);
            if (report.InstallDir is not null)
            {
                json.WriteString("installdir", report.InstallDir);
            }
            if (report.SizeOnDiskBytes is { } size)
            {
                json.WriteNumber("sizeOnDiskBytes", size);
            }
            if (report.BuildId is { } build)
            {
                json.WriteNumber("buildid", build);
            }
            json.WriteEndObject();
        }
        // Numbers are written as JSON numbers, e.g. a size of 1048576 becomes
        // "sizeOnDiskBytes":1048576 with no quotes.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    // Local-only: the fingerprint the post-once guarantee keys on, so a later scan that finds the fields changed re-reports the row, and one that finds them unchanged does not.
    public static string FingerprintOf(SteamGameReport report) =>
        $"{report.InstallDir?.Length ?? 0}:{report.SizeOnDiskBytes ?? 0}:{report.BuildId ?? 0}";
}
