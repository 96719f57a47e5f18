/*
 * Decides whether an Xbox install is finished when the package can register before its download
 * completes. IsInstallFinished trusts the current queue state first, then the last state seen, and
 * falls back to package registration only when neither is known.
 */
using SybeTix.Services.StoreAccounts.Games;

namespace SybeTix.Services.StoreAccounts.Xbox;

public static class ChunkedInstall
{
    public static bool QueueIsActive(XboxInstallState? state) => state is XboxInstallState.Queued
        or XboxInstallState.Downloading
        or XboxInstallState.Paused;

    public static bool IsInstallFinished(bool packageRegistered, XboxInstallState? queueState, XboxInstallState? lastSeenState = null)
    {
        if (queueState == XboxInstallState.Completed) return true;
        if (QueueIsActive(queueState)) return false;
        // Any other non-null queue state counts as not finished.
        if (queueState is not null) return false;
        // Once the item has left the queue, the last seen state decides: a last seen Downloading
        // means not finished, even with the package registered.
        if (lastSeenState is not null) return lastSeenState == XboxInstallState.Completed;
        return packageRegistered;
    }

    public static bool EndedWithoutCompleting(XboxInstallState? lastSeenState) =>
        lastSeenState is not null && lastSeenState != XboxInstallState.Completed;

    public static bool DownloadOutranksInstalled(XboxInstallState? queueState) => QueueIsActive(queueState);

    public static string RegisteredMidDownloadLine(string title, double percent) =>
        $"'{title}' package registered at {percent:F0}% of the download; still installing (chunked install)";
}
