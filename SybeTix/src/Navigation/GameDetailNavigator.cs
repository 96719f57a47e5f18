using SybeTix.Controls;
using SybeTix.Models;
using SybeTix.Data;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Navigation;

/// <summary>
/// Single shared push into the game detail view (title long-press).
/// </summary>
public static class GameDetailNavigator
{
    // `sourceTile` carries the tile's art through to the detail view's shared-element morph (the tile dives INTO
    // the art). Optional — chips/shortcuts that have no tile in hand just crossfade in (no source, no morph).
    public static void Open(Game game, GameTile? sourceTile = null)
    {
        // Skeleton placeholders have no detail view to open, so they are ignored along with null.
        if (game == null || game.IsSkeleton) return;

        // A library game that is no longer installed (uninstalled outside ObdaVel, possibly with a different
        // launcher) resolves by identity to the Owned copy. Opening the detail view for the stale Game would
        // show a ghost badge, a Play button and running-game controls for it, so we hand Play/Details a
        // not-installed identity instead; LaunchAsync then routes through the install flow.
        if (!game.IsProvisional && game.dbId > 0 && DatabaseHelper.IsGameInstalled(game.dbId) == false)
        {
            // Only persisted, non-provisional games reach this branch. A null install answer from
            // the database does not count as uninstalled.
            OpenUninstalled(game, sourceTile);
            return;
        }

        // Achievements are requested only on the installed path. The uninstalled path opens an
        // owned entry instead.
        StoreAccountSyncService.RequestAchievements(game);
        var overlay = new GameLaunchOverlay(game);
        Show(overlay, sourceTile);
    }

    /// <summary>
    /// True for a library game that can actually be launched. An installed Steam app that is not launchable right
    /// now (needing an update) returns false, as does a skeleton, a provisional install, or a store package whose
    /// install is still in progress, so Play falls through to <see cref="Open"/>.
    /// </summary>
    public static bool CanPlay(Game game)
    {
        if (game == null || game.IsSkeleton || game.IsProvisional)
            return false;

        // An installed Steam app whose update state is not launchable gets no Play action until
        // the update settles.
        if (game.LibrarySource == "Steam" && !string.IsNullOrEmpty(game.gameId) &&
            !SteamUpdateStateStore.Instance.GetOrCreate(game.gameId).IsLaunchable)
            return false;

        // A package with live install progress is still installing, so launching it now would race
        // the installer.
        if (!string.IsNullOrEmpty(game.PackageFamilyId) &&
            XboxInstallProgressService.For(game.PackageFamilyId,
                XboxInstallProgressService.ProductIdForPackage(game.PackageFamilyId)) != null)
            return false;

        return true;
    }

    /// <summary>
    /// Straight-to-play: show a <see cref="GameLaunchOverlay"/> that plays the game once shown, skipping the
    /// detail stage. Games that cannot be played, or are no longer installed, open the detail view instead.
    /// </summary>
    public static void Play(Game game, GameTile? sourceTile = null)
    {
        // The install state is re-checked here because CanPlay does not consult the database. Open
        // then repeats the check and routes to OpenUninstalled.
        if (!CanPlay(game) || (game.dbId > 0 && DatabaseHelper.IsGameInstalled(game.dbId) == false))
        {
            Open(game, sourceTile);
            return;
        }

        StoreAccountSyncService.RequestAchievements(game);
        var overlay = new GameLaunchOverlay(game);
        overlay.PlayWhenShown();
        // No source tile is passed, so straight-to-play always crossfades and never morphs.
        Show(overlay, null);
    }

    /// <summary>
    /// Opens a not-installed identity for a library game that is no longer installed. When a linked store
    /// owns the game, its owned entry is shown instead; otherwise nothing is opened.
    /// </summary>
    private static void OpenUninstalled(Game game, GameTile? sourceTile)
    {
        Services.StoreAccounts.Models.OwnedGame? owned = null;
        try
        {
            // If no store key can be built for the game, the lookup is skipped and owned stays
            // null.
            if (StoreKeyRule.TryGetKey(game.LibrarySource, game.PackageFamilyId, game.gameId,
                    out var store, out var nativeId))
                DatabaseHelper.GetOwnedGamesIndexed(store).TryGetValue((store, nativeId), out owned);
        }
        catch (Exception ex)
        {
            // A failed lookup is logged and treated like "not owned", so the method still returns
            // without opening anything.
            Logger.Instance.LogError($"[GameDetail] owned lookup failed for '{game.DisplayTitle}': {ex.Message}");
        }

        // This runs on both paths, including when nothing is opened afterwards.
        GameLibraryOrchestrator.Instance.NotifyLibraryChanged();

        if (owned == null)
        {
            Logger.Instance.Log(
                $"[GameDetail] '{game.DisplayTitle}' dbId={game.dbId} is no longer installed and no " +
                "linked store owns it; not opened");
            return;
        }

        Logger.Instance.Log(
            $"[GameDetail] '{game.DisplayTitle}' dbId={game.dbId} is no longer installed; opening it " +
            "as not installed");
        // The overlay is built from the owned entry, but it keeps the tile's art so the morph
        // still matches the tile.
        var overlay = new GameLaunchOverlay(new OwnedLibraryEntry(owned), sourceTile?.ArtSource);
        Show(overlay, sourceTile);
    }

    private static void Show(GameLaunchOverlay overlay, GameTile? sourceTile)
    {
        var art = sourceTile?.ArtSource;
        // Without art there is no element to morph from, so a plain overlay is shown.
        if (art != null)
            MainWindow.Instance.ShowOverlayWithSharedElement(
                overlay, sourceTile!.ArtElement, art);
        else
            MainWindow.Instance.ShowOverlay(overlay);
        // Pushed after showing, on both the morph and plain paths.
        NavigationManager.Instance.PushOverlay(overlay);
    }
}
