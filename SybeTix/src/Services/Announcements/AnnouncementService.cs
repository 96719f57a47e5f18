using System;
using System.Collections.Generic;
using System.Linq;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Services.Announcements
{
    /// <summary>
    /// The small orchestrator that produces the announcement card(s) for HomeView's
    /// between-row banner. It merges the card lists contributed by its sources,
    /// sorts them by priority (lower number = higher priority), caps how many are shown at once,
    /// and filters out any the current dismissal rules suppress.
    ///
    /// Card shape (<see cref="AnnouncementCard"/>): <c>Id</c> (stable string — sources namespace it,
    /// e.g. "update:1.0.17"), <c>Title</c>, optional <c>ImageSource</c>
    /// (a local file path), <c>Priority</c> (lower = higher priority), and an <c>Activate</c>
    /// delegate invoked when the card is activated.
    /// Dismissal: <see cref="DismissScope.Session"/> (in-memory; re-shown next launch),
    /// <see cref="DismissScope.Persistent"/> (survives restart).
    /// </summary>
    public sealed class AnnouncementService
    {
        // ------------------------- singleton -------------------------
        private static readonly Lazy<AnnouncementService> _instance =
            new Lazy<AnnouncementService>(() => new AnnouncementService());

        public static AnnouncementService Instance
        {
            get { return _instance.Value; }
        }

        private AnnouncementService()
        {
            // Runs before the sources are created, so the persisted set is already filled by the
            // first GetCards call.
            LoadPersistentDismissals();
            _updateSource = new UpdateCardSource();
            _whatsNewSource = new WhatsNewCardSource();
            _remoteSource = new RemoteAnnouncementSource();
            _sessionSource = new SessionCardSource(App.Session);
            // List order is the merge order; OrderBy is stable, so among equal priorities an
            // earlier source's cards come first and win the cap.
            _sources = new List<IAnnouncementSource>
            {
                _updateSource,
                _whatsNewSource,
                _remoteSource,
                _sessionSource
            };
            // Subscribed once for the singleton's lifetime and never unsubscribed; any Changed
            // raised by a source is forwarded as CardsChanged.
            foreach (var source in _sources)
            {
                source.Changed += OnSourceChanged;
            }
            Logger.Instance.Log(Tag + " initialized with " + _sources.Count + " source(s)");
        }

        // ------------------------- state -------------------------
        // Cards the user dismissed during THIS session. Not persisted — cleared on restart.
        // Once dismissed, GetCards() stops contributing the card and HomeView's
        // refresh-on-event hook recollapses the row.
        private readonly HashSet<string> _sessionDismissed = new HashSet<string>(StringComparer.Ordinal);

        // Cards the user dismissed permanently (survive restart, persisted in ObdaVel.db
        // under PersistentDismissKey as "|"-joined card ids). Loaded once in the constructor.
        // Only cards with DismissScope == Persistent reach here — session-scope cards are
        // handled exclusively by _sessionDismissed and are never written to this set.
        private readonly HashSet<string> _persistentDismissed = new HashSet<string>(StringComparer.Ordinal);

        // Ids of the cards that have actually been surfaced to the user this session
        // (see NotifyDisplayed below). Not persisted — re-derived fresh each launch.
        private readonly HashSet<string> _displayed = new HashSet<string>(StringComparer.Ordinal);

        // ------------------------- API -------------------------

        /// <summary>
        /// Cards currently eligible to show: with an id and not dismissed (either session-
        /// or persistently), sorted by Priority ascending, capped at <see cref="MaxVisibleCards"/>.
        /// HomeView calls this every time it refreshes the banner row.
        /// </summary>
        public IReadOnlyList<AnnouncementCard> GetCards()
        {
            // Null cards and cards with a null or empty id are dropped before the dismissal
            // lookups, so HashSet.Contains never sees a null key.
            var merged = _sources
                .SelectMany(s => s.Cards)
                .Where(c => c != null && !string.IsNullOrEmpty(c.Id))
                .Where(c => !_sessionDismissed.Contains(c.Id) && !_persistentDismissed.Contains(c.Id))
                .OrderBy(c => c.Priority)
                .ToList();

            // Dismissal filtering runs before the cap, so a dismissed card frees its slot for the
            // next one: with 6 eligible cards and one dismissed, the row still shows 4.
            if (merged.Count > MaxVisibleCards)
            {
                Logger.Instance.Log(Tag + " capping " + merged.Count + " cards to " + MaxVisibleCards);
                merged = merged.Take(MaxVisibleCards).ToList();
            }

            return merged;
        }

        /// <summary>
        /// Dismisses a card for the rest of the session (<see cref="DismissScope.Session"/>),
        /// or permanently (<see cref="DismissScope.Persistent"/> — survives restart via this
        /// class's private persisted id set). Update and What's New cards are also handed to
        /// their own source; any other dismissal raises CardsChanged so HomeView refreshes.
        /// </summary>
        public void Dismiss(AnnouncementCard card)
        {
            // A card without an id cannot be stored in either set and could never be filtered, so
            // it is ignored.
            if (card == null || string.IsNullOrEmpty(card.Id)) return;
            if (card.DismissScope == DismissScope.Persistent)
            {
                // Add returns false for an id already present, which skips rewriting an unchanged
                // setting.
                if (_persistentDismissed.Add(card.Id))
                {
                    SavePersistentDismissals();
                }
            }
            else
            {
                _sessionDismissed.Add(card.Id);
            }
            Logger.Instance.Log(Tag + " dismissed '" + card.Id + "' scope:" + card.DismissScope);
            // The prefix checks use the namespaced id, so a source that builds ids without
            // "update:" or "whatsnew:" falls through to the direct CardsChanged below.
            if (card.Id.StartsWith("update:", StringComparison.Ordinal))
            {
                _updateSource.DismissVersion(card.Id);
            }
            else if (card.Id.StartsWith("whatsnew:", StringComparison.Ordinal))
            {
                _whatsNewSource.DismissCard();
            }
            else
            {
                // The Update and What's New sources notify through their own Changed event,
                // so only the remaining sources notify HomeView directly here.
                CardsChanged?.Invoke();
            }
        }

        // ------------------------- impression tracking -------------------------

        /// <summary>
        /// Called by HomeView when a card is painted — this is what makes a source's
        /// impression tracking mean "actually displayed", not merely "selected by the cap".
        /// Idempotent per id: safe to call arrange after arrange.
        /// </summary>
        public void NotifyDisplayed(AnnouncementCard card)
        {
            // Same id guard as Dismiss: an empty id cannot be recorded in _displayed.
            if (card == null || string.IsNullOrEmpty(card.Id)) return;
            // The first display of an id this session reaches the sources; any later call returns
            // here, so a source sees each id at most once per session.
            if (!_displayed.Add(card.Id)) return;
            foreach (var source in _sources)
            {
                // Each source is isolated, so one throwing source does not stop the others from
                // hearing about the impression.
                try
                {
                    source.OnCardDisplayed(card.Id);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError(Tag + " OnCardDisplayed failed in "
                        + source.GetType().Name + ": " + ex.Message);
                }
            }
        }

        // ------------------------- persisted dismissals -------------------------

        /// <summary>Reads the persisted dismissed-id set once, at singleton construction.</summary>
        private void LoadPersistentDismissals()
        {
            try
            {
                var raw = Data.DatabaseHelper.GetAppSettingText(PersistentDismissKey);
                // A blank or absent setting means nothing was ever dismissed permanently.
                if (string.IsNullOrWhiteSpace(raw)) return;
                // RemoveEmptyEntries drops the empty pieces left by "||" or a trailing "|"; ids
                // that contain "|" would not round-trip through this format.
                foreach (var id in raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    _persistentDismissed.Add(id);
            }
            catch (Exception ex)
            {
                // A read failure leaves the set empty, so persistently dismissed cards can show
                // again this session rather than the service failing to construct.
                Logger.Instance.LogError(Tag + " could not read " + PersistentDismissKey + ": " + ex.Message);
            }
        }

        /// <summary>Rewrites the whole dismissed-id set under <see cref="PersistentDismissKey"/>, "|"-joined, as-is.</summary>
        private void SavePersistentDismissals()
        {
            try
            {
                // The whole set is written every time, so the setting always mirrors the in-memory
                // set after a successful write.
                Data.DatabaseHelper.SetAppSettingText(PersistentDismissKey, string.Join("|", _persistentDismissed));
            }
            catch (Exception ex)
            {
                // A failed write keeps the dismissal in memory only, so it lasts until restart.
                Logger.Instance.LogError(Tag + " could not write " + PersistentDismissKey + ": " + ex.Message);
            }
        }

        // ------------------------- sources -------------------------
        // The registered card producers: Update, What's New, remote campaigns and the session card.
        private readonly UpdateCardSource _updateSource;
        private readonly WhatsNewCardSource _whatsNewSource;
        private readonly RemoteAnnouncementSource _remoteSource;
        private readonly SessionCardSource _sessionSource;
        private readonly List<IAnnouncementSource> _sources;

        // ------------------------- change notification -------------------------

        /// <summary>Raised when the card set changes (source changed, or a card was dismissed) — HomeView hooks this and refreshes the banner row.</summary>
        public event Action CardsChanged;

        /// <summary>
        /// The sender is used only for the log line; every change triggers a full GetCards refresh
        /// in HomeView.
        /// </summary>
        private void OnSourceChanged(IAnnouncementSource source)
        {
            Logger.Instance.Log(Tag + " source " + source.GetType().Name + " changed → notifying row");
            CardsChanged?.Invoke();
        }

        private const string Tag = "[AnnouncementService]";

        /// <summary>Max cards shown in the banner row at once (sort-by-priority → take top 4).</summary>
        private const int MaxVisibleCards = 4;

        /// <summary>
        /// Key under which the permanently-dismissed card ids are persisted in ObdaVel.db.
        /// "|"-joined ids.
        /// </summary>
        private const string PersistentDismissKey = "DismissedAnnouncements";
    }
}
