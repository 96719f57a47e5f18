/*
 * Immutable record of one app's update state, build id and change time; the last four byte counts
 * default to null.
 */
namespace SybeTix.Models;

public sealed record SteamGameUpdateStatus(
    string AppId,
    string Name,
    GameUpdateState State,
    int StateFlags,
    long? BytesToDownload,
    long BuildId,
    DateTime ChangedAtUtc,
    long? BytesDownloaded = null,
    long? BytesToStage = null,
    long? BytesStaged = null,
    long? SizeOnDisk = null);
