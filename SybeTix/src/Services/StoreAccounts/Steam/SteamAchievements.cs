/*
 * Turns the service's achievements answer into a payload the caller can store, without throwing on
 * bad input. Parse reads the top-level object and maps each array entry through MapOne. The small
 * typed readers at the bottom return null for a missing field or a value of the wrong JSON kind,
 * so every field falls back to a default. LangFor and BuildUrl build the request URL, and
 * ErrorCodeOf pulls a code out of a failed answer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// One parsed own-achievement list. A <c>private</c> <see cref="Visibility"/> keeps the list from being
/// stored even when <see cref="Linked"/> is true.
/// </summary>
public readonly record struct SteamAchievementsPayload(
    bool Linked,
    string? Visibility,
    long AppId,
    string? Lang,
    int Total,
    int Unlocked,
    bool Stale,
    IReadOnlyList<Models.Achievement> Achievements,
    string? Status)
{
    /// <summary>
    /// Visibility is compared ignoring case, so Linked true with Visibility "Private" gives
    /// CanStore false. A null Visibility never counts as private.
    /// </summary>
    public bool CanStore => Linked && !IsPrivate;
    public bool IsPrivate => string.Equals(Visibility, "private", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The service's <c>/steam/achievements</c> answer: its URL and a tolerant parse. Missing or malformed
/// values fall back to defaults, never a failure, and a global percentage outside 0-100 is dropped.
/// </summary>
public static class SteamAchievementsResponse
{
    public const string LangEnglish = "english";
    public const string LangSpanish = "spanish";

    /// <summary>
    /// Only "es" in any case picks Spanish. Null, "fr" and every other value fall back to English.
    /// </summary>
    public static string LangFor(string twoLetterIsoLanguageName) =>
        string.Equals(twoLetterIsoLanguageName, "es", StringComparison.OrdinalIgnoreCase)
            ? LangSpanish : LangEnglish;

    /// <summary>
    /// Both values are percent-escaped, so an appId containing '&amp;' or '=' stays inside its own
    /// query parameter.
    /// </summary>
    public static string BuildUrl(string appId, string lang) =>
        $"https://api.gamehub.example/steam/achievements?appid={Uri.EscapeDataString(appId)}&lang={Uri.EscapeDataString(lang)}";

    public static SteamAchievementsPayload Parse(string? body, string appId)
    {
        var achievements = new List<Models.Achievement>();
        // A null or blank body yields an unlinked, empty payload rather than an exception.
        if (string.IsNullOrWhiteSpace(body))
            return new SteamAchievementsPayload(false, null, 0, null, 0, 0, false, achievements, null);

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Valid JSON whose root is an array, string or number gets the same empty payload.
            if (root.ValueKind != JsonValueKind.Object)
                return new SteamAchievementsPayload(false, null, 0, null, 0, 0, false, achievements, null);

            if (root.TryGetProperty("achievements", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var a in list.EnumerateArray())
                {
                    // Entries that are not objects, or that lack a non-blank string "id", are
                    // skipped rather than given defaults.
                    if (a.ValueKind != JsonValueKind.Object) continue;
                    var id = StringOf(a, "id");
                    if (id == null) continue;
                    achievements.Add(MapOne(appId, id, a));
                }
            }
            return new SteamAchievementsPayload(
                Linked: BoolOf(root, "linked") ?? false,
                Visibility: StringOf(root, "visibility"),
                AppId: Int64Of(root, "appid") ?? 0,
                Lang: StringOf(root, "lang"),
                Total: (int)(Int64Of(root, "total") ?? achievements.Count),
                Unlocked: (int)(Int64Of(root, "unlocked") ?? 0),
                Stale: BoolOf(root, "stale") ?? false,
                Achievements: achievements,
                Status: StringOf(root, "status"));
        }
        catch (JsonException)
        {
            // JsonDocument.Parse throws JsonException on malformed text before any entry is
            // mapped, so this payload carries an empty list.
            return new SteamAchievementsPayload(false, null, 0, null, 0, 0, false, achievements, null);
        }
    }

    private static Models.Achievement MapOne(string appId, string id, JsonElement a)
    {
        AchievementState state = AchievementState.NotStarted;
        // The state name is matched ignoring case, so "achieved" maps to Achieved.
        if (StringOf(a, "state") is { } s)
            Enum.TryParse(s, ignoreCase: true, out state);

        DateTime? unlockedUtc = null;
        // An unlock time is kept only for Achieved entries with positive seconds since the Unix
        // epoch. The upper bound keeps FromUnixTimeSeconds from throwing
        // ArgumentOutOfRangeException on huge values.
        if (state == AchievementState.Achieved && Int64Of(a, "unlockedAt") is { } u && u > 0 &&
            u <= DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            unlockedUtc = DateTimeOffset.FromUnixTimeSeconds(u).UtcDateTime;

        var pct = DoubleOf(a, "globalPercent");
        // A missing percentage stays null; a value outside 0-100, such as 150, is dropped to null;
        // 42.5 is kept.
        var absent = pct is < 0 or > 100;

        return new Models.Achievement
        {
            Provider = StoreProvider.Steam,
            ProviderGameId = appId,
            AchievementId = id,
            Name = StringOf(a, "name"),
            Description = StringOf(a, "description"),
            LockedDescription = StringOf(a, "lockedDescription"),
            IconUrl = StringOf(a, "iconUrl"),
            // Steam has no per-achievement point value.
            Score = null,
            GlobalPercent = absent ? null : pct,
            IsSecret = BoolOf(a, "isSecret") ?? false,
            IsRevoked = BoolOf(a, "isRevoked") ?? false,
            State = state,
            UnlockedAt = unlockedUtc,
            Progress = ProgressOf(a)
        };
    }

    /// <summary>
    /// Progress toward an achievement, only when current is non-negative, target is positive and both fit
    /// in an int; otherwise nothing.
    /// </summary>
    private static AchievementProgress? ProgressOf(JsonElement a)
    {
        if (!a.TryGetProperty("progress", out var p) || p.ValueKind != JsonValueKind.Object)
            return null;
        var current = Int64Of(p, "current");
        var target = Int64Of(p, "target");
        // The `is not` patterns also reject null, so a missing "current" returns nothing. Current
        // 5 with target 0 gives null, while current 3 with target 10 gives progress 3 of 10.
        if (current is not >= 0 || target is not > 0 || current > int.MaxValue || target > int.MaxValue)
            return null;
        return new AchievementProgress((int)current.Value, (int)target.Value);
    }

    /// <summary>
    /// The code a non-200 answer carries, for the caller's diagnostic line.
    /// </summary>
    public static string? ErrorCodeOf(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // "errorCode" wins over "error", and a blank "errorCode" counts as missing, so the
            // lookup falls through to "error".
            return doc.RootElement.ValueKind != JsonValueKind.Object
                ? null
                : StringOf(doc.RootElement, "errorCode") ?? StringOf(doc.RootElement, "error");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// TryGetInt64 fails on fractional or out-of-range numbers, so 2.5 reads as null, not 2.
    /// </summary>
    private static long? Int64Of(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt64(out var n) ? n : null;

    private static double? DoubleOf(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetDouble(out var n) ? n : null;

    /// <summary>A genuine JSON boolean, or null.</summary>
    private static bool? BoolOf(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        } : null;

    /// <summary>
    /// Blank or whitespace-only strings count as absent, the same as a missing property.
    /// </summary>
    private static string? StringOf(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String &&
        v.GetString() is { } s && !string.IsNullOrWhiteSpace(s) ? s : null;
}
