using SybeTix.Controls;
using SybeTix.Navigation;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Services;

/// <summary>
/// Answers a failed Xbox download gets from its tile: retry it through a
/// launch overlay that installs it, open it in the Xbox app, or remove it.
/// </summary>
public static class GameFailedInstall
{
    public static void RetryFromTile(OwnedLibraryEntry entry, System.Windows.Media.ImageSource? art)
    {
        var overlay = new GameLaunchOverlay(entry, art);
        // Coming from the library's tile it's already decided: install now, the click is its confirmation.
        overlay.InstallWhenShown();
        MainWindow.Instance.ShowOverlay(overlay, false);
        NavigationManager.Instance.PushOverlay(overlay);
    }

    public static void OpenInXboxApp(string title, string productId)
    {
        Logger.Instance.Log($"[XboxInstall] '{title}' open in the Xbox app (asked from the failed tile)");
        // Not awaited: the handoff continues on its own and the tile doesn't wait for it.
        XboxInstallLauncher.HandoffAsync(productId);
    }

    public static void Remove(string title, string pfn, string productId) =>
        DownloadFlow.Remove(title, pfn, productId, XboxInstallProgressService.DismissFailed, s => Logger.Instance.Log(s));
}
