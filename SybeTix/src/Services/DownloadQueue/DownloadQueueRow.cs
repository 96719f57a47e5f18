using System;

namespace SybeTix.Services.DownloadQueue;

/// <summary>
/// One row of the queue. Everything the view binds and everything a click
/// needs to know lives here.
/// </summary>
public sealed record DownloadQueueRow(
    string Provider,
    string ProviderGameId,
    string Title,
    int? WhId,
    int? DbId,
    long? TotalBytes,
    long? DoneBytes,
    double? Percent,
    DownloadQueueState State,
    bool StartedByObdaVel,
    DownloadControls Controls,
    DateTime? LastMovedUtc,
    int? QueuePosition,
    string PackageFamilyId = null)
{
    /// <summary>
    /// The one row identity, prefixed by the provider so ids of the two
    /// providers cannot collide.
    /// </summary>
    public string Key => Provider + ":" + ProviderGameId;
}

/// <summary>
/// What one store says about one download, normalised.
/// </summary>
public readonly record struct DownloadReading(
    long? DoneBytes,
    long? TotalBytes,
    bool StoreSaysPaused,
    bool StoreSaysQueued,
    bool StoreSaysInstalling,
    DownloadQueueState? StoreSaysEnded,
    bool BytesKnown,
    bool StoreSaysTransferring = false,
    double? EstimatedPercent = null);

/// <summary>
/// What the worker knew about a row when it last looked.
/// </summary>
public readonly record struct DownloadHistory(
    long? LastBytes,
    DateTime? LastMovedUtc,
    DateTime FirstSeenUtc,
    double? LastPercent,
    bool HasEverMoved = false);
