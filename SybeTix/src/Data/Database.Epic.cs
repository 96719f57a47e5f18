/*
 * Keeps the cached Epic catalog in the EpicCatalog table, keyed by namespace and catalog item id.
 * LoadEpicCatalog reads every row into a dictionary with that pair as key. SaveEpicCatalog upserts
 * a batch in one transaction. Install size and its build are stored in their own columns, which
 * only the install-size methods read or write, so saving catalog data leaves them on the row.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using SybeTix.Services.StoreAccounts.Epic;

namespace SybeTix.Data
{
    /// <summary>
    /// The cached Epic catalog: one row per namespace and catalog item, with the install size
    /// last read for it.
    /// </summary>
    public static partial class DatabaseHelper
    {
        /// <summary>
        /// Maps one row: a Kind that does not parse becomes the enum default, null Categories
        /// becomes empty, a missing FetchedAt becomes unix time 0, and the two flags stay nullable.
        /// </summary>
        private static EpicCatalogEntry ReadEpicEntry(SQLiteDataReader r) => new(
            Str(r, "Namespace"),
            Str(r, "CatalogItemId"),
            Enum.TryParse(Str(r, "Kind"), out EpicItemKind kind) ? kind : default,
            Str(r, "Categories") ?? string.Empty,
            Str(r, "Title"),
            Str(r, "PosterUrl"),
            Str(r, "HeroUrl"),
            NBool(r, "SupportsCloudSaves"),
            DateTimeOffset.FromUnixTimeSeconds(Long(r, "FetchedAt") ?? 0),
            Str(r, "FolderName"),
            NBool(r, "OwnershipToken"),
            Str(r, "MainGameItemId"));

        internal static Dictionary<(string Namespace, string CatalogItemId), EpicCatalogEntry> LoadEpicCatalog()
        {
            var catalog = new Dictionary<(string Namespace, string CatalogItemId), EpicCatalogEntry>();
            foreach (var e in Query("SELECT * FROM EpicCatalog;", ReadEpicEntry))
                catalog[(e.Namespace, e.CatalogItemId)] = e;
            return catalog;
        }

        /// <summary>Stores catalog entries; a stored install size stays with its entry.</summary>
        internal static void SaveEpicCatalog(IEnumerable<EpicCatalogEntry> entries)
        {
            using var conn = Open();
            // The whole batch is written in one transaction, so a failed row leaves none of the
            // batch stored.
            using var tx = conn.BeginTransaction();
            // A null batch writes nothing but still commits the empty transaction.
            foreach (var e in entries ?? Enumerable.Empty<EpicCatalogEntry>())
            {
                // Flags are stored as 1, 0 or null and FetchedAt as unix seconds. The update list
                // leaves out InstallSizeBytes and InstallSizeBuild, so a stored size survives a
                // refresh of its entry.
                Exec(conn, tx,
                    "INSERT INTO EpicCatalog (Namespace, CatalogItemId, Kind, Categories, Title, PosterUrl, HeroUrl, SupportsCloudSaves, " +
                    "FetchedAt, FolderName, OwnershipToken, MainGameItemId) VALUES (@Ns, @Item, @Kind, @Categories, @Title, @Poster, @Hero, " +
                    "@Cloud, @FetchedAt, @Folder, @Token, @Main) ON CONFLICT(Namespace, CatalogItemId) DO UPDATE SET Kind = excluded.Kind, " +
                    "Categories = excluded.Categories, Title = excluded.Title, PosterUrl = excluded.PosterUrl, HeroUrl = excluded.HeroUrl, " +
                    "SupportsCloudSaves = excluded.SupportsCloudSaves, FetchedAt = excluded.FetchedAt, FolderName = excluded.FolderName, " +
                    "OwnershipToken = excluded.OwnershipToken, MainGameItemId = excluded.MainGameItemId;",
                    ("@Ns", e.Namespace), ("@Item", e.CatalogItemId), ("@Kind", e.Kind.ToString()), ("@Categories", e.Categories),
                    ("@Title", e.Title), ("@Poster", e.PosterUrl), ("@Hero", e.HeroUrl),
                    ("@Cloud", e.SupportsCloudSaves is bool c ? (c ? 1 : 0) : null), ("@FetchedAt", e.FetchedAt.ToUnixTimeSeconds()),
                    ("@Folder", e.FolderName), ("@Token", e.OwnershipToken is bool t ? (t ? 1 : 0) : null), ("@Main", e.MainGameItemId));
            }
            tx.Commit();
        }

        /// <summary>
        /// Deletes every row, stored install sizes included.
        /// </summary>
        internal static void ClearEpicCatalog() => Exec("DELETE FROM EpicCatalog;");

        /// <summary>The install size stored for a catalog item and the build it was read from; null when none.</summary>
        public static (long Bytes, string Build)? GetEpicInstallSize(string namespaceId, string catalogItemId)
            => Query("SELECT InstallSizeBytes, InstallSizeBuild FROM EpicCatalog WHERE Namespace = @Ns AND CatalogItemId = @Item " +
                     "AND InstallSizeBytes IS NOT NULL;",
                    r => ((long Bytes, string Build)?)(Long(r, "InstallSizeBytes") ?? 0, Str(r, "InstallSizeBuild")),
                    ("@Ns", namespaceId), ("@Item", catalogItemId))
                .FirstOrDefault();

        /// <summary>Keeps an install size on its catalog entry; false when the entry is not cached.</summary>
        public static bool SetEpicInstallSize(string namespaceId, string catalogItemId, long bytes, string build)
            => Exec("UPDATE EpicCatalog SET InstallSizeBytes = @Bytes, InstallSizeBuild = @Build WHERE Namespace = @Ns AND CatalogItemId = @Item;",
                ("@Bytes", bytes), ("@Build", build), ("@Ns", namespaceId), ("@Item", catalogItemId)) > 0;
    }
}
