namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// Decides whether a Steam install may run at all, and whether it takes the headless branch (after
/// shutting the client down) or hands the install to the client through its protocol handler — and
/// names the reason either way.
/// </summary>
public static class SteamInstallDecision
{
    /// <summary>The update window does not block; the headless branch applies.</summary>
    public const string ReasonPredicted = "predicted";
    /// <summary>The update window blocks the headless branch.</summary>
    public const string ReasonWindowBlocked = "window-blocked";
    /// <summary>A game is running.</summary>
    public const string ReasonGameRunning = "game-running";
    /// <summary>A library already has a download in flight.</summary>
    public const string ReasonDownloadInFlight = "download-in-flight";
    /// <summary>
    /// The account the client is logged into is not known to be the linked one.
    /// </summary>
    public const string ReasonAccountMismatch = "account-mismatch";
    /// <summary>Shutdown was required and did not finish in time.</summary>
    public const string ReasonShutdownTimeout = "shutdown-timeout";
    /// <summary>
    /// ObdaVel itself runs as a child of the Steam client (Steam Input / Big Picture launch).
    /// </summary>
    public const string ReasonUnderSteam = "obdavel-under-steam";

    /// <summary>
    /// Why a download cannot run here at all (null = it can).
    /// </summary>
    public static string? RefusalReason(
        bool ownedByLinkedAccount, bool installedSomewhere, bool titleIsNotAGame)
    {
        // The order sets which reason is reported when several apply; ownership is checked first.
        if (!ownedByLinkedAccount)
        {
            return "not owned by the linked account";
        }
        if (installedSomewhere)
        {
            return "already installed in a registered library";
        }
        if (titleIsNotAGame)
        {
            return "not a game (redistributable)";
        }
        return null;
    }

    /// <summary>
    /// The protocol-branch reasons that are known without a shutdown, in the order
    /// <see cref="Decide"/> checks them. Null means none applies and the update window decides.
    /// </summary>
    public static string? ProtocolReasonBeforeShutdown(
        bool gameRunning, bool downloadInFlight, bool? accountMatch, bool underSteam = false)
    {
        if (underSteam)
        {
            return ReasonUnderSteam;
        }
        if (gameRunning)
        {
            return ReasonGameRunning;
        }
        if (downloadInFlight)
        {
            return ReasonDownloadInFlight;
        }
        // Null, meaning unknown, is treated like a mismatch; only a confirmed match passes.
        if (accountMatch != true)
        {
            return ReasonAccountMismatch;
        }
        return null;
    }

    /// <summary>
    /// Routes an install and names why.
    /// </summary>
    public static (SteamInstallBranch Branch, string Reason) Decide(
        bool gameRunning, bool downloadInFlight, bool? accountMatch, bool windowBlocks,
        bool underSteam = false)
    {
        // Any early reason wins outright, so the update window is consulted only when none
        // applies.
        string? early = ProtocolReasonBeforeShutdown(gameRunning, downloadInFlight, accountMatch, underSteam);
        if (early is not null)
        {
            return (SteamInstallBranch.Protocol, early);
        }
        if (!windowBlocks)
        {
            return (SteamInstallBranch.Headless, ReasonPredicted);
        }
        return (SteamInstallBranch.Protocol, ReasonWindowBlocked);
    }

    /// <summary>
    /// Whether this process is a child of the Steam client — the parent-name fact, or a launch stamp.
    /// </summary>
    public static bool RunningUnderSteam(string? parentProcessName, string? steamAppId, string? steamGameId)
    {
        // Both spellings are accepted: the process name may come with or without the .exe suffix.
        if (string.Equals(parentProcessName, "steam", StringComparison.OrdinalIgnoreCase)
            || string.Equals(parentProcessName, "steam.exe", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Either launch variable being set counts, even when the parent name is unknown.
        if (!string.IsNullOrWhiteSpace(steamAppId) || !string.IsNullOrWhiteSpace(steamGameId))
        {
            return true;
        }
        return false;
    }
}
