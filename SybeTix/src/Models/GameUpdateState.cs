namespace SybeTix.Models;

/// <summary>
/// A Steam game's update state as its manifest flags project it (SteamStateFlags.Map). UpToDate is
/// first: a view model shows it until its first status.
/// </summary>
public enum GameUpdateState
{
    UpToDate,
    None,
    Queued,
    Downloading,
    Staging,
    Installing,
    Updating,
    Paused,
    Stopping,
    UpdateRequired,
    NeedsRepair,
    Uninstalling,
    FullyInstalled
}
