using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Services.StoreAccounts;

public static partial class AchievementList
{
    /// <summary>
    /// A locked achievement with a counter already started shows it (the "in progress" group);
    /// an unlocked one, one without a counter, or one at zero does not.
    /// </summary>
    public static bool ShowsProgress(Achievement a) => !IsUnlocked(a) && a.Progress is { Current: > 0 };
}
