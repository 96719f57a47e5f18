using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Util;

namespace SybeTix.Services.Announcements
{
    /// <summary>
    /// The seasonal campaign/announcement producer. Discovery-only: on construction it calls
    /// GET /announcements/active, filters each entry by version range + audience, and builds a
    /// banner card per announcement. Failure is invisible — zero cards on any error, no retry
    /// loop, no user-visible failure state. Banner cards built here are DismissScope.Persistent,
    /// so a dismissed campaign stays dismissed across restarts.
    /// </summary>
    public sealed class RemoteAnnouncementSource : IAnnouncementSource
    {
        private const string Tag = "[RemoteAnnouncements]";

        private const string ActiveUrl = "https://api.appvendor.example/announcements/active";

        private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(10);

        // Timeouts are applied per request through cancellation tokens.
        private static readonly HttpClient _http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        // Campaign floor: a remote campaign never outranks the local sources,
        // even if the backend sends a low priority number.
        private const int MinRemotePriority = 30;

        // Client-side title hygiene — backend sanitizes too; never trust the api.
        private const int MaxTitleLen = 120;

        #region Data Transfer Objects
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };

        // Numeric fields are taken as JsonElement and validated explicitly
        // (int or numeric string accepted; anything else dropped) rather than
        // trusting backend typing.
        private sealed class ActiveAnnouncementsResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("status")]
            public string Status { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("announcements")]
            public List<AnnouncementDto> Announcements { get; set; }
        }

        private sealed class AnnouncementDto
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public JsonElement Id { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("priority")]
            public JsonElement Priority { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("kind")]
            public string Kind { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("title_en")]
            public string TitleEn { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("title_es")]
            public string TitleEs { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("image_url")]
            public string ImageUrl { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("action_url")]
            public string ActionUrl { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("min_version")]
            public string MinVersion { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("max_version")]
            public string MaxVersion { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("audience")]
            public string Audience { get; set; }
        }
        #endregion

        #region Install-version gating

        // Installed version segments; falls back to 0.0.0 when the version is unparseable.
        private readonly int[] _installedSegments;

        // Install-cohort facet: audience "new"/"existing" is matched against the stored
        // install cohort. The setting is absent before a cohort has been stored; in that
        // window every card resolves to the "all" rendering.
        private readonly string _installCohort;

        #endregion

        public IReadOnlyList<AnnouncementCard> Cards { get { return _cards; } }

        public event Action<IAnnouncementSource> Changed;

        private IReadOnlyList<AnnouncementCard> _cards = Array.Empty<AnnouncementCard>();

        public RemoteAnnouncementSource()
        {
            // An unparseable installed version becomes 0.0.0, which fails any min_version above 0
            // and passes every max_version.
            _installedSegments = ParseSegments(WhatsNewCardSource.NormalizeVersion(App.AppVersion)) ?? new int[3];
            _installCohort = DatabaseHelper.GetInstallCohort();
            // Fire-and-forget: every failure degrades to "no remote cards" inside FetchAsync.
            _ = FetchAsync();
        }

        private async Task FetchAsync()
        {
            try
            {
                string body;
                using (var cts = new CancellationTokenSource(FetchTimeout))
                {
                    body = await _http.GetStringAsync(ActiveUrl, cts.Token);
                }
                var response = JsonSerializer.Deserialize<ActiveAnnouncementsResponse>(body, JsonOpts);
                // A missing array returns before Prune, so cached images are kept when the
                // response is malformed.
                if (response?.Announcements == null)
                {
                    Logger.Instance.Log(Tag + " response had no announcements array — no cards, cache left intact");
                    return;
                }

                var cards = new List<AnnouncementCard>();
                var returnedIds = new List<string>();
                foreach (var dto in response.Announcements)
                {
                    // Drop-with-log on a malformed individual entry; never fail
                    // the whole response.
                    int id;
                    // Only id and priority come in as JsonElement; TryGetInt accepts 7 or "7" but
                    // not 7.5, true or null.
                    if (!TryGetInt(dto.Id, out id))
                    {
                        Logger.Instance.Log(Tag + " dropped announcement with non-integer id");
                        continue;
                    }
                    string idStr = id.ToString(CultureInfo.InvariantCulture);
                    // Mark-and-sweep scope = every id the backend RETURNS (before any client-side
                    // validation or audience/version filtering just below) — not just the ones this
                    // client ultimately accepts — so an announcement that's simply inapplicable to
                    // THIS client version/cohort at fetch time doesn't have its cached image pruned
                    // out from under a different version/cohort that IS applicable.
                    returnedIds.Add(idStr);
                    int priority;
                    if (!TryGetInt(dto.Priority, out priority))
                    {
                        Logger.Instance.Log(Tag + " dropped announcement " + idStr + ": non-integer priority");
                        continue;
                    }
                    string actionUrl = NullIfBlank(dto.ActionUrl);
                    if (actionUrl != null && !AnnouncementLinkPolicy.IsAllowed(actionUrl))
                    {
                        Logger.Instance.Log(Tag + " dropped announcement " + idStr
                            + ": action_url failed validation (" + actionUrl + ")");
                        continue;
                    }
                    string imageUrl = NullIfBlank(dto.ImageUrl);
                    if (imageUrl != null && !AnnouncementLinkPolicy.IsAllowed(imageUrl))
                    {
                        Logger.Instance.Log(Tag + " dropped announcement " + idStr
                            + ": image_url failed validation (" + imageUrl + ")");
                        continue;
                    }
                    // Version and audience filtering run after the URL checks but after the id was
                    // recorded, so filtered-out ids still keep their cached images.
                    if (!IsApplicableVersion(dto.MinVersion, dto.MaxVersion, idStr)) continue;
                    if (!IsApplicableAudience(dto.Audience, idStr)) continue;

                    string title = BuildTitle(dto);
                    // Empty string rather than null when there is no image, including when the
                    // download failed.
                    string imageSource = string.Empty;
                    if (imageUrl != null)
                    {
                        // Awaited per entry, so a slow image delays every later card; each
                        // download is capped by its own 10 s timeout.
                        imageSource = await AnnouncementImageCache.EnsureCachedAsync(idStr, imageUrl, _http)
                                      ?? string.Empty;
                    }

                    // Locals copied per iteration so each lambda keeps its own announcement's
                    // values.
                    string capturedUrl = actionUrl;
                    string capturedTitle = title;
                    string capturedId = idStr;
                    cards.Add(new AnnouncementCard
                    {
                        Id = "remote:" + idStr,
                        Title = title,
                        ImageSource = imageSource,
                        Priority = Math.Max(MinRemotePriority, priority),
                        DismissScope = DismissScope.Persistent,
                        // No action_url → non-actionable card (X-only dismissal).
                        Activate = actionUrl == null ? (Action)null : () => OpenActionUrl(capturedUrl, capturedTitle, capturedId),
                    });
                    Logger.Instance.Log(Tag + " accepted announcement " + idStr + " (kind='"
                        + (dto.Kind ?? "generic") + "', priority=" + Math.Max(MinRemotePriority, priority) + ")");
                }

                AnnouncementImageCache.Prune(returnedIds);

                // Assigned even when empty, but Changed is raised only for a non-empty list, since
                // an empty result changes nothing the banner already showed.
                _cards = cards;
                if (cards.Count > 0)
                {
                    Logger.Instance.Log(Tag + " contributing " + cards.Count + " card(s)");
                    var handlers = Changed;
                    handlers?.Invoke(this);
                }
            }
            catch (Exception ex)
            {
                // Invisible failure: zero cards, stale cache intact.
                Logger.Instance.LogError(Tag + " fetch failed (no remote cards): " + ex.Message);
            }
        }

        private bool IsApplicableVersion(string minVersion, string maxVersion, string idStr)
        {
            string min = NullIfBlank(minVersion);
            if (min != null)
            {
                var minSegments = ParseSegments(min);
                if (minSegments == null)
                {
                    Logger.Instance.Log(Tag + " announcement " + idStr + ": unparseable min_version '" + min + "' — not applicable");
                    return false;
                }
                // Versions compare segment by segment with missing segments as 0, so "1.0" equals
                // "1.0.0" and installed 1.0.17 is below a min of 1.0.19.
                if (CompareSegments(_installedSegments, minSegments) < 0) return false;
            }
            string max = NullIfBlank(maxVersion);
            if (max != null)
            {
                var maxSegments = ParseSegments(max);
                if (maxSegments == null)
                {
                    Logger.Instance.Log(Tag + " announcement " + idStr + ": unparseable max_version '" + max + "' — not applicable");
                    return false;
                }
                if (CompareSegments(_installedSegments, maxSegments) > 0) return false;
            }
            return true;
        }

        /// <summary>Scheme-less version string (e.g. "1.0.19") → one int per segment; null if any segment is non-numeric.</summary>
        private static int[] ParseSegments(string version)
        {
            string[] parts = version.Trim().Split('.');
            var segments = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // NumberStyles.None rejects signs, spaces and empty segments, so "1.-2", "1. 2"
                // and "1..2" all return null.
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out segments[i]))
                    return null;
            }
            return segments;
        }

        private static int CompareSegments(int[] a, int[] b)
        {
            int length = Math.Max(a.Length, b.Length);
            for (int i = 0; i < length; i++)
            {
                int ai = i < a.Length ? a[i] : 0;
                int bi = i < b.Length ? b[i] : 0;
                if (ai != bi) return ai < bi ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Install-cohort facet: "new"/"existing" must match the stored cohort; before the
        /// cohort exists everything renders as "all". Unknown facet values fail OPEN — a new
        /// backend enum value must not silence a campaign for today's binary.
        /// </summary>
        private bool IsApplicableAudience(string audience, string idStr)
        {
            string a = NullIfBlank(audience);
            if (a == null) return true; // absent → "all"
            // "new" and "existing" fall through to the cohort comparison below; every other value
            // returns true.
            switch (a.ToLowerInvariant())
            {
                case "all":
                    return true;
                case "new":
                case "existing":
                    // Cohort not yet known → render "all".
                    if (string.IsNullOrEmpty(_installCohort)) return true;
                    break;
                default:
                    return true;
            }
            bool applies = string.Equals(_installCohort, a, StringComparison.OrdinalIgnoreCase);
            if (!applies)
                Logger.Instance.Log(Tag + " announcement " + idStr + ": audience '" + a + "' != cohort '" + _installCohort + "' — not shown");
            return applies;
        }

        #region Announcement Parsing
        private static string BuildTitle(AnnouncementDto dto)
        {
            bool spanish = string.Equals(
                Localization.LocalizationManager.CurrentCulture?.TwoLetterISOLanguageName,
                "es", StringComparison.OrdinalIgnoreCase);
            string raw = spanish ? dto.TitleEs : dto.TitleEn;
            // Falls back to the English title when the Spanish one is blank; if both are blank the
            // card gets an empty title.
            if (string.IsNullOrWhiteSpace(raw)) raw = dto.TitleEn;
            return SanitizeTitle(raw);
        }

        // Client-side hygiene (backend sanitizes too, never trust the api):
        // strip control bytes, collapse whitespace, bound the length.
        private static string SanitizeTitle(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (char ch in raw)
                sb.Append(char.IsControl(ch) ? ' ' : ch);
            // Control characters become spaces first, so the whitespace collapse turns "A\r\nB"
            // into "A B".
            string title = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            if (title.Length > MaxTitleLen)
                title = title.Substring(0, MaxTitleLen).Trim();
            return title;
        }

        private static bool TryGetInt(JsonElement e, out int value)
        {
            value = 0;
            switch (e.ValueKind)
            {
                case JsonValueKind.String:
                    return int.TryParse(e.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
                case JsonValueKind.Number:
                    // TryGetInt32 fails for fractions and values outside the int range, so those
                    // entries are dropped.
                    return e.TryGetInt32(out value);
                default:
                    return false; // bool/object/array never count as a number
            }
        }

        private static string NullIfBlank(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
        #endregion

        #region Info Action
        /// <summary>The campaign action_url open path: add the context fragment, log, and
        /// open in the WebApp host overlay, which validates the URL again.</summary>
        private static void OpenActionUrl(string actionUrl, string title, string idStr)
        {
            string finalUrl = BuildActionUrlWithContext(actionUrl);
            if (finalUrl == null)
            {
                Logger.Instance.LogError(Tag + " announcement " + idStr + ": action_url blank/malformed, not opening (" + actionUrl + ")");
                return;
            }

            Logger.Instance.Log(Tag + " announcement " + idStr + ": opening action_url " + finalUrl);
            AnnouncementLinkPolicy.OpenInOverlay(finalUrl, title);
        }
        /// <summary>
        /// Appends the "#lang=&lt;iso&gt;&amp;device=&lt;lower-key&gt;" fragment to a campaign
        /// action_url — any "#..." the backend already placed in the URL is DISCARDED
        /// (replaced), not merged: the client value wins unconditionally. lang = the current
        /// culture's two-letter ISO code (falls back to "en"); device = the currently detected
        /// device key, lowercased (falls back to "GenericPC" when no device is detected).
        /// </summary>
        private static string BuildActionUrlWithContext(string actionUrl)
        {
            if (string.IsNullOrWhiteSpace(actionUrl)) return null;
            string url = actionUrl.Trim();
            // Re-parsed here as well, so a URL that is not absolute never reaches the overlay.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri parsed)) return null;

            int hash = url.IndexOf('#');
            string baseUrl = hash >= 0 ? url.Substring(0, hash) : url;

            string lang = (Localization.LocalizationManager.CurrentCulture?.TwoLetterISOLanguageName ?? "en")
                          .Trim().ToLowerInvariant();
            if (lang.Length == 0) lang = "en";

            var device = Devices.DeviceManager.Instance.GetDetectedDevice();
            // The fallback is lowercased on the next line, so it is sent as "genericpc".
            if (string.IsNullOrWhiteSpace(device)) device = "GenericPC";
            device = device.Trim().ToLowerInvariant();

            return baseUrl + "#lang=" + lang + "&device=" + device;
        }
        #endregion
    }
}
