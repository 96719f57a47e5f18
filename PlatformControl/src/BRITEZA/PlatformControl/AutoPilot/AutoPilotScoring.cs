using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace BRITEZA.PlatformControl.AutoPilot;

public static class AutoPilotScoring
{
    /// <summary>The APU family a smart profile's numbers were measured on; profiles report per class.</summary>
    public enum DeviceClass
    {
        Unknown,
        Z1,
        Z1Extreme,
        Z2,
        Z2Extreme,
        Radeon780M,
        LunarLake,
    }
}

/// <summary>How well a profile ran on a device class, as the server grades it.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PerfBand
{
    Poor,
    Playable,
    Good,
    Excellent,
}

/// <summary>One device class's measured row of a smart profile.</summary>
public class ProfilePerformance
{
    [JsonPropertyName("fps_p50")]
    public float AvgFps { get; set; }

    [JsonPropertyName("fps1percentlow_p50")]
    public float Fps1PercentLow { get; set; }

    [JsonPropertyName("band")]
    public PerfBand? PerfBand { get; set; }
}

/// <summary>This machine's device class, from the processor's name.</summary>
public static class DeviceClassResolver
{
    private static readonly Lazy<AutoPilotScoring.DeviceClass> _current = new(() => FromProcessorName(ReadProcessorName()));

    public static AutoPilotScoring.DeviceClass Current => _current.Value;

    /// <summary>The class's key in a profile's performance rows; null for Unknown.</summary>
    public static string? Key(AutoPilotScoring.DeviceClass deviceClass)
        => deviceClass == AutoPilotScoring.DeviceClass.Unknown ? null : deviceClass.ToString().ToLowerInvariant();

    /// <summary>Most specific name first: "Z1 Extreme" also contains "Z1".</summary>
    public static AutoPilotScoring.DeviceClass FromProcessorName(string? name)
    {
        string n = name ?? "";
        bool Has(string s) => n.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Has("Z2 Extreme")) return AutoPilotScoring.DeviceClass.Z2Extreme;
        if (Has("Z1 Extreme")) return AutoPilotScoring.DeviceClass.Z1Extreme;
        if (Has(" Z2")) return AutoPilotScoring.DeviceClass.Z2;
        if (Has(" Z1")) return AutoPilotScoring.DeviceClass.Z1;
        if (Has("7840U") || Has("8840U") || Has("7840HS") || Has("8840HS")) return AutoPilotScoring.DeviceClass.Radeon780M;
        if (System.Text.RegularExpressions.Regex.IsMatch(n, @"Ultra \d 2\d\dV\b")) return AutoPilotScoring.DeviceClass.LunarLake;
        return AutoPilotScoring.DeviceClass.Unknown;
    }

    private static string? ReadProcessorName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return key?.GetValue("ProcessorNameString") as string;
        }
        catch { return null; }
    }
}
