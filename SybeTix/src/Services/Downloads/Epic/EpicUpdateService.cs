using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Epic;
using SybeTix.Util;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The production hookup: the stored Epic account, the installed games and the logger.
/// </summary>
public static class EpicUpdateService
{
    private const string Tag = "[EpicUpdates]";

    private const string LauncherManifests = @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests";

    private static EpicAccountProvider? Account =>
        StoreAccountManager.Get(StoreProvider.Epic) as EpicAccountProvider;

    /// <summary>
    /// Called once at startup. Without a stored Epic link there is no login to ask
    /// with, so no check and no request.
    /// </summary>
    public static async Task CheckAtStartupAsync(CancellationToken ct)
    {
        // A failure here is logged by type and never reaches the caller.
        try
        {
            // The provider is read once, so the request lambda below uses the same account that
            // passed the link check.
            var account = Account;
            if (account is null || !account.HasStoredLink)
            {
                Logger.Instance.Log($"{Tag} startup: Epic is not linked; no update check");
                return;
            }
            // For copies this program made, a missing namespace, catalog id or build becomes "".
            // ByLauncher is false for all of them.
            var installed = EpicInstalledGames.Find(GameScanner.ReadyDriveRoots())
                .Select(i => new EpicInstalledBuild(i.Record.AppName, i.Record.Namespace ?? "",
                    i.Record.CatalogItemId ?? "", i.Record.BuildVersion ?? "", false));
            // The Epic launcher's own installs, read from its manifest folder. An
            // unreadable file is skipped and counted.
            var fromLauncher = EpicUpdateRules.ReadLauncherInstalls(
                LauncherManifests, out var launcherUnreadable);
            if (launcherUnreadable > 0)
                Logger.Instance.Log($"{Tag} startup: {launcherUnreadable} Epic launcher install file(s) unreadable; skipped");
            // The request runs only if CheckAllAsync finds a candidate. An
            // OperationCanceledException from AssetListAsync is treated there as a failed read: it
            // is logged, the store is left unchanged and null is returned.
            await EpicUpdateCheck.CheckAllAsync(EpicUpdateRules.Merge(installed, fromLauncher),
                    () => account.AssetListAsync(ct),
                    EpicUpdateStore.Instance, line => Logger.Instance.Log(line))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, never its message.
            Logger.Instance.LogError($"{Tag} startup check failed (non-fatal): {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// The installed build of a game: read from its own install record for a copy this
    /// program made, from the Epic launcher's manifests otherwise. Null for an empty or
    /// excluded app name.
    /// </summary>
    public static EpicInstalledBuild? InstalledBuildOf(string appName, string installFolder, bool obdaVelCopy)
    {
        if (string.IsNullOrEmpty(appName) || EpicUpdateRules.IsExcluded(appName)) return null;
        if (obdaVelCopy)
            return string.IsNullOrEmpty(installFolder) ? null : EpicUpdateRules.FromRecord(installFolder);
        // The unreadable count is not used on this path. The match is the first one, by exact
        // ordinal app name.
        int unreadable;
        return EpicUpdateRules.ReadLauncherInstalls(LauncherManifests, out unreadable)
            .FirstOrDefault(b => string.Equals(b.AppName, appName, StringComparison.Ordinal));
    }

    /// <summary>
    /// Checks one game against its live build location, one request. Null when Epic is
    /// not linked or no update is known.
    /// </summary>
    public static async Task<EpicUpdateInfo?> CheckOneAsync(EpicInstalledBuild installed, CancellationToken ct)
    {
        var account = Account;
        if (account is null || !account.HasStoredLink)
        {
            Logger.Instance.Log($"{Tag} {installed.AppName}: Epic is not linked; no update check");
            return null;
        }
        // Unlike the startup check, nothing is caught here. A cancel of ct and any exception
        // outside the call failures reach the caller.
        var status = await EpicUpdateCheck.CheckOneAsync(installed,
            () => account.LiveLocationAsync(installed.Namespace, installed.CatalogItemId, installed.AppName, ct),
            EpicUpdateStore.Instance, line => Logger.Instance.Log(line), ct).ConfigureAwait(false);
        return status;
    }
}
