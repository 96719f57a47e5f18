using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Services.Downloads;

/// <summary>
/// Registers the built-in Xbox and Steam download controls when the module loads.
/// </summary>
static class StoreDownloadsRegistration
{
    /// <summary>
    /// Runs once when the assembly loads, before any of its code runs. For(Xbox) and For(Steam)
    /// therefore find these modules without a startup call. A later Register for the same provider
    /// replaces them.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterBuiltIn()
    {
        StoreDownloads.Register(new XboxDownloads());
        StoreDownloads.Register(new SteamDownloads());
    }
}

sealed class XboxDownloads : IStoreDownloads
{
    public StoreProvider Provider => StoreProvider.Xbox;
    public DownloadProfile Profile => StoreDownloads.Xbox;

    /// <summary>
    /// An Xbox row may be keyed by store product id or by provider game id. The product id is tried
    /// first.
    /// </summary>
    public DownloadQueueRow? LiveRowFor(OwnedGame owned)
        => DownloadQueueService.LiveRowFor("Xbox", owned.StoreProductId)
           ?? DownloadQueueService.LiveRowFor("Xbox", owned.ProviderGameId);

    public bool IsHeldForFlush(OwnedGame owned)
        => DownloadQueueService.IsHeldForFlush("Xbox", owned.StoreProductId, owned.ProviderGameId);

    public bool HasCompletedRow(OwnedGame owned)
        => DownloadQueueService.HasCompletedRow("Xbox", owned.StoreProductId, owned.ProviderGameId);

    public DownloadView? ViewFor(DownloadTarget target)
    {
        // No tracked progress for the target gives no view at all, rather than an empty one.
        var item = XboxInstallProgressService.For(target.Key, target.ProductId);
        return item is null
            ? null
            : new DownloadView(item.LabelKey, item.Percent, item.ShowsPercent, item.HasBar,
                item.State == XboxInstallState.Failed);
    }

    public bool QueueIsActive(DownloadTarget target) => XboxInstallProgressService.QueueIsActive(target.Key, target.ProductId);
    public bool CanCancel(DownloadTarget target) => GameCancelDownload.CanCancel(target.Key, target.ProductId);
    public bool IsFailed(DownloadTarget target) => XboxInstallProgressService.IsFailed(target.Key, target.ProductId);

    public DownloadControlResult Pause(DownloadQueueRow row)
        => XboxInstallProgressService.Pause(PfnOf(row), row.Title, row.ProviderGameId);

    public DownloadControlResult Resume(DownloadQueueRow row)
        => XboxInstallProgressService.Resume(PfnOf(row), row.Title, row.ProviderGameId);

    public bool ConfirmCancel(DownloadQueueRow row, object? anchor)
    {
        var pfn = PfnOf(row);
        // Reached only when both progress lookups and row.ProviderGameId give null.
        if (pfn is null)
            return false;
        // The anchor is passed on only if it is an INavigationZone. Anything else parents the
        // dialog to null.
        GameCancelDownload.Confirm(pfn, row.Title, CancelFrom.Tile,
            anchor as SybeTix.Interface.INavigationZone, row.ProviderGameId);
        // True means the confirmation was shown, not that the download was cancelled.
        return true;
    }

    public void OpenInStore(DownloadQueueRow row)
        => GameFailedInstall.OpenInXboxApp(row.Title, row.ProviderGameId);

    public Task<bool> UninstallAsync(string key, string title)
        => XboxPackageWatcher.UninstallAsync(key, title);

    /// <summary>
    /// A package counts as busy while its install progress is tracked or while the watcher is still
    /// working on it.
    /// </summary>
    public bool HasOperation(string key)
        => XboxInstallProgressService.ForPackage(key) is not null || XboxPackageWatcher.IsBusy(key);

    /// <summary>
    /// Xbox keeps no uninstall refusal, so callers always get null.
    /// </summary>
    public string? LastUninstallRefusal(string key) => null;

    /// <summary>
    /// Order: progress found by product, then progress found by package, then the row's own id as
    /// the family name.
    /// </summary>
    static string? PfnOf(DownloadQueueRow row)
        => XboxInstallProgressService.ForProduct(row.ProviderGameId)?.PackageFamilyName
           ?? XboxInstallProgressService.ForPackage(row.ProviderGameId)?.PackageFamilyName
           ?? row.ProviderGameId;
}

sealed class SteamDownloads : IStoreDownloads
{
    public StoreProvider Provider => StoreProvider.Steam;
    public DownloadProfile Profile => StoreDownloads.Steam;

    public DownloadQueueRow? LiveRowFor(OwnedGame owned)
        => DownloadQueueService.LiveRowFor("Steam", owned.ProviderGameId);

    public bool IsHeldForFlush(OwnedGame owned)
        => DownloadQueueService.IsHeldForFlush("Steam", owned.ProviderGameId);

    public bool HasCompletedRow(OwnedGame owned)
        => DownloadQueueService.HasCompletedRow("Steam", owned.ProviderGameId);

    // Steam announces no download progress.
    public DownloadView? ViewFor(DownloadTarget target) => null;

    public bool QueueIsActive(DownloadTarget target) => false;
    public bool CanCancel(DownloadTarget target) => false;
    public bool IsFailed(DownloadTarget target) => false;

    // Steam's profile announces neither queue control nor cancellation.
    public DownloadControlResult Pause(DownloadQueueRow row) => DownloadControlResult.Failed;
    public DownloadControlResult Resume(DownloadQueueRow row) => DownloadControlResult.Failed;
    public bool ConfirmCancel(DownloadQueueRow row, object? anchor) => false;

    /// <summary>
    /// Opens Steam's general downloads page through the protocol, whatever the row.
    /// </summary>
    public void OpenInStore(DownloadQueueRow row)
        => ProtocolHandoff.LaunchAsync("[Downloads]", "steam downloads", ["steam://open/downloads"], true);

    public Task<bool> UninstallAsync(string key, string title)
        => SteamUninstallLauncher.UninstallAsync(key, title);

    /// <summary>
    /// For Steam, a live queue row is the only sign of an operation in progress.
    /// </summary>
    public bool HasOperation(string key)
        => DownloadQueueService.LiveRowFor("Steam", key) is not null;

    /// <summary>
    /// Unlike Xbox, Steam's launcher may remember why an uninstall was refused.
    /// </summary>
    public string? LastUninstallRefusal(string key) => SteamUninstallLauncher.LastRefusalFor(key);
}
