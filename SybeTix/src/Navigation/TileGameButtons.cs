using SybeTix.Input;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Sound;
using BRITEZA.PlatformControl.Settings.Profiles;

namespace SybeTix.Navigation;

/// <summary>
/// The App Context gamepad actions every game tile in a given group shows (the Games-grid
/// pattern). By default A opens the game details and X plays the game.
/// <para>
/// Which button launches is a per-profile preference (<see cref="ProfileRuntime.TileAButtonLaunchesGame"/>).
/// </para>
/// </summary>
public static class TileGameButtons
{
    /// Read per add, never cached: both games grids cache their action list per item set and rebuild on
    /// <c>HintBar.GeneralActionsChanged</c>, which the Settings toggle fires.
    public static bool ALaunchesGames => ProfileRuntime.Global?.TileAButtonLaunchesGame ?? false;

    /// <summary>The Details / Play buttons for a given profile preference. Default: A = details, X = play.</summary>
    public static (UIAction Details, UIAction Play) Map(bool aLaunchesGames) =>
        aLaunchesGames ? (UIAction.A, UIAction.X) : (UIAction.X, UIAction.A);

    /// <summary>
    /// Adds the pair. <paramref name="play"/> is not invoked for a game that cannot launch, since Play is
    /// absent there rather than shown and dead (<see cref="GameDetailNavigator.CanPlay"/> is the gate).
    /// </summary>
    public static void Add(List<ContextualAction> actions, Game game, Action openDetails, Action play)
    {
        // A game that cannot launch gets only Details, always on A, whatever the profile
        // preference.
        if (!GameDetailNavigator.CanPlay(game))
        {
            actions.Add(Make(UIAction.A, "game_details", "Game Details", openDetails));
            return;
        }

        // The preference is read fresh on each Add, so a Settings toggle takes effect when the
        // grids rebuild.
        var (details, playButton) = Map(ALaunchesGames);
        actions.Add(Make(playButton, "game_details", "Game Details", openDetails));
        actions.Add(Make(details, "play", "Play", play));
    }

    /// <summary>
    /// Builds one action; buttons other than A play the click sound before running the callback.
    /// </summary>
    private static ContextualAction Make(UIAction button, string key, string fallback, Action callback) => new()
    {
        InputButton = button,
        Label = LocalizationManager.GetString(key) ?? fallback,
        Callback = button == UIAction.A
            ? callback
            : () => { SoundsManager.Play("click"); callback(); }
    };
}
