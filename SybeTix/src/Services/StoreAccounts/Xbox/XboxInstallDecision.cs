/*
 * Turns an entitlement preflight and the outcome of starting an install into an InstallDecision
 * that carries a route and a readable reason. Decide maps the preflight alone. Its overload may
 * upgrade an inconclusive preflight to an optimistic headless install. AfterStart classifies the
 * start attempt, and AfterOptimisticStart re-tags that classification when the install began
 * optimistically.
 */
namespace SybeTix.Services.StoreAccounts.Xbox;

public readonly record struct InstallDecision(InstallRoute Route, string Reason,
                                              bool Optimistic = false, bool ExplainOnScreen = false);

public static class XboxInstallDecision
{
    /// <summary>
    /// Any value not matched above, such as Unknown or Failed, falls back to a handoff.
    /// </summary>
    public static InstallDecision Decide(PreflightResult preflight) => preflight switch
    {
        PreflightResult.Entitled => new(InstallRoute.Headless, "entitled"),
        PreflightResult.NotEntitled => new(InstallRoute.Handoff, "not entitled to this product"),
        PreflightResult.NoProductId => new(InstallRoute.Handoff, "no store product id"),
        _ => new(InstallRoute.Handoff, "entitlement check unavailable"),
    };

    public static InstallDecision Decide(PreflightResult preflight, bool inCatalog, bool gamePassVouches)
    {
        var decision = Decide(preflight);

        var unknown = preflight is PreflightResult.Unknown or PreflightResult.Failed;
        // A definite preflight answer is kept even for catalog titles, so NotEntitled stays a
        // handoff whatever gamePassVouches says.
        if (!inCatalog || !unknown)
            return decision;

        return gamePassVouches
            ? new InstallDecision(InstallRoute.Headless, "optimistic", Optimistic: true)
            : decision with { ExplainOnScreen = true };
    }

    public static InstallDecision AfterOptimisticStart(InstallDecision afterStart)
    {
        // A failed optimistic start becomes Offered and is explained on screen, keeping the
        // failure reason; a successful start only gains the Optimistic flag.
        return afterStart.Route == InstallRoute.Handoff
            ? new InstallDecision(InstallRoute.Offered, afterStart.Reason, Optimistic: true, ExplainOnScreen: true)
            : afterStart with { Optimistic = true };
    }

    /// <summary>
    /// The checks run in order, so a throw outranks an error code. For example, errorCode 5 with
    /// detail "x" gives "item error 0x00000005 (x)".
    /// </summary>
    public static InstallDecision AfterStart(bool threw, int errorCode, bool failedState, string? detail = null)
    {
        if (threw)
            return new(InstallRoute.Handoff, "start threw" + Suffix(detail));
        if (errorCode != 0)
            return new(InstallRoute.Handoff, $"item error 0x{errorCode:X8}" + Suffix(detail));
        if (failedState)
            return new(InstallRoute.Handoff, "item state failed" + Suffix(detail));
        return new(InstallRoute.Headless, "installing");
    }

    /// <summary>Whether a new click may start an install.</summary>
    public enum InstallAvailability { Available, AlreadyInstalling }

    public static InstallAvailability Availability(bool holdsLiveItem, bool checkpointInFlight)
        => holdsLiveItem || checkpointInFlight ? InstallAvailability.AlreadyInstalling
                                               : InstallAvailability.Available;

    private static string Suffix(string? detail) => string.IsNullOrWhiteSpace(detail) ? string.Empty : $" ({detail})";
}
