namespace SybeTix.Controls
{
    /// <summary>
    /// One controller step inside the library grid (see LauncherPageModel.Move).
    /// </summary>
    public enum LibraryMove
    {
        Left,
        Right,
        Up,
        Down
    }
}
