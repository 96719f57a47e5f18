namespace SybeTix.Services.DownloadQueue;

/// <summary>Where one row of the download queue stands. Completed, Cancelled and Failed are the endings.</summary>
public enum DownloadQueueState
{
    Queued,
    Downloading,
    Paused,
    Stalled,
    Installing,
    Completed,
    Cancelled,
    Failed
}

/// <summary>The controls a row offers; a row may offer several.</summary>
[Flags]
public enum DownloadControls
{
    None        = 0,
    Pause       = 1 << 0,
    Resume      = 1 << 1,
    Cancel      = 1 << 2,
    OpenInStore = 1 << 3,
    PauseAndCancel = Pause | Cancel
}

/// <summary>How a pause or resume asked of a store ended: done, the item is gone, or it failed.</summary>
public enum DownloadControlResult
{
    Done,
    Gone,
    Failed
}

/// <summary>The ending a store recorded for a row that left its queue; Settling while it is still deciding.</summary>
public enum RecordedEnd
{
    None,
    Settling,
    Completed,
    Cancelled
}

/// <summary>What the queue decided about one Steam status (DownloadQueueRules.DecideSteam).</summary>
public enum SteamAdmission
{
    Admitted,
    KnownRow,
    KnownRowEnding,
    KnownRowNothingNew,
    RejectedNotLive,
    RejectedEndedWithNoRow,
    RejectedJoin
}
