/*
 * Turns the provider's JSON description of launcher containers into a flat list of
 * GameContainerTitle records, one per title, with each title carrying a copy of its container's
 * platform, identity, store id and display name. Parse accepts either a bare map or one wrapped
 * under "data", drops incomplete entries, and reports any unusable answer as null instead of
 * throwing. ShouldReplace compares map versions to decide whether a freshly parsed map should take
 * the place of a cached one. BuiltInFallback is a fixed list built through Cod.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SybeTix.Services.Containers
{
    /// <summary>
    /// One game held by a multi-title launcher container.
    /// </summary>
    public sealed record GameContainerTitle(
        string Platform,
        string ParentIdentity,
        string? ParentStoreId,
        string? ParentDisplayName,
        string TitleKey,
        string TitleDisplayName,
        int? IgdbId,
        string? ConfigDir,
        string? ConfigSuffix,
        bool AlwaysPresent,
        int? ServerGameId = null,
        string? XboxTitleId = null);

    /// <summary>
    /// The map of multi-title launcher containers, parsed from the provider's answer, with a
    /// compiled-in fallback.
    /// </summary>
    public static class GameContainerMap
    {
        /// <summary>
        /// All three entries share one parent identity, store id and config directory. Only BO7 has
        /// a suffix, so the watcher logs the other two as impossible to tell apart at runtime and
        /// watches no directory on their behalf.
        /// </summary>
        public static readonly IReadOnlyList<GameContainerTitle> BuiltInFallback = new[]
        {
            Cod("BO7", "Call of Duty: Black Ops 7", "cod25", false),
            Cod("MW4", "Call of Duty: Modern Warfare 4", null, false),
            Cod("WZ", "Call of Duty: Warzone", null, true),
        };

        public const string CodParentIdentity = "38985CA0.COREBase";

        /// <summary>
        /// The %USERPROFILE% placeholder is left unexpanded here; the watcher expands it with
        /// Environment.ExpandEnvironmentVariables before it watches the directory.
        /// </summary>
        private const string CodConfigDir = "%USERPROFILE%\\Documents\\Call of Duty\\players";

        public sealed class Response
        {
            [JsonPropertyName("containers")]
            public List<Container>? Containers { get; set; }

            [JsonPropertyName("version")]
            public string? Version { get; set; }
        }

        public sealed class Container
        {
            [JsonPropertyName("platform")]
            public string? Platform { get; set; }

            [JsonPropertyName("parent_identity")]
            public string? ParentIdentity { get; set; }

            [JsonPropertyName("parent_store_id")]
            public string? ParentStoreId { get; set; }

            [JsonPropertyName("parent_display_name")]
            public string? ParentDisplayName { get; set; }

            [JsonPropertyName("titles")]
            public List<Title>? Titles { get; set; }
        }

        public sealed class Title
        {
            [JsonPropertyName("title_key")]
            public string? TitleKey { get; set; }

            [JsonPropertyName("title_display_name")]
            public string? TitleDisplayName { get; set; }

            [JsonPropertyName("igdb_id")]
            public int? IgdbId { get; set; }

            [JsonPropertyName("config_dir")]
            public string? ConfigDir { get; set; }

            [JsonPropertyName("config_suffix")]
            public string? ConfigSuffix { get; set; }

            [JsonPropertyName("always_present")]
            public bool AlwaysPresent { get; set; }

            [JsonPropertyName("game_id")]
            public int? GameId { get; set; }

            /// <summary>
            /// Kept as a raw JsonElement because the id may arrive as either a string or a number;
            /// Parse converts both to a string and turns every other kind into null.
            /// </summary>
            [JsonPropertyName("xbox_title_id")]
            public JsonElement? XboxTitleId { get; set; }
        }

        /// <summary>
        /// Parses the provider's answer. A response without a valid map parses to null rather than to
        /// an empty map, so a malformed answer reads as missing.
        /// </summary>
        public static (List<GameContainerTitle> Titles, string? Version)? Parse(string? json)
        {
            // An empty or whitespace answer gives null, not an empty list, so a caller cannot
            // mistake it for a valid map that holds no containers.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A root that is an array, string or number has nowhere to hold "containers", so
                // it is treated as missing.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                // The map may arrive inside a response envelope under "data"; a bare map is taken
                // as it is.
                if (!root.TryGetProperty("containers", out _) &&
                    root.TryGetProperty("data", out var inner) &&
                    inner.ValueKind == JsonValueKind.Object)
                {
                    root = inner;
                }

                // Checking the array kind before deserializing means an answer like {"containers":
                // {}} is rejected here.
                if (!root.TryGetProperty("containers", out var containers) ||
                    containers.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }

                // The raw text of whichever root was chosen is deserialized again, so for an
                // enveloped answer the version is read from inside "data" and not from the
                // envelope.
                var response = JsonSerializer.Deserialize<Response>(root.GetRawText());
                if (response?.Containers == null)
                {
                    return null;
                }

                var titles = new List<GameContainerTitle>();
                foreach (var container in response.Containers)
                {
                    var platform = container.Platform;
                    var parentIdentity = container.ParentIdentity;
                    // A container with no platform or parent identity is skipped together with all
                    // of its titles.
                    if (string.IsNullOrWhiteSpace(platform) || string.IsNullOrWhiteSpace(parentIdentity))
                    {
                        continue;
                    }

                    foreach (var t in container.Titles ?? [])
                    {
                        // Blank trims the key and name, and a key or name that is missing or all
                        // spaces skips only this title.
                        var titleKey = Blank(t.TitleKey);
                        var titleName = Blank(t.TitleDisplayName);
                        if (titleKey == null || titleName == null)
                        {
                            continue;
                        }

                        // The platform is trimmed and lowercased, so " Xbox " becomes "xbox". Ids
                        // of zero or below become null, and a numeric Xbox id keeps its raw text,
                        // so 1234 becomes "1234".
                        titles.Add(new GameContainerTitle(
                            Platform: platform.Trim().ToLowerInvariant(),
                            ParentIdentity: parentIdentity.Trim(),
                            ParentStoreId: Blank(container.ParentStoreId),
                            ParentDisplayName: Blank(container.ParentDisplayName),
                            TitleKey: titleKey,
                            TitleDisplayName: titleName,
                            IgdbId: t.IgdbId is > 0 ? t.IgdbId : null,
                            ConfigDir: Blank(t.ConfigDir),
                            ConfigSuffix: Blank(t.ConfigSuffix),
                            AlwaysPresent: t.AlwaysPresent,
                            ServerGameId: t.GameId is > 0 ? t.GameId : null,
                            XboxTitleId: t.XboxTitleId is { ValueKind: JsonValueKind.String } s
                                ? Blank(s.GetString())
                                : t.XboxTitleId is { ValueKind: JsonValueKind.Number } n
                                    ? Blank(n.GetRawText())
                                    : null));
                    }
                }

                // If every entry was skipped, this still returns an empty list rather than null;
                // for example {"containers":[]} gives (empty, null).
                return (titles, Blank(response.Version));
            }
            catch (JsonException)
            {
                // A JsonException from malformed text or a type mismatch during deserialization is
                // reported the same way as a missing map.
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether the fetched map ought to replace the cached one: when the cache is empty, the
        /// fetched map has no version, or the versions differ.
        /// </summary>
        public static bool ShouldReplace(string? cachedVersion, bool cacheEmpty, string? fetchedVersion)
        {
            // The comparison is ordinal and case-sensitive. Cached "3" against fetched "3" with a
            // non-empty cache keeps the cache, while "v2" against "V2", or a fetched version of
            // null, replaces it.
            return cacheEmpty
                || fetchedVersion is null
                || !string.Equals(cachedVersion, fetchedVersion, StringComparison.Ordinal);
        }

        /// <summary>
        /// Fills in the values every built-in entry shares: the "xbox" platform, the parent
        /// identity, the store id, the "Call of Duty" display name, no IGDB id, and the shared
        /// config directory.
        /// </summary>
        private static GameContainerTitle Cod(
            string key, string name, string? suffix, bool alwaysPresent) =>
            new("xbox", CodParentIdentity, "9N201KQXS5BM", "Call of Duty",
                key, name, null, CodConfigDir, suffix, alwaysPresent);

        /// <summary>
        /// Trims surrounding whitespace and turns a value that is empty or all spaces into null, so
        /// "  " and null are treated alike.
        /// </summary>
        private static string? Blank(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
