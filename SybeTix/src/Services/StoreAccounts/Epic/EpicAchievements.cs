/*
 * Builds and reads the GraphQL exchanges for Epic achievements, then merges them into the shared
 * Achievement model. EpicAchievementsSync.GetAsync drives the flow: it takes the sandbox from the
 * owned row, sends the definitions query through the caller's send delegate, and asks for the
 * account id and sends the player query only when definitions exist. Both parsers go through Data,
 * which turns a non-JSON body, a GraphQL errors array or a missing data node into
 * EpicAchievementsAnswerException. Each definition is joined to its player state by achievement
 * name.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts.Epic;

/// <summary>
/// Epic achievements over its GraphQL service: the game's achievement list (per sandbox, which is
/// the catalog namespace) and the account's progress on it.
/// </summary>
internal static class EpicAchievements
{
    public const string GraphQlUrl = "https://graphql.epicgames.com/graphql";

    /// <summary>How long a stored "this game has no achievements" answer is kept before it is asked again.</summary>
    public static readonly TimeSpan NoAchievementsKeptFor = TimeSpan.FromDays(30);

    /// <summary>
    /// Asks for the locked and unlocked texts and icons, XP, hidden and rarity. ParseDefinitions
    /// and GetAsync read exactly these field names, so a field dropped here comes back as null
    /// there.
    /// </summary>
    public const string DefinitionsQuery =
        "query($sandboxId: String!, $locale: String!) { Achievement { productAchievementsRecordBySandbox(sandboxId: $sandboxId, locale: $locale) { " +
        "totalAchievements achievements { achievement { name hidden unlockedDisplayName lockedDisplayName unlockedDescription lockedDescription " +
        "unlockedIconLink lockedIconLink XP rarity { percent } } } } } }";

    /// <summary>
    /// Selects, per achievement, only its name, unlocked flag, progress and unlock date, which are
    /// the four fields ParsePlayer reads.
    /// </summary>
    public const string PlayerQuery =
        "query($accountId: String!, $sandboxId: String!) { PlayerAchievement { playerAchievementGameRecordsBySandbox(accountId: $accountId, sandboxId: $sandboxId) { " +
        "records { playerAchievements { playerAchievement { achievementName unlocked progress unlockDate } } } } } }";

    /// <summary>The appNames whose stored row says "no achievements", answered recently enough to keep.</summary>
    public static IReadOnlySet<string> KnownWithoutAchievements(IEnumerable<OwnedGame> stored, DateTime nowUtc) =>
        stored.Where(g => !g.SupportsAchievements && g.AchievementsFetchedAt is { } at && nowUtc - at < NoAchievementsKeptFor)
              .Select(g => g.ProviderGameId)
              .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The locale the texts are asked in: the format culture when it is a region of the interface
    /// language ("de" with "de-AT" gives "de-AT"), the interface language alone otherwise.
    /// </summary>
    public static string LocaleFor(string language, string formatCulture) =>
        !string.IsNullOrEmpty(formatCulture) && formatCulture.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase)
            ? formatCulture
            : string.IsNullOrEmpty(language) ? "en-US" : language;

    /// <summary>
    /// Serializes to {"query":…,"variables":{…}}. The anonymous object's property names become the
    /// GraphQL variable names, so sandboxId, locale and accountId must match the $ names in the
    /// query.
    /// </summary>
    public static string Body(string query, object variables) =>
        JsonSerializer.Serialize(new { query, variables });

    /// <summary>
    /// No authorization header is added here; the caller sends and disposes the returned message.
    /// </summary>
    public static HttpRequestMessage GraphQlRequest(string body) =>
        new(HttpMethod.Post, GraphQlUrl) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>The definitions: empty when the game has none, a FormatException when the answer is not one.</summary>
    public static List<JsonObject> ParseDefinitions(byte[] body)
    {
        // A data node without this record means the sandbox has no achievements, so an empty list
        // is returned rather than an error.
        var record = Data(body)["Achievement"]?["productAchievementsRecordBySandbox"];
        if (record is null) return new();
        // Entries with no achievement object or no name are dropped, because GetAsync keys every
        // achievement by that name.
        return (record["achievements"] as JsonArray ?? new JsonArray())
            .Select(a => a?["achievement"] as JsonObject).Where(a => a?["name"] is not null).ToList()!;
    }

    /// <summary>The account's state per achievement name.</summary>
    public static Dictionary<string, (bool Unlocked, double Progress, DateTime? UnlockedAt)> ParsePlayer(byte[] body)
    {
        var result = new Dictionary<string, (bool, double, DateTime?)>(StringComparer.Ordinal);
        var records = Data(body)["PlayerAchievement"]?["playerAchievementGameRecordsBySandbox"]?["records"] as JsonArray;
        foreach (var record in records ?? new JsonArray())
            foreach (var p in record?["playerAchievements"] as JsonArray ?? new JsonArray())
            {
                var a = p?["playerAchievement"];
                var name = a?["achievementName"]?.GetValue<string>();
                if (string.IsNullOrEmpty(name)) continue;
                // An absent or unparsable date gives null. A date with no zone is read as UTC, and
                // one with an offset is converted to UTC.
                DateTime? at = DateTime.TryParse(a!["unlockDate"]?.GetValue<string>(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
                // A name seen in several records keeps the last one. A missing unlocked flag
                // counts as locked, and missing progress counts as 0.
                result[name] = (a["unlocked"]?.GetValue<bool>() == true, a["progress"]?.GetValue<double>() ?? 0, at);
            }
        return result;
    }

    private static JsonNode Data(byte[] body)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(body); }
        catch (JsonException ex) { throw new EpicAchievementsAnswerException($"not JSON ({ex.GetType().Name})"); }
        // A non-empty errors array fails the whole answer even when data came with it. A null root
        // or an absent data node also throws, so the parsers always get a node to index.
        if (root?["errors"] is JsonArray { Count: > 0 } errors)
            throw new EpicAchievementsAnswerException($"{errors.Count} GraphQL error(s)");
        return root?["data"] ?? throw new EpicAchievementsAnswerException("no data");
    }
}

/// <summary>One game's achievements with the account's unlocks, as the store screens show them.</summary>
internal static class EpicAchievementsSync
{
    /// <summary>
    /// The caller supplies the I/O. send posts a body under a step label and returns the raw
    /// answer. accountId is asked only once definitions exist, and markNone runs only when the game
    /// has none.
    /// </summary>
    public static async Task<IReadOnlyList<Achievement>> GetAsync(
        string providerGameId,
        OwnedGame? owned,
        string locale,
        Func<CancellationToken, Task<string>> accountId,
        Func<string, string, CancellationToken, Task<byte[]>> send,
        Action markNone,
        Action<string> log,
        CancellationToken ct)
    {
        var sandbox = owned?.CatalogNamespace;
        // Without a namespace there is no sandbox to ask, so nothing is sent and markNone is not
        // called.
        if (string.IsNullOrEmpty(sandbox))
        {
            log($"[EpicAchievements] {providerGameId}: no catalog namespace on the owned row; none asked");
            return Array.Empty<Achievement>();
        }
        var definitions = EpicAchievements.ParseDefinitions(await send(
            EpicAchievements.Body(EpicAchievements.DefinitionsQuery, new { sandboxId = sandbox, locale }), "achievements", ct).ConfigureAwait(false));
        if (definitions.Count == 0)
        {
            log($"[EpicAchievements] {providerGameId}: the game has no achievements");
            markNone();
            return Array.Empty<Achievement>();
        }
        var account = await accountId(ct).ConfigureAwait(false);
        var player = EpicAchievements.ParsePlayer(await send(
            EpicAchievements.Body(EpicAchievements.PlayerQuery, new { accountId = account, sandboxId = sandbox }), "player achievements", ct).ConfigureAwait(false));

        var list = new List<Achievement>(definitions.Count);
        foreach (var d in definitions)
        {
            var name = d["name"]!.GetValue<string>();
            // A definition with no player entry keeps the default tuple (locked, progress 0, no
            // date) and shows as NotStarted.
            player.TryGetValue(name, out var state);
            // Epic's progress is a fraction: 0.347 gives 35, and anything above 1 clamps to 100.
            // Progress is set only for a locked achievement with a percent above 0, as 35/100.
            var percent = (int)Math.Round(Math.Clamp(state.Progress, 0, 1) * 100);
            // The name falls back from the unlocked display name to the locked one, then to the
            // internal name. An unlocked achievement shows its unlocked icon; a locked one shows
            // its locked icon, falling back to the unlocked icon.
            list.Add(new Achievement
            {
                Provider = StoreProvider.Epic,
                ProviderGameId = providerGameId,
                AchievementId = name,
                Name = Text(d, "unlockedDisplayName") ?? Text(d, "lockedDisplayName") ?? name,
                Description = Text(d, "unlockedDescription"),
                LockedDescription = Text(d, "lockedDescription"),
                IconUrl = state.Unlocked ? Text(d, "unlockedIconLink") : Text(d, "lockedIconLink") ?? Text(d, "unlockedIconLink"),
                Score = d["XP"] is JsonValue xp && xp.TryGetValue<int>(out var points) ? points : null,
                GlobalPercent = d["rarity"]?["percent"] is JsonValue r && r.TryGetValue<double>(out var pct) ? pct : null,
                IsSecret = d["hidden"] is JsonValue h && h.TryGetValue<bool>(out var hidden) && hidden,
                State = state.Unlocked ? AchievementState.Achieved : AchievementState.NotStarted,
                UnlockedAt = state.Unlocked ? state.UnlockedAt : null,
                Progress = !state.Unlocked && percent > 0 ? new AchievementProgress(percent, 100) : null,
            });
        }
        log($"[EpicAchievements] {providerGameId}: {list.Count} achievement(s), {list.Count(a => a.State == AchievementState.Achieved)} unlocked");
        return list;
    }

    /// <summary>
    /// Blank or non-string values count as absent, which lets the ?? fallbacks above skip them.
    /// </summary>
    private static string? Text(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
}
