namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// Feature bitmask a store account provider reports; the sync service checks
/// it before syncing owned games or fetching achievements.
/// </summary>
[Flags]
public enum StoreCapabilities
{
    /// <summary>
    /// These values are bit flags so a provider can report several of them combined.
    /// </summary>
    None          = 0,
    OwnedGames    = 1 << 0,
    Playtime      = 1 << 1,
    Achievements  = 1 << 2,
    AchievementRarity    = 1 << 3,
    InstallHeadless      = 1 << 4,
    InstallViaProtocol   = 1 << 5,
    UninstallHeadless    = 1 << 6,
    DownloadProgress     = 1 << 7,
    DownloadQueueControl = 1 << 8,
    CancelDownload       = 1 << 9,
    AccountPicker        = 1 << 10
}

/// <summary>
/// UI descriptor for one capability chip: the icon and label keys shown for a
/// store capability.
/// </summary>
public sealed record CapabilityChip(StoreCapabilities Capability, string IconKey, string LabelKey);
