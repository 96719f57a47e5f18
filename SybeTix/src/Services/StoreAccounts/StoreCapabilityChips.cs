/*
 * Maps a store provider's capability flags to the chips shown for it, and picks a subtitle key
 * from how many providers can both install and uninstall. For walks the fixed Order list, so chips
 * always come out in that order whatever flags are set. SubtitleKey reuses InstallsAndUninstalls
 * as its test for each provider.
 */
namespace SybeTix.Services.StoreAccounts;

public static class StoreCapabilityChips
{
    /// <summary>
    /// The install chip carries both install flags, so a provider with either one, or both, still
    /// gets a single install chip.
    /// </summary>
    public static readonly IReadOnlyList<CapabilityChip> Order =
    [
        new(StoreCapabilities.OwnedGames,         "ZD.Vec.icon-library",        "store_capability_owned_games"),
        new(StoreCapabilities.Playtime,           "ZD.Vec.icon-clock",          "store_capability_playtime"),
        new(StoreCapabilities.Achievements,       "ZD.Vec.icon-award",          "store_capability_achievements"),
        new(StoreCapabilities.AchievementRarity,  "ZD.Vec.icon-percent",        "store_capability_rarity"),
        new(StoreCapabilities.InstallHeadless
            | StoreCapabilities.InstallViaProtocol, "ZD.Vec.icon-download",     "store_capability_install"),
        new(StoreCapabilities.DownloadProgress,   "ZD.Vec.icon-loader-circle",  "store_capability_download_progress"),
        new(StoreCapabilities.CancelDownload,     "ZD.Vec.icon-circle-x",       "store_capability_cancel_downloads"),
        new(StoreCapabilities.UninstallHeadless,  "ZD.Vec.icon-trash",          "store_capability_uninstall")
    ];

    /// <summary>
    /// A chip is kept when any of its bits is set, which is what lets the combined install chip
    /// match on either flag; no flags gives an empty list.
    /// </summary>
    public static IReadOnlyList<CapabilityChip> For(StoreCapabilities capabilities) =>
        Order.Where(chip => (capabilities & chip.Capability) != 0).ToList();

    /// <summary>
    /// Install may come from either flag, but uninstall needs UninstallHeadless itself.
    /// </summary>
    public static bool InstallsAndUninstalls(StoreCapabilities capabilities) =>
        (capabilities & (StoreCapabilities.InstallHeadless | StoreCapabilities.InstallViaProtocol)) != 0
        && capabilities.HasFlag(StoreCapabilities.UninstallHeadless);

    public static string SubtitleKey(IEnumerable<StoreCapabilities> providers)
    {
        var all = providers.ToList();
        var installing = all.Count(InstallsAndUninstalls);
        // With three providers of which two pass, 2 differs from 3 and the result is install_some;
        // an empty list or no passing provider gives the plain key.
        if (all.Count == 0 || installing == 0)
            return "store_accounts_desc";
        return installing == all.Count ? "store_accounts_desc_install_all" : "store_accounts_desc_install_some";
    }
}
