using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ObdaVel.Notifications;
using SybeTix.Controls;
using SybeTix.Data;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Processes;
using SybeTix.Services.Containers;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.Downloads;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Services.Steam;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>Where an uninstall was asked from: the anchor to return to and the removal callback.</summary>
public sealed record UninstallHost(INavigationZone Anchor, System.Action<Task<bool>> OnStarted);

/// <summary>
/// Provider-agnostic game uninstall host.
/// </summary>
/// <remarks>
/// Store-agnostic at its front door, because removing the package belongs to whichever
/// store the game is from. The running-game guard and the capability check are decided
/// in <see cref="UninstallFlow"/>.
/// </remarks>
public static class GameUninstall
{
    /// <summary>Store to remover.</summary>
    private static readonly Dictionary<StoreProvider, System.Func<string, string, Task<bool>>> Removers = new Dictionary<StoreProvider, System.Func<string, string, Task<bool>>>
    {
        [StoreProvider.Xbox] = XboxPackageWatcher.UninstallAsync,
        [StoreProvider.Steam] = SteamUninstallLauncher.UninstallAsync,
        [StoreProvider.Epic] = EpicDownloads.Instance.UninstallAsync
    };

    /// <summary>
    /// The store and key a removal goes to: Xbox and Steam by <see cref="StoreKeyRule"/>, an Epic copy
    /// ObdaVel installed by its app name (only those are removed here).
    /// </summary>
    private static bool TryGetKey(Game game, out StoreProvider provider, out string key)
    {
        if (EpicLaunchRule.IsObdaVelCopy(game.LibrarySource, game.InstalledBy) && !string.IsNullOrEmpty(game.gameId))
        {
            provider = StoreProvider.Epic;
            key = game.gameId;
            return true;
        }
        return StoreKeyRule.TryGetKey(game.LibrarySource, game.PackageFamilyId, game.gameId, out provider, out key);
    }

    /// <summary>
    /// Whether this row may offer uninstalling at all, before a context menu prints it.
    /// </summary>
    public static bool CanUninstall(Game game)
    {
        if (game == null || game.IsSkeleton || game.IsProvisional || game.dbId <= 0)
        {
            return false;
        }
        if (!TryGetKey(game, out StoreProvider provider, out string key))
        {
            return false;
        }
        if (!Removers.ContainsKey(provider))
        {
            return false;
        }
        // An unknown install state (null from the database) counts as installed. Only an explicit
        // false hides the entry, and only when the SD card is reachable.
        bool installed = game.IsSDCardAvailable && DatabaseHelper.IsGameInstalled(game.dbId) != false;
        bool publisherListed = provider switch
        {
            StoreProvider.Xbox => XboxGameRule.DenyReason(key, game.gameId ?? String.Empty) == null,
            StoreProvider.Steam => !SteamCatalogRules.IsNotAGame(game.DisplayTitle),
            _ => true
        };
        StoreProvider source = provider;
        IStoreAccountProvider accountSource = StoreAccountManager.Get(source);
        // A store with no account provider gets default capabilities, and UninstallFlow then
        // decides whether that still allows the entry.
        StoreCapabilities capabilities = StoreDownloads.Effective(provider, accountSource?.Capabilities ?? default);
        // A whId of 0 or less never counts as running, even if the monitor's current id happens to
        // be 0.
        bool runningNow = game.whId > 0
            && GameMonitor.Instance.MonitoringStarted()
            && GameMonitor.Instance.CurrentGameWhId == game.whId;
        // A removal that is already in progress suppresses the offer. Xbox checks both its install
        // progress and the package watcher; Steam checks the download queue, Epic its own queue and removals.
        bool removalBusy = provider == StoreProvider.Xbox
            ? XboxInstallProgressService.ForPackage(key) != null || XboxPackageWatcher.IsBusy(key)
            : provider == StoreProvider.Steam
                ? DownloadQueueService.LiveRowFor("Steam", key) != null
                : provider == StoreProvider.Epic && EpicDownloads.Instance.HasOperation(key);
        return UninstallFlow.ShowUninstall(installed, publisherListed, capabilities, runningNow, removalBusy);
    }

