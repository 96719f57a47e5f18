using System;
using SybeTix.Services.DownloadQueue;

namespace SybeTix.Services.Downloads;

/// <summary>
/// Runs the download launcher's menu commands. Every store goes through the same queue verbs, so
/// the launcher holds no per-store branch and a store's module supplies the primitive it already had.
/// </summary>
public static class DownloadCommands
{
    /// <summary>
    /// Performs one command against the row the menu was opened for, showing a notice when the
    /// command cannot be carried out. <paramref name="anchor"/> parents Xbox's cancellation dialog.
    /// </summary>
    public static void Run(DownloadAction action, DownloadQueueRow row, object? anchor,
        Action<string> notice, Func<string, string, bool> dismiss)
    {
        // Dismiss removes the row only; no store module is involved.
        if (action is DownloadAction.Dismiss)
        {
            // A false return means the row was already gone, so the user sees the gone notice
            // rather than a failure.
            if (!dismiss(row.Provider, row.ProviderGameId))
                notice("downloads_action_gone");
            return;
        }
        // None returns before the module lookup, so it never shows a notice, even for a store with
        // no module.
        if (action is DownloadAction.None)
            return;
        // Every other verb goes through the row's store module; a store with none registered cannot act.
        var downloads = StoreDownloads.For(row.Provider);
        if (downloads is null)
        {
            notice("downloads_action_failed");
            return;
        }
        // Any action not listed here ends quietly with no notice.
        switch (action)
        {
            case DownloadAction.Pause:
                Report(downloads.Pause(row), notice);
                break;
            case DownloadAction.Resume:
                Report(downloads.Resume(row), notice);
                break;
            case DownloadAction.Cancel:
                // A cancel the store cannot start is reported as gone.
                if (!downloads.ConfirmCancel(row, anchor))
                    notice("downloads_action_gone");
                break;
            case DownloadAction.OpenInStore:
                // OpenInStore returns nothing, so nothing can be reported here.
                downloads.OpenInStore(row);
                break;
        }
    }

    static void Report(DownloadControlResult result, Action<string> notice)
    {
        if (result == DownloadControlResult.Done)
            return;
        // Every result other than Done or Gone shows the generic failure notice.
        notice(result == DownloadControlResult.Gone ? "downloads_action_gone" : "downloads_action_failed");
    }
}
