/*
 * Holds one achievement as a store reports it, keyed by provider, store game id and achievement
 * id, with its text, icon, score, state and optional current/target progress.
 */
namespace SybeTix.Services.StoreAccounts.Models
{
    using System;

    public sealed class Achievement
    {
        public StoreProvider Provider { get; init; }

        /// <summary>
        /// These two ids default to empty rather than null; the text fields below stay null when
        /// unset.
        /// </summary>
        public string ProviderGameId  { get; init; } = string.Empty;
        public string AchievementId   { get; init; } = string.Empty;

        public string Name            { get; init; }
        public string Description     { get; init; }
        public string LockedDescription { get; init; }

        public string                  IconUrl           { get; init; }
        public int?                    Score             { get; init; }
        public double?                 GlobalPercent     { get; init; }
        public bool                    IsSecret          { get; init; }
        public bool                    IsRevoked         { get; init; }
        public AchievementState        State             { get; init; }
        public DateTime?               UnlockedAt        { get; init; }
        // Gradient progress.
        public AchievementProgress?    Progress          { get; init; }
    }

    // ONE shape for "current/target" wherever it appears. Record Equals compares
    // field-wise so unchanged reloads compare equal.
    public readonly record struct AchievementProgress(int Current, int Target)
    {
        /// <summary>
        /// Divides in double, so 3 of 4 gives 0.75 rather than 0; 12 of 10 clamps to 1, and a
        /// Target of zero or below yields 0 instead of dividing by zero.
        /// </summary>
        public double Fraction => Target > 0 ? Math.Clamp((double)Current / Target, 0, 1) : 0;
    }
}
