namespace SybeTix.Theming;

/// <summary>
/// The full set of icons that have a matching pair under Resources/Theme/WhiteText/ and
/// Resources/Theme/BlackText/ — one asset per name, swapped wholesale per theme Base.
/// </summary>
internal static class ThemedIcons
{
    /// <summary>
    /// Each name needs an asset in both the WhiteText and BlackText folders.
    /// </summary>
    public static readonly string[] Names =
    {
        "back_arrow",
        "dropdown_arrow",
        "close_app",
        "game_options",
        "shutdown",
        "sleep",
        "ctrl_bttn_a",
        "ctrl_bttn_b",
        "ctrl_bttn_x",
        "ctrl_bttn_y",
        "ctrl_bttn_leftbumper",
        "ctrl_bttn_rightbumper",
        "ctrl_bttn_menu",
        "ctrl_bttn_view",
        "icon-intent",
        "downloads-icon",
        "downloads-icon-selected",
        "game-details-icon",
        "game-details-icon-selected",
        "group-icon",
        "group-icon-selected",
        "library-icon",
        "library-icon-selected",
        "search-icon",
        "search-icon-selected",
        "settings-icon",
        "settings-icon-selected",
        "support-icon",
        "support-icon-selected"
    };
}
