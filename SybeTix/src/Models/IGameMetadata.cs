namespace SybeTix.Models
{
    /// <summary>
    /// Session and art details of a running game, as GameMetadata carries them.
    /// </summary>
    public interface IGameMetadata
    {
        string Name { get; set; }
        DateTime SessionStartTime { get; set; }
        ulong Playtime { get; set; }
        DateTime? LastPlayed { get; set; }
        int AchievementsUnlocked { get; set; }
        int TotalAchievements { get; set; }
        string DisplayBoxArtPath { get; set; }
        string DisplayHeroArtPath { get; set; }
    }
}
