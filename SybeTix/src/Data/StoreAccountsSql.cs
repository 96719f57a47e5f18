/*
 * Creates and migrates the SQLite tables behind linked store accounts, owned games and
 * achievements, and reads and writes them with parameterized commands. Startup code is expected to
 * run CreateTables, then the Migrate methods, which add later columns through AddColumnIfMissing,
 * before any method that names those columns. The write methods take the caller's connection and,
 * where given, its transaction, and reuse one prepared command across all rows. Providers are
 * stored as StoreProvider enum names, so every read and write matches rows on that same text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.Data;

/// <summary>
/// SQL for the store-account tables in app.db (StoreAccounts, OwnedGames, Achievements, AchievementSchema).
/// </summary>
internal static class StoreAccountsSql
{
    /// <summary>
    /// Each statement uses IF NOT EXISTS, so the script can run on every start. Columns added
    /// later, such as PackageState or GamePassAvailable, are not here; the Migrate methods supply
    /// them for new and old databases alike.
    /// </summary>
    public const string CreateTables = @"
CREATE TABLE IF NOT EXISTS StoreAccounts (
    Provider        TEXT PRIMARY KEY,
    ProviderUserId  TEXT,
    DisplayName     TEXT,
    Status          TEXT,
    LinkedAt        INTEGER,
    LastSyncAt      INTEGER
);
CREATE TABLE IF NOT EXISTS OwnedGames (
    Provider            TEXT NOT NULL,
    ProviderGameId      TEXT NOT NULL,
    Title               TEXT,
    PlaytimeMinutes     INTEGER,
    LastPlayed          INTEGER,
    IconUrl             TEXT,
    StoreProductId      TEXT,
    SupportsAchievements INTEGER NOT NULL DEFAULT 0,
    IgdbId              INTEGER,
    InstalledGameId     TEXT,
    SyncedAt            INTEGER,
    PRIMARY KEY (Provider, ProviderGameId)
);
CREATE TABLE IF NOT EXISTS Achievements (
    Provider        TEXT NOT NULL,
    ProviderGameId  TEXT NOT NULL,
    AchievementId   TEXT NOT NULL,
    State           TEXT NOT NULL DEFAULT 'NotStarted',
    UnlockedAt      INTEGER,
    PRIMARY KEY (Provider, ProviderGameId, AchievementId)
);
CREATE TABLE IF NOT EXISTS AchievementSchema (
    Provider          TEXT NOT NULL,
    ProviderGameId    TEXT NOT NULL,
    AchievementId     TEXT NOT NULL,
    Name              TEXT,
    Description       TEXT,
    LockedDescription TEXT,
    IconUrl           TEXT,
    Score             INTEGER,
    GlobalPercent     REAL,
    IsSecret          INTEGER NOT NULL DEFAULT 0,
    IsRevoked         INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (Provider, ProviderGameId, AchievementId)
);";

    /// <summary>
    /// Yields at most one value, and only for a provider whose Game Pass flag is 1 with a timestamp
    /// set. It depends on the columns that MigrateStoreAccounts adds.
    /// </summary>
    public const string SelectGamePassConfirmedAt =
        @"
SELECT GamePassConfirmedAt FROM StoreAccounts
 WHERE Provider = @Provider AND GamePassAvailable = 1 AND GamePassConfirmedAt IS NOT NULL LIMIT 1;";

    /// <summary>
    /// The Xbox catalog parser version. Bump it whenever the extraction changes, so that
    /// InvalidateXboxCatalogIfParserChanged clears the CatalogFetchedAt marks of rows read by an
    /// older parser and they get read again.
    /// </summary>
    public const int XboxCatalogParserVersion = 11998;

    /// <summary>Key under which the applied parser version is stored.</summary>
    public const string XboxCatalogParserVersionKey = "xbox_catalog_parser_version";

    /// <summary>
    /// Adds the OwnedGames columns an existing app.db may lack. SQLite
    /// `ALTER TABLE … ADD COLUMN` is destructive-free; rows pre-migration inherit NULL. Package
    /// states 1 and 2 are cleared together with their catalog mark so they are read again.
    /// </summary>
    public static void MigrateOwnedGames(SQLiteConnection conn, Action<string> log)
    {
        // Each call checks the schema first, so repeated runs do nothing. These columns must exist
        // before the UPDATE below, which names PackageState and CatalogFetchedAt.
        AddColumnIfMissing(conn, "OwnedGames", "ProviderTitleId", "TEXT NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "AchievementsFetchedAt", "INTEGER NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "PlaytimeFetchedAt", "INTEGER NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "SupportsCloudSaves", "INTEGER NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "PosterUrl", "TEXT NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "HeroUrl", "TEXT NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "DownloadSizeBytes", "INTEGER NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "CatalogFetchedAt", "INTEGER NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "IsEntitled", "INTEGER NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "EntitlementKind", "TEXT NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "EntitlementCheckedAt", "INTEGER NULL", log);
        AddColumnIfMissing(conn, "OwnedGames", "PackageState", "INTEGER NULL", log);

        // Runs on every migration call. A row with PackageState 1 or 2 loses both values in one
        // statement, so it also looks unread to the catalog pass and gets fetched again.
        using var cut = new SQLiteCommand(
            "UPDATE OwnedGames SET PackageState = NULL, CatalogFetchedAt = NULL " +
                "WHERE PackageState IN (1, 2);", conn);
        int cleared = cut.ExecuteNonQuery();
        // Logs only when rows were actually reset, so a database with no such rows stays quiet.
        if (cleared > 0)
        {
            log($"OwnedGames: {cleared} package state(s) from 0.1.19.96 cleared, to be read again");
        }
    }

    /// <summary>
    /// Adds the Game Pass consent columns to StoreAccounts.
    /// </summary>
    public static void MigrateStoreAccounts(SQLiteConnection conn, Action<string> log)
    {
        // These must be added before RecordGamePassConfirmed or SelectGamePassConfirmedAt runs,
        // since both name these columns.
        AddColumnIfMissing(conn, "StoreAccounts", "GamePassAvailable", "INTEGER NULL", log);
        AddColumnIfMissing(conn, "StoreAccounts", "GamePassConfirmedAt", "INTEGER NULL", log);
    }

    /// <summary>
    /// Records that the user confirmed Game Pass. Returns the rows hit, 0 when there is no
    /// account row for the provider to update.
    /// </summary>
    public static int RecordGamePassConfirmed(SQLiteConnection conn, string provider, object confirmedAt)
    {
        // This is an UPDATE only and never inserts, so it cannot create an account row.
        // confirmedAt is bound exactly as passed.
        using var cmd = new SQLiteCommand(@"
UPDATE StoreAccounts
   SET GamePassAvailable   = 1,
       GamePassConfirmedAt = @GamePassConfirmedAt
 WHERE Provider = @Provider;", conn);
        cmd.Parameters.AddWithValue("@Provider", provider);
        cmd.Parameters.AddWithValue("@GamePassConfirmedAt", confirmedAt);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears the Xbox catalog marks (CatalogFetchedAt) when the stored parser version is older
    /// than XboxCatalogParserVersion, so those rows get read again.
    ///
    /// Returns the rows reset, -1 when the stored version is current or newer.
    /// </summary>
    public static int InvalidateXboxCatalogIfParserChanged(SQLiteConnection conn, int storedVersion, Action<string> log)
    {
        // For example, a stored value equal to XboxCatalogParserVersion returns -1 with no write.
        // The -1 tells "already current" apart from 0, which means the version was older but no
        // Xbox row had a catalog mark.
        if (storedVersion >= XboxCatalogParserVersion)
        {
            return -1;
        }

        using var cmd = new SQLiteCommand(
            "UPDATE OwnedGames SET CatalogFetchedAt = NULL WHERE Provider = @Provider AND CatalogFetchedAt IS NOT NULL;", conn);
        // The provider name must match the enum text that UpsertOwnedGames writes, or no rows
        // would match.
        cmd.Parameters.AddWithValue("@Provider", StoreProvider.Xbox.ToString());
        int cleared = cmd.ExecuteNonQuery();
        log($"[OwnedCatalog] catalog parser {storedVersion} -> {XboxCatalogParserVersion}: {cleared} " +
            "Xbox row(s) invalidated, to be read again when shown");
        return cleared;
    }

    /// <summary>Adds the column with ALTER TABLE if PRAGMA table_info does not already list it.</summary>
    public static bool AddColumnIfMissing(SQLiteConnection conn, string table, string column, string type, Action<string> log)
    {
        // The table name sits inside a SQL string literal, with single quotes doubled. Column
        // names are compared ordinally, so the match is exact and case-sensitive.
        using (var pragma = new SQLiteCommand("PRAGMA table_info('" + table.Replace("'", "''") + "');", conn))
        using (var reader = pragma.ExecuteReader())
        {
            while (reader.Read())
            {
                if (string.Equals(reader["name"].ToString(), column, StringComparison.Ordinal))
                {
                    return false;
                }
            }
        }

        // Table and column are quoted as identifiers, with embedded double quotes doubled. type is
        // spliced in as raw SQL text. The method returns true only when this ALTER ran.
        using var alter = new SQLiteCommand(
            $"ALTER TABLE \"{table.Replace("\"", "\"\"")}\" ADD COLUMN \"{column.Replace("\"", "\"\"")}\" {type};", conn);
        alter.ExecuteNonQuery();
        log($"[DatabaseHelper] Migrated: added {column} column to {table}.");
        return true;
    }

    /// <summary>
    /// Upserts OwnedGames rows. IgdbId, SupportsCloudSaves and ProviderTitleId keep their stored
    /// values when the incoming value is null; SyncedAt falls back to nowUnix.
    /// </summary>
    public static int UpsertOwnedGames(SQLiteConnection conn, SQLiteTransaction tx,
        IEnumerable<OwnedGame> rows, long nowUnix)
    {
        int written = 0;
        // The upsert never sets PlaytimeMinutes, InstalledGameId or any fetched-at column, so a
        // resync keeps them. Title, LastPlayed, IconUrl and StoreProductId are overwritten even
        // with NULL; only the three COALESCE columns keep their stored values.
        using var cmd = new SQLiteCommand(@"
INSERT INTO OwnedGames (Provider, ProviderGameId, Title, LastPlayed, IconUrl,
                        StoreProductId, SupportsAchievements, IgdbId, SyncedAt,
                        ProviderTitleId, SupportsCloudSaves)
VALUES (@Provider, @ProviderGameId, @Title, @LastPlayed, @IconUrl,
        @StoreProductId, @SupportsAchievements, @IgdbId, @SyncedAt,
        @ProviderTitleId, @SupportsCloudSaves)
ON CONFLICT(Provider, ProviderGameId) DO UPDATE SET
    Title                = excluded.Title,
    LastPlayed           = excluded.LastPlayed,
    IconUrl              = excluded.IconUrl,
    StoreProductId       = excluded.StoreProductId,
    SupportsAchievements = excluded.SupportsAchievements,
    SupportsCloudSaves   = COALESCE(excluded.SupportsCloudSaves, OwnedGames.SupportsCloudSaves),
    IgdbId               = COALESCE(excluded.IgdbId, OwnedGames.IgdbId),
    SyncedAt             = excluded.SyncedAt,
    ProviderTitleId      = COALESCE(excluded.ProviderTitleId, OwnedGames.ProviderTitleId);",
            conn, tx);

        foreach (var row in rows)
        {
            // Null rows and rows without a game id are skipped silently and not counted in the
            // result.
            if (row is null || string.IsNullOrEmpty(row.ProviderGameId))
            {
                continue;
            }

            // The single command is reused for every row, so its parameters are cleared each time.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@Provider", row.Provider.ToString());
            cmd.Parameters.AddWithValue("@ProviderGameId", row.ProviderGameId);
            cmd.Parameters.AddWithValue("@Title", (object?)row.Title ?? DBNull.Value);
            // A null or DateTime.MinValue LastPlayed becomes NULL and overwrites the stored value.
            cmd.Parameters.AddWithValue("@LastPlayed", ToUnixSeconds(row.LastPlayed));
            cmd.Parameters.AddWithValue("@IconUrl", (object?)row.IconUrl ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@StoreProductId", (object?)row.StoreProductId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@SupportsAchievements", row.SupportsAchievements ? 1 : 0);
            // Null keeps the stored value (COALESCE in the upsert) instead of overwriting it with 0.
            cmd.Parameters.AddWithValue("@SupportsCloudSaves",
                row.SupportsCloudSaves is bool saves ? (saves ? 1 : 0) : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@IgdbId", (object?)row.IgdbId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ProviderTitleId", (object?)row.ProviderTitleId ?? DBNull.Value);
            // For example, a row with no SyncedAt and nowUnix = 1000 is stored with SyncedAt 1000.
            cmd.Parameters.AddWithValue("@SyncedAt", row.SyncedAt.HasValue ? ToUnixSeconds(row.SyncedAt) : nowUnix);

            // Each accepted row adds its ExecuteNonQuery count to written, whether it was inserted
            // or updated.
            written += cmd.ExecuteNonQuery();
        }

        return written;
    }

    /// <summary>UPDATE-only pass for owned-game playtimes.</summary>
    public static int UpdateOwnedGamePlaytimes(SQLiteConnection conn, SQLiteTransaction tx,
        IEnumerable<(StoreProvider Provider, string ProviderGameId, int PlaytimeMinutes)> rows, long fetchedAtUnix)
    {
        int written = 0;
        // This is an UPDATE only: pairs with no OwnedGames row change nothing and add 0 to
        // written, so the result counts matched rows, not input rows.
        using var cmd = new SQLiteCommand(@"
UPDATE OwnedGames SET PlaytimeMinutes = @PlaytimeMinutes, PlaytimeFetchedAt = @PlaytimeFetchedAt
WHERE Provider = @Provider AND ProviderGameId = @ProviderGameId;", conn, tx);

        foreach (var row in rows)
        {
            StoreProvider provider = row.Provider;
            string providerGameId = row.ProviderGameId;
            int minutes = row.PlaytimeMinutes;
            if (string.IsNullOrEmpty(providerGameId))
            {
                continue;
            }

            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@PlaytimeMinutes", minutes);
            // All rows in one pass share the same fetchedAtUnix stamp.
            cmd.Parameters.AddWithValue("@PlaytimeFetchedAt", fetchedAtUnix);
            cmd.Parameters.AddWithValue("@Provider", provider.ToString());
            cmd.Parameters.AddWithValue("@ProviderGameId", providerGameId);
            written += cmd.ExecuteNonQuery();
        }

        return written;
    }

    /// <summary>Rewrites OwnedGames.InstalledGameId, omitted when the match is unchanged.</summary>
    public static ReconcileCounts ReconcileInstalledGameIds(SQLiteConnection conn, SQLiteTransaction tx,
        StoreProvider provider, IReadOnlyDictionary<string, string> matches)
    {
        // All rows are read into a list before writing, so the reader is closed before the UPDATEs
        // run on the same connection and transaction.
        var rows = new List<(string ProviderGameId, string? InstalledGameId)>();
        using (var read = new SQLiteCommand(
                   "SELECT ProviderGameId, InstalledGameId FROM OwnedGames WHERE Provider = @Provider;",
                   conn, tx))
        {
            read.Parameters.AddWithValue("@Provider", provider.ToString());
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
            }
        }

        int matched = 0, cleared = 0, changed = 0;
        using var write = new SQLiteCommand(
            "UPDATE OwnedGames SET InstalledGameId = @InstalledGameId WHERE Provider = @Provider AND ProviderGameId = @ProviderGameId;",
            conn, tx);

        // Worked example: A stored "x" with match "x", B stored "y" with no match, C stored null
        // with match "z". The result is Owned 3, Matched 2 (A and C), Cleared 1 (B) and Changed 2
        // (B and C). Keys in matches with no owned row are ignored.
        foreach (var (providerGameId, current) in rows)
        {
            matches.TryGetValue(providerGameId, out string? matchedId);
            if (matchedId is not null)
            {
                matched++;
            }

            // Two nulls compare equal here, so a row with no stored id and no match is not
            // rewritten.
            if (string.Equals(current, matchedId, StringComparison.Ordinal))
            {
                continue;
            }

            // Cleared counts only rows that had a stored id, because a null-to-null case was
            // skipped above.
            if (matchedId is null)
            {
                cleared++;
            }

            write.Parameters.Clear();
            write.Parameters.AddWithValue("@InstalledGameId", (object?)matchedId ?? DBNull.Value);
            write.Parameters.AddWithValue("@Provider", provider.ToString());
            write.Parameters.AddWithValue("@ProviderGameId", providerGameId);
            write.ExecuteNonQuery();
            changed++;
        }

        return new ReconcileCounts(rows.Count, matched, cleared, changed);
    }

    /// <summary>
    /// The counts of one reconcile pass: owned rows read, rows with a match, matches removed, and
    /// rows written.
    /// </summary>
    public readonly record struct ReconcileCounts(int Owned, int Matched, int Cleared, int Changed);

    /// <summary>Sums playtime of sessions that ended after sinceUnix, matched for this game.</summary>
    public static long ClosedSessionSecondsSince(SQLiteConnection conn, long dbId, long whId, long sinceUnix)
    {
        // Only closed sessions (EndTime > 0) count, and each is clipped to start no earlier than
        // @Since. For example, with Since 200, a session from 100 to 250 adds 50 and one from 300
        // to 400 adds 100, for 150. An id of 0 or less turns off its branch of the match.
        using var cmd = new SQLiteCommand(@"
SELECT COALESCE(SUM(EndTime - MAX(StartTime, @Since)), 0)
FROM GameSessions
WHERE EndTime > 0 AND EndTime > @Since
  AND ((@WHId > 0 AND GameWHId = @WHId) OR (@DbId > 0 AND GamedbId = @DbId));", conn);

        cmd.Parameters.AddWithValue("@Since", sinceUnix);
        cmd.Parameters.AddWithValue("@WHId", whId);
        cmd.Parameters.AddWithValue("@DbId", dbId);
        object? result = cmd.ExecuteScalar();
        // COALESCE already turns an empty set into 0. The guard and the clamp keep a null result
        // or a negative sum from being returned.
        return result is null or DBNull ? 0L : Math.Max(0L, Convert.ToInt64(result));
    }


    /// <summary>
    /// Returns object so the result can go straight into AddWithValue. Null and DateTime.MinValue
    /// both map to DBNull. Utc values are used as-is; any other kind goes through ToUniversalTime,
    /// which treats Unspecified as local time.
    /// </summary>
    private static object ToUnixSeconds(DateTime? value)
    {
        if (value == null || value == DateTime.MinValue)
        {
            return DBNull.Value;
        }

        return new DateTimeOffset(value.Value.Kind == DateTimeKind.Utc ? value.Value : value.Value.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeSeconds();
    }
}
