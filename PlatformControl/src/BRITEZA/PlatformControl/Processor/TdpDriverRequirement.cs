using Microsoft.Win32;

namespace BRITEZA.PlatformControl.Processor;

public enum PawnIoState
{
    /// <summary>PawnIO is absent and this machine's TDP path does not need it.</summary>
    NotPresent,
    /// <summary>TDP writes need PawnIO and it is not installed.</summary>
    Required,
    /// <summary>PawnIO is installed.</summary>
    Installed,
}

/// <summary>
/// Whether TDP control on this machine goes through the PawnIO driver, and whether that driver is
/// there. Machines with a firmware TDP interface (Lenovo's WMI) do not need it; every other one
/// writes the processor's power limits directly, which takes PawnIO. Presence follows PawnIO's
/// uninstall entry.
/// </summary>
public static class TdpDriverRequirement
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO";

    private static readonly Lazy<bool> _requires = new Lazy<bool>(() => !LenovoWmiTdpProvider.HasFirmwareInterface());

    public static bool RequiresPawnIO => _requires.Value;

    /// <summary>The last assessment (Refresh).</summary>
    public static PawnIoState State { get; private set; } = PawnIoState.NotPresent;

    /// <summary>Machine-readable reason of the last assessment; null before the first.</summary>
    public static string? Reason { get; private set; }

    public static PawnIoState Refresh()
    {
        bool installed;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(UninstallKey);
            installed = key != null;
        }
        catch (Exception e)
        {
            installed = false;
            Reason = "uninstall_key_unreadable:" + e.GetType().Name;
            State = RequiresPawnIO ? PawnIoState.Required : PawnIoState.NotPresent;
            return State;
        }

        if (installed) { State = PawnIoState.Installed; Reason = "pawnio_installed"; }
        else if (RequiresPawnIO) { State = PawnIoState.Required; Reason = "pawnio_missing"; }
        else { State = PawnIoState.NotPresent; Reason = "firmware_tdp_interface"; }
        return State;
    }
}
