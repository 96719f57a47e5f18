using System;
using System.Globalization;

namespace SybeTix.Services.Containers;

/// <summary>
/// Why a title row is asked of the server again: never synced, no description, or synced
/// before the map last changed. Logging-ready reason.
/// </summary>
public static class ContainerDetailsRule
{
    public static bool NeedsRefresh(
        bool isContainerChild, int whId, string? description, long? metadataSyncedAt, string mapVersion)
    {
        // Non-container rows and rows without a positive server id never ask the server.
        if (!isContainerChild || whId <= 0) return false;
        // A null stamp counts as never synced.
        var synced = metadataSyncedAt ?? 0;
        if (synced <= 0) return true;
        // A synced row with a blank description is asked again every process.
        if (string.IsNullOrWhiteSpace(description)) return true;
        var version = VersionUnix(mapVersion);
        // An unreadable map version never forces a refresh; synced 1700000000 against a map
        // stamped 1700000500 does.
        return version is { } v && synced < v;
    }

    /// <summary>The map's own stamp in unix time; null when it cannot be read.</summary>
    public static long? VersionUnix(string mapVersion)
        => DateTimeOffset.TryParse(mapVersion, CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var version)
            ? version.ToUnixTimeSeconds()
            : null;

    /// <summary>HLTB is a game row's own column: any positive length is the measurement.</summary>
    public static bool HasHltb(int main, int extra, int completionist)
        => main > 0 || extra > 0 || completionist > 0;

    public static string RefreshedLine(string name, int serverId, bool summary, bool hltb)
        => $"[Containers] details refreshed for {name} ({serverId}): summary={(summary ? "yes" : "no")} hltb={(hltb ? "yes" : "no")}";

    /// <summary>The value is there and is not the store's empty placeholder.</summary>
    public static bool HasValue(string? value)
        => !string.IsNullOrWhiteSpace(value) && !string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);
}
