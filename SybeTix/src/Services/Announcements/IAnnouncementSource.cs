using System;
using System.Collections.Generic;
using SybeTix.Models;

namespace SybeTix.Services.Announcements
{
    /// <summary>
    /// One producer of banner cards. <see cref="AnnouncementService"/> merges every
    /// registered source's current <see cref="Cards"/>, sorts by priority, caps how
    /// many are shown at once, and filters dismissals.
    ///
    /// A source re-publishes by raising <see cref="Changed"/> whenever its card set may
    /// have changed.
    /// </summary>
    public interface IAnnouncementSource
    {
        /// <summary>The cards this source currently offers. May be empty.</summary>
        IReadOnlyList<AnnouncementCard> Cards { get; }

        /// <summary>Raised when this source's cards may have changed (loaded, updated, or dismissed).</summary>
        event Action<IAnnouncementSource> Changed;

        /// <summary>
        /// Called once per card, on its first actual display in HomeView, by
        /// AnnouncementService.NotifyDisplayed. Sources that count real impressions use this.
        /// No-op by default — most sources don't track impressions at all.
        /// </summary>
        void OnCardDisplayed(string cardId) { }
    }
}
