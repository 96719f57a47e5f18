using System;
using StoreModels = SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts.Xbox
{
    /// <summary>
    /// One row of the install view-model: what the card draws.
    /// </summary>
    public sealed record XboxInstallProgressItem(
        string InstanceId,
        string StoreProductId,
        string PackageFamilyName,
        string Title,
        string ArtUrl,
        XboxInstallState State,
        // 0–100.
        double Percent,
        long Bytes,
        long TotalBytes,
        DateTime FirstSeenUtc,
        StoreModels.OwnedGame? Owned = null,
        string? Origin = null,
        // The Store's own position in its queue, from the checkpoint.
        int? QueueOrder = null)
    {
        /// <summary>
        /// No bar while queued, failed, or without a known total size.
        /// </summary>
        public bool HasBar =>
            State is not XboxInstallState.Queued
                  and not XboxInstallState.Failed
            && TotalBytes > 0;

        /// <summary>
        /// Downloading, Completed and any other unlisted state share the installing label.
        /// </summary>
        public string LabelKey => State switch
        {
            XboxInstallState.Queued => "library_queued",
            XboxInstallState.Paused => "library_paused",
            XboxInstallState.Failed => "library_install_failed",
            _ => "library_installing",
        };

        /// <summary>
        /// Tied to HasBar so a percentage never shows without its bar.
        /// </summary>
        public bool ShowsPercent => HasBar;
    }

    /// <summary>
    /// The Store reported a transfer settling.
    /// </summary>
    public sealed record XboxInstallFinished(
        string Pfn,
        string? ProductId,
        string? Title,
        string Origin,
        bool Completed,
        DateTime AtUtc)
    {
        /// <summary>
        /// Only a completed install whose origin allows it gets an install
        /// time stamped.
        /// </summary>
        public bool StampsInstalledAt => Completed && InstallOrigin.StampsInstalledAt(Origin);
    }

    /// <summary>
    /// Settles an install that left the queue as Completed, Cancelled, or Pending while still
    /// within the grace period.
    /// </summary>
    public static class XboxInstallLifecycle
    {
        /// <summary>
        /// Decides how an install that disappeared from the queue ended.
        /// </summary>
        public static XboxInstallEnding Decide(
            DateTime vanishedUtc,
            DateTime nowUtc,
            bool catalogCompleted,
            XboxInstallState lastState,
            bool itemEnded = false)
        {
            // A last-seen Completed state wins over every other signal.
            if (lastState == XboxInstallState.Completed)
                return XboxInstallEnding.Completed;

            // The catalog's completion counts only when itemEnded is false.
            if (catalogCompleted && !itemEnded)
                return XboxInstallEnding.Completed;

            // Cancelled at or past the grace, e.g. 5 s after vanishing gives Pending and 6 s gives
            // Cancelled. A nowUtc earlier than vanishedUtc also stays Pending.
            return nowUtc - vanishedUtc >= CancelGrace
                ? XboxInstallEnding.Cancelled
                : XboxInstallEnding.Pending;
        }

        /// <summary>
        /// How long a vanished install is given before it counts as
        /// cancelled.
        /// </summary>
        public static readonly TimeSpan CancelGrace = TimeSpan.FromSeconds(6);
    }
}
