using System.Collections.ObjectModel;
using SybeTix.Controls;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>
/// Cancelling an Xbox download the way a cancel reads everywhere: a
/// confirmation first, then the call, then the overlays close back to where
/// it was asked from, whatever the outcome.
/// </summary>
public static class GameCancelDownload
{
    public static bool CanCancel(string? pfn, string? productId = null) => XboxInstallProgressService.CanCancel(pfn, productId);

    public static void Confirm(string pfn, string title, CancelFrom from, INavigationZone anchor, string productId, Action<bool>? onDone = null)
    {
        ConfirmFor(title, anchor, () =>
        {
            // Noted before the cancel call, so the queue already knows this cancel came from here
            // when the cancellation happens.
            DownloadQueue.DownloadQueueService.NoteCancelledHere("Xbox", productId, pfn);
            return DownloadFlow.OnConfirmed(title, pfn, from, (p, t) => XboxInstallProgressService.Cancel(p, t, productId), s => Logger.Instance.Log(s));
        }, LocalizationManager.GetString("cancel_install_failed_body") ?? "The download is no longer under ObdaVel's control. Use the Xbox app to stop it.", onDone);
    }

    /// <summary>
    /// The same confirmation for a download the caller cancels itself: <paramref name="cancel"/>
    /// runs on confirm and says whether the cancel took effect; <paramref name="failedBody"/> is the
    /// failure toast's text, the store's own (the string table's "cancel_install_failed_body" tells
    /// of the Xbox app, so only the Xbox cancel passes it).
    /// </summary>
    public static void ConfirmFor(string title, INavigationZone? anchor, Func<bool> cancel,
        string failedBody = "The download is no longer under ObdaVel's control.", Action<bool>? onDone = null)
    {
        var options = new ObservableCollection<ComboOption>
        {
            new ComboOption { Id = "confirm", Texto = LocalizationManager.GetString("context_menu_cancel_install") ?? "Cancel install" },
            new ComboOption { Id = "cancel", Texto = LocalizationManager.GetString("cancel") ?? "Cancel" }
        };

        // The second option, the plain cancel, is the default selection, so a stray confirm keeps
        // the download.
        var overlay = new MessageBoxOverlay(
            options,
            options[1],
            String.Format(LocalizationManager.GetString("cancel_install_confirm_title"), title),
            LocalizationManager.GetString("cancel_install_confirm_body"));

        overlay.OnSelected = item =>
        {
            // Any choice other than confirm, including backing out, closes without touching the
            // download.
            if (item is not ComboBoxItemX selected || selected.id != "confirm")
                return;

            var cancelled = cancel();
            // The overlays close whatever the outcome, before any failure toast, so the toast
            // shows over the surface the cancel was asked from. A null anchor closes every overlay.
            MainWindow.Instance.HideOverlaysToAnchor(anchor);
            if (!cancelled)
                ObdaVel.Notifications.ToastManager.Show(LocalizationManager.GetString("cancel_install_failed_title") ?? "Could not cancel", failedBody, null, 3500);
            // onDone runs after the overlays have closed and gets whether the cancel took effect.
            onDone?.Invoke(cancelled);
        };

        // The overlay is both shown and pushed so that navigation input reaches it.
        MainWindow.Instance.ShowOverlay(overlay, false);
        NavigationManager.Instance.PushOverlay(overlay);
    }
}
