using System;

namespace SybeTix.Services.StoreAccounts
{
    /// <summary>
    /// Which of the game detail facts earn a row, plus the stats panel's overall visibility.
    /// The rendering lives elsewhere; these are only the rules.
    /// </summary>
    public static class DetailRows
    {
        public static bool ShowCreditsRow(bool notInstalled, bool hasCatalogCredits = false) => !notInstalled || hasCatalogCredits;
        public static bool ShowGenres(bool hasAnyGenre) => hasAnyGenre;
        public static bool ShowSynopsis(bool notInstalled, bool hasCatalogSynopsis = false) => !notInstalled || hasCatalogSynopsis;
        public static bool ShowSmartProfile(bool notInstalled, bool isAutoPilotPlus) => !notInstalled && isAutoPilotPlus;
        public static bool ShowOptions(bool notInstalled) => !notInstalled;
        /// <summary>
        /// Not installed uses only store minutes; installed uses only local playtime, so store
        /// minutes are ignored then.
        /// </summary>
        public static bool ShowPlaytime(bool notInstalled, TimeSpan localPlaytime, int? storeMinutes) =>
            notInstalled ? storeMinutes is > 0 : localPlaytime > TimeSpan.Zero;
        /// <summary>
        /// Null compares false, so both null and MinValue hide the row.
        /// </summary>
        public static bool ShowLastPlayed(DateTime? lastPlayed) => lastPlayed > DateTime.MinValue;
        public static bool ShowDownloadSize(bool notInstalled, long? sizeBytes, bool providerReportsSize = true)
            => notInstalled && providerReportsSize && sizeBytes is > 0;

        // A known store playtime of zero with no last-played date shows as never played;
        // no store playtime at all (null) leaves the stats box hidden.
        public enum StatsBox { Hidden, NeverPlayed, Filled }
        /// <summary>
        /// For example, 0 minutes with no date gives NeverPlayed, null minutes gives Hidden, and 5
        /// minutes gives Filled.
        /// </summary>
        public static StatsBox StatsBoxFor(int? storeMinutes, DateTime? lastPlayed) =>
            storeMinutes is > 0 || ShowLastPlayed(lastPlayed) ? StatsBox.Filled
                : storeMinutes is int ? StatsBox.NeverPlayed
                : StatsBox.Hidden;
        /// <summary>
        /// Any one source keeps the panel visible, even when the stats box itself is hidden.
        /// </summary>
        public static bool ShowStatsPanel(StatsBox box, long? downloadSizeBytes, bool hasCloudStatus = false, bool installsElsewhere = false) =>
            box != StatsBox.Hidden || downloadSizeBytes is > 0 || hasCloudStatus || installsElsewhere;
        public static bool ShowPlaytimeValue(int? storeMinutes) => storeMinutes is > 0;
        public static bool ShowInstallButton(bool notInstalled) => notInstalled;
    }
}
