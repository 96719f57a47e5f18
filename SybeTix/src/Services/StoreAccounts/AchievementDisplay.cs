namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// How an account's achievement totals are drawn: the unit its points are counted in and
/// whether its progress is shown as a percent.
/// </summary>
public readonly record struct AchievementDisplay(
    AchievementPointsUnit PointsUnit,
    bool ProgressIsPercent)
{
    /// <summary>
    /// The default: no points unit and progress not as a percent. Used when there is no provider.
    /// </summary>
    public static AchievementDisplay Unknown => default;

    /// <summary>Unknown when there is no provider.</summary>
    public static AchievementDisplay Of(IStoreAccountProvider? provider)
        => provider is null ? Unknown : new(provider.PointsUnit, provider.ProgressIsPercent);

    /// <summary>
    /// Whether points are drawn for this store at all.
    /// </summary>
    public bool ShowsPoints => PointsUnit != default;
}
