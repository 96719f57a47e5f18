/*
 * A plain IGameMetadata implementation holding a name, session start, playtime, last-played time,
 * achievement counts and display art paths, with no logic of its own.
 */
using BRITEZA.PlatformControl.Interface;

namespace SybeTix.Models
{
    public class GameMetadata : IGameMetadata
    {
        public string Name { get; set; }
        public DateTime SessionStartTime { get; set; }
        public ulong Playtime { get; set; }
        public DateTime? LastPlayed{ get; set; }
        public int AchievementsUnlocked { get; set; }
        public int TotalAchievements { get; set; }
        public string DisplayBoxArtPath { get; set; }
        public string DisplayHeroArtPath { get; set; }
    }
}
