/*
 * Selects whether a game tile uses the recent-games or the library style.
 */
namespace SybeTix.Controls
{
    public enum GameTileStyle
    {
        RecentGames,
        Library
    }
}
