using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// Pure mapping from Xbox wire DTOs to the store-facing <see cref="XboxTitle"/>. Kept separate from
/// <see cref="XboxStore"/> so the conversion rules (PC deduplication, https normalisation, date parsing) have
/// direct unit coverage without standing up an HTTP client. No I/O, no UI.
/// </summary>
internal static class XboxMapping
{
    /// <summary>
    /// Convert title-hub titles to store titles, keeping only the usable PC entries. The result is one entry
    /// per package family name; when TitleHub reports a family more than once, the most recently played
    /// copy is kept and the repeat is counted in <paramref name="duplicates"/>.
    /// </summary>
    public static List<XboxTitle> MapLibrary(IEnumerable<TitleHubTitle>? titles, out int duplicates)
    {
        duplicates = 0;
        Dictionary<string, XboxTitle> byPackage = new(System.StringComparer.OrdinalIgnoreCase);

        foreach (TitleHubTitle t in titles ?? [])
        {
            // A null or empty device list counts as not PC and is skipped.
            if (!(t.Devices?.Any(d => string.Equals(d, "PC", System.StringComparison.OrdinalIgnoreCase)) ?? false))
            {
                continue;
            }

            // Both ids are required: Pfn is the dedupe key and TitleId joins to playtime stats.
            if (string.IsNullOrWhiteSpace(t.Pfn) || string.IsNullOrWhiteSpace(t.TitleId))
            {
                continue;
            }

            // Achievements support defaults to false when attributes are absent, but cloud saves
            // stay null so "unknown" differs from "not supported".
            XboxTitle candidate = new(
                t.Pfn,
                t.TitleId,
                t.Name,
                ForceHttps(t.DisplayImage),
                ParseDate(t.TitleHistory?.LastTimePlayed),
                PickPcProductId(t.Detail?.Availabilities),
                t.Detail?.Attributes?.Any(a => string.Equals(a.Name, "XblAchievements", System.StringComparison.OrdinalIgnoreCase)) ?? false,
                t.Detail?.Attributes?.Any(a => string.Equals(a.Name, "XblCloudSaves", System.StringComparison.OrdinalIgnoreCase)),
                NormalizeReleaseDate(ParseDate(t.Detail?.ReleaseDate)));

            if (byPackage.TryGetValue(candidate.Pfn, out XboxTitle? existing))
            {
                duplicates++;
                // A repeat always counts as a duplicate even when it wins; a tie or a missing play
                // time keeps the earlier entry, since null compares as DateTime.MinValue.
                if ((candidate.LastPlayed ?? System.DateTime.MinValue) <= (existing.LastPlayed ?? System.DateTime.MinValue))
                {
                    continue;
                }
            }

            // Case-insensitive key, so PFNs differing only in case collapse to one entry; the
            // stored key keeps the casing of the first one seen.
            byPackage[candidate.Pfn] = candidate;
        }

        return [.. byPackage.Values];
    }

    /// <summary>
    /// Read the minutes-played stat per title id out of a user-stats response.
    /// </summary>
    public static Dictionary<string, int> ReadPlaytimes(UserStatsResponse? response)
    {
        Dictionary<string, int> minutes = new(System.StringComparer.OrdinalIgnoreCase);

        IEnumerable<UserStat> stats =
            response?.StatListsCollection?.SelectMany(l => l.Stats ?? []) ?? [];

        foreach (UserStat s in stats)
        {
            if (!string.IsNullOrEmpty(s.TitleId)
                && string.Equals(s.Name, "MinutesPlayed", System.StringComparison.OrdinalIgnoreCase)
                && TryReadInt(s.Value, out int v))
            {
                // A later stat for the same title id overwrites an earlier one; title ids match
                // case-insensitively.
                minutes[s.TitleId] = v;
            }
        }

        return minutes;
    }

