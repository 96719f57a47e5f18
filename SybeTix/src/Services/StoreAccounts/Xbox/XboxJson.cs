/*
 * Declares the wire shapes that Xbox sign-in and achievement JSON responses are deserialized into,
 * along with one shared set of serializer options. The classes cover the Microsoft token endpoint,
 * Xbox user authentication and XSTS (which share one shape), titlehub title history, userstats and
 * paged achievements. They nest the same way the JSON does, so one deserialize call fills a whole
 * response tree.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// Wire shapes and small JSON helpers for the Xbox sign-in chain and the achievement reads.
/// </summary>
internal static class XboxJson
{
    /// <summary>
    /// Case-insensitive matching lets PascalCase properties such as TitleId bind to JSON keys in
    /// any casing without per-property attributes; null properties are dropped when serializing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

// --- Microsoft token endpoint --------------------------------------------------------------

internal sealed class MsTokenResponse
{
    /// <summary>
    /// An explicit name is needed here, because case-insensitive matching still would not map the
    /// underscore in access_token onto AccessToken.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Under the OAuth standard this is the token lifetime in seconds; it stays 0 when the key is
    /// absent, as on an error body.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    /// <summary>Present on a failed response.</summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

// --- Xbox user authentication / XSTS (one shape) -------------------------------------------

internal sealed class XblAuthResponse
{
    public string? Token { get; set; }
    /// <summary>
    /// Nullable, so a missing expiry stays null rather than becoming DateTimeOffset's minimum
    /// value.
    /// </summary>
    public DateTimeOffset? NotAfter { get; set; }
    public XblDisplayClaims? DisplayClaims { get; set; }
}

internal sealed class XblDisplayClaims
{
    /// <summary>
    /// Holds the xui claim objects; a response without the key leaves this null rather than an
    /// empty list.
    /// </summary>
    public List<XblUserInfo>? Xui { get; set; }
}

/// <summary>One of the <c>xui</c> claim objects.</summary>
internal sealed class XblUserInfo
{
    public string? Uhs { get; set; }
    public string? Xid { get; set; }

    /// <summary>The gamertag, where the XSTS principal carries one.</summary>
    public string? Gtg { get; set; }
}

/// <summary>XSTS's error body.</summary>
internal sealed class XstsErrorResponse
{
    /// <summary>
    /// If the key is absent, this stays 0.
    /// </summary>
    [JsonPropertyName("XErr")]
    public long XErr { get; set; }

    public string? Message { get; set; }
}

// --- Titlehub: the XUID → title/device map -------------------------------------------------

/// <summary>The account's title history.</summary>
internal sealed class TitleHubResponse
{
    public List<TitleHubTitle>? Titles { get; set; }
}

internal sealed class TitleHubTitle
{
    public string? TitleId { get; set; }

    /// <summary>Package family name.</summary>
    public string? Pfn { get; set; }

    public string? Name { get; set; }

    public string? DisplayImage { get; set; }

    /// <summary>
    /// Left null when the title has no devices key.
    /// </summary>
    public List<string>? Devices { get; set; }

    public TitleHubHistory? TitleHistory { get; set; }

    public TitleHubDetail? Detail { get; set; }
}

internal sealed class TitleHubHistory
{
    /// <summary>
    /// Kept as the raw string; it is not parsed as a date here.
    /// </summary>
    public string? LastTimePlayed { get; set; }
}

internal sealed class TitleHubDetail
{
    public List<TitleHubAttribute>? Attributes { get; set; }

    public List<TitleHubAvailability>? Availabilities { get; set; }

    public string? ReleaseDate { get; set; }
}

internal sealed class TitleHubAttribute
{
    public string? Name { get; set; }
}

internal sealed class TitleHubAvailability
{
    public string? ProductId { get; set; }
    public List<string>? Platforms { get; set; }
}

// --- userstats -----------------------------------------------------------------------------

internal sealed class UserStatsResponse
{
    public List<UserStatsList>? StatListsCollection { get; set; }
}

internal sealed class UserStatsList
{
    public List<UserStat>? Stats { get; set; }
}

internal sealed class UserStat
{
    public string? TitleId { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// Kept as a raw JsonElement so a stat binds whether the JSON holds a number or a string; its
    /// ValueKind is Undefined when the key is absent.
    /// </summary>
    public JsonElement Value { get; set; }
}

// --- Achievements (Xbox Services API: achievements.xboxlive.com) ---------------------------

internal sealed class AchievementsResponse
{
    public List<XboxAchievement>? Achievements { get; set; }
    public AchievementsPagingInfo? PagingInfo { get; set; }
}

internal sealed class AchievementsPagingInfo
{
    /// <summary>
    /// Stored exactly as received for the next page request; null when the key is absent.
    /// </summary>
    public string? ContinuationToken { get; set; }
}

internal sealed class XboxAchievement
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? LockedDescription { get; set; }

    public string? ProgressState { get; set; }

    public XboxAchievementProgression? Progression { get; set; }

    public List<XboxMediaAsset>? MediaAssets { get; set; }

    public List<XboxReward>? Rewards { get; set; }
    /// <summary>
    /// Both flags read false when their keys are missing.
    /// </summary>
    public bool IsSecret { get; set; }
    public bool IsRevoked { get; set; }
}

internal sealed class XboxAchievementProgression
{
    /// <summary>
    /// Left as text, so an unlocked time in any format binds without parsing.
    /// </summary>
    public string? TimeUnlocked { get; set; }

    public List<XboxProgressRequirement>? Requirements { get; set; }
}

internal sealed class XboxProgressRequirement
{
    public string? Id { get; set; }

    /// <summary>
    /// Raw JsonElement, so numeric and string progress values both bind; Target below works the
    /// same way.
    /// </summary>
    public JsonElement Current { get; set; }

    public JsonElement Target { get; set; }

    public string? OperationType { get; set; }

    public string? ValueType { get; set; }
}

internal sealed class XboxMediaAsset
{
    public string? Type { get; set; }
    public string? Url { get; set; }
}

internal sealed class XboxReward
{
    public string? Type { get; set; }
    public string? Value { get; set; }
}
