using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// Steam's update window: an enabled flag, two hours and when the config was written.
/// </summary>
public sealed record SteamUpdateWindow(
    bool Enabled,
    int? StartHour,
    int? EndHour,
    DateTime? WrittenAt)
{
    public static readonly SteamUpdateWindow Unknown = new(false, null, null, null);
}

public static class SteamAutoUpdateWindow
{
    /// <summary>
    /// Missing config is an unknown window: not enabled, hours null.
    /// </summary>
    public static SteamUpdateWindow Parse(string? configVdf, DateTime? writtenAt)
    {
        if (string.IsNullOrWhiteSpace(configVdf))
            return SteamUpdateWindow.Unknown;
        var store = Vdf.Parse(configVdf)
            .Node("InstallConfigStore")?.Node("Software")?.Node("Valve")?.Node("Steam");
        if (store == null)
            return SteamUpdateWindow.Unknown with { WrittenAt = writtenAt };
        return new SteamUpdateWindow(
            store.String("AutoUpdateWindowEnabled") == "1",
            Hour(store.String("AutoUpdateWindowStart")),
            Hour(store.String("AutoUpdateWindowEnd")),
            writtenAt);
    }

    /// <summary>
    /// Tolerant hour read: absent, non-numeric and out-of-range all give null.
    /// </summary>
    private static int? Hour(string? raw)
    {
        // Hours run 0 to 23; a value of 24 is rejected, not read as midnight.
        if (!int.TryParse(raw, out var hour) || hour is < 0 or > 23)
            return null;
        return hour;
    }

    /// <summary>
    /// True when the enabled window does not cover now: a wrapping window
    /// (start greater than end) covers [start,24) and [0,end), end
    /// exclusive, and an equal or absent hour pair always blocks.
    /// </summary>
    public static bool Blocks(SteamUpdateWindow window, DateTime now)
    {
        if (!window.Enabled)
            return false;
        // Enabled with a missing or out-of-range hour still blocks, so a bad config holds updates
        // back rather than letting them through.
        if (window.StartHour is not { } start || window.EndHour is not { } end)
            return true;
        // Equal hours give an empty window, never the whole day.
        if (start == end)
            return true;
        var hour = now.Hour;
        // Worked example: start 22, end 6 wraps, so hours 22, 23 and 0 to 5 are inside and 6 is
        // already outside.
        return !(start < end
            ? hour >= start && hour < end
            : hour >= start || hour < end);
    }
}
