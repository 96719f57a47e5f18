using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Services.Announcements
{
    /// <summary>Supplies the "What's new in ObdaVel {version}" announcement card — a passive, SYSTEM card about
    /// the app itself, NOT a promotion. Opening it shows the release notes page in an overlay.
    /// Shown once per version; suppressed on a fresh install (seeds the seen-version at first init, no card).
    ///
    /// <see cref="Cards"/> stays empty until the probe says the notes page for this version exists.</summary>
    public sealed class WhatsNewCardSource : IAnnouncementSource
    {
        private const string Tag = "[WhatsNewSource]";
        private const string SettingKey = "LastWhatsNewVersion";
        private const string UrlFormat = "https://updates.example/whats-new/{0}";
        private const int CardPriority = 20;
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(4);

        private readonly string _normalizedVersion;
        private bool _dismissed;
        private bool _persisted;

        public event Action<IAnnouncementSource> Changed;
        public IReadOnlyList<AnnouncementCard> Cards => _cards;
        private IReadOnlyList<AnnouncementCard> _cards = Array.Empty<AnnouncementCard>();

        public WhatsNewCardSource()
        {
            // The probe runs without being awaited. Its exceptions are caught inside
            // EvaluateAsync, so the discarded task never faults unobserved.
            _normalizedVersion = NormalizeVersion(App.AppVersion);
            // Fire-and-forget probe; building continues immediately, the deck republishes when the
            // published content is known (Changed) — the card appears without a Home re-entry.
            _ = EvaluateAsync();
        }

        /// <summary>Canonicalize a version to major.minor.patch so the setting and the URL agree.
        /// Non-numeric/missing segments normalize to 0.</summary>
        internal static string NormalizeVersion(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "0.0.0";
            var parts = raw.Trim().Split('.');
            // Each segment is reparsed as an int, so leading zeros collapse ("1.02.3" gives
            // "1.2.3"). A missing or non-numeric segment gives "0", e.g. "2.5" gives "2.5.0" and
            // "2.5.x" gives "2.5.0".
            string Seg(int i) => i < parts.Length && int.TryParse(parts[i], out var n) ? n.ToString() : "0";
            return $"{Seg(0)}.{Seg(1)}.{Seg(2)}";   // revision (4th+) intentionally dropped
        }

        private string Url => string.Format(UrlFormat, _normalizedVersion);

        private async Task EvaluateAsync()
        {
            try
            {
                var last = DatabaseHelper.GetAppSettingText(SettingKey);
                if (string.IsNullOrWhiteSpace(last))
                {
                    // First run on a fresh install: silently seed so a new user never sees a "what's new" card.
                    DatabaseHelper.SetAppSettingText(SettingKey, _normalizedVersion);
                    // After seeding, OnCardDisplayed will not write the setting again this run.
                    _persisted = true;
                    Logger.Instance.Log($"{Tag} silent seed → {_normalizedVersion} (no card)");
                    return;
                }

                // Only equality is checked, not order, so running an older version after a newer
                // one also counts as a new version and may show a card.
                if (string.Equals(last, _normalizedVersion, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Instance.Log($"{Tag} already seen {_normalizedVersion} (no card)");
                    _persisted = true;   // nothing to persist for this version — harmless marker
                    return;
                }

                // Last run was a different version: show the card only if the page for THIS version exists.
                if (!await IsPagePublishedAsync(Url))
                {
                    Logger.Instance.Log($"{Tag} no notes page for {_normalizedVersion} (no card)");
                    return;
                }

                var template = LocalizationManager.GetString("announcement_whats_new") ?? "What's new in ObdaVel {0}";
                var title = string.Format(template, _normalizedVersion);
                var url = Url;
                // _cards is replaced after an await, possibly off the UI thread. Changed is raised
                // from that same continuation.
                _cards = new[] { new AnnouncementCard
                {
                    // Hosts route displayed and dismissed reports by the "whatsnew:" prefix, which
                    // OnCardDisplayed checks.
                    Id = "whatsnew:" + _normalizedVersion,
                    Title = title,
                    ImageSource = WhatsNewCardArt,
                    Priority = CardPriority,
                    DismissScope = DismissScope.Session,  // dismissed stays dismissed for this session, even in the carousel
                    Activate = () => AnnouncementLinkPolicy.OpenInOverlay(url, title)
                } };

                Logger.Instance.Log($"{Tag} contributing card for {_normalizedVersion}");
                Changed?.Invoke(this);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} EvaluateAsync failed: {ex.Message}");
            }
        }

        /// <summary>Existence probe. HEAD first (cheapest); some hosts answer 403/405/501 to HEAD, in which case
        /// a 1-byte ranged GET decides. Any other non-success status means "no page".
        /// Fail-closed: any network error / timeout → false (no card), never a crash.</summary>
        private static async Task<bool> IsPagePublishedAsync(string url)
        {
            try
            {
                // The 4-second timeout covers each SendAsync call. A timeout surfaces as an
                // exception and falls into the catch, returning false.
                using var client = new HttpClient { Timeout = ProbeTimeout };
                using (var head = new HttpRequestMessage(HttpMethod.Head, url))
                using (var headResponse = await client.SendAsync(head, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (headResponse.IsSuccessStatusCode) return true;
                    if (headResponse.StatusCode == HttpStatusCode.Forbidden
                        || headResponse.StatusCode == HttpStatusCode.MethodNotAllowed
                        || headResponse.StatusCode == HttpStatusCode.NotImplemented)
                    {
                        // Host dislikes HEAD — confirm with a 1-byte ranged GET before concluding.
                        using (var get = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            // Range 0-0 asks for only the first byte. Both 206 and a full 200 are
                            // success codes, so either one counts as published.
                            get.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
                            using (var rangeResponse = await client.SendAsync(get, HttpCompletionOption.ResponseHeadersRead))
                                return rangeResponse.IsSuccessStatusCode;
                        }
                    }
                    Logger.Instance.Log($"{Tag} probe {url} → {(int)headResponse.StatusCode}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"{Tag} probe {url} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>Persist the version's seen-flag when the host reports the card displayed — NOT at evaluate
        /// time, so a card the host never shows stays eligible.</summary>
        public void OnCardDisplayed(string cardId)
        {
            // Persisting happens once per run. A failed write is not retried, because the flag is
            // already set.
            if (_persisted) return;
            // cardId must not be null; StartsWith would throw on null.
            if (!cardId.StartsWith("whatsnew:", StringComparison.Ordinal)) return;
            _persisted = true;
            try
            {
                DatabaseHelper.SetAppSettingText(SettingKey, _normalizedVersion);
                Logger.Instance.Log($"{Tag} marked {_normalizedVersion} as seen (card displayed)");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} could not persist {SettingKey}: {ex.Message}");
            }
        }

        /// <summary>Host reported the what's-new card dismissed. Session-only — not persisted. Empties the
        /// published set so any later Home open this run is free of the card.</summary>
        public void DismissCard()
        {
            // Only the first dismissal clears the cards and raises Changed.
            if (_dismissed) return;   // report once
            _dismissed = true;
            _cards = Array.Empty<AnnouncementCard>();
            Logger.Instance.Log($"{Tag} dismissed for {_normalizedVersion} (this session)");
            Changed?.Invoke(this);
        }

        /// <summary>Card art for the what's-new card.</summary>
        private const string WhatsNewCardArt = "pack://application:,,,/Assets/Announcements/whatsnew_card.png";
    }
}
