using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts.Steam
{
    /// <summary>
    /// How an uninstall ended, for whatever arranged it: an explicit menu
    /// action or a cancelled install being backed out.
    /// </summary>
    public readonly record struct SteamUninstallOutcome(
        SteamUninstallBranch Branch,
        string? Reason,
        bool Cancelled = false);
}
