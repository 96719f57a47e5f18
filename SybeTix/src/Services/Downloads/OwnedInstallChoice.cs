using SybeTix.Services.StoreAccounts;

namespace SybeTix.Services.Downloads;

/// <summary>The installer an owned title's Install on its game page goes to.</summary>
public enum OwnedInstaller
{
    /// <summary><c>SteamInstallLauncher</c>: a headless appmanifest, or Steam's protocol where it falls back.</summary>
    Steam,
    /// <summary><c>XboxInstallLauncher</c>: Windows' own install, or the Xbox app where it falls back.</summary>
    Xbox,
    /// <summary>The store's registered <c>IStoreInstall</c> (Epic, into EpicDownloadEngine).</summary>
    Store,
    /// <summary>No installer here: the store's client is handed the install by protocol.</summary>
    Handoff,
}

/// <summary>
/// The game page's install flow: each store's own installer first; the protocol handoff only
/// where there is none.
/// </summary>
public static class OwnedInstallChoice
{
    /// <param name="storeInstalls">Whether <c>StoreDownloads</c> holds an <c>IStoreInstall</c> for the store.</param>
    public static OwnedInstaller For(StoreProvider provider, bool storeInstalls) => provider switch
    {
        StoreProvider.Steam => OwnedInstaller.Steam,
        StoreProvider.Xbox => OwnedInstaller.Xbox,
        _ => storeInstalls ? OwnedInstaller.Store : OwnedInstaller.Handoff,
    };

    /// <summary>The client links a <see cref="OwnedInstaller.Handoff"/> tries; none for a store with no client.</summary>
    public static string[] HandoffLinks(StoreProvider provider, string id) => provider switch
    {
        StoreProvider.Epic => [$"com.epicgames.launcher://apps/{System.Uri.EscapeDataString(id)}?action=install"],
        _ => [],
    };
}
