namespace BRITEZA.PlatformControl.Processor;

public enum PowerLimitRestoreOutcome
{
    Restored,
    Skipped,
    Unsupported,
    Failed,
}

public sealed class PowerLimitRestoreResult
{
    public PowerLimitRestoreOutcome Outcome { get; init; }
    public string? Reason { get; init; }
    /// <summary>The package power-limit register before the restore, when it could be read.</summary>
    public ulong? Before { get; init; }
    /// <summary>The value written, when one was.</summary>
    public ulong? Written { get; init; }
}

/// <summary>
/// Hands the package power limits back to the firmware's own values. The register access goes
/// through the PawnIO driver's MSR module, which this build does not carry: without PawnIO the
/// restore is skipped, with it the restore reports Unsupported and writes nothing (a stand-in for
/// the driver side; see README).
/// </summary>
public static class PowerLimitRestore
{
    public static PowerLimitRestoreResult RestoreFirmwareLimits(string reason)
    {
        if (TdpDriverRequirement.Refresh() != PawnIoState.Installed)
            return new PowerLimitRestoreResult { Outcome = PowerLimitRestoreOutcome.Skipped, Reason = "pawnio_not_installed" };
        return new PowerLimitRestoreResult { Outcome = PowerLimitRestoreOutcome.Unsupported, Reason = "msr_module_unavailable" };
    }
}
