namespace SybeTix.Services.DownloadQueue;

/// <summary>
/// How a flush hold of the download queue ended.
/// </summary>
public enum FlushHoldEnd { Flushed, FlushFailed, Capped }
