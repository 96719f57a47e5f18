using System;
using System.Collections.Generic;
using BRITEZA.PlatformControl.Managers;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Services.Announcements
{
    /// <summary>The App Update contribution to the Home deck — an INFO/ALERT card (not a deal).
    /// Shows <c>announcement_update_available</c> in the user's current language with the new version.
    ///
    /// It recomputes on <see cref="AppStatusManager.OnUpdateAvailableChanged"/>, so a check that lands
    /// after the first Home render still surfaces the card. Tapping it routes to Settings → Update.
    ///
    /// Dismissible per version (this session): dismissing hides THIS version's card, but a NEWER
    /// version produces a fresh card id, so a past dismissal can never swallow a later update notice.</summary>
    public sealed class UpdateCardSource : IAnnouncementSource, IDisposable
    {
        private const string Tag = "[UpdateCardSource]";
        /// <summary>
        /// A lower priority value than What's New (20) and a higher one than the session card (5).
        /// Keep these three values distinct if the deck ordering depends on them.
        /// </summary>
        private const int CardPriority = 10;   // between the session card (5) and What's New (20)

        private string _currentCardId;
        private IReadOnlyList<AnnouncementCard> _cards = Array.Empty<AnnouncementCard>();
        /// <summary>
        /// Version strings are compared case-insensitively, so "1.2.0-RC" and "1.2.0-rc" count as
        /// the same dismissed version.
        /// </summary>
        private readonly HashSet<string> _dismissedVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public event Action<IAnnouncementSource> Changed;
        public IReadOnlyList<AnnouncementCard> Cards => _cards;

        public UpdateCardSource()
        {
            AppStatusManager.OnUpdateAvailableChanged += OnUpdateAvailableChanged;
            // Subscribe before the first recompute, so a change raised in between still triggers a
            // recompute.
            Recompute();  // picks up an update already known at build time
        }

        private void OnUpdateAvailableChanged(bool available) => Recompute();

        private void Recompute()
        {
            string id = null;
            AnnouncementCard card = null;
            // An update flag without a non-blank version yields no card, because the version is
            // needed for both the title and the id.
            string version = UpdateCheckService.LastUpdateInfo?.Version;
            if (AppStatusManager.AppUpdateAvailable && !string.IsNullOrWhiteSpace(version)
                && !_dismissedVersions.Contains(version))
            {
                // The id carries the version, e.g. "update:2.4.0". A newer version gets a
                // different id, which is what lets it bypass an earlier dismissal.
                id = "update:" + version;
                card = BuildCard(id, version);
            }

            // The same id as last time means nothing changed, so Changed is not raised again.
            if (string.Equals(id, _currentCardId, StringComparison.Ordinal)) return;
            _currentCardId = id;
            _cards = card == null ? Array.Empty<AnnouncementCard>() : new[] { card };
            Logger.Instance.Log("[UpdateCardSource] contribution changed → " + (id ?? "none"));
            Changed?.Invoke(this);
        }

        private AnnouncementCard BuildCard(string id, string version)
        {
            // The format needs a {0} placeholder for the version, e.g. "ObdaVel {0} available" with
            // "2.4.0" gives "ObdaVel 2.4.0 available".
            string format = LocalizationManager.GetString("announcement_update_available") ?? "ObdaVel {0} available";
            return new AnnouncementCard
            {
                Id = id,
                Title = string.Format(format, version),
                ImageSource = "pack://application:,,,/Assets/Announcements/update_card.png",
                Priority = CardPriority,
                DismissScope = DismissScope.Session,  // dismissed stays dismissed for this session, even in the carousel
                Activate = OpenUpdateSettings
            };
        }

        private static void OpenUpdateSettings()
        {
            try
            {
                var vista = MainWindow.Instance;
                if (vista == null)
                {
                    Logger.Instance.LogError("[UpdateCardSource] cannot open Settings — no active IVistaNavegable");
                    return;
                }

                vista.CambiarVista(new SybeTix.Views.SettingsView(vista, "system"));
                Logger.Instance.Log("[UpdateCardSource] navigated to Settings → ObdaVel (Update)");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[UpdateCardSource] OpenUpdateSettings failed: {ex.Message}");
            }
        }

        /// <summary>Dismiss just this version's card for the current run. A newer version yields a
        /// fresh id and will surface normally.</summary>
        /// <param name="cardId">The id the host is reporting dismissed (ignored unless it's ours).</param>
        public void DismissVersion(string cardId)
        {
            // cardId must not be null, since StartsWith would throw. Ids without the "update:"
            // prefix belong to other sources and are ignored.
            if (!cardId.StartsWith("update:", StringComparison.Ordinal)) return;
            var version = cardId.Substring("update:".Length);
            // A repeated dismissal of the same version is a no-op and skips the recompute.
            if (!_dismissedVersions.Add(version)) return;
            Logger.Instance.Log($"[UpdateCardSource] dismissed for version {version} (this session)");
            Recompute();
        }

        public void Dispose()
        {
            AppStatusManager.OnUpdateAvailableChanged -= OnUpdateAvailableChanged;
        }
    }
}
