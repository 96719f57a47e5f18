using Microsoft.Win32;

namespace BRITEZA.PlatformControl.Processor;

/// <summary>
/// The machine's identity as the firmware reports it (SMBIOS, as Windows copies it to
/// HKLM\HARDWARE\DESCRIPTION\System\BIOS). Empty strings where a field is missing.
/// </summary>
public static class SystemHardwareInfo
{
    private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

    /// <summary>Board manufacturer.</summary>
    public static string Manufacturer { get; } = Read("BaseBoardManufacturer");
    /// <summary>Board product name.</summary>
    public static string ProductName { get; } = Read("BaseBoardProduct");
    public static string SystemManufacturer { get; } = Read("SystemManufacturer");
    public static string SystemModel { get; } = Read("SystemProductName");

    private static string Read(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(BiosKey);
            return (key?.GetValue(name) as string)?.Trim() ?? "";
        }
        catch { return ""; }
    }
}
