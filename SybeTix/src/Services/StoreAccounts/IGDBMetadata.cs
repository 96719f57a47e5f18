using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SybeTix.Data;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts
{
    // How an ask about one store game ended: the record to keep -- its whId,
    // the IGDB id and the text -- or that the server turned the game away.
    // Rejected is kept apart from Failed: a failure is tried again on the next
    // open, a rejection is kept for a while before it is asked again.
    public enum OwnedMetadataAnswerKind { Found, Rejected, Failed }

    public sealed record OwnedMetadataAnswer(OwnedMetadataAnswerKind Kind, int WhId = 0, long IgdbId = 0, GameMetadataText Text = null)
    {
        public static readonly OwnedMetadataAnswer Failed = new OwnedMetadataAnswer(OwnedMetadataAnswerKind.Failed);
        public static readonly OwnedMetadataAnswer Rejected = new OwnedMetadataAnswer(OwnedMetadataAnswerKind.Rejected);
    }

    // The request the web service identifies a store game by, and whether a
    // cached answer should be asked about again -- kept apart from the IO.
    public static class OwnedMetadataRule
    {
        // A rejection (add:0) is kept for a week before the game is asked about again.
        public static readonly TimeSpan RejectedRecheckAfter = TimeSpan.FromDays(7);
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        // A record with no IGDB id or no synopsis is asked about again, but only
        // once a day.
        public static readonly TimeSpan IncompleteRecheckAfter = TimeSpan.FromDays(1);

        // A full record is asked about again once a week; until then the whId
        // alone decides whether the batch endpoint is asked.
        public static readonly TimeSpan TextRecheckAfter = TimeSpan.FromDays(7);

        public static Dictionary<string, object> RequestFor(string provider, string providerGameId, string title, string catalogPackageFamilyName = null, int? releaseYear = null)
        {
            // A blank store id never produces a request, so the XboxPackageName calls below always
            // get a non-null id.
            if (string.IsNullOrWhiteSpace(providerGameId)) return null;
            // A blank title falls back to the store id as the name sent.
            string name = string.IsNullOrWhiteSpace(title) ? providerGameId : title;
            // An exact, case-sensitive match on the provider; any other spelling returns null and
            // the game is not asked about.
            switch (provider)
            {
                case "Steam":
                case "Epic":
                    return new Dictionary<string, object> { { "name", name }, { "store", provider }, { "store_id", providerGameId } };
                case "Xbox":
                    string pfn = XboxPackageFor(providerGameId, catalogPackageFamilyName);
                    if (pfn == null) return null;
                    var request = new Dictionary<string, object> { { "name", name }, { "store", provider }, { "package_family_id", pfn } };
                    // Only the Xbox request carries release_year, and only when a year is known.
                    if (releaseYear is int yr) request["release_year"] = yr;
                    return request;
                default:
                    return null;
            }
        }

        // The package name ahead of the publisher hash: the row's own id when it
        // is a package family name, else the catalog's package family name, else
        // nothing (a plain product id such as 9NBLGGH4NDHG is not asked about).
        public static string XboxPackageFor(string providerGameId, string catalogPackageFamilyName)
        {
            // The row's own package name wins over the catalog's.
            return XboxPackageName(providerGameId)
                ?? (string.IsNullOrWhiteSpace(catalogPackageFamilyName) ? null : XboxPackageName(catalogPackageFamilyName));
        }

        // One log line for the Xbox leg, written from what the request saw.
        // "not asked" names which piece is missing: a package family name from
        // the catalog, or a catalog name without a publisher hash.
        public static string XboxRequestLine(string providerGameId, string catalogPackageFamilyName, int? releaseYear)
        {
            string year = releaseYear?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none";
            string id = XboxPackageName(providerGameId);
            if (id != null)
                return $"xbox:{providerGameId} asked: package_family_id={id} (the row's pfn) release_year={year}";
            if (string.IsNullOrWhiteSpace(catalogPackageFamilyName))
                return $"xbox:{providerGameId} not asked: product id with no package family name from the catalog (not answered yet, or answered without one)";
            string pfn = XboxPackageName(catalogPackageFamilyName);
            return pfn != null
                ? $"xbox:{providerGameId} asked: package_family_id={pfn} (catalog pfn {catalogPackageFamilyName}) release_year={year}"
                : $"xbox:{providerGameId} not asked: catalog package family name '{catalogPackageFamilyName}' has no _publisherhash";
        }

        // The leading half of "Name_12charpublisherhash", or null when the id
        // has no underscore and is already a plain product id.
        public static string XboxPackageName(string pfn)
        {
            int underscore = pfn.IndexOf('_');
            // Only the first underscore counts: "Studio.Game_x1y2" gives "Studio.Game". An
            // underscore at index 0 also gives null.
            return underscore > 0 ? pfn.Substring(0, underscore) : null;
        }

        // Does this store game belong to the library row a record was stored
        // against. Xbox rows are keyed by the package name when there is one.
        public static bool SameGame(string provider, string providerGameId, string librarySource, string gameId)
        {
            if (string.IsNullOrEmpty(gameId) || !string.Equals(provider, librarySource, StringComparison.OrdinalIgnoreCase))
                return false;
            // An Xbox id without an underscore is compared whole.
            string id = provider == "Xbox" ? XboxPackageName(providerGameId) ?? providerGameId : providerGameId;
            return string.Equals(id, gameId, StringComparison.OrdinalIgnoreCase);
        }

        // Before any network: a record with text is left to Refresh; a rejection
        // is kept RejectedRecheckAfter.
        public static bool ShouldFetch(OwnedMetadataRecord cached, long nowUnix)
        {
            if (cached == null) return true;
            // LoadAsync never fetches a record that has text, however old; only RefreshAsync asks
            // again.
            if (cached.HasText) return false;
            // For example, a rejection fetched at 1000 is asked again from 605800 on (7 days =
            // 604800 s).
            return nowUnix - cached.FetchedAt >= (long)RejectedRecheckAfter.TotalSeconds;
        }

        // Whether a stored answer with text is worth asking again, and the line
        // that says why. An incomplete record is asked again once a day, a record
        // older than TextRecheckAfter is asked again outright, and a younger one
        // with a whId is first checked against the server.
        public static OwnedMetadataRefresh Refresh(OwnedMetadataRecord cached, long nowUnix)
        {
            if (cached == null || !cached.HasText) return OwnedMetadataRefresh.None;
            long age = nowUnix - cached.FetchedAt;
            // Whole days by integer division: an age of 200000 s reads "2 day(s)". A negative age
            // from a clock moved back reads 0.
            string aged = $"cached {Math.Max(0, age) / 86400} day(s) ago";

            // This is checked before the 7-day rule, so an incomplete record is asked again daily
            // whatever its age. When both pieces are missing, the reason names the synopsis.
            if (cached.IsIncomplete)
                return age < (long)IncompleteRecheckAfter.TotalSeconds
                    ? OwnedMetadataRefresh.None
                    : new OwnedMetadataRefresh(true, false,
                        (!GameMetadataText.HasValue(cached.Text.Description) ? "no synopsis" : "no IGDB id") + ", " + aged);

            // The reason text says 7 days; it stays true only while TextRecheckAfter is 7 days.
            if (age >= (long)TextRecheckAfter.TotalSeconds)
                return new OwnedMetadataRefresh(true, false, "older than 7 days, " + aged);
            // Without a whId the batch check cannot be asked, so a young full record is left
            // alone.
            if (cached.WhId <= 0)
                return OwnedMetadataRefresh.None;
            return new OwnedMetadataRefresh(false, true, null);
        }
    }

    /// <summary>
    /// Refresh never sets both flags. CheckServer means ask only if the batch check says the server
    /// is newer, and Ask means ask outright.
    /// </summary>
    public readonly record struct OwnedMetadataRefresh(bool Ask, bool CheckServer, string Reason)
    {
        public static readonly OwnedMetadataRefresh None = new OwnedMetadataRefresh(false, false, null);
    }

    // Store answers, kept against the store's own id. Cached text is served
    // without asking, answers with text are asked again as Refresh decides, and
    // a rejection is asked again after RejectedRecheckAfter. The network goes
    // through `fetch` and the store through `store`.
    public sealed class OwnedMetadataLoader
    {
        private readonly IOwnedMetadataStore _store;
        private readonly Func<Dictionary<string, object>, CancellationToken, Task<OwnedMetadataAnswer>> _fetch;
        private readonly Func<long> _nowUnix;
        private readonly Func<int, long, CancellationToken, Task<bool?>> _serverNewer;
        /// <summary>
        /// Keys compare case-insensitively, so "Steam:1" and "steam:1" share one entry.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, OwnedMetadataRecord> _memo
            = new System.Collections.Concurrent.ConcurrentDictionary<string, OwnedMetadataRecord>(StringComparer.OrdinalIgnoreCase);

        public OwnedMetadataLoader(IOwnedMetadataStore store,
            Func<Dictionary<string, object>, CancellationToken, Task<OwnedMetadataAnswer>> fetch,
            Func<long> nowUnix = null,
            Func<int, long, CancellationToken, Task<bool?>> serverNewer = null)
        {
            _store = store;
            _fetch = fetch;
            _nowUnix = nowUnix ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _serverNewer = serverNewer;
        }

        // Raised when RefreshAsync replaced the cached text with a different
        // answer: (provider, providerGameId, new text).
        public event Action<string, string, GameMetadataText> Refreshed;

        private static string Key(string provider, string id) => $"{provider}:{id}";

        // A write that cannot land must never turn a page that already has its
        // answer into an error.
        private void Save(OwnedMetadataRecord row)
        {
            // The callers still put the row in _memo after a failed write, so this session keeps
            // the answer while the store does not.
            try { _store.Write(row); }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[OwnedMetadata] {row.Provider.ToLowerInvariant()}:{row.ProviderGameId} not cached ({ex.GetType().Name}: {ex.Message})");
            }
        }

        // What is already known from an answer fetched this session, or nothing.
        public GameMetadataText Peek(string provider, string providerGameId)
        {
            // Never reads the store or the network; an answer that was only stored, not fetched or
            // read this session, is not seen.
            return _memo.TryGetValue(Key(provider, providerGameId), out var row) && row.HasText ? row.Text : null;
        }

        public Task<GameMetadataText> LoadAsync(string provider, string providerGameId, string title, CancellationToken ct)
            => LoadAsync(provider, providerGameId, title, null, null, ct);

        public async Task<GameMetadataText> LoadAsync(string provider, string providerGameId, string title, string catalogPackageFamilyName, int? releaseYear, CancellationToken ct)
        {
            string key = Key(provider, providerGameId);
            // The store is read only on a memo miss. A null or failed read is not memoized, so the
            // store is read again on the next call.
            if (!_memo.TryGetValue(key, out var cached))
            {
                try { cached = _store.Read(provider, providerGameId); }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[OwnedMetadata] {provider.ToLowerInvariant()}:{providerGameId} cache not read ({ex.GetType().Name}: {ex.Message})");
                    cached = null;
                }
                if (cached != null) _memo[key] = cached;
            }
            // ShouldFetch is false only for a non-null record, so cached is never null here.
            if (!OwnedMetadataRule.ShouldFetch(cached, _nowUnix())) return cached.HasText ? cached.Text : null;

            var request = RequestOrLog(provider, providerGameId, title, catalogPackageFamilyName, releaseYear);
            if (request == null)
                return null;

            ct.ThrowIfCancellationRequested();
            // Exceptions from _fetch are not caught here and reach the caller.
            var answer = await _fetch(request, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested(); // never write after a cancel

            switch (answer.Kind)
            {
                case OwnedMetadataAnswerKind.Rejected:
                    // A rejection is stored with no ids and no text; its FetchedAt starts the
                    // RejectedRecheckAfter wait in ShouldFetch.
                    var row = new OwnedMetadataRecord(provider, providerGameId, 0, 0, null, _nowUnix());
                    Save(row);
                    _memo[key] = row;
                    Logger.Instance.Log($"[OwnedMetadata] {provider.ToLowerInvariant()}:{providerGameId} add=0; not asked again for {OwnedMetadataRule.RejectedRecheckAfter.TotalDays:0} days");
                    return null;
                // This guarded case must stay ahead of the plain Found case, which takes the
                // answers without text.
                case OwnedMetadataAnswerKind.Found when answer.Text?.HasAny == true:
                    var text = new OwnedMetadataRecord(provider, providerGameId, answer.WhId, answer.IgdbId, answer.Text, _nowUnix());
                    Save(text);
                    _memo[key] = text;
                    Logger.Instance.Log($"[OwnedMetadata] {provider.ToLowerInvariant()}:{providerGameId} whId:{answer.WhId} cached");
                    return text.Text;
                case OwnedMetadataAnswerKind.Found:
                    // The id resolved but the record came back empty: nothing to
                    // keep, and not written down as an answer either.
                    Logger.Instance.Log($"[OwnedMetadata] {provider.ToLowerInvariant()}:{providerGameId} whId:{answer.WhId} answered with no text; asked again on the next open");
                    return null;
                // Failed: nothing is written, so the cached state is unchanged and the next
                // LoadAsync asks again.
                default:
                    Logger.Instance.Log($"[OwnedMetadata] {provider.ToLowerInvariant()}:{providerGameId} no answer; asked again on the next open");
                    return null;
            }
        }

        private static Dictionary<string, object> RequestOrLog(string provider, string providerGameId, string title, string catalogPackageFamilyName, int? releaseYear)
        {
            var request = OwnedMetadataRule.RequestFor(provider, providerGameId, title, catalogPackageFamilyName, releaseYear);
            // Xbox always logs why it was or was not asked; other stores log only when not asked.
            if (provider == "Xbox")
                Logger.Instance.Log("[OwnedMetadata] " + OwnedMetadataRule.XboxRequestLine(providerGameId, catalogPackageFamilyName, releaseYear));
            else if (request == null)
                Logger.Instance.Log($"[OwnedMetadata] {provider.ToLowerInvariant()}:{providerGameId} has no id the server keys on; not asked");
            return request;
        }

        // For games already shown from cache: when Refresh says so, the server
        // is asked again. An unchanged answer only renews the fetch time; a
        // different one replaces the cached text, raises Refreshed and is
        // returned. Failure, rejection and empty answers change nothing.
        public async Task<GameMetadataText> RefreshAsync(string provider, string providerGameId, string title, string catalogPackageFamilyName, int? releaseYear, CancellationToken ct)
        {
            string key = Key(provider, providerGameId);
            var tag = $"[OwnedMetadata] {provider.ToLowerInvariant()}:{providerGameId}";
            // Only _memo is consulted, so a game is refreshed only after LoadAsync found its text
            // this session.
            if (!_memo.TryGetValue(key, out var cached) || !cached.HasText) return null; // no answer: LoadAsync asks

            var refresh = OwnedMetadataRule.Refresh(cached, _nowUnix());
            string decided = refresh.Reason;

            // A younger record is only asked about again when the batch endpoint
            // says the server's row is newer.
            if (refresh.CheckServer)
            {
                // With no batch check wired in, a young record with a whId is never asked again.
                if (_serverNewer == null) return null;
                ct.ThrowIfCancellationRequested();
                bool? newer = await _serverNewer(cached.WhId, cached.FetchedAt, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // Both "not newer" and "no answer" keep the cache; only the latter is logged.
                if (newer != true)
                {
                    if (newer == null)
                        Logger.Instance.Log($"{tag} whId:{cached.WhId} batch-status gave no answer; cached text kept");
                    return null;
                }
                decided = $"server row newer (batch-status, whId:{cached.WhId})";
            }
            else if (!refresh.Ask) return null;

            Logger.Instance.Log(tag + " asked again: " + decided);

            var request = RequestOrLog(provider, providerGameId, title, catalogPackageFamilyName, releaseYear);
            if (request == null) return null;

            ct.ThrowIfCancellationRequested();
            var answer = await _fetch(request, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested(); // never write after a cancel

            // A failed or rejected re-ask does not renew FetchedAt, so the same Refresh rule asks
            // again on the next call.
            if (answer.Kind == OwnedMetadataAnswerKind.Rejected)
            {
                Logger.Instance.Log(tag + " re-ask answered add=0; cached text kept");
                return null;
            }
            if (answer.Kind != OwnedMetadataAnswerKind.Found)
            {
                Logger.Instance.Log(tag + " re-ask got no answer; cached text kept, asked again on the next open");
                return null;
            }
            if (answer.Text?.HasAny != true)
            {
                Logger.Instance.Log(tag + " re-ask answered with no text; cached text kept");
                return null;
            }
            // The save comes before the comparison, so an unchanged answer still renews FetchedAt.
            // An 8-day-old record answered the same is then left for another 7 days.
            var row = new OwnedMetadataRecord(provider, providerGameId, answer.WhId, answer.IgdbId, answer.Text, _nowUnix());
            Save(row);
            _memo[key] = row;
            if (answer.Text == cached.Text)
            {
                Logger.Instance.Log($"{tag} answer unchanged (whId:{answer.WhId} igdb:{answer.IgdbId}); kept, fetch time renewed");
                return null;
            }
            Logger.Instance.Log($"{tag} text updated (whId:{answer.WhId} igdb:{answer.IgdbId})");
            Refreshed?.Invoke(provider, providerGameId, answer.Text);
            return answer.Text;
        }
    }

    // The production wiring: the record store, a fetch that asks the web API
    // with a 30-second ceiling, and the batch-status check.
    public static class OwnedMetadataService
    {
        public static OwnedMetadataLoader Loader { get; } = new OwnedMetadataLoader(
            new SqliteOwnedMetadataStore(DatabaseHelper.OpenOwnedMetadataConnection),
            async (request, ct) =>
            {
                // A null reply means Failed, add 0 means Rejected, and a reply with no game record
                // means Failed.
                GameData data = await SybeTixWebAPI.GetGameWHID(request, OwnedMetadataRule.RequestTimeout, ct).ConfigureAwait(false);
                if (data == null) return OwnedMetadataAnswer.Failed;
                if (data.Add == 0) return OwnedMetadataAnswer.Rejected;
                return data.Game == null ? OwnedMetadataAnswer.Failed
                    : new OwnedMetadataAnswer(OwnedMetadataAnswerKind.Found, data.Game.Id, data.Game.IgdbId, ToText(data.Game));
            },
            serverNewer: async (whId, fetchedAt, ct) =>
            {
                try
                {
                    var status = await SybeTixWebAPI.GetGamesBatchStatus(new List<BatchStatusGameRef>
                        { new BatchStatusGameRef { Whid = whId, UpdatedAt = fetchedAt } }).WaitAsync(OwnedMetadataRule.RequestTimeout, ct).ConfigureAwait(false);
                    // A null list counts as no answer; an empty list means the row is unchanged
                    // since fetchedAt.
                    return status?.Games == null ? null : status.Games.Count > 0; // unchanged games are omitted
                }
                catch (TimeoutException) { return null; }
            });

        // The cacheable text from the server's game record.
        internal static GameMetadataText ToText(ApiGame game) => new GameMetadataText(
            game.Synopsis, game.Developer, game.Publisher,
            GameMetadataText.NormalizeReleaseDate(game.ReleaseDate),
            String.Join(",", (game.Genres ?? "").Split(',').Select(g => g.Trim()).Where(g => g.Length > 0)),
            game.PlaytimeMain, game.PlaytimeExtra, game.PlaytimeCompletionist);
    }
}
