using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts;

public static partial class AchievementList
{
    /// <summary>
    /// In progress: still locked, with a multi-step target already started (3/10 shows; 0/10, 1/1
    /// and unlocked ones don't).
    /// </summary>
    public static bool ShowsProgress(Achievement a) =>
        !IsUnlocked(a) && a.Progress is { Target: > 1, Current: > 0 };
}
