using SybeTix.Util;

namespace SybeTix.Services.Steam;

/// <summary>An immutable projection of an <c>appmanifest_*.acf</c> — the plain data a probe reads and a caller consumes.</summary>
public sealed record SteamManifestData(
    string AppId,
    string Name,
    int StateFlags,
    long? BytesToDownload,
    long? BytesDownloaded,
    long? BytesToStage,
    long? BytesStaged,
    long BuildId,
    long? SizeOnDisk,
    string InstallDir = "")
{
    /// <summary>True when the manifest carries any download or staging byte count.</summary>
    public bool HasByteCounts =>
        BytesToDownload.HasValue
        || BytesDownloaded.HasValue
        || BytesToStage.HasValue
        || BytesStaged.HasValue;

    /// <summary>(completed, total) staged bytes, or <c>null</c> where either side is missing or total is not positive. The caller divides.</summary>
    public (long Completed, long Total)? Bar =>
        BytesStaged is { } completed && BytesToStage is { } total and > 0
            ? (completed, total)
            : null;

    /// <summary>Parse one manifest. <c>null</c> on empty input or a missing <c>appid</c>; a manifest with no id is never a row.</summary>
    public static SteamManifestData? FromText(string acfText)
    {
        // Null passes this check too, although the parameter is not nullable.
        if (string.IsNullOrWhiteSpace(acfText))
        {
            return null;
        }
        // The manifest's root key is "AppState", and its own fields live inside it. A manifest without the wrapper is read as it is.
        var root = Vdf.Parse(acfText);
        var app = root.Node("AppState") ?? root;
        var appId = app.String("appid");
        // An id of whitespace passes this check, unlike the report rules.
        if (string.IsNullOrEmpty(appId))
        {
            return null; // Not a game manifest: an AppState with no id is a file, not a row.
        }
        // Missing text fields become empty strings, but byte counts stay null so that "absent" is
        // told apart from 0.
        return new SteamManifestData(
            appId,
            app.String("name") ?? string.Empty,
            // A missing StateFlags reads as no bits.
            app.Int("StateFlags") ?? 0,
            app.Long("BytesToDownload"),
            app.Long("BytesDownloaded"),
            app.Long("BytesToStage"),
            app.Long("BytesStaged"),
            app.Long("buildid") ?? 0,
            app.Long("SizeOnDisk"),
            app.String("installdir") ?? string.Empty);
    }
}
