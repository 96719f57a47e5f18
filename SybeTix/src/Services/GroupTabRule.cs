using System.Text.Json;
using SybeTix.Models;

namespace SybeTix.Services;

/// <summary>
/// Classifies a stored group rule as one of the two default library tabs.
/// </summary>
public static class GroupTabRule
{
    /// <summary>Name key of the Apps tab.</summary>
    public const string AppsNameKey = "library_tab_apps";

    /// <summary>Name key of the Game Pass tab.</summary>
    public const string GamePassNameKey = "library_tab_gamepass";

    /// <summary>
    /// These exact strings are what Of recognizes. Any other "tab" value classifies as None.
    /// </summary>
    public const string AppsRule = "{\"tab\":\"apps\"}";
    public const string GamePassRule = "{\"tab\":\"gamepass\"}";

    /// <summary>
    /// What Of gives for an ordinary group, which claims neither default tab: every rule that is
    /// not the Apps or Game Pass rule.
    /// </summary>
    public const GroupTab All = GroupTab.None;

    /// <summary>Which default tab a stored rule claims, if any.</summary>
    public static GroupTab Of(string ruleJson)
    {
        if (String.IsNullOrWhiteSpace(ruleJson))
        {
            return GroupTab.None;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(ruleJson);
            JsonElement root = document.RootElement;
            // A root that is not an object, such as an array, is checked first because
            // TryGetProperty would throw on it.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("tab", out JsonElement tabEl)
                || tabEl.ValueKind != JsonValueKind.String)
            {
                return GroupTab.None;
            }
            return tabEl.GetString() switch
            {
                "apps" => GroupTab.Apps,
                "gamepass" => GroupTab.GamePass,
                _ => GroupTab.None
            };
        }
        catch (JsonException)
        {
            return GroupTab.None;
        }
    }

    /// <summary>
    /// Whether a tab may appear in the switch: the user's preference, and for Game Pass
    /// also its availability.
    /// </summary>
    public static bool IsShowable(GroupTab tab, bool showAsTab, bool gamePassAvailable)
    {
        // The availability check applies only to Game Pass; every other tab depends on the
        // preference alone.
        return showAsTab && (tab != GroupTab.GamePass || gamePassAvailable);
    }

    /// <summary>
    /// Whether a tab keeps the game grid: every tab except Apps.
    /// </summary>
    public static bool OwnsGameGrid(GroupTab tab) => tab != GroupTab.Apps;
}
