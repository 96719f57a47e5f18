using System.Threading;
using System.Threading.Tasks;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.Downloads;

/// <summary>
/// One store's download controls, registered in <see cref="StoreDownloads"/> and driven by the
/// downloads page (DownloadCommands).
/// </summary>
public interface IStoreDownloads
{
    StoreProvider Provider { get; }

    DownloadProfile Profile { get; }

    /// <summary>Whether this store's download of the target ended failed (a download tile's menu).</summary>
    bool IsFailed(DownloadTarget target);

    /// <summary>Whether ObdaVel holds the target's download and can cancel it.</summary>
    bool CanCancel(DownloadTarget target);

    DownloadControlResult Pause(DownloadQueueRow row);

    DownloadControlResult Resume(DownloadQueueRow row);

    /// <summary>True when the cancel confirmation was shown, not that the download was cancelled.</summary>
    bool ConfirmCancel(DownloadQueueRow row, object? anchor);

    void OpenInStore(DownloadQueueRow row);
}

/// <summary>A store that installs an owned game itself, asking the host for the target drive.</summary>
public interface IStoreInstall
{
    Task InstallAsync(OwnedGame owned, IInstallHost host, CancellationToken ct);
}

/// <summary>A store that can say how much room an owned game's install takes; null when unknown.</summary>
public interface IStoreInstallSize
{
    Task<long?> InstallSizeAsync(OwnedGame owned, CancellationToken ct);
}
