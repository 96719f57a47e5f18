using System.Text.Json;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Epic;

/// <summary>A catalog item as Epic describes it, reduced to what selection, artwork and save sync use.
/// Items that are not games keep only their categories and their main-game link.</summary>
internal sealed record EpicCatalogEntry(
    string Namespace,
    string CatalogItemId,
    EpicItemKind Kind,
    string Categories,
    string? Title,
    // PosterUrl is the tall box art, HeroUrl the wide image; see PickImages.
    string? PosterUrl,
    string? HeroUrl,
    bool? SupportsCloudSaves,
    // When the catalog entry was fetched.
    DateTimeOffset FetchedAt,
    // The game's FolderName from the catalog's customAttributes; null when absent or empty.
    string? FolderName = null,
    // The catalog's "OwnershipToken" customAttribute; null when it was not read (items that are not games).
    bool? OwnershipToken = null,
    // For a DLC: the id of the catalog's mainGameItem, null otherwise.
    string? MainGameItemId = null)
{
    /// <summary>For a game, whether the ownership token attribute was read; always true for other kinds.</summary>
    public bool HasInstallAttributes => Kind != EpicItemKind.Game || OwnershipToken is not null;
}

/// <summary>What a library read found, for the log.</summary>
internal sealed class EpicLibraryCounts
{
    public int Records { get; set; }
    public int Incomplete { get; set; }
    public int Unresolved { get; set; }
    public int Games { get; set; }
    public int Dlc { get; set; }
    public int Discarded { get; set; }
    public int AppNameCollisions { get; set; }
    public int WithPlaytime { get; set; }
    /// <summary>Category path -> count, sorted by path.</summary>
    public SortedDictionary<string, int> DiscardedByCategories { get; } = new(StringComparer.Ordinal);

    public override string ToString()
    {
        // "none" is written when nothing was discarded, so the bracket is never empty.
        string discarded = DiscardedByCategories.Count == 0
            ? "none"
            : string.Join("; ", DiscardedByCategories.Select(kv => $"{kv.Key} x{kv.Value}"));
        return $"{Records} record(s) in the library: {Games} game(s), {Dlc} DLC, {Discarded} discarded "
             + $"[{discarded}], {Unresolved} unresolved, {Incomplete} incomplete, "
             + $"{AppNameCollisions} appName collision(s); {WithPlaytime} game(s) with playtime";
    }
}

/// <summary>Stops the whole sync with a concrete status and a sentence for the log.</summary>
internal sealed class EpicSyncStoppedException : Exception, IExpectedAccountState
{
    /// <summary>
    /// The detail becomes the exception message that the log shows.
    /// </summary>
    public EpicSyncStoppedException(AccountStatus status, string detail) : base(detail) => Status = status;
    public AccountStatus Status { get; }
}

/// <summary>Reads the user's own Epic library and resolves its items against Epic's catalog.
///
/// The library only names items (<c>namespace</c> + <c>catalogItemId</c> + <c>appName</c>). Titles,
/// the game-vs-DLC distinction, cloud-save support and artwork come from the catalog service, which
/// is per namespace (<c>/catalog/api/shared/namespace/{ns}/bulk/items</c>). Only items classified as
/// games become owned games; DLC and other items are counted.</summary>
internal static class EpicLibrary
{
    private const string Tag = "[EpicLibrary]";

    /// <summary>Upper bound on the library pages followed. A page that comes back empty still carries
    /// its cursor, so the loop ends only when no cursor comes back.</summary>
    public const int MaxLibraryPages = 100;

    /// <summary>Epic's category path for games.</summary>
    public const string GamesCategory = "games";

    /// <summary>The library read's URL, with the cursor of the page to fetch.</summary>
    public static Uri LibraryUrl(string? cursor) =>
        new("https://library-service.live.use1a.on.epicgames.com/library/api/public/items"
            + "?includeMetadata=true" + (string.IsNullOrEmpty(cursor) ? "" : "&cursor=" + Uri.EscapeDataString(cursor!)));

    /// <summary>The two Epic hosts.</summary>
    public const string LibraryHost = "library-service.live.use1a.on.epicgames.com";
    public const string CatalogHost = "catalog-public-service-prod06.ol.epicgames.com";

