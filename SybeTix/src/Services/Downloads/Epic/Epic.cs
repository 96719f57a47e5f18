/*
 * Defines immutable records for Epic download progress, download results and uninstall results;
 * each result counts as successful only when its Reason is None.
 */
namespace SybeTix.Services.Downloads.Epic;

public sealed record EpicDownloadProgress(
    EpicDownloadState State,
    long BytesDownloaded,
    long BytesWritten,
    long TotalBytes,
    double BytesPerSecond,
    EpicDownloadReason Reason = EpicDownloadReason.None);

/// <summary>
/// Every count defaults to zero, so a result built from just a failure reason reports no files
/// touched.
/// </summary>
public sealed record EpicUninstallResult(
    EpicDownloadReason Reason,
    string? Detail = null,
    int FilesRemoved = 0,
    int FilesMissing = 0,
    int FilesNotRemoved = 0,
    int UnsafeNames = 0,
    int FoldersRemoved = 0,
    int FilesLeft = 0,
    bool FolderRemoved = false)
{
    public bool Succeeded => Reason == EpicDownloadReason.None;
}

/// <summary>
/// Record stays null unless the caller supplies an install record.
/// </summary>
public sealed record EpicDownloadResult(
    EpicDownloadReason Reason,
    string? Detail = null,
    EpicInstallRecord? Record = null,
    bool AlreadyInstalled = false,
    bool Staged = false)
{
    public bool Succeeded => Reason == EpicDownloadReason.None;
}