    /// <summary>
    /// The two-choice prompt over a library row, then the removal.
    /// </summary>
    /// <remarks>
    /// <paramref name="onStarted"/> is handed the removal task for refusal feedback;
    /// <c>null</c> reports failure itself. The overlays hide back to the anchor once
    /// the removal is confirmed.
    ///
    /// Uninstalling a game inside a synthetic container targets the container, not the
    /// inner game. The target game is resolved from the inner's persisted
    /// <c>ParentGameId</c>, and the prompt names the container: removing it removes
    /// every game grouped inside.
    /// </remarks>
    public static void Confirm(Game game, UninstallFrom from, INavigationZone anchor, System.Action<Task<bool>> onStarted = null)
    {
        // Synthetic container detection: an inner game is uninstalled through its parent.
        string parentDisplayName = null;
        // When an inner game has a parent id, the whole flow below (store key, remover, save
        // warning) runs on the parent. If the parent row is gone, the inner game itself is
        // targeted.
        if (game.ParentGameId is int parentDbId)
        {
            Game parent = DatabaseHelper.GetGameByDbId(parentDbId);
            if (parent != null)
            {
                parentDisplayName = GameContainerService.ParentDisplayNameFor(game) ?? parent.DisplayTitle;
                Logger.Instance.Log($"[Uninstall] '{game.DisplayTitle}' lives in '{parent.DisplayTitle}' (dbId:{parent.dbId}); the container is the target");
                game = parent;
            }
        }
        else if (GameContainerService.IsParent("xbox", game.gameId)
            && DatabaseHelper.GetContainerParentsWithVisibleChildren().Contains(game.dbId))
        {
            parentDisplayName = GameContainerService.DisplayNameOfContainer(game.gameId) ?? game.DisplayTitle;
        }
        if (!TryGetKey(game, out StoreProvider provider, out string key)
            || !Removers.TryGetValue(provider, out System.Func<string, string, Task<bool>> remove))
        {
            // A game that maps to no key or to no registered remover closes without a prompt.
            return;
        }
        // Whether to warn about saves follows the owned game's cloud-save support.
        OwnedGame info = StoreGameLookup.FindOwnedGame(game);
        // Whether to warn about saves is decided once here and used both for the message text and
        // for the removal itself.
        bool warnSaves = XboxPackageOperations.ShouldWarnAboutSaves(info?.SupportsCloudSaves);
        string title = parentDisplayName ?? game.DisplayTitle;
        ObservableCollection<ComboOption> items = new ObservableCollection<ComboOption>
        {
            new ComboOption(){Id = "confirm", Texto = LocalizationManager.GetString("context_menu_uninstall") ?? "Uninstall"},
            new ComboOption(){Id = "cancel", Texto = LocalizationManager.GetString("cancel") ?? "Cancel"}
        };
        string message = LocalizationManager.GetString(warnSaves ? "uninstall_confirm_body_saves" : "uninstall_confirm_body");
        if (parentDisplayName != null)
        {
            string parentNotice = String.Format(LocalizationManager.GetString("Containers_UninstallParentConfirm"), parentDisplayName);
            // The container notice replaces the plain body, and the save warning is appended only
            // when it applies.
            message = warnSaves ? parentNotice + "\n\n" + message : parentNotice;
        }
        MessageBoxOverlay prompt = new MessageBoxOverlay(
            items,
            items[1],
            String.Format(LocalizationManager.GetString("uninstall_confirm_title"), title),
            message);
        prompt.OnSelected = (object item) =>
        {
            // Any selection other than the confirm option simply leaves the overlay to its own
            // handling.
            if (item is not ComboBoxItemX option || option.id != "confirm")
            {
                return;
            }
            Task<bool> removal = UninstallFlow.OnConfirmed(title, key, from, warnSaves, remove,
                line =>
                {
                    Logger.Instance.Log(line);
                });
            // Overlays are hidden only after the removal task has been created, so the task exists
            // whether or not a caller takes it.
            MainWindow.Instance.HideOverlaysToAnchor(anchor);
            if (onStarted != null)
            {
                onStarted(removal);
            }
            else
            {
                ReportFailure(removal, provider, key, title);
            }
        };
        MainWindow.Instance.ShowOverlay(prompt, false);
        // The overlay is shown and then pushed to navigation, so input focus moves onto the
        // prompt.
        NavigationManager.Instance.PushOverlay(prompt);
    }

    /// <summary>
    /// Feedback when no caller took the removal task: a store refusal says its own
    /// words, any other failure gets a plain one.
    /// </summary>
    private static async void ReportFailure(Task<bool> removal, StoreProvider provider, string key, string title)
    {
        bool stayed;
        try
        {
            stayed = await removal;
        }
        catch (System.Exception exc)
        {
            Logger.Instance.LogError($"[Uninstall] '{title}' threw: {exc.GetType().Name}: {exc.Message}");
            stayed = false;
        }
        // A result of true means the removal went ahead, so no toast is shown.
        if (stayed)
        {
            return;
        }
        string refusal = provider == StoreProvider.Steam ? SteamUninstallLauncher.LastRefusalFor(key)
            : provider == StoreProvider.Epic ? EpicDownloads.Instance.LastUninstallRefusal(key) : null;
        string body = LocalizationManager.GetString(refusal ?? "uninstall_failed_body") ?? "The game could not be removed";
        ToastManager.Show(
            LocalizationManager.GetString("uninstall_failed_title") ?? "Could not remove the game",
            body, null, 3500);
    }
}
