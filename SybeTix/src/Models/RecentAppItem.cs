namespace SybeTix.Models;

/// <summary>
/// A <see cref="Game"/>-shaped shell around an <see cref="App"/> carried in a recents display collection. It
/// exists because the overlay's entry points take a <see cref="Game"/>; all state lives in <see cref="App"/>.
/// </summary>
public sealed class RecentAppItem : Game
{
    public App App { get; }

    public RecentAppItem(App app)
    {
        App = app;
        // The "app:" prefix keeps this id apart from synced game ids. For example, app 7 becomes
        // "app:7".
        gameId = StableKey(app);
        Title = app.DisplayTitle;
        // Zero means no WH id. Anything keyed by whId should not treat this shell as a game.
        whId = 0;
        IsSkeleton = false;
        LastPlayed = app.LastActivity;
    }

    /// <summary>
    /// Namespaced so it cannot collide with the platform-prefixed ids of anything synced on the same
    /// device.
    /// </summary>
    public static string StableKey(App app) => "app:" + app.Id;
}