    /// <summary>
    /// Map a store achievements-list entry to the unified row shape; returns null for an entry with no id.
    /// </summary>
    public static Achievement? MapAchievement(string pfn, XboxAchievement a, System.Action<string>? log = null, XboxProgressTally? tally = null)
    {
        if (string.IsNullOrEmpty(a.Id))
        {
            return null;
        }

        // An unknown or missing state reads as NotStarted.
        AchievementState state = AchievementState.NotStarted;
        // An empty state never reaches TryParse. A failed parse leaves state at default, so it is
        // reset explicitly.
        if (!string.IsNullOrEmpty(a.ProgressState)
            && !System.Enum.TryParse(a.ProgressState, ignoreCase: true, out state))
        {
            log?.Invoke($"unknown progressState '{a.ProgressState}', read as NotStarted");
            state = AchievementState.NotStarted;
        }

        System.DateTime? unlockedAt = ParseDate(a.Progression?.TimeUnlocked);
        // An unlock time is kept only for Achieved, so a stale timestamp on a locked or
        // in-progress row is dropped.
        if (state != AchievementState.Achieved)
        {
            unlockedAt = null;
        }

        XboxReward? score = a.Rewards?.FirstOrDefault(
            r => string.Equals(r.Type, "Gamerscore", System.StringComparison.OrdinalIgnoreCase));
        // A missing Gamerscore reward or a non-integer value gives a null score, not zero.
        int? scoreValue = int.TryParse(score?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedScore)
            ? parsedScore : null;

        string? icon = a.MediaAssets?.FirstOrDefault(
            m => string.Equals(m.Type, "Icon", System.StringComparison.OrdinalIgnoreCase))?.Url;

        // Progress is only present on some achievements; a requirement that cannot be read leaves the
        // counter out and is recorded in the tally.
        AchievementProgress? progress = ReadProgress(a.Progression?.Requirements, out string? unusableReason);
        tally?.Add(progress, unusableReason);

        return new Achievement
        {
            Provider = StoreProvider.Xbox,
            ProviderGameId = pfn,
            AchievementId = a.Id,
            Name = a.Name,
            Description = a.Description,
            LockedDescription = a.LockedDescription,
            IconUrl = ForceHttps(icon),
            Score = scoreValue,
            GlobalPercent = null,
            IsSecret = a.IsSecret,
            IsRevoked = a.IsRevoked,
            State = state,
            UnlockedAt = unlockedAt,
            Progress = progress
        };
    }

    /// <summary>
    /// Read a progress requirement into the unified counter shape, or null when there is nothing to
    /// show. The numbers arrive as strings, so reading turns on TryParse rather than a cast.
    /// </summary>

    public static AchievementProgress? ReadProgress(List<XboxProgressRequirement>? requirements, out string? unusableReason)
    {
        unusableReason = null;

        if (requirements == null || requirements.Count == 0)
        {
            // The common case: the achievement has no observable progress at all.
            return null;
        }

        // More than one requirement would need several counters combined into one display, which this
        // shape does not support: say so and show nothing rather than show the first and hide the rest.
        if (requirements.Count > 1)
        {
            unusableReason = "multiple";
            return null;
        }

        XboxProgressRequirement req = requirements[0];
        if (req == null)
        {
            // A null entry has no current or target to read.
            unusableReason = "null requirement";
            return null;
        }

        if (!TryReadCount(req.Current, out int current) || !TryReadCount(req.Target, out int target))
        {
            unusableReason = "non-numeric";
            return null;
        }

        // Negative values are rejected before the target check, so a target of -1 reports
        // "negative", not "zero target".
        if (current < 0 || target < 0)
        {
            unusableReason = "negative";
            return null;
        }

        // Only zero can reach here. Current may exceed target; no clamp is applied.
        if (target <= 0)
        {
            // A target of zero would render as a completed counter, so it reads as unusable.
            unusableReason = "zero target";
            return null;
        }

        return new AchievementProgress(current, target);
    }

    /// <summary>
    /// A count field arrives as a numeric string, but a JSON number is accepted too. Reads the element's
    /// type first so a non-scalar value is simply rejected rather than handed to a cast that throws.
    /// </summary>

    private static bool TryReadCount(JsonElement value, out int result)
    {
        result = 0;
        return value.ValueKind switch
        {
            JsonValueKind.String => int.TryParse(value.GetString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result),
            JsonValueKind.Number => value.TryGetInt32(out result),
            // Object / Array / true / false / null carry no count.
            _ => false,
        };
    }