    /// <summary>The bulk catalog read for one namespace: the listed ids, with their main-game and DLC
    /// details, in US English.</summary>
    public static Uri CatalogUrl(string ns, IReadOnlyList<string> ids)
    {
        // The catalog call needs at least one id, so callers must not ask for an empty batch.
        if (ids.Count == 0) throw new ArgumentException("at least one id", nameof(ids));
        // Each id is escaped on its own and repeated as id=, so several ids go in one request for
        // a single namespace.
        string joined = string.Join("&", ids.Select(id => "id=" + Uri.EscapeDataString(id)));
        return new Uri($"https://{CatalogHost}/catalog/api/shared/namespace/" + Uri.EscapeDataString(ns)
            + "/bulk/items?" + joined
            + "&includeDLCDetails=True&includeMainGameDetails=True&country=US&locale=en");
    }

    /// <summary>The per-account playtime endpoint.</summary>
    public static Uri PlaytimeUrl(string accountId) =>
        new($"https://{LibraryHost}/library/api/public/playtime/account/" + Uri.EscapeDataString(accountId) + "/all");

    /// <summary>Reads one library page. <c>records</c> and <c>responseMetadata</c> are optional on
    /// their own, but a page that is not an object at all is not a read. An empty <c>nextCursor</c>
    /// ends the pagination, same as its absence.</summary>
    public static (List<EpicLibraryRecord> Records, string? NextCursor) ParseLibraryPage(byte[] body)
    {
        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        // Invalid JSON already throws from Parse. This adds a FormatException for valid JSON that
        // is not an object.
        if (root.ValueKind != JsonValueKind.Object) throw new FormatException("library page is not a JSON object");
        List<EpicLibraryRecord> records = new();
        if (root.TryGetProperty("records", out JsonElement array) && array.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement r in array.EnumerateArray())
            {
                // Missing or non-string fields become "", which leaves the record to be counted as
                // incomplete later rather than dropped here.
                if (r.ValueKind != JsonValueKind.Object) continue; // one malformed record does not end the crawl
                records.Add(new EpicLibraryRecord(
                    Str(r, "namespace") ?? "", Str(r, "catalogItemId") ?? "", Str(r, "appName") ?? ""));
            }
        }
        string? cursor = null;
        if (root.TryGetProperty("responseMetadata", out JsonElement meta) && meta.ValueKind == JsonValueKind.Object)
            cursor = Str(meta, "nextCursor");
        // An empty nextCursor is treated like an absent one, so it never reaches the cursor-repeat
        // check.
        return (records, string.IsNullOrEmpty(cursor) ? null : cursor);
    }

    /// <summary>Crawls every library page. <paramref name="fetchPage"/> takes the cursor (null for the
    /// first page) and returns that page's body; a cursor already seen or more than
    /// <see cref="MaxLibraryPages"/> pages is an error, because the caller must not show a library
    /// that might be incomplete.</summary>
    public static async Task<List<EpicLibraryRecord>> ReadAllPagesAsync(
        Func<string?, CancellationToken, Task<byte[]>> fetchPage, CancellationToken ct)
    {
        var all = new List<EpicLibraryRecord>();
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        string? cursor = null;
        for (int page = 1; ; page++)
        {
            // Checked before the fetch, so at most MaxLibraryPages requests are made, and page 101
            // throws without being requested.
            if (page > MaxLibraryPages) throw new FormatException($"library longer than {MaxLibraryPages} pages");
            (List<EpicLibraryRecord> records, string? next) = ParseLibraryPage(await fetchPage(cursor, ct));
            all.AddRange(records);
            // Only a missing cursor ends the crawl. A page with no records but a cursor is
            // followed.
            if (next is null) break;
            // A server that hands back an earlier cursor would otherwise loop until the page cap.
            // The throw discards every record gathered so far, so no partial library ever reaches
            // the caller.
            if (!seenCursors.Add(next)) throw new FormatException($"library cursor repeated on page {page}");
            cursor = next;
        }
        return all;
    }

    /// <summary>The distinct, complete (namespace, catalogItemId) pairs worth asking the catalog about.
    /// Incomplete records stay incomplete: there is no id to ask with and nothing is invented.</summary>
    public static List<(string Namespace, string CatalogItemId)> KeysToResolve(IEnumerable<EpicLibraryRecord> records) =>
        records.Where(r => r.IsComplete).Select(r => (r.Namespace, r.CatalogItemId)).Distinct().ToList();

    /// <summary>One catalog bulk answer into entries keyed by catalogItemId. An id with no entry in the
    /// answer is simply absent from the result: nothing about a product is guessed.</summary>
    public static Dictionary<string, EpicCatalogEntry> ParseCatalog(byte[] body, string ns, DateTimeOffset fetchedAt)
    {
        using JsonDocument doc = JsonDocument.Parse(body);
        // As with library pages, only a JSON object counts as a catalog answer. Any other shape
        // ends the read with a FormatException.
        if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("catalog answer is not a JSON object");
        var result = new Dictionary<string, EpicCatalogEntry>(StringComparer.Ordinal);
        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Object && !string.IsNullOrWhiteSpace(p.Name))
                result[p.Name] = EntryFrom(p.Value, ns, p.Name, fetchedAt);
        return result;
    }

    /// <summary>One catalog item into its sync-relevant parts. Categories feed <see cref="Classify"/>;
    /// customAttributes carry the folder, the ownership token and the declared cloud-save folder.</summary>
    public static EpicCatalogEntry EntryFrom(JsonElement item, string ns, string catalogItemId,
                                             DateTimeOffset fetchedAt)
    {
        var paths = new List<string>();
        if (item.TryGetProperty("categories", out JsonElement cats) && cats.ValueKind == JsonValueKind.Array)
            foreach (JsonElement c in cats.EnumerateArray())
                if (c.ValueKind == JsonValueKind.Object && Str(c, "path")?.Length > 0) paths.Add(Str(c, "path")!);
        // Ordinal sorting makes the joined category string independent of the order in the answer.
        // For example, ["games","applications"] and ["applications","games"] both give
        // "applications+games", which is the DiscardedByCategories key.
        paths.Sort(StringComparer.Ordinal);
        bool hasMain = item.TryGetProperty("mainGameItem", out JsonElement main)
                       && main.ValueKind == JsonValueKind.Object;
        EpicItemKind kind = Classify(paths, hasMain);
        // Joined with "+", e.g. "addons+applications". It is empty when the item has no usable
        // paths.
        string cats2 = string.Join("+", paths);
        // An item that is not a game keeps only its categories and its main-game link.
        if (kind != EpicItemKind.Game)
        {
            // An empty main-game id is stored as null, the same as no mainGameItem.
            string? mainId = hasMain ? Str(main, "id") : null;
            return new EpicCatalogEntry(ns, catalogItemId, kind, cats2, null, null, null, null, fetchedAt, null, null,
                                        MainGameItemId: mainId is { Length: > 0 } ? mainId : null);
        }
        // Images lacking a string type or url are ignored, and the list keeps the answer's order
        // for PickImages.
        var images = new List<(string Type, string Url)>();
        if (item.TryGetProperty("keyImages", out JsonElement keyImages) && keyImages.ValueKind == JsonValueKind.Array)
            foreach (JsonElement k in keyImages.EnumerateArray())
                if (k.ValueKind == JsonValueKind.Object && Str(k, "type") is { } t && Str(k, "url") is { } u)
                    images.Add((t, u));
        (string? poster, string? hero) = PickImages(images);
        return new EpicCatalogEntry(
            ns, catalogItemId, kind, cats2,
            Str(item, "title"), poster, hero,
            SupportsCloudSaves: DeclaresCloudSaves(item),
            FetchedAt: fetchedAt,
            FolderName: AttributeValue(item, "FolderName"),
            OwnershipToken: string.Equals(AttributeValue(item, "OwnershipToken"), "true",
                StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>A customAttributes value is <c>{"value": "...", "type": "STRING"}</c>; this returns
    /// the <c>value</c>, or null when the attribute is absent or empty.</summary>
    public static string? AttributeValue(JsonElement item, string name)
    {
        if (!item.TryGetProperty("customAttributes", out JsonElement attrs) || attrs.ValueKind != JsonValueKind.Object)
            return null;
        if (!attrs.TryGetProperty(name, out JsonElement attr) || attr.ValueKind != JsonValueKind.Object)
            return null;
        string? v = Str(attr, "value");
        // A value that is only whitespace is reported the same as an absent attribute.
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>
    /// What an item is: DLC when it points at a main game, a game when one of its category paths is
    /// exactly <see cref="GamesCategory"/>, and discarded otherwise.
    /// </summary>
    public static EpicItemKind Classify(IEnumerable<string> categoryPaths, bool hasMainGameItem)
    {
        // mainGameItem is checked before categories, so an item listed under "games" that also has
        // a main game is still DLC.
        if (hasMainGameItem) return EpicItemKind.Dlc; // points back to its game: it IS DLC
        if (!categoryPaths.Any(p => string.Equals(p, GamesCategory, StringComparison.Ordinal)))
            return EpicItemKind.Discarded;            // addon/plugin pack/unknown: nothing
        return EpicItemKind.Game;
    }

    /// <summary>
    /// The poster is the first https URL of a tall box-art image, the hero the first https URL of a
    /// wide one, each by type in order of preference. No other image type is used as a fallback.
    /// </summary>
    public static (string? Poster, string? Hero) PickImages(IReadOnlyList<(string Type, string Url)> images)
    {
        string Pick(string[] types)
        {
            // The preference order is the outer loop, so a preferred type wins even when a less
            // preferred one comes earlier. For [OfferImageTall a, DieselGameBoxTall b] the poster
            // is b. A non-https URL is passed over and the next image of that type is tried.
            foreach (string type in types)
                foreach ((string t, string u) in images)
                    if (string.Equals(t, type, StringComparison.Ordinal)
                        && Uri.TryCreate(u, UriKind.Absolute, out Uri? b) && b.Scheme == Uri.UriSchemeHttps)
                        return u;
            return null!;
        }
        return (Pick(new[] { "DieselGameBoxTall", "OfferImageTall" }), Pick(new[] { "DieselGameBox", "OfferImageWide" }));
    }

    /// <summary>Whether customAttributes declares a CloudSaveFolder object with a non-empty value.</summary>
    public static bool DeclaresCloudSaves(JsonElement item)
    {
        if (!item.TryGetProperty("customAttributes", out JsonElement attrs) || attrs.ValueKind != JsonValueKind.Object) return false;
        if (!attrs.TryGetProperty("CloudSaveFolder", out JsonElement attr) || attr.ValueKind != JsonValueKind.Object) return false;
        string? v = Str(attr, "value");
        return v is { Length: > 0 } && !string.IsNullOrWhiteSpace(v);
    }

    /// <summary>Parses Epic's per-account playtime answer into minutes per artifactId. The array holds
    /// one entry per artifact, in seconds:
    /// <c>[{"artifactId":"Backpack_0","sandboxId":"Backpack","totalTime":12352.0}, ...]</c>.
    /// minutes = floor(totalTime / 60); malformed or negative entries are skipped. When the same
    /// artifact appears again the first value is kept and the repeat is counted in
    /// <paramref name="duplicates"/>.</summary>
    public static Dictionary<string, int> ParsePlaytime(byte[] body, out int duplicates)
    {
        using JsonDocument doc = JsonDocument.Parse(body);
        // A non-array answer is rejected as a whole, while bad entries inside an array are skipped
        // one by one.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new FormatException("playtime answer is not a JSON array");
        var answer = new Dictionary<string, int>(StringComparer.Ordinal);
        duplicates = 0;
        foreach (JsonElement r in doc.RootElement.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object) continue; // one malformed record does not end the crawl
            string? id = Str(r, "artifactId");
            if (id is not { Length: > 0 }) continue;           // no id, nothing to attribute time to
            // Non-number totals, including numbers sent as strings, are skipped rather than
            // parsed.
            if (!r.TryGetProperty("totalTime", out JsonElement t) || t.ValueKind != JsonValueKind.Number
                || !t.TryGetDouble(out double sec) || sec < 0 || double.IsNaN(sec)) continue;
            // The duplicate test runs after validation, so a malformed first entry does not block
            // a later valid one. The first valid entry wins.
            if (answer.ContainsKey(id)) { duplicates++; continue; }
            // Example: 12352.0 s / 60 = 205.87, floored to 205 minutes. The Min keeps very large
            // totals from overflowing the int cast.
            answer[id] = (int)Math.Min(int.MaxValue, Math.Floor(sec / 60d));
        }
        return answer;
    }

    /// <summary>Library records, catalog and playtime data into owned games. The game key is the
    /// appName; title and images are what the catalog says, or absent.
    ///
    /// Only a <b>game</b> becomes a row. <see cref="EpicItemKind.Dlc"/> and
    /// <see cref="EpicItemKind.Discarded"/> items, incomplete and unresolved records and a second
    /// game with an appName already seen are counted in <paramref name="counts"/> and skipped.</summary>
    public static List<OwnedGame> BuildOwned(
            IReadOnlyList<EpicLibraryRecord> records,
            IReadOnlyDictionary<(string Namespace, string CatalogItemId), EpicCatalogEntry> catalog,
            IReadOnlyDictionary<string, int>? playtime,
            DateTime syncedAtUtc,
            out EpicLibraryCounts counts,
            IReadOnlySet<string>? knownWithoutAchievements = null)
    {
        // Records counts every input, including exact duplicates and incomplete entries.
        counts = new EpicLibraryCounts { Records = records.Count };
        var owned = new List<OwnedGame>();
        var seenAppNames = new Dictionary<string, EpicLibraryRecord>(StringComparer.Ordinal);
        // Duplicate detection depends on EpicLibraryRecord's Equals and GetHashCode.
        var seenRecords = new HashSet<EpicLibraryRecord>();
        foreach (EpicLibraryRecord record in records)
        {
            if (!record.IsComplete)
            {
                counts.Incomplete++;
                Logger.Instance.Log($"{Tag} record skipped: empty {MissingField(record)}");
                continue;
            }
            // A repeated record is not counted in any bucket, so Games, Dlc, Discarded,
            // Unresolved, Incomplete and collisions can add up to less than Records. Incomplete
            // records are checked first, so each incomplete copy is counted.
            if (!seenRecords.Add(record))
                continue; // exact duplicate records are skipped
            if (!catalog.TryGetValue((record.Namespace, record.CatalogItemId), out EpicCatalogEntry? entry))
            {
                // The record is still part of the library, but without a catalog entry there is no
                // kind, title or art to use.
                counts.Unresolved++; // in the account's library but the catalog has no such item: skipped, counted
                continue;
            }
            switch (entry.Kind)
            {
                case EpicItemKind.Dlc:
                    counts.Dlc++; // counted, not emitted
                    continue;
                case EpicItemKind.Discarded:
                    counts.Discarded++;
                    string shown = entry.Categories.Length == 0 ? "(none)" : entry.Categories;
                    // Items with no categories are grouped under "(none)" so the log still shows
                    // them.
                    counts.DiscardedByCategories[shown] = counts.DiscardedByCategories.GetValueOrDefault(shown) + 1;
                    continue;
            }
            // Tested only after the kind switch, so DLC or discarded items sharing a game's
            // appName never count as collisions. The first game in library order keeps the
            // appName.
            if (seenAppNames.TryGetValue(record.AppName, out EpicLibraryRecord? first))
            {
                // Only the first record's catalog ids are kept on the row, and the log names both
                // so the one skipped can be traced.
                counts.AppNameCollisions++; // keyed by appName, so the second cannot be reached at all
                Logger.Instance.Log($"{Tag} two games share an appName: kept catalog item "
                                    + $"{first.Namespace}:{first.CatalogItemId}, "
                                    + $"skipped {record.Namespace}:{record.CatalogItemId}");
                continue;
            }
            seenAppNames[record.AppName] = record;
            counts.Games++;
            // The playtime map is keyed by artifactId but looked up by appName, so a game gets
            // minutes only when those two strings match exactly.
            int? minutes = playtime is not null && playtime.TryGetValue(record.AppName, out int m) ? m : null;
            // A game with an explicit 0 minutes still counts as having playtime.
            if (minutes is not null) counts.WithPlaytime++;
            owned.Add(new OwnedGame
            {
                Provider = StoreProvider.Epic,
                ProviderGameId = record.AppName,
                CatalogNamespace = record.Namespace,
                CatalogItemId = record.CatalogItemId,
                StoreProductId = null,
                ProviderTitleId = null,
                Title = entry.Title,          // may be null
                IconUrl = entry.PosterUrl,    // the tall box art
                PosterUrl = entry.PosterUrl,
                HeroUrl = entry.HeroUrl,
                SupportsCloudSaves = entry.SupportsCloudSaves,
                // Only an entry known to have no achievements is excluded.
                SupportsAchievements = knownWithoutAchievements is null || !knownWithoutAchievements.Contains(record.AppName),
                LastPlayed = null,            // the playtime answer carries no timestamps
                PlaytimeMinutes = minutes,
                SyncedAt = syncedAtUtc,
            });
        }
        return owned;
    }

    /// <summary>
    /// Only called for incomplete records. appName is reported before namespace, and catalogItemId
    /// is the fallback.
    /// </summary>
    private static string MissingField(EpicLibraryRecord r) =>
        string.IsNullOrWhiteSpace(r.AppName) ? "appName"
        : string.IsNullOrWhiteSpace(r.Namespace) ? "namespace"
        : "catalogItemId";

    /// <summary>
    /// Non-string values, such as numbers or null, come back as null, the same as a missing
    /// property.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
