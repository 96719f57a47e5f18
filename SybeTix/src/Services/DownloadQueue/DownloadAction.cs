using System.Collections.Generic;

namespace SybeTix.Services.DownloadQueue;

/// <summary>What clicking a row (or one of its menu items) does.</summary>
public enum DownloadAction
{
    None,
    Pause,
    Resume,
    Cancel,
    Dismiss,
    OpenInStore
}

/// <summary>
/// Which verbs a row has, and the label each one wears.
/// </summary>
public static class DownloadActions
{
    /// <summary>
    /// The action a plain left-click runs: dismiss a failure, otherwise the
    /// control the row actually has in front of it right now. A paused row
    /// that can be resumed is resumed.
    /// </summary>
    public static DownloadAction Primary(DownloadQueueRow row)
    {
        // Failure wins over every flag, so a failed row dismisses even if it still carries Pause
        // or Resume.
        if (row.State == DownloadQueueState.Failed) return DownloadAction.Dismiss;
        // Resume is offered only from Paused. A paused row without the Resume flag falls through
        // to CanPauseNow, which also accepts Paused.
        if (row.State == DownloadQueueState.Paused && row.Controls.HasFlag(DownloadControls.Resume))
            return DownloadAction.Resume;
        if (CanPauseNow(row)) return DownloadAction.Pause;
        // This is the fallback for rows that cannot be paused or resumed, whatever their state.
        if (row.Controls.HasFlag(DownloadControls.OpenInStore)) return DownloadAction.OpenInStore;
        return DownloadAction.None;
    }

    /// <summary>
    /// True when Pause is reachable AT THIS MOMENT, which is not the same
    /// question as Controls.Pause: the row must carry the flag and be in a
    /// state that can still be paused.
    /// </summary>
    public static bool CanPauseNow(DownloadQueueRow row)
        => row.Controls.HasFlag(DownloadControls.Pause)
        && (row.State == DownloadQueueState.Downloading
            || row.State == DownloadQueueState.Installing
            || row.State == DownloadQueueState.Paused
            || row.State == DownloadQueueState.Stalled);

    /// <summary>
    /// True when Cancel is offered for this row RIGHT NOW: the row must carry
    /// the flag, and its state must be live.
    /// </summary>
    public static bool OffersCancel(DownloadQueueRow row)
        => row.Controls.HasFlag(DownloadControls.Cancel)
        && DownloadQueueRules.IsLive(row.State);

    /// <summary>
    /// Builds the menu items in a fixed order: Pause, Resume, Cancel, OpenInStore, then Dismiss.
    /// The list is empty when nothing applies.
    /// </summary>
    public static IReadOnlyList<DownloadAction> Menu(DownloadQueueRow row)
    {
        var items = new List<DownloadAction>();
        if (CanPauseNow(row)) items.Add(DownloadAction.Pause);
        if (row.State == DownloadQueueState.Paused && row.Controls.HasFlag(DownloadControls.Resume))
            items.Add(DownloadAction.Resume);
        if (OffersCancel(row)) items.Add(DownloadAction.Cancel);
        if (row.Controls.HasFlag(DownloadControls.OpenInStore))
            items.Add(DownloadAction.OpenInStore);
        // Only failed rows can be dismissed, so Dismiss is never offered next to live controls
        // unless their flags survive the failure.
        if (row.State == DownloadQueueState.Failed) items.Add(DownloadAction.Dismiss);
        return items;
    }

    /// <summary>
    /// None, and any value not listed, falls back to the title key.
    /// </summary>
    public static string LabelKey(DownloadAction action, string provider) => action switch
    {
        DownloadAction.Pause       => "downloads_pause",
        DownloadAction.Resume      => "downloads_resume",
        DownloadAction.Cancel      => "context_menu_cancel_install",
        DownloadAction.Dismiss     => "downloads_dismiss",
        DownloadAction.OpenInStore => OpenInStoreKey(provider),
        _                          => "downloads_title"
    };

    /// <summary>
    /// Only "Steam" matches, in any letter case. Every other provider, null included, gets the Xbox
    /// key.
    /// </summary>
    public static string OpenInStoreKey(string provider) =>
        string.Equals(provider, "Steam", System.StringComparison.OrdinalIgnoreCase)
            ? "downloads_open_steam"
            : "downloads_open_xbox";

    /// <summary>
    /// The word shown under a row for its state.
    /// </summary>
    public static string StateWordKey(DownloadQueueState state) => state switch
    {
        DownloadQueueState.Queued       => "library_queued",
        DownloadQueueState.Downloading  => "library_installing",
        DownloadQueueState.Installing   => "library_installing",
        DownloadQueueState.Paused       => "library_paused",
        DownloadQueueState.Stalled      => "downloads_state_stalled",
        DownloadQueueState.Completed    => "downloads_state_completed",
        DownloadQueueState.Cancelled    => "downloads_state_cancelled",
        _                               => "library_install_failed"
    };
}