    /// <summary>
    /// Force an absolute https URL, preserving path and query; returns null for a null, empty, or
    /// non-absolute input, or a scheme other than http or https. An http URL loses any explicit port.
    /// </summary>

    public static string? ForceHttps(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !System.Uri.TryCreate(url, System.UriKind.Absolute, out System.Uri? uri))
        {
            return null;
        }

        if (uri.Scheme == System.Uri.UriSchemeHttps)
        {
            return uri.AbsoluteUri;
        }

        // Schemes like file or ftp are refused rather than rewritten.
        if (uri.Scheme != System.Uri.UriSchemeHttp)
        {
            return null;
        }

        System.UriBuilder builder = new(uri) { Scheme = System.Uri.UriSchemeHttps, Port = -1 };
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Parse an RFC 3339 timestamp to UTC, or null for null, empty, or unparseable input. The Xbox API
    /// reports times with a Z suffix (UTC).
    /// </summary>

    public static System.DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // AssumeUniversal makes an offset-free string read as UTC; AdjustToUniversal converts an
        // explicit offset, e.g. 10:00+02:00 becomes 08:00Z.
        if (!System.DateTimeOffset.TryParse(
                value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out System.DateTimeOffset parsed))
        {
            return null;
        }

        // A Year-1 timestamp means the date is unset.
        return parsed.Year <= 1 ? null : parsed.UtcDateTime;
    }

    /// <summary>
    /// Treat far-future release dates (past the year 9000) as "no date".
    /// </summary>
    public static System.DateTime? NormalizeReleaseDate(System.DateTime? value)
    {
        if (value.HasValue && value.Value.Year > 9000)
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Pick the product id used for launching, preferring the PC build; returns null for a null or
    /// empty list.
    /// </summary>

    public static string? PickPcProductId(List<TitleHubAvailability>? availabilities)
    {
        if (availabilities == null || availabilities.Count == 0)
        {
            return null;
        }

        TitleHubAvailability? pc = availabilities.FirstOrDefault(
            a => a.Platforms?.Any(p => string.Equals(p, "PC", System.StringComparison.OrdinalIgnoreCase)) ?? false);
        // With no PC availability, the first entry is used; its ProductId may itself be null.
        return (pc ?? availabilities[0]).ProductId;
    }

    /// <summary>
    /// Read an int from a JSON number or a numeric string; leaves <paramref name="result"/> at zero and
    /// returns false otherwise.
    /// </summary>
    public static bool TryReadInt(JsonElement value, out int result)
    {
        result = 0;
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt32(out result),
            JsonValueKind.String => int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result),
            _ => false,
        };
    }
}

/// <summary>
/// Tallies what the progress requirement on each achievement revealed, so a field that never parses
/// can be told apart in the support log from one that is simply unused.
/// </summary>
/// <remarks>
/// Instance, not static: one tally per load, so counts do not accumulate across loads.
/// </remarks>
internal sealed class XboxProgressTally
{
    private readonly System.Collections.Generic.SortedDictionary<string, int> _unusable = new(System.StringComparer.Ordinal);
    public int WithProgress { get; private set; }
    public int Unusable { get; private set; }

    public void Add(AchievementProgress? progress, string? unusableReason)
    {
        if (progress != null)
        {
            WithProgress++;
            return;
        }

        // No progress and no reason means no requirements at all, which is not counted.
        if (unusableReason == null)
        {
            return;
        }

        Unusable++;
        // Sorted ordinal keys give Describe a stable reason order across loads.
        _unusable[unusableReason] = _unusable.TryGetValue(unusableReason, out int seen) ? seen + 1 : 1;
    }

    public string Describe()
    {
        string reasons = _unusable.Count == 0
            ? "none"
            : string.Join(", ", _unusable.Select(kv => $"{kv.Key}: {kv.Value}"));
        return $"{WithProgress} with progress, {Unusable} with requirements but unusable ({reasons})";
    }
}
