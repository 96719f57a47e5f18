/*
 * Describes one game a linked store account owns: its ids in each store's own scheme, title,
 * playtime, artwork, install and catalog facts, entitlement, and stamps of when each kind of data
 * was fetched or checked.
 */
namespace SybeTix.Services.StoreAccounts.Models
{
    using System;

    public sealed class OwnedGame
    {
        public StoreProvider Provider { get; init; }

        // Every store knows THIS game under its own id.
        public string ProviderGameId { get; init; } = string.Empty;

        /// <summary>
        /// Unlike ProviderGameId, Title and the other string properties default to null when not
        /// set.
        /// </summary>
        public string Title { get; init; }

        public int? PlaytimeMinutes { get; init; }

        // null = the provider said nothing.
        public DateTime? LastPlayed { get; init; }

        public string? IconUrl { get; init; }

        public string StoreProductId { get; init; }

        // Epic names an item by its catalog namespace and catalog item id; null for other stores.
        public string CatalogNamespace { get; init; }

        public string CatalogItemId { get; init; }

        public string ProviderTitleId { get; init; }

        public bool SupportsAchievements { get; init; }

        /// <summary>
        /// A nullable bool keeps three states, so null stays distinct from false.
        /// </summary>
        public bool? SupportsCloudSaves { get; init; }

        public long? IgdbId { get; init; }

        public string InstalledGameId { get; init; }

        /// <summary>
        /// Separate timestamps give sync, achievements, playtime, catalog and entitlement data each
        /// their own last-fetched time.
        /// </summary>
        public DateTime? SyncedAt { get; init; }

        public DateTime? AchievementsFetchedAt { get; init; }

        public DateTime? PlaytimeFetchedAt { get; init; }

        public string PosterUrl { get; init; }
        public string HeroUrl { get; init; }

        /// <summary>
        /// Byte counts use long because game sizes can pass int's roughly 2 GB limit.
        /// </summary>
        public long? DownloadSizeBytes { get; init; }

        public bool? NoInstallablePackage { get; init; }

        public InstallLauncher Launcher { get; init; }

        public bool IsStubPackage { get; init; }

        public long? StubInstallSizeBytes { get; init; }

        public DateTime? CatalogFetchedAt { get; init; }

        public bool? IsEntitled { get; init; }

        public string EntitlementKind { get; init; }

        public DateTime? EntitlementCheckedAt { get; init; }
    }
}
