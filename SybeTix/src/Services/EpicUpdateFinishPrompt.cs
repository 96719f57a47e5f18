/*
 * Gates a launch while an Epic update is unfinished: BodyKey turns the last commit outcome into a
 * localization key, and AskAsync shows a Retry/Cancel overlay on the UI thread. The returned task
 * resolves to true only when Retry is chosen; Cancel, any other item or the overlay unloading
 * first all give false.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SybeTix.Controls;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services.Downloads.Epic;

namespace SybeTix.Services;

/// <summary>Launch-gate prompt while a ObdaVel Epic update has not finished. Retry checks again, Cancel ends.</summary>
public static class EpicUpdateFinishPrompt
{
    /// <summary>
    /// Localization keys; Retry reuses the prerequisite prompt's key and Cancel the shared one.
    /// </summary>
    public const string Title = "epic_update_finish_title";
    public const string Body = "epic_update_finish_body";
    public const string InUse = "epic_update_finish_in_use";
    public const string NotYet = "epic_update_finish_not_yet";
    public const string Unusable = "epic_update_finish_unusable";
    public const string Retry = "epic_prereq_retry";
    public const string Cancel = "cancel";

    /// <summary>
    /// Stopped and NeedsDownload share the not-yet text; a null or unlisted outcome falls back to
    /// the generic body.
    /// </summary>
    public static string BodyKey(EpicCommitOutcome? last) => last switch
    {
        EpicCommitOutcome.InUse => InUse,
        EpicCommitOutcome.Stopped => NotYet,
        EpicCommitOutcome.NeedsDownload => NotYet,
        EpicCommitOutcome.Unusable => Unusable,
        _ => Body,
    };

    public static Task<bool> AskAsync(string title, EpicCommitOutcome? last, CancellationToken ct)
    {
        // Continuations run asynchronously, so the awaiter does not resume inside the UI handler.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Always dispatched to the UI thread; the caller only awaits the returned task.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Checked once, before the overlay exists; a later cancellation leaves a shown overlay
            // open.
            if (ct.IsCancellationRequested)
            {
                tcs.TrySetCanceled(ct);
                return;
            }

            // Only the id "retry" is tested, so the cancel option just needs a different id.
            var options = new ObservableCollection<ComboOption>
            {
                new() { Id = "retry", Texto = LocalizationManager.GetString(Retry) ?? "Retry" },
                new() { Id = Cancel, Texto = LocalizationManager.GetString(Cancel) ?? "Cancel" },
            };

            // The title key formats the game title into {0}; if the key is missing, the title
            // alone is shown.
            var overlay = new MessageBoxOverlay(options, options[0],
                string.Format(LocalizationManager.GetString(Title) ?? "{0}", title),
                LocalizationManager.GetString(BodyKey(last)) ?? "");

            // An Unloaded event after a selection cannot overwrite the result, since the task is
            // already set.
            overlay.OnSelected = item => tcs.TrySetResult(item is ComboBoxItemX { id: "retry" });
            overlay.Unloaded += (_, _) => tcs.TrySetResult(false);

            MainWindow.Instance.ShowOverlay(overlay, closeOthers: false);
            NavigationManager.Instance.PushOverlay(overlay);
        });

        return tcs.Task;
    }
}
