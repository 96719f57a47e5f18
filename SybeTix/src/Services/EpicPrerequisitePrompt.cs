/*
 * Asks the user what to do after a failed Epic prerequisite check and hands the answer back as an
 * EpicPrerequisiteChoice. AskAsync returns its task at once, while the overlay is built later on
 * the UI thread; choosing an option or unloading the overlay completes the task, and whichever
 * comes first wins because both use TrySetResult.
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

/// <summary>The overlay shown after a failed launch check. Retry re-checks, Play anyway hands to the platform launcher, Cancel ends.</summary>
public static class EpicPrerequisitePrompt
{
    public static Task<EpicPrerequisiteChoice> AskAsync(
        string title, EpicPrerequisiteOutcome outcome, int? code, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the UI
        // thread inside the overlay's handler.
        var tcs = new TaskCompletionSource<EpicPrerequisiteChoice>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Always dispatched to the UI thread; the caller only awaits the returned task.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The token is read once, when the dispatcher runs this callback; it does not close an
            // overlay that is already showing.
            if (ct.IsCancellationRequested)
            {
                tcs.TrySetCanceled(ct);
                return;
            }

            var options = new ObservableCollection<ComboOption>
            {
                new() { Id = "retry", Texto = LocalizationManager.GetString("epic_prereq_retry") ?? "Retry" },
                new() { Id = "play", Texto = LocalizationManager.GetString("epic_prereq_play_anyway") ?? "Play anyway" },
                new() { Id = "cancel", Texto = LocalizationManager.GetString("cancel") ?? "Cancel" },
            };

            // A missing localization key leaves an empty body; only the Failed text takes the exit
            // code as {0}, so code 3 gives "3" and a null code gives "?".
            string body = LocalizationManager.GetString(EpicPrerequisiteMessages.ReasonKey(outcome)) ?? "";
            if (outcome == EpicPrerequisiteOutcome.Failed)
                body = string.Format(body, code?.ToString() ?? "?");

            var overlay = new MessageBoxOverlay(options, options[0],
                string.Format(LocalizationManager.GetString("epic_prereq_failed_title") ?? "{0}", title), body);

            overlay.OnSelected = item =>
            {
                // Any item that is not retry or play, including one that is not a ComboBoxItemX,
                // maps to Cancel.
                tcs.TrySetResult(item is ComboBoxItemX { id: "retry" } ? EpicPrerequisiteChoice.Retry
                    : item is ComboBoxItemX { id: "play" } ? EpicPrerequisiteChoice.PlayAnyway
                    : EpicPrerequisiteChoice.Cancel);
            };

            // Closing the overlay any other way counts as Cancel.
            overlay.Unloaded += (_, _) => tcs.TrySetResult(EpicPrerequisiteChoice.Cancel);

            // After a selection, the later Unloaded event finds the task already completed and
            // changes nothing.
            MainWindow.Instance.ShowOverlay(overlay, closeOthers: false);
            NavigationManager.Instance.PushOverlay(overlay);
        });

        return tcs.Task;
    }
}
