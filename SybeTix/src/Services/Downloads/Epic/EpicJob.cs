namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// One Epic store install queued for download.
/// <c>IsUpdate</c> marks a job that updates an existing install.
/// </summary>
public sealed record EpicJob(
    string AppName,
    string Title,
    string Namespace,
    string CatalogItemId,
    string TargetFolder,
    bool? OwnershipTokenRequired,
    bool IsUpdate = false);
