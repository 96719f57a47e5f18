using System;
using System.Collections.Generic;
using BRITEZA.PlatformControl.Auth;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Services.Announcements
{
    /// <summary>The account's contribution to the Home announcement deck — an info/alert card
    /// (NOT a deal) for two states, as the only entry of <see cref="Cards"/>:
    /// <list type="bullet">
    /// <item><description>Signed out — immediately.</description></item>
    /// <item><description>Unverified — only once it has persisted past
    /// <see cref="UnverifiedGrace"/>, so a short blip never surfaces a card. It clears itself as
    /// soon as the session status changes away from unverified.</description></item>
    /// </list>
    /// No "verified" state is ever surfaced — success is silent. Tapping the card opens
    /// Settings → Account; dismissal is session-scoped.</summary>
    public sealed class SessionCardSource : IAnnouncementSource, IDisposable
    {
        private const string Tag = "[SessionCardSource]";

        /// <summary>How long the session may stay <see cref="SessionStatus.Unverified"/> before the
        /// card surfaces.</summary>
        private static readonly TimeSpan UnverifiedGrace = TimeSpan.FromMinutes(3);

        /// <summary>Deck priority of the session card.</summary>
        private const int CardPriority = 5;

        private const string SignedOutCardArt = "pack://application:,,,/Assets/Announcements/signed_out_card.png";
        private const string OfflineCardArt = "pack://application:,,,/Assets/Announcements/offline_card.png";

        private readonly SessionManager _session;
        private readonly object _gate = new object();
        private readonly System.Threading.Timer _graceTimer;
        private IReadOnlyList<AnnouncementCard> _cards = Array.Empty<AnnouncementCard>();
        private string _currentCardId;
        private bool _unverifiedGraceElapsed;
        private bool _disposed;

        public event Action<IAnnouncementSource> Changed;
        public IReadOnlyList<AnnouncementCard> Cards => _cards;

        public SessionCardSource(SessionManager session)
        {
            _session = session;
            // The timer is created disarmed (infinite due time and period); it only starts
            // counting when the session enters Unverified.
            _graceTimer = new System.Threading.Timer(_ => OnGraceElapsed(), null, System.Threading.Timeout.Infinite,
                                                     System.Threading.Timeout.Infinite);
            _session.PropertyChanged += OnSessionPropertyChanged;
            // Runs before any handler can fire, so a session that is already signed out or
            // unverified at construction still gets its card or its grace timer.
            OnStatusChanged();  // the status may already have settled before we subscribed
        }

        /// <summary>
        /// Only the "Status" property matters; any other property change is ignored, so no
        /// recompute happens for it.
        /// </summary>
        private void OnSessionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status") OnStatusChanged();
        }

        private void OnStatusChanged()
        {
            lock (_gate)
            {
                if (_disposed) return;
                // The grace flag is cleared on every non-Unverified status, so each new unverified
                // stretch waits the full grace again before its card appears.
                if (_session.Status == SessionStatus.Unverified)
                {
                    // Arm the grace once per unverified stretch; re-entering Unverified after a revalidate
                    // (offline blip A -> verified -> offline blip B) must grace again.
                    if (!_unverifiedGraceElapsed) ArmGraceTimer();
                }
                else
                {
                    // Leaving Unverified cancels a pending grace, so a blip shorter than the grace
                    // never surfaces the unverified card.
                    _unverifiedGraceElapsed = false;
                    DisarmGraceTimer();
                }
            }
            // Recompute runs outside the lock, so Changed subscribers are not invoked while _gate
            // is held.
            Recompute();
        }

        /// <summary>
        /// Runs on a thread-pool thread. The status is checked again because it may have left
        /// Unverified after the timer fired but before the lock was taken.
        /// </summary>
        private void OnGraceElapsed()
        {
            lock (_gate)
            {
                if (_disposed || _session.Status != SessionStatus.Unverified) return;
                _unverifiedGraceElapsed = true;
                Logger.Instance.Log($"{Tag} session has been unverified for {UnverifiedGrace.TotalMinutes:F0} min — surfacing on Home");
            }
            Recompute();
        }

        /// <summary>
        /// Publishes at most one card. The current card id is compared, so Changed fires only when
        /// the contribution actually changes, not on every status event.
        /// </summary>
        private void Recompute()
        {
            string id = null;
            AnnouncementCard card = null;
            switch (_session.Status)
            {
                case SessionStatus.SignedOut:
                    id = "session:signed-out";
                    card = BuildCard(id, LocalizationManager.GetString("account_card_signed_out_title"),
                                     SignedOutCardArt);
                    break;
                case SessionStatus.Unverified:
                    // Before the grace elapses the id stays null, so an unverified session
                    // contributes nothing, exactly as a verified one does.
                    if (_unverifiedGraceElapsed)  // only after the grace period has elapsed
                    {
                        id = "session:unverified";
                        card = BuildCard(id, LocalizationManager.GetString("account_card_unverified_title"),
                                         OfflineCardArt);
                    }
                    break;
            }
            // Any other status: nothing to announce.

            if (string.Equals(id, _currentCardId, StringComparison.Ordinal)) return;
            _currentCardId = id;
            _cards = card == null ? Array.Empty<AnnouncementCard>() : new[] { card };
            Logger.Instance.Log($"{Tag} contribution changed → {id ?? "none"} (status {_session.Status})");
            Changed?.Invoke(this);
        }

        private AnnouncementCard BuildCard(string id, string title, string imageSource) => new AnnouncementCard
        {
            Id = id,
            Title = title,
            ImageSource = imageSource,
            Priority = CardPriority,
            DismissScope = DismissScope.Session,  // dismissed stays dismissed for this session, even in the carousel
            Activate = OpenAccountSettings
        };

        private static void OpenAccountSettings()
        {
            try
            {
                var vista = MainWindow.Instance;
                if (vista == null)
                {
                    Logger.Instance.LogError("[SessionCardSource] cannot open Settings — no active IVistaNavegable");
                    return;
                }

                vista.CambiarVista(new SybeTix.Views.SettingsView(vista, "account"));
                Logger.Instance.Log("[SessionCardSource] navigated to Settings → Account");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[SessionCardSource] OpenAccountSettings failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Arming again from OnStatusChanged restarts the full grace, since Change resets the due
        /// time. The period is infinite, so the callback runs once per arming.
        /// </summary>
        private void ArmGraceTimer()
        {
            try { _graceTimer.Change(UnverifiedGrace, System.Threading.Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { /* shutting down */ }
        }

        private void DisarmGraceTimer()
        {
            try { _graceTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite); }
            catch (ObjectDisposedException) { /* shutting down */ }
        }

        /// <summary>
        /// The disposed flag is set under the lock first, so a timer callback or status event that
        /// races with disposal returns early instead of recomputing.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _session.PropertyChanged -= OnSessionPropertyChanged;
            // Any later Change calls on the disposed timer hit the ObjectDisposedException catches
            // in Arm and Disarm.
            _graceTimer.Dispose();
        }
    }
}
