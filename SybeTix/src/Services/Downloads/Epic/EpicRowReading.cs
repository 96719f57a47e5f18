using SybeTix.Services.DownloadQueue;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>One queue row's worth of Epic state published toward the row
/// models: the reading plus the controls shaping the row's act and cancel, with the
/// <c>Reopen</c> and <c>CancelledHere</c> flags.</summary>
public sealed record EpicRowReading(
    EpicJob Job,
    DownloadReading Reading,
    DownloadControls Controls,
    bool Reopen = false,
    bool CancelledHere = false);
