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
    Achievements  = 1 << 2
}

/// <summary>
/// UI descriptor for one capability chip: the icon and label keys shown for a
/// store capability.
/// </summary>
public sealed record CapabilityChip(StoreCapabilities Capability, string IconKey, string LabelKey);
