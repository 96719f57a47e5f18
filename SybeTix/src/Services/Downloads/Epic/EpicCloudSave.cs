using System.IO;
namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// One game's save synchronisation.
/// </summary>
public sealed class EpicCloudSaveRequest
{
    public required string AppName      { get; init; }
    public required bool   ObdaVelCopy  { get; init; }

    public string Namespace     { get; init; }
    public string CatalogItemId { get; init; }

    /// <summary>
    /// Whether the catalog's item says the game has cloud saves at all; null when that is not known.
    /// </summary>
    public bool? DeclaresCloudSaves { get; init; }

    public required string DataRoot { get; init; }

    public Action Working  { get; init; }
    public Action WorkDone { get; init; }

    /// <summary>Which copy to keep when the two were edited since the last sync.</summary>
    public required Func<EpicCloudSaveQuestion, CancellationToken, Task<EpicCloudSaveChoice>> Ask { get; init; }

    /// <summary>Whether to upload when this PC's copy is newer than the cloud's.</summary>
    public Func<EpicCloudSaveQuestion, CancellationToken, Task<EpicUploadChoice>> AskUpload { get; init; }

    public Action Uploading    { get; init; }
    public Action Uploaded     { get; init; }
    public Action<string> UploadFailed { get; init; }

    /// <summary>Review lines. Null -> no log.</summary>
    public Action<string> Log { get; init; }

    /// <summary>
    /// Defaults apply only when the initializer leaves these unset.
    /// </summary>
    public TimeSpan CheckTimeout    { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan DownloadTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan UploadTimeout   { get; init; } = TimeSpan.FromSeconds(60);
}

/// <summary>
/// The save sync's collaborators, all seams: the clock, the folder roots and the file copy are injected.
/// </summary>
public sealed class EpicCloudSaveDeps
{
    public required IEpicCloudSaveSource  Source         { get; init; }
    /// <summary>
    /// Defaults let callers set only Source. The rest can be replaced in tests.
    /// </summary>
    public          IEpicSaveFolderRoots  Roots          { get; init; } = new WindowsSaveFolderRoots();
    /// <summary>
    /// The clock defaults to UTC, which is what Backup's folder names are based on.
    /// </summary>
    public          Func<DateTimeOffset>  Now            { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>Copies a file, replacing the destination if it exists.</summary>
    public          Action<string, string> CopyIn      { get; init; } = (from, to) => File.Copy(from, to, overwrite: true);
    /// <summary>
    /// Replaceable so tests can supply fixed identifiers.
    /// </summary>
    public          Func<EpicGuid>        NewGuid        { get; init; } = EpicSaveWriter.RandomGuid;
}

/// <summary>
/// The upload's request came back with a status that was refused, so the log says what it was.
/// </summary>
public sealed class EpicUploadRefusedException(int status) : Exception($"HTTP {status}")
{
    /// <summary>
    /// The message reads "HTTP " plus the status, e.g. "HTTP 403". Status keeps the number for
    /// callers that branch on it without parsing text.
    /// </summary>
    public int Status { get; } = status;
}
