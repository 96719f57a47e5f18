using System;
using System.Linq;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Services.Containers;

/// <summary>
/// Where one child title's playtime and achievements live: under the parent's own key, under
/// the title's own Xbox TitleId, or shared with the parent.
/// </summary>
public static class ContainerStatsRule
{
    public enum Mode { Normal, OwnTitle, SharedWithParent }

    /// <param name="Mode">Normal: not a container title, the parent's own account. OwnTitle:
    /// the title has its own TitleId. SharedWithParent: no own TitleId; its numbers are
    /// SHOWN with the parent's total.</param>
    public readonly record struct Target(Mode Mode, string? Key, string? TitleId);

    /// <param name="mapXboxTitleId">The title map's TitleId for the title, normalized.</param>
    public static Target Resolve(bool isContainerChild, string? parentKey, string? mapXboxTitleId)
    {
        // A non-container row keeps the parent key and never uses a TitleId.
        if (!isContainerChild) return new(Mode.Normal, parentKey, null);
        var titleId = XboxTitleIdRule.Normalize(mapXboxTitleId);
        // A TitleId that normalizes to null falls back to sharing the parent's key.
        return titleId == null
            ? new(Mode.SharedWithParent, parentKey, null)
            : new(Mode.OwnTitle, null, titleId);
    }

    /// <param name="ownTitleKey">The playtime key of the title's own TitleId.</param>
    public static string? PlaytimeKey(Target target, string? ownTitleKey) => target.Mode switch
    {
        Mode.Normal => target.Key,
        Mode.OwnTitle => ownTitleKey,
        _ => null,
    };

    /// <summary>A shared title with recorded parent time says so, however small its own.</summary>
    public static bool ShowsParentTime(Target target, TimeSpan parentTotal)
        => target.Mode == Mode.SharedWithParent && parentTotal > TimeSpan.Zero;

    /// <summary>Days and hours compose: a title past a day would otherwise drop its whole
    /// remainder.</summary>
    public static string FormatParentTotal(TimeSpan total, Func<TimeSpan, string> normalFormat)
    {
        // <1d keeps the label's own sub-day spelling (18h 5m, 45m); from a day on, minutes
        // add nothing at that size.
        if (total.TotalDays < 1) return normalFormat(total);
        // Hours is the component within the day: 50h gives "2d 2h", 48h 30m gives "2d".
        var hours = total.Hours;
        return hours > 0
            ? $"{(int)total.TotalDays}d {hours}h"
            : $"{(int)total.TotalDays}d";
    }

    /// <param name="withParentFormat">e.g. "{0} (incl. {1} PC)".</param>
    public static string TimePlayedText(
        Target target, TimeSpan ownTime, TimeSpan parentTotal,
        string withParentFormat, Func<TimeSpan, string> normalFormat)
    {
        // Own and owned-by-parent times are shown side by side, never summed.
        if (!ShowsParentTime(target, parentTotal)) return normalFormat(ownTime);
        return string.Format(withParentFormat, normalFormat(ownTime), FormatParentTotal(parentTotal, normalFormat));
    }
}
