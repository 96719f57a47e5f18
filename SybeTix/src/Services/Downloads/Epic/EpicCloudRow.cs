using System;
using SybeTix.Services.DownloadQueue;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// What an Epic row's cloud appears to hold: its kind, when it was last synced, and a cause, if any.
/// </summary>
public sealed record EpicCloudRow(EpicCloudRowKind Kind, DateTimeOffset? SyncedAt, string? Cause);
