namespace SybeTix.Controls
{
    // A tile badge shows only when it is set and no operation is being shown on the tile.
    public static class GameTileBadge
    {
        /// <summary>
        /// An unset badge counts as hidden, and any operation on the tile wins over the badge.
        /// </summary>
        public static bool Visible(bool? badgeVisible, bool operationShowing)
            => badgeVisible.GetValueOrDefault() && !operationShowing;
    }
}
