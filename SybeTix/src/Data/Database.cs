/*
 * Manages the app's local SQLite database. Every public method opens a fresh, unpooled,
 * WAL-journaled connection through Open. The first Open for a given file path runs EnsureSchema
 * once under a lock: it creates the tables, runs the store-account migrations, records the catalog
 * parser version and seeds the system groups. Small helpers build parameterised commands (a null
 * value is bound as DBNull) and map reader values through Str, Long and Bool, with game times kept
 * as epoch milliseconds and store-account times as Unix seconds. The Games table is the centre:
 * scans upsert rows by store and store id and mark unseen rows not installed, server metadata is
 * merged by WHId, and groups, settings, apps, events and containers hang off it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using SybeTix.Models;
using SybeTix.Services;
using SybeTix.Services.Containers;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Services.StoreAccounts;
using SybeTix.Util;

namespace SybeTix.Data
{
    /// <summary>
    /// The app's SQLite store (<c>%LOCALAPPDATA%\ObdaVel\whdbv1.sqlite</c>): the installed library, groups,
    /// apps, settings rows, rejected games, pending events, containers, and the store-account tables of
    /// StoreAccountsSql. Every call opens its own connection; the schema is created on the first open.
    /// </summary>
    public static partial class DatabaseHelper
    {
        /// <summary>
        /// Prefix for this class's log lines.
        /// </summary>
        private const string Tag = "[DatabaseHelper]";

        /// <summary>
        /// The database file. Null means <see cref="AppPaths.DatabaseFile"/>; a test points it at a
        /// temporary file.
        /// </summary>
        public static string DatabaseFile { get; set; }

        /// <summary>
        /// Read on every Open, so setting DatabaseFile sends later connections to the new file, and
        /// Open's schema check is keyed on this resolved path.
        /// </summary>
        private static string DatabasePath => DatabaseFile ?? AppPaths.DatabaseFile;

        /// <summary>
        /// _schemaReadyFor holds the path whose schema was last ensured. Open reads it without the
        /// lock and rechecks it inside, so concurrent first opens run EnsureSchema once per path.
        /// Only one path is remembered, so switching back to an earlier file runs EnsureSchema
        /// again.
        /// </summary>
        private static readonly object _schemaLock = new();
        private static string _schemaReadyFor;

        // Forces DbOpenTiming.Attach() at type initialisation so the call runs once.
        private static readonly bool _openTimingAttached = DbOpenTiming.Attach();

        /// <summary>Key of the install cohort ("new" or "existing"), written once when the schema is first made.</summary>
        private const string InstallCohortKey = "install_cohort";

        /// <summary>The hidden-games rule; GetGroups leaves its group out unless asked.</summary>
        private const string HiddenRule = "{\"hidden\":true}";

        /// <summary>The library rows: games the server did not flag as not-library (Add=0 hides a row, never deletes it).</summary>
        private const string LibraryRows = "(SELECT * FROM Games WHERE libraryAdd = 1)";

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running the script on an existing database adds
        /// only missing tables and indexes. It never adds a column to an existing table; that is
        /// why later columns go through AddColumnIfMissing. Games has no uniqueness on WHId or on
        /// (LibrarySource, gameId). Several rows can share either key, which is why the lookups
        /// order by InstalledDevice DESC, dbId.
        /// </summary>
        private const string CreateTables = @"
CREATE TABLE IF NOT EXISTS Games (
    dbId                      INTEGER PRIMARY KEY AUTOINCREMENT,
    WHId                      INTEGER NOT NULL DEFAULT 0,
    gameId                    TEXT,
    Title                     TEXT,
    CustomTitle               TEXT,
    igdbId                    INTEGER NOT NULL DEFAULT 0,
    Description               TEXT,
    Developer                 TEXT,
    Publisher                 TEXT,
    ReleaseDate               TEXT,
    Genre                     TEXT,
    PlaytimeMain              INTEGER NOT NULL DEFAULT 0,
    PlaytimeExtra             INTEGER NOT NULL DEFAULT 0,
    PlaytimeCompletionist     INTEGER NOT NULL DEFAULT 0,
    AutoPilot_Plus_ConfigId   INTEGER NOT NULL DEFAULT 0,
    AutoPilot_Plus_UserChoice INTEGER NOT NULL DEFAULT 0,
    AutoPilot_Plus            INTEGER NOT NULL DEFAULT 0,
    AutoPilot_Plus_PowerGPU   INTEGER,
    DisplayConfigPath         TEXT,
    TimePlayed                INTEGER NOT NULL DEFAULT 0,
    LastPlayed                INTEGER,
    GridImagePath             TEXT,
    HeroImagePath             TEXT,
    BlurredHeroImagePath      TEXT,
    LogoImagePath             TEXT,
    CustomGridPath            TEXT,
    CustomHeroPath            TEXT,
    AvgColor                  TEXT,
    LibrarySource             TEXT,
    PackageFamilyId           TEXT,
    PackageappId              TEXT,
    Path                      TEXT,
    InstallFolder             TEXT,
    libraryAdd                INTEGER NOT NULL DEFAULT 1,
    dynamicLighting           INTEGER NOT NULL DEFAULT 0,
    IsHidden                  INTEGER NOT NULL DEFAULT 0,
    StoreId                   TEXT,
    MetadataSyncedAt          INTEGER,
    InstalledAt               INTEGER,
    InstalledBy               TEXT,
    DateAdded                 INTEGER,
    ParentGameId              INTEGER,
    IsContainerChild          INTEGER NOT NULL DEFAULT 0,
    ContainerTitleKey         TEXT,
    CardId                    TEXT,
    InstalledDevice           INTEGER NOT NULL DEFAULT 1
);
CREATE INDEX IF NOT EXISTS IX_Games_Source ON Games (LibrarySource, gameId);
CREATE INDEX IF NOT EXISTS IX_Games_WHId ON Games (WHId);
CREATE TABLE IF NOT EXISTS GameSessions (
    Id        INTEGER PRIMARY KEY AUTOINCREMENT,
    GameWHId  INTEGER NOT NULL DEFAULT 0,
    GamedbId  INTEGER NOT NULL DEFAULT 0,
    StartTime INTEGER NOT NULL,
    EndTime   INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS SmartProfileOverrides (
    WHId      INTEGER NOT NULL,
    ProfileId INTEGER NOT NULL,
    Data      TEXT,
    CreatedAt INTEGER,
    UpdatedAt INTEGER,
    PRIMARY KEY (WHId, ProfileId)
);
CREATE TABLE IF NOT EXISTS Groups (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Name          TEXT,
    NameKey       TEXT,
    Type          TEXT NOT NULL DEFAULT 'manual',
    Rule          TEXT,
    ShowAsTab     INTEGER NOT NULL DEFAULT 0,
    SortOrder     INTEGER NOT NULL DEFAULT 0,
    IsSystem      INTEGER NOT NULL DEFAULT 0,
    ShowOnHome    INTEGER NOT NULL DEFAULT 0,
    HomeSortOrder INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS GameGroups (
    GroupId  INTEGER NOT NULL,
    GameWhId INTEGER NOT NULL,
    PRIMARY KEY (GroupId, GameWhId)
);
CREATE TABLE IF NOT EXISTS AppGroups (
    GroupId INTEGER NOT NULL,
    AppId   INTEGER NOT NULL,
    PRIMARY KEY (GroupId, AppId)
);
CREATE TABLE IF NOT EXISTS Apps (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    AppType         TEXT,
    LaunchKind      TEXT,
    Title           TEXT,
    TitleKey        TEXT,
    LaunchTarget    TEXT,
    Arguments       TEXT,
    IconPath        TEXT,
    TileImagePath   TEXT,
    LaunchOnStartup INTEGER NOT NULL DEFAULT 0,
    ExtraData       TEXT,
    IsBuiltIn       INTEGER NOT NULL DEFAULT 0,
    SortOrder       INTEGER NOT NULL DEFAULT 0,
    LastLaunched    INTEGER,
    DateAdded       INTEGER,
    CountsAsRecent  INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS AppSettings (
    Key       TEXT PRIMARY KEY,
    Value     INTEGER,
    TextValue TEXT
);
CREATE TABLE IF NOT EXISTS RejectedGames (
    LibrarySource TEXT NOT NULL,
    GameId        TEXT NOT NULL,
    RejectedAt    INTEGER,
    PRIMARY KEY (LibrarySource, GameId)
);
CREATE TABLE IF NOT EXISTS PendingEvents (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    EventName   TEXT NOT NULL,
    ObjectId    INTEGER NOT NULL DEFAULT 0,
    CreatedAt   INTEGER NOT NULL,
    ErrorCode   TEXT,
    ErrorDetail TEXT,
    AppVersion  TEXT
);
CREATE TABLE IF NOT EXISTS GameContainers (
    Position INTEGER PRIMARY KEY,
    Title    TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS EpicCatalog (
    Namespace          TEXT NOT NULL,
    CatalogItemId      TEXT NOT NULL,
    Kind               TEXT,
    Categories         TEXT,
    Title              TEXT,
    PosterUrl          TEXT,
    HeroUrl            TEXT,
    SupportsCloudSaves INTEGER,
    FetchedAt          INTEGER,
    FolderName         TEXT,
    OwnershipToken     INTEGER,
    MainGameItemId     TEXT,
    InstallSizeBytes   INTEGER,
    InstallSizeBuild   TEXT,
    PRIMARY KEY (Namespace, CatalogItemId)
);";

        // The system groups a new database starts with: All Games and the two default tabs.
        private static readonly (string Name, string NameKey, string Rule, int SortOrder)[] SystemGroups =
        {
            ("All games", "group_all_games", "{\"type\":\"all\"}", 0),
            ("Apps", GroupTabRule.AppsNameKey, GroupTabRule.AppsRule, 1),
            ("Game Pass", GroupTabRule.GamePassNameKey, GroupTabRule.GamePassRule, 2),
        };

        // ===================== connection and schema =====================

        /// <summary>
        /// Opens a connection to the database, creating the schema on the first open of this file.
        /// The caller disposes it.
        /// </summary>
        private static SQLiteConnection Open()
        {
            // The path is read once, so the connection and the schema check use the same file even
            // if DatabaseFile changes in between.
            string path = DatabasePath;
            // With pooling off, each Open makes a real file connection. WAL journaling lets
            // readers on other connections proceed while one connection writes.
            var conn = new SQLiteConnection($"Data Source={path};Version=3;Pooling=False;Journal Mode=Wal;");
            conn.Open();
            // This fast path skips the lock once this path's schema is ready. The check is
            // repeated inside the lock because another thread may have finished EnsureSchema in
            // the meantime.
            if (_schemaReadyFor != path)
            {
                lock (_schemaLock)
                {
                    if (_schemaReadyFor != path)
                    {
                        // _schemaReadyFor is set only after EnsureSchema returns, so if it throws,
                        // the path stays unmarked and the next Open tries again.
                        EnsureSchema(conn);
                        _schemaReadyFor = path;
                    }
                }
            }
            // The caller owns the connection and disposes it.
            return conn;
        }

        /// <summary>
        /// Runs from Open inside the schema lock, on a connection with no transaction, so each
        /// statement commits on its own.
        /// </summary>
        private static void EnsureSchema(SQLiteConnection conn)
        {
            // A database without a Games table is a first install; one with it came from an earlier run.
            bool fresh = Scalar(conn, "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'Games';") == null;

            // This runs after the fresh check because once this script has run, the Games table
            // always exists. The base tables come first, then the store-account script, its
            // migrations and the owned-metadata table.
            using (var create = new SQLiteCommand(CreateTables, conn)) create.ExecuteNonQuery();
            // StoreAccountsSql's migrations add columns its CreateTables lacks, so they run after it.
            using (var create = new SQLiteCommand(StoreAccountsSql.CreateTables, conn)) create.ExecuteNonQuery();
            // Migration messages from StoreAccountsSql go to the app log.
            Action<string> log = line => Logger.Instance.Log(line);
            // The two table migrations run before the column checks. Each AddColumnIfMissing then
            // adds one nullable column only when the table lacks it, giving an older database the
            // catalog-id and achievement-progress columns that ReadOwned, UpsertOwnedGames and
            // UpsertAchievements use.
            StoreAccountsSql.MigrateOwnedGames(conn, log);
            StoreAccountsSql.MigrateStoreAccounts(conn, log);
            StoreAccountsSql.AddColumnIfMissing(conn, "OwnedGames", "CatalogNamespace", "TEXT NULL", log);
            StoreAccountsSql.AddColumnIfMissing(conn, "OwnedGames", "CatalogItemId", "TEXT NULL", log);
            StoreAccountsSql.AddColumnIfMissing(conn, "Achievements", "ProgressCurrent", "INTEGER NULL", log);
            StoreAccountsSql.AddColumnIfMissing(conn, "Achievements", "ProgressTarget", "INTEGER NULL", log);
            // The owned-metadata table is created last, after the store-account tables it sits
            // beside.
            using (var create = new SQLiteCommand(OwnedMetadataSql.CreateTable, conn)) create.ExecuteNonQuery();

            // The catalog parser check reads the version it stored last and records the current one.
            object stored = Scalar(conn, "SELECT Value FROM AppSettings WHERE Key = @Key;",
                ("@Key", StoreAccountsSql.XboxCatalogParserVersionKey));
            // A missing or NULL stored version counts as 0, so a database that never recorded a
            // parser version is treated as written by an older parser. StoreAccountsSql decides
            // whether the Xbox catalog data must be invalidated.
            StoreAccountsSql.InvalidateXboxCatalogIfParserChanged(conn,
                stored is null or DBNull ? 0 : Convert.ToInt32(stored), log);
            // The current parser version is then recorded every time. INSERT OR REPLACE rewrites
            // the whole row, setting TextValue to NULL, so the next schema pass compares against
            // this version.
            Exec(conn, "INSERT OR REPLACE INTO AppSettings (Key, Value, TextValue) VALUES (@Key, @Value, NULL);",
                ("@Key", StoreAccountsSql.XboxCatalogParserVersionKey), ("@Value", StoreAccountsSql.XboxCatalogParserVersion));

            // The system groups are seeded only when no system group exists, so renamed or
            // reordered ones are kept. If only some were deleted, the missing ones are not added
            // back.
            if (Convert.ToInt64(Scalar(conn, "SELECT COUNT(*) FROM Groups WHERE IsSystem = 1;")) == 0)
            {
                foreach (var g in SystemGroups)
                {
                    // Each seed row has type 'system', shows as a tab and is flagged IsSystem.
                    // ShowOnHome and HomeSortOrder take their column defaults of 0.
                    Exec(conn, "INSERT INTO Groups (Name, NameKey, Type, Rule, ShowAsTab, SortOrder, IsSystem) " +
                               "VALUES (@Name, @NameKey, 'system', @Rule, 1, @SortOrder, 1);",
                        ("@Name", g.Name), ("@NameKey", g.NameKey), ("@Rule", g.Rule), ("@SortOrder", g.SortOrder));
                }
            }

            // INSERT OR IGNORE keeps the first cohort value written. The first pass on a database
            // with no Games table writes "new"; a pass over a database that had Games but no
            // cohort key writes "existing". Later passes change nothing.
            Exec(conn, "INSERT OR IGNORE INTO AppSettings (Key, TextValue) VALUES (@Key, @Cohort);",
                ("@Key", InstallCohortKey), ("@Cohort", fresh ? "new" : "existing"));
            // Logged once per path and process, since EnsureSchema runs only on the first Open of
            // each path.
            Logger.Instance.Log($"{Tag} schema ready ({(fresh ? "new database" : "existing database")})");
        }

        /// <summary>
        /// An open connection for the owned-metadata store; the caller disposes it.
        /// </summary>
        internal static SQLiteConnection OpenOwnedMetadataConnection() => Open();

        /// <summary>
        /// Builds a command on the connection, enlisted in tx when one is given. Each null argument
        /// is bound as DBNull.Value, which is SQL NULL.
        /// </summary>
        private static SQLiteCommand Command(SQLiteConnection conn, string sql, SQLiteTransaction tx, (string Name, object Value)[] args)
        {
            var cmd = new SQLiteCommand(sql, conn, tx);
            foreach (var (name, value) in args)
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// With no transaction, the statement commits on its own.
        /// </summary>
        private static int Exec(SQLiteConnection conn, string sql, params (string Name, object Value)[] args)
            => Exec(conn, null, sql, args);

        /// <summary>
        /// Returns the rows affected as SQLite reports them, which callers add up as change counts.
        /// An upsert whose DO UPDATE WHERE is false reports 0.
        /// </summary>
        private static int Exec(SQLiteConnection conn, SQLiteTransaction tx, string sql, params (string Name, object Value)[] args)
        {
            using var cmd = Command(conn, sql, tx, args);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row: null when there is no row and
        /// DBNull when the value is NULL. That is why callers test for both.
        /// </summary>
        private static object Scalar(SQLiteConnection conn, string sql, params (string Name, object Value)[] args)
        {
            using var cmd = Command(conn, sql, null, args);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Every row is read into the list before the reader is disposed. The map function must
        /// therefore copy values out of the reader and must not keep the reader.
        /// </summary>
        private static List<T> Query<T>(SQLiteConnection conn, SQLiteTransaction tx, string sql, Func<SQLiteDataReader, T> map,
            params (string Name, object Value)[] args)
        {
            var list = new List<T>();
            using var cmd = Command(conn, sql, tx, args);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(map(reader));
            return list;
        }

        /// <summary>
        /// These overloads open their own connection for a single statement and dispose it
        /// afterwards, so consecutive calls share no transaction.
        /// </summary>
        private static int Exec(string sql, params (string Name, object Value)[] args)
        {
            using var conn = Open();
            return Exec(conn, sql, args);
        }

        private static object Scalar(string sql, params (string Name, object Value)[] args)
        {
            using var conn = Open();
            return Scalar(conn, sql, args);
        }

        /// <summary>
        /// The list is fully read before the connection closes, so the caller can use it
        /// afterwards.
        /// </summary>
        private static List<T> Query<T>(string sql, Func<SQLiteDataReader, T> map, params (string Name, object Value)[] args)
        {
            using var conn = Open();
            return Query(conn, null, sql, map, args);
        }

        // ----- value conversions -----

        private static string Str(IDataRecord r, string column)
        {
            // Looks up the column by name on each call. NULL gives null; any other value is
            // converted with the invariant culture, so a number read as text does not take on
            // local separators.
            int i = r.GetOrdinal(column);
            return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static long? Long(IDataRecord r, string column)
        {
            int i = r.GetOrdinal(column);
            // Convert.ToInt64 accepts integer, real and numeric-text values. NULL gives null
            // rather than 0, so callers can tell a missing value from zero.
            return r.IsDBNull(i) ? null : Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NULL reads as 0.
        /// </summary>
        private static int Int(IDataRecord r, string column) => (int)(Long(r, column) ?? 0);

        /// <summary>
        /// NULL and 0 read as false; any other integer reads as true.
        /// </summary>
        private static bool Bool(IDataRecord r, string column) => (Long(r, column) ?? 0) != 0;

        /// <summary>
        /// Keeps all three states: NULL stays null, 0 is false and anything else is true.
        /// </summary>
        private static bool? NBool(IDataRecord r, string column) => Long(r, column) is long v ? v != 0 : null;

        /// <summary>Epoch milliseconds for a game's times; MinValue and null are stored as NULL.</summary>
        private static object Ms(DateTime? value)
        {
            // Null and MinValue both mean unset, so both are stored as NULL.
            if (value is not DateTime d || d == DateTime.MinValue) return DBNull.Value;
            // A local or unspecified time is converted to UTC first; ToUniversalTime treats
            // Unspecified as local. An instant outside DateTimeOffset's range throws
            // ArgumentOutOfRangeException and is stored as NULL. For example, ten seconds after
            // the Unix epoch in UTC becomes 10000.
            try { return new DateTimeOffset(d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeMilliseconds(); }
            catch (ArgumentOutOfRangeException) { return DBNull.Value; }
        }

        /// <summary>
        /// The value comes back as local time, whereas FromSeconds returns UTC, so game times and
        /// store-account times come back in different DateTime kinds.
        /// </summary>
        private static DateTime? FromMs(long? ms) => ms is long v ? DateTimeOffset.FromUnixTimeMilliseconds(v).LocalDateTime : null;

        /// <summary>Unix seconds for the store-account times (the unit StoreAccountsSql writes).</summary>
        private static object Seconds(DateTime? value)
        {
            if (value is not DateTime d || d == DateTime.MinValue) return DBNull.Value;
            // Same conversion as Ms but in whole seconds, with the sub-second part dropped: 1.9
            // seconds after the epoch gives 1. Unlike Ms, there is no catch around the conversion.
            return new DateTimeOffset(d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeSeconds();
        }

        /// <summary>
        /// The result is a UTC DateTime; NULL stays null.
        /// </summary>
        private static DateTime? FromSeconds(long? seconds) => seconds is long v ? DateTimeOffset.FromUnixTimeSeconds(v).UtcDateTime : null;

        /// <summary>
        /// Read afresh on each access, so two reads within one call can differ by a second.
        /// </summary>
        private static long NowSeconds => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static string InList(IReadOnlyCollection<int> ids, List<(string, object)> args)
        {
            var names = new List<string>();
            foreach (int id in ids)
            {
                string name = "@id" + names.Count;
                names.Add(name);
                args.Add((name, id));
            }
            return string.Join(", ", names);
        }

        // ===================== games =====================

        private static Game ReadGame(SQLiteDataReader r)
        {
            // Genre is stored as one comma-joined string, as GameArgs writes it. It is split back,
            // trimmed and stripped of empty entries, so NULL or "" gives an empty list and "RPG,
            // ,Action" gives [RPG, Action].
            string genre = Str(r, "Genre");
            // TimePlayed is whole seconds. LastPlayed and InstalledAt are epoch milliseconds read
            // back as local time. The four server image paths are stored relative and resolved
            // through AppPaths, while the custom paths are used as stored.
            return new Game
            {
                dbId = Int(r, "dbId"),
                whId = Int(r, "WHId"),
                gameId = Str(r, "gameId"),
                Title = Str(r, "Title"),
                CustomTitle = Str(r, "CustomTitle"),
                igdbId = Int(r, "igdbId"),
                Description = Str(r, "Description"),
                Developer = Str(r, "Developer"),
                Publisher = Str(r, "Publisher"),
                ReleaseDate = Str(r, "ReleaseDate"),
                Genre = string.IsNullOrEmpty(genre)
                    ? new List<string>()
                    : genre.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(),
                PlaytimeMain = Int(r, "PlaytimeMain"),
                PlaytimeExtra = Int(r, "PlaytimeExtra"),
                PlaytimeCompletionist = Int(r, "PlaytimeCompletionist"),
                AutoPilot_Plus_ConfigId = Int(r, "AutoPilot_Plus_ConfigId"),
                AutoPilot_Plus_UserChoice = Int(r, "AutoPilot_Plus_UserChoice"),
                AutoPilot_Plus = Int(r, "AutoPilot_Plus"),
                AutoPilot_Plus_PowerGPU = (int?)Long(r, "AutoPilot_Plus_PowerGPU"),
                DisplayConfigPath = Str(r, "DisplayConfigPath"),
                TimePlayed = TimeSpan.FromSeconds(Long(r, "TimePlayed") ?? 0),
                LastPlayed = FromMs(Long(r, "LastPlayed")),
                GridImagePath = AppPaths.ResolveImagePath(Str(r, "GridImagePath")),
                HeroImagePath = AppPaths.ResolveImagePath(Str(r, "HeroImagePath")),
                BlurredHeroImagePath = AppPaths.ResolveImagePath(Str(r, "BlurredHeroImagePath")),
                LogoImagePath = AppPaths.ResolveImagePath(Str(r, "LogoImagePath")),
                CustomGridPath = Str(r, "CustomGridPath"),
                CustomHeroPath = Str(r, "CustomHeroPath"),
                AvgColor = Str(r, "AvgColor"),
                LibrarySource = Str(r, "LibrarySource"),
                PackageFamilyId = Str(r, "PackageFamilyId"),
                PackageappId = Str(r, "PackageappId"),
                Path = Str(r, "Path"),
                InstallFolder = Str(r, "InstallFolder"),
                libraryAdd = Bool(r, "libraryAdd"),
                dynamicLighting = Bool(r, "dynamicLighting"),
                IsHidden = Bool(r, "IsHidden"),
                StoreId = Str(r, "StoreId"),
                MetadataSyncedAt = Long(r, "MetadataSyncedAt"),
                InstalledAt = FromMs(Long(r, "InstalledAt")),
                InstalledBy = Str(r, "InstalledBy"),
                DateAdded = Long(r, "DateAdded"),
                ParentGameId = (int?)Long(r, "ParentGameId"),
                IsContainerChild = Bool(r, "IsContainerChild"),
                ContainerTitleKey = Str(r, "ContainerTitleKey"),
                CardId = Str(r, "CardId"),
            };
        }

        // The columns the server metadata fills.
        private const string MetadataSet =
            "WHId = @WHId, Title = @Title, igdbId = @igdbId, Description = @Description, Developer = @Developer, " +
            "Publisher = @Publisher, ReleaseDate = @ReleaseDate, Genre = @Genre, PlaytimeMain = @PlaytimeMain, " +
            "PlaytimeExtra = @PlaytimeExtra, PlaytimeCompletionist = @PlaytimeCompletionist, AutoPilot_Plus = @AutoPilot_Plus, " +
            "DisplayConfigPath = @DisplayConfigPath, GridImagePath = @GridImagePath, HeroImagePath = @HeroImagePath, " +
            "BlurredHeroImagePath = @BlurredHeroImagePath, LogoImagePath = @LogoImagePath, AvgColor = @AvgColor, " +
            "libraryAdd = @libraryAdd, StoreId = COALESCE(@StoreId, StoreId), MetadataSyncedAt = COALESCE(@MetadataSyncedAt, MetadataSyncedAt)";

        // The columns a scan fills: where and how the copy is installed.
        private const string InstallSet =
            "LibrarySource = @LibrarySource, gameId = @gameId, PackageFamilyId = @PackageFamilyId, PackageappId = @PackageappId, " +
            "Path = @Path, InstallFolder = @InstallFolder, InstalledDevice = 1, " +
            "InstalledBy = COALESCE(@InstalledBy, InstalledBy), InstalledAt = COALESCE(@InstalledAt, InstalledAt)";

        /// <summary>
        /// InstalledDevice is the literal 1, so every insert through this list starts installed.
        /// CustomTitle, IsHidden and the container columns take their defaults. Values bind by name
        /// from GameArgs.
        /// </summary>
        private const string InsertColumns =
            "(WHId, gameId, Title, igdbId, Description, Developer, Publisher, ReleaseDate, Genre, PlaytimeMain, PlaytimeExtra, " +
            "PlaytimeCompletionist, AutoPilot_Plus_ConfigId, AutoPilot_Plus_UserChoice, AutoPilot_Plus, AutoPilot_Plus_PowerGPU, " +
            "DisplayConfigPath, TimePlayed, LastPlayed, GridImagePath, HeroImagePath, BlurredHeroImagePath, LogoImagePath, AvgColor, " +
            "LibrarySource, PackageFamilyId, PackageappId, Path, InstallFolder, libraryAdd, dynamicLighting, StoreId, MetadataSyncedAt, " +
            "InstalledAt, InstalledBy, DateAdded, CardId, InstalledDevice) VALUES " +
            "(@WHId, @gameId, @Title, @igdbId, @Description, @Developer, @Publisher, @ReleaseDate, @Genre, @PlaytimeMain, @PlaytimeExtra, " +
            "@PlaytimeCompletionist, @AutoPilot_Plus_ConfigId, @AutoPilot_Plus_UserChoice, @AutoPilot_Plus, @AutoPilot_Plus_PowerGPU, " +
            "@DisplayConfigPath, @TimePlayed, @LastPlayed, @GridImagePath, @HeroImagePath, @BlurredHeroImagePath, @LogoImagePath, @AvgColor, " +
            "@LibrarySource, @PackageFamilyId, @PackageappId, @Path, @InstallFolder, @libraryAdd, @dynamicLighting, @StoreId, @MetadataSyncedAt, " +
            "@InstalledAt, @InstalledBy, @DateAdded, @CardId, 1)";

        private static (string, object)[] GameArgs(Game g, params (string, object)[] more)
        {
            var args = new List<(string, object)>
            {
                ("@WHId", g.whId), ("@gameId", g.gameId), ("@Title", g.Title), ("@igdbId", g.igdbId),
                ("@Description", g.Description), ("@Developer", g.Developer), ("@Publisher", g.Publisher),
                ("@ReleaseDate", g.ReleaseDate), ("@Genre", g.Genre == null ? null : string.Join(",", g.Genre)),
                ("@PlaytimeMain", g.PlaytimeMain), ("@PlaytimeExtra", g.PlaytimeExtra), ("@PlaytimeCompletionist", g.PlaytimeCompletionist),
                ("@AutoPilot_Plus_ConfigId", g.AutoPilot_Plus_ConfigId), ("@AutoPilot_Plus_UserChoice", g.AutoPilot_Plus_UserChoice),
                ("@AutoPilot_Plus", g.AutoPilot_Plus), ("@AutoPilot_Plus_PowerGPU", g.AutoPilot_Plus_PowerGPU),
                ("@DisplayConfigPath", g.DisplayConfigPath), ("@TimePlayed", (long)g.TimePlayed.TotalSeconds),
                ("@LastPlayed", Ms(g.LastPlayed)),
                ("@GridImagePath", AppPaths.ToRelativeImagePath(g.GridImagePath)),
                ("@HeroImagePath", AppPaths.ToRelativeImagePath(g.HeroImagePath)),
                ("@BlurredHeroImagePath", AppPaths.ToRelativeImagePath(g.BlurredHeroImagePath)),
                ("@LogoImagePath", AppPaths.ToRelativeImagePath(g.LogoImagePath)), ("@AvgColor", g.AvgColor),
                ("@LibrarySource", g.LibrarySource), ("@PackageFamilyId", g.PackageFamilyId), ("@PackageappId", g.PackageappId),
                ("@Path", g.Path), ("@InstallFolder", g.InstallFolder), ("@libraryAdd", g.libraryAdd ? 1 : 0),
                ("@dynamicLighting", g.dynamicLighting ? 1 : 0), ("@StoreId", g.StoreId), ("@MetadataSyncedAt", g.MetadataSyncedAt),
                ("@InstalledAt", Ms(g.InstalledAt)), ("@InstalledBy", g.InstalledBy), ("@DateAdded", NowSeconds), ("@CardId", g.CardId),
            };
            args.AddRange(more);
            return args.ToArray();
        }

        /// <summary>
        /// Library rows matching <paramref name="filter"/> (a WHERE/ORDER BY tail over the Games
        /// columns, empty for all), at most <paramref name="limit"/> of them; 0 means no limit.
        /// </summary>
        public static List<Game> GetGamesWithLimitAndFilter(string filter, int limit)
        {
            // The filter is inserted into the SQL as text and must be a valid WHERE/ORDER BY tail;
            // only the limit is a parameter. @Limit is bound even when no LIMIT clause uses it.
            // For example, ("WHERE IsHidden = 0", 5) reads up to five visible library rows.
            string sql = $"SELECT * FROM {LibraryRows} {filter}" + (limit > 0 ? " LIMIT @Limit;" : ";");
            return Query(sql, ReadGame, ("@Limit", limit));
        }

        /// <summary>Every installed library game, by title.</summary>
        public static List<Game> GetAllGames()
            => GetGamesWithLimitAndFilter("WHERE InstalledDevice = 1 ORDER BY Title COLLATE NOCASE", 0);

        /// <summary>
        /// Reads any row with that dbId, including rows with libraryAdd 0 and rows not installed;
        /// returns null when there is none.
        /// </summary>
        public static Game GetGameByDbId(int dbId)
            => Query("SELECT * FROM Games WHERE dbId = @dbId;", ReadGame, ("@dbId", dbId)).FirstOrDefault();

        /// <summary>The row with this WHId; an installed one first, then the oldest.</summary>
        public static Game GetGameByWhId(int whId)
            => Query("SELECT * FROM Games WHERE WHId = @WHId ORDER BY InstalledDevice DESC, dbId LIMIT 1;", ReadGame, ("@WHId", whId))
                .FirstOrDefault();

        /// <summary>
        /// One card's installed, visible games by last activity, without the container parents whose
        /// titles show on their own.
        /// </summary>
        public static List<Game> GetGamesByCardId(string cardId)
        {
            // One connection serves both the card query and the set of container parents with
            // visible children.
            using var conn = Open();
            var rows = Query(conn, null, CardRecentSql.InstalledByActivity, ReadGame, ("@CardId", cardId));
            // The rows, their dbId selector and the parent set go to CardRecentSql.Slots, which
            // shapes the final list.
            return CardRecentSql.Slots(rows, g => g.dbId, ContainerParents(conn));
        }

        /// <summary>
        /// Stores a game: merges into the row that already holds its WHId (the one GetGameByWhId
        /// reads) as <see cref="EnrichedFoldRule"/> allows (an Epic copy ObdaVel installed folds only
        /// into a holder of its own store and keeps its InstalledBy), else into the row of the same
        /// store id, else inserts it. The game's own dbId is left as it is.
        /// </summary>
        public static void AddGame(Game game)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // Only a game with a server WHId looks for a holder. WHId 0 is shared by every
            // unmatched row and would pick an unrelated game. The holder is the row GetGameByWhId
            // would return: an installed row first, then the lowest dbId.
            var holder = game.whId != 0
                ? Query(conn, tx, "SELECT dbId, LibrarySource FROM Games WHERE WHId = @WHId ORDER BY InstalledDevice DESC, dbId LIMIT 1;",
                    r => (DbId: Long(r, "dbId"), Source: Str(r, "LibrarySource")), ("@WHId", game.whId)).FirstOrDefault()
                : default;
            // The holder is used unless EnrichedFoldRule answers KeepApart. target is then the
            // holder's boxed dbId, otherwise null.
            object target = holder.DbId != null
                && EnrichedFoldRule.Decide(game.LibrarySource, game.InstalledBy, holder.Source) != EnrichedFold.KeepApart
                ? holder.DbId : null;
            // Otherwise falls back to a row with the same store (case-insensitive) and store id.
            // FindBySourceKey gives null for an empty gameId or when no row matches.
            target ??= FindBySourceKey(conn, game.LibrarySource, game.gameId);
            // The is null or DBNull test covers both no match and a NULL scalar.
            if (target is null or DBNull)
            {
                // A new row starts installed, with DateAdded set to now in seconds.
                Exec(conn, tx, "INSERT INTO Games " + InsertColumns + ";", GameArgs(game));
            }
            else
            {
                // The update rewrites the server metadata and install columns of the target row.
                // StoreId, MetadataSyncedAt, InstalledBy and InstalledAt keep their stored values
                // when the game's are null. TimePlayed, LastPlayed, the custom title and art, and
                // group links are not touched.
                Exec(conn, tx, $"UPDATE Games SET {MetadataSet}, {InstallSet} WHERE dbId = @Target;",
                    GameArgs(game, ("@Target", Convert.ToInt64(target))));
            }
            // The holder lookup and the write commit together.
            tx.Commit();
        }

        /// <summary>
        /// Returns the dbId as a boxed long, or null when gameId is empty or no row matches.
        /// Installed rows win, then the oldest.
        /// </summary>
        private static object FindBySourceKey(SQLiteConnection conn, string source, string gameId)
            => string.IsNullOrEmpty(gameId) ? null : Scalar(conn,
                "SELECT dbId FROM Games WHERE LibrarySource = @Source COLLATE NOCASE AND gameId = @gameId ORDER BY InstalledDevice DESC, dbId LIMIT 1;",
                ("@Source", source), ("@gameId", gameId));

        /// <summary>Writes the server metadata of a stored game, by dbId (by WHId when it has none).</summary>
        public static void UpdateGameMetadata(Game game)
        {
            // A positive dbId targets exactly that row; otherwise every row carrying the game's
            // WHId is updated.
            string where = game.dbId > 0 ? "dbId = @dbId" : "WHId = @WHId";
            // GameArgs supplies @WHId and the appended @dbId, so one argument list serves either
            // WHERE clause.
            Exec($"UPDATE Games SET {MetadataSet} WHERE {where};", GameArgs(game, ("@dbId", game.dbId)));
        }

        /// <summary>
        /// Stamps every row sharing the WHId, storing syncedAt exactly as given.
        /// </summary>
        public static void SetMetadataSyncedAt(int whId, long syncedAt)
            => Exec("UPDATE Games SET MetadataSyncedAt = @At WHERE WHId = @WHId;", ("@At", syncedAt), ("@WHId", whId));

        /// <summary>
        /// Removes only the Games row; DeleteGameSatelliteData clears what hangs off its WHId.
        /// </summary>
        public static void DeleteGameByDbId(int dbId)
            => Exec("DELETE FROM Games WHERE dbId = @dbId;", ("@dbId", dbId));

        /// <summary>Rows kept under a game's WHId: group membership, smart profile overrides and sessions.</summary>
        public static void DeleteGameSatelliteData(int whId)
        {
            // WHId 0 is every unenriched row at once, never one game.
            if (whId == 0) return;
            using var conn = Open();
            // The three deletes share a transaction, so a game's satellite rows go together or not
            // at all.
            using var tx = conn.BeginTransaction();
            Exec(conn, tx, "DELETE FROM GameGroups WHERE GameWhId = @WHId;", ("@WHId", whId));
            Exec(conn, tx, "DELETE FROM SmartProfileOverrides WHERE WHId = @WHId;", ("@WHId", whId));
            Exec(conn, tx, "DELETE FROM GameSessions WHERE GameWHId = @WHId;", ("@WHId", whId));
            tx.Commit();
        }

        /// <summary>
        /// Applies a full scan: scanned games are inserted or brought up to date and marked
        /// installed; installed internal-storage rows the scan did not find are marked not
        /// installed, as are rows on an inserted card it did not find (the scan reads the inserted
        /// cards, each game under its card's CardId). Rows on a card that is not inserted, and games
        /// added by hand, which no scanner finds, are left as they are. Returns how many rows changed
        /// install state.
        /// </summary>
        public static int ApplyScanResultsDiff(List<Game> scanned, IReadOnlySet<string> insertedCardIds)
        {
            // For example, if game A was already installed on internal storage and is scanned
            // again, while game B was installed there but is not scanned, the call returns 1. A is
            // refreshed without counting and B is marked not installed.
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // seen collects the dbId of every row the scan inserted or refreshed, so the sweep
            // below leaves those rows installed.
            var seen = new HashSet<long>();
            // With no card id, UpsertScanned files each game under the game's own CardId.
            int changes = UpsertScanned(conn, tx, scanned, null, seen);

            // Only installed rows that are not container children are sweep candidates;
            // SyncContainerChildren sets the install state of children.
            var installed = Query(conn, tx, "SELECT dbId, CardId, LibrarySource, gameId FROM Games WHERE InstalledDevice = 1 AND IsContainerChild = 0;",
                r => (DbId: Long(r, "dbId") ?? 0, CardId: Str(r, "CardId"), Source: Str(r, "LibrarySource"), GameId: Str(r, "gameId")));
            foreach (var row in installed)
            {
                // Rows this scan touched stay installed.
                if (seen.Contains(row.DbId)) continue;
                // A row whose card is not in insertedCardIds keeps its state, because an unplugged
                // card's games were not scanned. A row with no CardId is on internal storage and
                // is judged by this scan.
                if (!string.IsNullOrEmpty(row.CardId) && !insertedCardIds.Contains(row.CardId)) continue;
                // Both conditions must hold: a row whose source is Manual but whose id
                // ManualGameIdentity does not recognise is still swept.
                if (string.Equals(row.Source, "Manual", StringComparison.OrdinalIgnoreCase) && ManualGameIdentity.IsManual(row.GameId)) continue;
                // Each swept row adds its rows-affected count, 1, to changes.
                changes += Exec(conn, tx, "UPDATE Games SET InstalledDevice = 0 WHERE dbId = @dbId;", ("@dbId", row.DbId));
            }
            // The upserts and the sweep commit together, so a failure leaves install state as it
            // was.
            tx.Commit();
            // scanned?.Count guards the log against a null list, which UpsertScanned also treats
            // as empty.
            Logger.Instance.Log($"{Tag} ApplyScanResultsDiff - {scanned?.Count ?? 0} scanned, {changes} change(s)");
            return changes;
        }

        /// <summary>
        /// Applies one card's scan: its games are inserted or updated on that card, and its rows
        /// the scan did not find are marked not installed. Returns the rows that changed.
        /// </summary>
        public static int ApplyCardScanResultsDiff(string cardId, List<Game> games)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            var seen = new HashSet<long>();
            // Every game here is filed under this cardId, overriding the CardId the game carries.
            int changes = UpsertScanned(conn, tx, games, cardId, seen);
            // Only this card's installed, non-child rows are checked, so rows on other cards and
            // on internal storage are not touched.
            var onCard = Query(conn, tx, "SELECT dbId FROM Games WHERE CardId = @CardId AND InstalledDevice = 1 AND IsContainerChild = 0;",
                r => Long(r, "dbId") ?? 0, ("@CardId", cardId));
            // Every installed row on this card that the scan did not see is marked not installed,
            // one change each.
            foreach (long dbId in onCard.Where(id => !seen.Contains(id)))
                changes += Exec(conn, tx, "UPDATE Games SET InstalledDevice = 0 WHERE dbId = @dbId;", ("@dbId", dbId));
            // The upserts and the sweep commit together.
            tx.Commit();
            Logger.Instance.Log($"{Tag} ApplyCardScanResultsDiff - cardId={cardId} {games?.Count ?? 0} scanned, {changes} change(s)");
            return changes;
        }

        // Inserts or refreshes each scanned game (matched on store and store id) and records the rows it touched;
        // where and by whom a game is installed are the scan's (an Epic copy ObdaVel installed launches its own way).
        private static int UpsertScanned(SQLiteConnection conn, SQLiteTransaction tx, List<Game> scanned, string cardId, HashSet<long> seen)
        {
            int changes = 0;
            // A null list upserts nothing and returns 0.
            foreach (var g in scanned ?? new List<Game>())
            {
                // Games without a store id are skipped and never enter seen, so they cannot match
                // a row or keep one installed.
                if (string.IsNullOrEmpty(g.gameId)) continue;
                // Matches on store (case-insensitive) and store id, preferring an installed row
                // and then the oldest.
                var row = Query(conn, tx,
                    "SELECT dbId, InstalledDevice, CardId FROM Games WHERE LibrarySource = @Source COLLATE NOCASE AND gameId = @gameId " +
                    "ORDER BY InstalledDevice DESC, dbId LIMIT 1;",
                    r => (DbId: Long(r, "dbId") ?? 0, Installed: Bool(r, "InstalledDevice"), CardId: Str(r, "CardId")),
                    ("@Source", g.LibrarySource), ("@gameId", g.gameId)).FirstOrDefault();
                // No match leaves the default tuple, whose DbId is 0, meaning a new row.
                if (row.DbId == 0)
                {
                    // The insert reuses GameArgs but forces three values: libraryAdd to 1, the
                    // card to the scan's card (else the game's own), and InstalledAt to now in
                    // milliseconds when the game has none.
                    var args = GameArgs(g).Select(a => a.Item1 switch
                    {
                        // A scanned game is in the library until the server says otherwise.
                        "@libraryAdd" => ("@libraryAdd", (object)1),
                        "@CardId" => ("@CardId", (object)(cardId ?? g.CardId)),
                        "@InstalledAt" => ("@InstalledAt", g.InstalledAt != null ? Ms(g.InstalledAt) : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                        _ => a,
                    }).ToArray();
                    Exec(conn, tx, "INSERT INTO Games " + InsertColumns + ";", args);
                    // LastInsertRowId gives the new dbId so the caller's sweep keeps the new row
                    // installed.
                    seen.Add(conn.LastInsertRowId);
                    // A new row always counts as one change.
                    changes++;
                    continue;
                }
                seen.Add(row.DbId);
                // The scan's card wins over the game's own CardId; both may be null, meaning
                // internal storage.
                string card = cardId ?? g.CardId;
                // A change is counted only when the install state or the card moves. For example,
                // a game found again on the same card while already installed adds 0; the same
                // game found on internal storage after being on a card adds 1. Card ids compare
                // case-insensitively, and two nulls count as equal.
                if (!row.Installed || !string.Equals(row.CardId, card, StringComparison.OrdinalIgnoreCase))
                    changes++;
                // Refresh rules: empty package ids and a null path, folder or store id keep the
                // stored values. InstalledAt is reset to now only when the row was not installed.
                // InstalledBy and CardId always take the scan's values, so a null InstalledBy
                // clears the stored one.
                Exec(conn, tx,
                    "UPDATE Games SET PackageFamilyId = COALESCE(NULLIF(@PackageFamilyId, ''), PackageFamilyId), " +
                    "PackageappId = COALESCE(NULLIF(@PackageappId, ''), PackageappId), Path = COALESCE(@Path, Path), " +
                    "InstallFolder = COALESCE(@InstallFolder, InstallFolder), StoreId = COALESCE(@StoreId, StoreId), " +
                    "InstalledAt = CASE WHEN InstalledDevice = 0 THEN @Now ELSE InstalledAt END, InstalledBy = @InstalledBy, " +
                    "CardId = @CardId, InstalledDevice = 1 WHERE dbId = @dbId;",
                    ("@PackageFamilyId", g.PackageFamilyId), ("@PackageappId", g.PackageappId), ("@Path", g.Path), ("@InstalledBy", g.InstalledBy),
                    ("@InstallFolder", g.InstallFolder), ("@StoreId", g.StoreId), ("@Now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                    ("@CardId", card), ("@dbId", row.DbId));
            }
            return changes;
        }

        /// <summary>True/false from the row's install flag; null when there is no such row.</summary>
        public static bool? IsGameInstalled(int dbId)
            => Scalar("SELECT InstalledDevice FROM Games WHERE dbId = @dbId;", ("@dbId", dbId)) is object v and not DBNull
                ? Convert.ToInt64(v) != 0
                : null;

        /// <summary>An installed row of this store with this store id.</summary>
        public static bool InstalledGameExists(string librarySource, string gameId)
            => Scalar("SELECT 1 FROM Games WHERE LibrarySource = @Source COLLATE NOCASE AND gameId = @gameId AND InstalledDevice = 1 LIMIT 1;",
                ("@Source", librarySource), ("@gameId", gameId)) != null;

        /// <summary>
        /// The package family matches case-insensitively across every store, container children
        /// included.
        /// </summary>
        public static bool InstalledGameExistsByPackageFamily(string packageFamilyId)
            => Scalar("SELECT 1 FROM Games WHERE PackageFamilyId = @Pfn COLLATE NOCASE AND InstalledDevice = 1 LIMIT 1;",
                ("@Pfn", packageFamilyId)) != null;

        /// <summary>A library row (not one the server turned away) of this store with this store id.</summary>
        public static bool RealGameExists(string librarySource, string gameId)
            => Scalar("SELECT 1 FROM Games WHERE LibrarySource = @Source COLLATE NOCASE AND gameId = @gameId AND libraryAdd = 1 LIMIT 1;",
                ("@Source", librarySource), ("@gameId", gameId)) != null;

        /// <summary>The row of this store with this store id (the container parent row, never a child); installed first.</summary>
        public static Game FindGameByStoreKey(string librarySource, string gameId)
            => Query("SELECT * FROM Games WHERE LibrarySource = @Source COLLATE NOCASE AND gameId = @gameId " +
                     "ORDER BY InstalledDevice DESC, dbId LIMIT 1;", ReadGame, ("@Source", librarySource), ("@gameId", gameId))
                .FirstOrDefault();

        /// <summary>The Xbox row of this package family; installed first, never a container child.</summary>
        public static Game FindGameByPackageFamily(string packageFamilyId)
            => Query("SELECT * FROM Games WHERE PackageFamilyId = @Pfn COLLATE NOCASE AND IsContainerChild = 0 " +
                     "ORDER BY InstalledDevice DESC, dbId LIMIT 1;", ReadGame, ("@Pfn", packageFamilyId))
                .FirstOrDefault();

        /// <summary>Package families of the installed Xbox rows.</summary>
        public static HashSet<string> GetKnownXboxPackageFamilyIds()
            => new(Query("SELECT DISTINCT PackageFamilyId FROM Games WHERE LibrarySource = 'Xbox' AND InstalledDevice = 1 " +
                          "AND PackageFamilyId IS NOT NULL AND PackageFamilyId <> '';", r => Str(r, "PackageFamilyId")),
                StringComparer.OrdinalIgnoreCase);

        /// <summary>Package families of the Xbox games played from here.</summary>
        public static HashSet<string> GetPlayedXboxPackageFamilyIds()
            => new(Query("SELECT DISTINCT PackageFamilyId FROM Games WHERE LibrarySource = 'Xbox' AND TimePlayed > 0 " +
                          "AND PackageFamilyId IS NOT NULL AND PackageFamilyId <> '';", r => Str(r, "PackageFamilyId")),
                StringComparer.Ordinal);

        /// <summary>The key columns of every installed row.</summary>
        public static List<InstalledRow> GetInstalledStoreKeyRows()
            => Query("SELECT dbId, LibrarySource, PackageFamilyId, CardId, gameId FROM Games WHERE InstalledDevice = 1;",
                r => new InstalledRow(Int(r, "dbId"), Str(r, "LibrarySource"), Str(r, "PackageFamilyId"), Str(r, "CardId"), Str(r, "gameId")));

        /// <summary>Title, install flag and path of the given rows, for the card log lines.</summary>
        public static List<(int DbId, string Title, int InstalledDeviceId, string InstalledPath)> GetCardDiagnostics(List<int> dbIds)
        {
            // A null or empty list returns at once, without opening a connection.
            if (dbIds == null || dbIds.Count == 0) return new();
            var args = new List<(string, object)>();
            string list = InList(dbIds, args);
            // CustomTitle wins over Title when it is set.
            return Query($"SELECT dbId, Title, CustomTitle, InstalledDevice, Path FROM Games WHERE dbId IN ({list});",
                r => (Int(r, "dbId"), Str(r, "CustomTitle") ?? Str(r, "Title"), Int(r, "InstalledDevice"), Str(r, "Path")),
                args.ToArray());
        }

        /// <summary>Marks the given card rows not installed.</summary>
        public static int ClearUninstalledCardGames(List<int> dbIds)
        {
            if (dbIds == null || dbIds.Count == 0) return 0;
            var args = new List<(string, object)>();
            string list = InList(dbIds, args);
            // Any listed dbId is marked not installed, whatever its card; the count returned is
            // the rows actually updated, so ids with no row add nothing.
            return Exec($"UPDATE Games SET InstalledDevice = 0 WHERE dbId IN ({list});", args.ToArray());
        }

        /// <summary>Stamps the install time of a store's row; returns the rows written (0 when the row is not there yet).</summary>
        public static int SetInstalledAt(string librarySource, string gameId, DateTime at)
            => Exec("UPDATE Games SET InstalledAt = @At WHERE LibrarySource = @Source COLLATE NOCASE AND gameId = @gameId;",
                ("@At", Ms(at)), ("@Source", librarySource), ("@gameId", gameId));

        // WHId 0 is every game the server hasn't matched, never one game: the setters below change
        // no row for it (as DeleteGameSatelliteData).
        private static void ExecForWhId(int whId, string sql, params (string Name, object Value)[] args)
        {
            if (whId == 0) return;
            // @WHId is appended to the caller's arguments, so each setter's SQL only has to name
            // it. The change applies to every row sharing that WHId.
            Exec(sql, [.. args, ("@WHId", whId)]);
        }

        /// <summary>
        /// Sets the launch path on every row of the WHId, whichever device the row is on.
        /// </summary>
        public static void SetGamePath(int whId, string path)
            => ExecForWhId(whId, "UPDATE Games SET Path = @Path WHERE WHId = @WHId;", ("@Path", path));

        /// <summary>
        /// A null value clears the custom title; GetCardDiagnostics then falls back to Title.
        /// </summary>
        public static void SetCustomTitle(int whId, string customTitle)
            => ExecForWhId(whId, "UPDATE Games SET CustomTitle = @V WHERE WHId = @WHId;", ("@V", customTitle));

        public static void SetCustomGridPath(int whId, string path)
            => ExecForWhId(whId, "UPDATE Games SET CustomGridPath = @V WHERE WHId = @WHId;", ("@V", path));

        public static void SetCustomHeroPath(int whId, string path)
            => ExecForWhId(whId, "UPDATE Games SET CustomHeroPath = @V WHERE WHId = @WHId;", ("@V", path));

        /// <summary>Drops the custom title and artwork.</summary>
        public static void ResetCustomizations(int whId)
            => ExecForWhId(whId, "UPDATE Games SET CustomTitle = NULL, CustomGridPath = NULL, CustomHeroPath = NULL WHERE WHId = @WHId;");

        /// <summary>
        /// Stored as 0 or 1. Hidden children drop out of ContainerParents and
        /// GetContainerParentsWithVisibleChildren.
        /// </summary>
        public static void SetGameHidden(int whId, bool hidden)
            => ExecForWhId(whId, "UPDATE Games SET IsHidden = @V WHERE WHId = @WHId;", ("@V", hidden ? 1 : 0));

        /// <summary>The applied smart profile and its GPU power; 0 and null clear it.</summary>
        public static void SetAutoPilotPlusConfigId(int whId, int configId, int? powerGpu)
            => ExecForWhId(whId, "UPDATE Games SET AutoPilot_Plus_ConfigId = @C, AutoPilot_Plus_PowerGPU = @P WHERE WHId = @WHId;",
                ("@C", configId), ("@P", powerGpu));

        // ===================== rejected games =====================

        /// <summary>Keys "LibrarySource:gameId" of the games the server turned away.</summary>
        public static HashSet<string> GetRejectedGames()
            => new(Query("SELECT LibrarySource, GameId FROM RejectedGames;", r => Str(r, "LibrarySource") + ":" + Str(r, "GameId")));

        /// <summary>
        /// INSERT OR REPLACE keeps one row per (LibrarySource, GameId) and refreshes RejectedAt on
        /// a repeat. The parameters come as gameId first, then the store.
        /// </summary>
        public static void AddRejectedGame(string gameId, string librarySource)
            => Exec("INSERT OR REPLACE INTO RejectedGames (LibrarySource, GameId, RejectedAt) VALUES (@Source, @gameId, @At);",
                ("@Source", librarySource), ("@gameId", gameId), ("@At", NowSeconds));

        /// <summary>
        /// The store is compared case-sensitively here, unlike the Games lookups, which use NOCASE.
        /// </summary>
        public static bool IsGameRejected(string gameId, string librarySource)
            => Scalar("SELECT 1 FROM RejectedGames WHERE LibrarySource = @Source AND GameId = @gameId;",
                ("@Source", librarySource), ("@gameId", gameId)) != null;

        // ===================== groups =====================

        private static Group ReadGroup(SQLiteDataReader r) => new()
        {
            Id = Int(r, "Id"),
            Name = Str(r, "Name"),
            NameKey = Str(r, "NameKey"),
            Type = Str(r, "Type"),
            Rule = Str(r, "Rule"),
            ShowAsTab = Bool(r, "ShowAsTab"),
            SortOrder = Int(r, "SortOrder"),
            IsSystem = Bool(r, "IsSystem"),
            ShowOnHome = Bool(r, "ShowOnHome"),
            HomeSortOrder = Int(r, "HomeSortOrder"),
        };

        /// <summary>The groups in their order; the hidden-games group only when <paramref name="showHidden"/>.</summary>
        public static List<Group> GetGroups(bool showHidden)
            => Query("SELECT * FROM Groups WHERE @ShowHidden = 1 OR Rule IS NULL OR Rule <> @Hidden ORDER BY SortOrder, Id;", ReadGroup,
                ("@ShowHidden", showHidden ? 1 : 0), ("@Hidden", HiddenRule));

        /// <summary>A new manual group after the others; null for a blank name.</summary>
        public static Group CreateGroup(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            using var conn = Open();
            // SortOrder is 10 past the current maximum, so a new group goes last: a maximum of 2
            // gives 12, and an empty table gives 10. The group is not shown as a tab until
            // SetGroupVisibility turns it on.
            Exec(conn, "INSERT INTO Groups (Name, Type, SortOrder) VALUES (@Name, 'manual', " +
                       "(SELECT COALESCE(MAX(SortOrder), 0) + 10 FROM Groups));", ("@Name", name.Trim()));
            // LastInsertRowId is read on the same connection right after the insert, so it is this
            // group's Id.
            return Query(conn, null, "SELECT * FROM Groups WHERE Id = @Id;", ReadGroup, ("@Id", conn.LastInsertRowId)).FirstOrDefault();
        }

        /// <summary>
        /// The name is stored as given, without CreateGroup's trim or blank check.
        /// </summary>
        public static void RenameGroup(int groupId, string name)
            => Exec("UPDATE Groups SET Name = @Name WHERE Id = @Id;", ("@Name", name), ("@Id", groupId));

        /// <summary>Deletes a group with its memberships.</summary>
        public static void DeleteGroup(int groupId)
        {
            using var conn = Open();
            // The memberships and the group row go in one transaction, so no membership outlives
            // its group.
            using var tx = conn.BeginTransaction();
            Exec(conn, tx, "DELETE FROM GameGroups WHERE GroupId = @Id;", ("@Id", groupId));
            Exec(conn, tx, "DELETE FROM AppGroups WHERE GroupId = @Id;", ("@Id", groupId));
            Exec(conn, tx, "DELETE FROM Groups WHERE Id = @Id;", ("@Id", groupId));
            tx.Commit();
        }

        public static void SetGroupOrder(int groupId, int sortOrder)
            => Exec("UPDATE Groups SET SortOrder = @V WHERE Id = @Id;", ("@V", sortOrder), ("@Id", groupId));

        /// <summary>Whether the group shows as a library tab.</summary>
        public static void SetGroupVisibility(int groupId, bool showAsTab)
            => Exec("UPDATE Groups SET ShowAsTab = @V WHERE Id = @Id;", ("@V", showAsTab ? 1 : 0), ("@Id", groupId));

        /// <summary>Whether the group shows as a row on the home view; a group turned on goes last there.</summary>
        public static void SetGroupShowOnHome(int groupId, bool showOnHome)
            => Exec("UPDATE Groups SET ShowOnHome = @V, HomeSortOrder = CASE WHEN @V = 1 " +
                    "THEN (SELECT COALESCE(MAX(HomeSortOrder), 0) + 1 FROM Groups) ELSE HomeSortOrder END WHERE Id = @Id;",
                ("@V", showOnHome ? 1 : 0), ("@Id", groupId));

        /// <summary>Adds a game by WHId; false when it has none yet (not in the catalog), so it cannot join.</summary>
        public static bool AddGameToGroup(int groupId, int whId)
        {
            // WHId 0 and the provisional negative WHIds of container children cannot join a group.
            if (whId <= 0) return false;
            // INSERT OR IGNORE makes adding an existing member a no-op, and true is returned
            // either way.
            Exec("INSERT OR IGNORE INTO GameGroups (GroupId, GameWhId) VALUES (@G, @W);", ("@G", groupId), ("@W", whId));
            return true;
        }

        public static void RemoveGameFromGroup(int groupId, int whId)
            => Exec("DELETE FROM GameGroups WHERE GroupId = @G AND GameWhId = @W;", ("@G", groupId), ("@W", whId));

        public static void AddAppToGroup(int groupId, int appId)
            => Exec("INSERT OR IGNORE INTO AppGroups (GroupId, AppId) VALUES (@G, @A);", ("@G", groupId), ("@A", appId));

        public static void RemoveAppFromGroup(int groupId, int appId)
            => Exec("DELETE FROM AppGroups WHERE GroupId = @G AND AppId = @A;", ("@G", groupId), ("@A", appId));

        public static List<int> GetGroupIdsForGame(int whId)
            => Query("SELECT GroupId FROM GameGroups WHERE GameWhId = @W;", r => Int(r, "GroupId"), ("@W", whId));

        public static List<int> GetGroupIdsForApp(int appId)
            => Query("SELECT GroupId FROM AppGroups WHERE AppId = @A;", r => Int(r, "GroupId"), ("@A", appId));

        public static List<int> GetGameWhIdsInGroup(int groupId)
            => Query("SELECT GameWhId FROM GameGroups WHERE GroupId = @G;", r => Int(r, "GameWhId"), ("@G", groupId));

        public static List<int> GetAppIdsInGroup(int groupId)
            => Query("SELECT AppId FROM AppGroups WHERE GroupId = @G;", r => Int(r, "AppId"), ("@G", groupId));

        // ===================== apps =====================

        private static Models.App ReadApp(SQLiteDataReader r) => new()
        {
            Id = Int(r, "Id"),
            AppType = Str(r, "AppType"),
            LaunchKind = Str(r, "LaunchKind"),
            Title = Str(r, "Title"),
            TitleKey = Str(r, "TitleKey"),
            LaunchTarget = Str(r, "LaunchTarget"),
            Arguments = Str(r, "Arguments"),
            IconPath = Str(r, "IconPath"),
            TileImagePath = Str(r, "TileImagePath"),
            LaunchOnStartup = Bool(r, "LaunchOnStartup"),
            ExtraData = Str(r, "ExtraData"),
            IsBuiltIn = Bool(r, "IsBuiltIn"),
            SortOrder = Int(r, "SortOrder"),
            LastLaunched = Long(r, "LastLaunched"),
            DateAdded = Long(r, "DateAdded"),
            CountsAsRecent = Bool(r, "CountsAsRecent"),
        };

        private static (string, object)[] AppArgs(Models.App a) => new (string, object)[]
        {
            ("@Id", a.Id), ("@AppType", a.AppType), ("@LaunchKind", a.LaunchKind), ("@Title", a.Title), ("@TitleKey", a.TitleKey),
            ("@LaunchTarget", a.LaunchTarget), ("@Arguments", a.Arguments), ("@IconPath", a.IconPath), ("@TileImagePath", a.TileImagePath),
            ("@LaunchOnStartup", a.LaunchOnStartup ? 1 : 0), ("@ExtraData", a.ExtraData), ("@IsBuiltIn", a.IsBuiltIn ? 1 : 0),
            ("@SortOrder", a.SortOrder), ("@LastLaunched", a.LastLaunched), ("@DateAdded", a.DateAdded),
            ("@CountsAsRecent", a.CountsAsRecent ? 1 : 0),
        };

        /// <summary>
        /// Ties in SortOrder fall back to Id, the order of insertion.
        /// </summary>
        public static List<Models.App> GetApps()
            => Query("SELECT * FROM Apps ORDER BY SortOrder, Id;", ReadApp);

        /// <summary>Inserts an app and sets its new Id.</summary>
        public static int AddApp(Models.App app)
        {
            using var conn = Open();
            // DateAdded falls back to now in seconds when the app has none.
            Exec(conn, "INSERT INTO Apps (AppType, LaunchKind, Title, TitleKey, LaunchTarget, Arguments, IconPath, TileImagePath, " +
                       "LaunchOnStartup, ExtraData, IsBuiltIn, SortOrder, LastLaunched, DateAdded, CountsAsRecent) VALUES " +
                       "(@AppType, @LaunchKind, @Title, @TitleKey, @LaunchTarget, @Arguments, @IconPath, @TileImagePath, " +
                       "@LaunchOnStartup, @ExtraData, @IsBuiltIn, @SortOrder, @LastLaunched, COALESCE(@DateAdded, @Now), @CountsAsRecent);",
                AppArgs(app).Append(("@Now", NowSeconds)).ToArray());
            // The new Id is written back onto the passed object as well as returned.
            app.Id = (int)conn.LastInsertRowId;
            return app.Id;
        }

        /// <summary>
        /// Every column is written from the object, including DateAdded and LastLaunched, so a null
        /// in either clears the stored value.
        /// </summary>
        public static void UpdateApp(Models.App app)
            => Exec("UPDATE Apps SET AppType = @AppType, LaunchKind = @LaunchKind, Title = @Title, TitleKey = @TitleKey, " +
                    "LaunchTarget = @LaunchTarget, Arguments = @Arguments, IconPath = @IconPath, TileImagePath = @TileImagePath, " +
                    "LaunchOnStartup = @LaunchOnStartup, ExtraData = @ExtraData, IsBuiltIn = @IsBuiltIn, SortOrder = @SortOrder, " +
                    "LastLaunched = @LastLaunched, DateAdded = @DateAdded, CountsAsRecent = @CountsAsRecent WHERE Id = @Id;", AppArgs(app));

        /// <summary>Deletes an app with its group memberships.</summary>
        public static void DeleteApp(int appId)
        {
            using var conn = Open();
            // The memberships and the app row are deleted together in one transaction.
            using var tx = conn.BeginTransaction();
            Exec(conn, tx, "DELETE FROM AppGroups WHERE AppId = @Id;", ("@Id", appId));
            Exec(conn, tx, "DELETE FROM Apps WHERE Id = @Id;", ("@Id", appId));
            tx.Commit();
        }

        /// <summary>
        /// Stamped in Unix seconds, the unit of the Apps time columns.
        /// </summary>
        public static void UpdateAppLastLaunched(int appId)
            => Exec("UPDATE Apps SET LastLaunched = @Now WHERE Id = @Id;", ("@Now", NowSeconds), ("@Id", appId));

        // ===================== settings rows =====================

        /// <summary>The integer value of a setting; null when it was never stored.</summary>
        public static int? GetAppSetting(string key)
            => Scalar("SELECT Value FROM AppSettings WHERE Key = @Key;", ("@Key", key)) is object v and not DBNull ? Convert.ToInt32(v) : null;

        /// <summary>
        /// The upsert touches only Value, so a TextValue stored under the same key survives; both
        /// kinds share one row per key.
        /// </summary>
        public static void SetAppSetting(string key, int value)
            => Exec("INSERT INTO AppSettings (Key, Value) VALUES (@Key, @Value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;",
                ("@Key", key), ("@Value", value));

        /// <summary>
        /// A key that was never stored, or whose Value is NULL, yields defaultValue.
        /// </summary>
        public static int GetAppSettingInt(string key, int defaultValue) => GetAppSetting(key) ?? defaultValue;

        public static void SetAppSettingInt(string key, int value) => SetAppSetting(key, value);

        /// <summary>The text value of a setting; null when it was never stored or was cleared.</summary>
        public static string GetAppSettingText(string key)
            => Scalar("SELECT TextValue FROM AppSettings WHERE Key = @Key;", ("@Key", key)) is string s ? s : null;

        /// <summary>
        /// The upsert touches only TextValue, leaving an integer Value under the same key as it
        /// was.
        /// </summary>
        public static void SetAppSettingText(string key, string value)
            => Exec("INSERT INTO AppSettings (Key, TextValue) VALUES (@Key, @Value) ON CONFLICT(Key) DO UPDATE SET TextValue = excluded.TextValue;",
                ("@Key", key), ("@Value", value));

        /// <summary>
        /// The text is cleared but the row and its integer Value stay, so GetAppSetting still finds
        /// it.
        /// </summary>
        public static void ClearAppSettingText(string key)
            => Exec("UPDATE AppSettings SET TextValue = NULL WHERE Key = @Key;", ("@Key", key));

        /// <summary>
        /// Removes the whole row, both the integer and the text value.
        /// </summary>
        public static void DeleteAppSetting(string key)
            => Exec("DELETE FROM AppSettings WHERE Key = @Key;", ("@Key", key));

        /// <summary>"new" when this database was made by this install, "existing" when an earlier run made it.</summary>
        public static string GetInstallCohort() => GetAppSettingText(InstallCohortKey);

        // ===================== pending events =====================

        /// <summary>Queues an event that could not be sent, for a later launch.</summary>
        public static void InsertPendingEvent(string eventName, int objectId, string errorCode, string errorDetail, string appVersion)
            => Exec("INSERT INTO PendingEvents (EventName, ObjectId, CreatedAt, ErrorCode, ErrorDetail, AppVersion) " +
                    "VALUES (@EventName, @ObjectId, @CreatedAt, @ErrorCode, @ErrorDetail, @AppVersion);",
                ("@EventName", eventName), ("@ObjectId", objectId), ("@CreatedAt", NowSeconds), ("@ErrorCode", errorCode),
                ("@ErrorDetail", errorDetail), ("@AppVersion", appVersion));

        /// <summary>The queued events, oldest first.</summary>
        public static List<PendingEventRecord> GetPendingEvents()
            => Query("SELECT * FROM PendingEvents ORDER BY Id;", r => new PendingEventRecord
            {
                Id = Long(r, "Id") ?? 0, EventName = Str(r, "EventName"), ObjectId = Int(r, "ObjectId"),
                CreatedAt = Long(r, "CreatedAt") ?? 0, ErrorCode = Str(r, "ErrorCode"),
                ErrorDetail = Str(r, "ErrorDetail"), AppVersion = Str(r, "AppVersion"),
            });

        /// <summary>Takes a sent event off the queue.</summary>
        public static void DeletePendingEvent(long id) => Exec("DELETE FROM PendingEvents WHERE Id = @Id;", ("@Id", id));

        // ===================== containers =====================

        private static HashSet<int> ContainerParents(SQLiteConnection conn)
            => new(Query(conn, null, "SELECT DISTINCT ParentGameId FROM Games WHERE IsContainerChild = 1 AND ParentGameId IS NOT NULL " +
                                     "AND InstalledDevice = 1 AND IsHidden = 0;", r => Int(r, "ParentGameId")));

        /// <summary>dbIds of the container rows that have at least one installed, visible title under them.</summary>
        public static HashSet<int> GetContainerParentsWithVisibleChildren()
        {
            using var conn = Open();
            return ContainerParents(conn);
        }

        /// <summary>The cached container map and its version; empty with a null version when none was stored.</summary>
        public static (List<GameContainerTitle> Titles, string Version) GetGameContainers()
        {
            // Each Title column holds one JSON-serialised GameContainerTitle, read back in
            // Position order. A row that deserialises to null is dropped.
            var titles = Query("SELECT Title FROM GameContainers ORDER BY Position;",
                r => System.Text.Json.JsonSerializer.Deserialize<GameContainerTitle>(Str(r, "Title")));
            // The version is kept in its own settings row, written together with the map by
            // ReplaceGameContainers.
            return (titles.Where(t => t != null).ToList(), GetAppSettingText("game_containers_version"));
        }

        /// <summary>Replaces the cached container map; false when the write failed.</summary>
        public static bool ReplaceGameContainers(IEnumerable<GameContainerTitle> titles, string version)
        {
            // Any exception is logged and turned into false. The transaction is then disposed
            // without Commit, so it rolls back and the previous map stays.
            try
            {
                using var conn = Open();
                using var tx = conn.BeginTransaction();
                // Delete everything, then reinsert in the given order with positions counting from
                // 0.
                Exec(conn, tx, "DELETE FROM GameContainers;");
                int position = 0;
                foreach (var t in titles)
                    Exec(conn, tx, "INSERT INTO GameContainers (Position, Title) VALUES (@P, @T);",
                        ("@P", position++), ("@T", System.Text.Json.JsonSerializer.Serialize(t)));
                // The version is written in the same transaction, so the map and its version
                // always change together.
                Exec(conn, tx, "INSERT INTO AppSettings (Key, TextValue) VALUES ('game_containers_version', @V) " +
                               "ON CONFLICT(Key) DO UPDATE SET TextValue = excluded.TextValue;", ("@V", version));
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} ReplaceGameContainers failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Brings a container's title rows in line: each installed title gets its own row under the
        /// parent (a provisional negative WHId until the server names one, then re-keyed), and rows
        /// of titles no longer installed are marked not installed. Null when nothing changed.
        /// </summary>
        public static (int, int, int)? SyncContainerChildren(Game parentRow, string parentIdentity,
            IReadOnlyList<GameContainerTitle> children, IReadOnlyList<GameContainerTitle> titles)
        {
            // A parent with no stored row cannot own child rows.
            if (parentRow == null || parentRow.dbId <= 0) return null;
            int added = 0, updated = 0, hidden = 0;
            // Title keys of the installed children, compared case-insensitively. Every entry of
            // titles is checked against this set.
            var installedKeys = new HashSet<string>(children.Select(c => c.TitleKey), StringComparer.OrdinalIgnoreCase);
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            foreach (var title in titles)
            {
                // The child row's gameId is derived from the parent identity and the title key,
                // and it is looked up under the Xbox store.
                string childId = ContainerDerivation.ChildGameId(parentIdentity, title.TitleKey);
                // The lookup uses gameId alone, whatever the row's parent or install state.
                var row = Query(conn, tx, "SELECT dbId, WHId, Title, InstalledDevice, ParentGameId FROM Games " +
                                          "WHERE LibrarySource = 'Xbox' AND gameId = @gameId LIMIT 1;",
                    r => (DbId: Int(r, "dbId"), WhId: Int(r, "WHId"), Title: Str(r, "Title"), Installed: Bool(r, "InstalledDevice"),
                        Parent: Long(r, "ParentGameId")),
                    ("@gameId", childId)).FirstOrDefault();
                bool installed = installedKeys.Contains(title.TitleKey);
                if (row.DbId == 0)
                {
                    // Rows are created only for installed titles; a title that is not installed
                    // and has no row is skipped.
                    if (!installed) continue;
                    // The current minimum WHId over all games goes to ContainerSql.ChildWhId
                    // together with the title's server id. An empty table passes int.MinValue.
                    object min = Scalar(conn, "SELECT MIN(WHId) FROM Games;");
                    int whId = ContainerSql.ChildWhId(title.ServerGameId, min is null or DBNull ? int.MinValue : Convert.ToInt32(min));
                    // The child copies the parent's package ids, path, folder and card. It is
                    // flagged as a container child with its title key, and gets InstalledAt in
                    // milliseconds and DateAdded in seconds.
                    Exec(conn, tx,
                        "INSERT INTO Games (WHId, gameId, Title, igdbId, LibrarySource, PackageFamilyId, PackageappId, Path, InstallFolder, " +
                        "libraryAdd, ParentGameId, IsContainerChild, ContainerTitleKey, CardId, InstalledDevice, InstalledAt, DateAdded) VALUES " +
                        "(@WHId, @gameId, @Title, @igdbId, 'Xbox', @Pfn, @AppId, @Path, @Folder, 1, @Parent, 1, @Key, @CardId, 1, @Now, @NowS);",
                        ("@WHId", whId), ("@gameId", childId), ("@Title", title.TitleDisplayName), ("@igdbId", title.IgdbId ?? 0),
                        ("@Pfn", parentRow.PackageFamilyId), ("@AppId", parentRow.PackageappId), ("@Path", parentRow.Path),
                        ("@Folder", parentRow.InstallFolder), ("@Parent", parentRow.dbId), ("@Key", title.TitleKey),
                        ("@CardId", parentRow.CardId), ("@Now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("@NowS", NowSeconds));
                    added++;
                    continue;
                }
                if (!installed)
                {
                    // Counted only when the row was installed, because the UPDATE requires
                    // InstalledDevice = 1; a title already marked not installed adds 0.
                    hidden += Exec(conn, tx, "UPDATE Games SET InstalledDevice = 0 WHERE dbId = @dbId AND InstalledDevice = 1;", ("@dbId", row.DbId));
                    continue;
                }
                bool changed = false;
                // The row is re-keyed when ContainerSql.NeedsRekey reports that its WHId and the
                // server id differ. On that path the code asserts that ServerGameId has a value.
                if (ContainerSql.NeedsRekey(row.WhId, title.ServerGameId))
                {
                    ContainerSql.RekeyChild(conn, tx, row.DbId, row.WhId, title.ServerGameId!.Value);
                    changed = true;
                }
                // Install flag, parent, title, child flag and key are rewritten only when the
                // install state, the parent or the title differs. Titles compare ordinally.
                if (!row.Installed || row.Parent != parentRow.dbId || row.Title != title.TitleDisplayName)
                {
                    Exec(conn, tx, "UPDATE Games SET InstalledDevice = 1, ParentGameId = @Parent, Title = @Title, IsContainerChild = 1, " +
                                   "ContainerTitleKey = @Key WHERE dbId = @dbId;",
                        ("@Parent", parentRow.dbId), ("@Title", title.TitleDisplayName), ("@Key", title.TitleKey), ("@dbId", row.DbId));
                    changed = true;
                }
                // A row that was both re-keyed and rewritten counts once as updated.
                if (changed) updated++;
            }
            tx.Commit();
            // For example, one newly installed title and one removed title give (1, 0, 1), and no
            // change at all gives null.
            return added + updated + hidden == 0 ? null : (added, updated, hidden);
        }

        /// <summary>Renames a container row and drops its artwork; false when the title was already that.</summary>
        public static bool RenameContainerParent(int dbId, string title)
            => Exec("UPDATE Games SET Title = @Title, GridImagePath = NULL, HeroImagePath = NULL, BlurredHeroImagePath = NULL " +
                    "WHERE dbId = @dbId AND (Title IS NULL OR Title <> @Title);", ("@Title", title), ("@dbId", dbId)) > 0;

        /// <summary>Writes a container row's artwork (paths relative to the user-data folder).</summary>
        public static bool SetContainerArtwork(int dbId, string grid, string hero, string blurredHero)
            => Exec("UPDATE Games SET GridImagePath = @Grid, HeroImagePath = @Hero, BlurredHeroImagePath = @Blur WHERE dbId = @dbId;",
                ("@Grid", grid), ("@Hero", hero), ("@Blur", blurredHero), ("@dbId", dbId)) > 0;

        /// <summary>Titles under the container that have no artwork take the container's; returns how many.</summary>
        public static int LendContainerArtworkToChildren(int parentDbId)
            => Exec("UPDATE Games SET GridImagePath = p.GridImagePath, HeroImagePath = p.HeroImagePath, BlurredHeroImagePath = p.BlurredHeroImagePath " +
                    "FROM (SELECT GridImagePath, HeroImagePath, BlurredHeroImagePath FROM Games WHERE dbId = @Parent) AS p " +
                    "WHERE Games.ParentGameId = @Parent AND (Games.GridImagePath IS NULL OR Games.GridImagePath = '') " +
                    "AND p.GridImagePath IS NOT NULL AND p.GridImagePath <> '';", ("@Parent", parentDbId));

        /// <summary>Marks every container title unsynced, so its details are read again; returns how many.</summary>
        public static int ClearContainerChildrenMetadataSyncedAt()
            => Exec("UPDATE Games SET MetadataSyncedAt = NULL WHERE IsContainerChild = 1;");

        /// <summary>Records the Store product id of scanned Xbox rows (gameId → store id); returns the rows changed.</summary>
        public static int SetXboxStoreIds(Dictionary<string, string> storeIdsByGameId)
        {
            if (storeIdsByGameId == null || storeIdsByGameId.Count == 0) return 0;
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            int changed = 0;
            // Only Xbox rows whose StoreId is NULL or different are updated, so repeating the same
            // map returns 0 for rows already set.
            foreach (var (gameId, storeId) in storeIdsByGameId)
                changed += Exec(conn, tx, "UPDATE Games SET StoreId = @S WHERE LibrarySource = 'Xbox' AND gameId = @G " +
                                          "AND (StoreId IS NULL OR StoreId <> @S);", ("@S", storeId), ("@G", gameId));
            tx.Commit();
            return changed;
        }

        /// <summary>
        /// The content packs among the stored Xbox packages, read from each one's MicrosoftGame.Config;
        /// only those of <paramref name="parentIdentity"/> when it is given.
        /// </summary>
        public static List<XboxContentPack> GetXboxContentPacks(string parentIdentity)
        {
            // DISTINCT over (gameId, InstallFolder), so several rows of one install read its
            // config only once.
            var rows = Query("SELECT DISTINCT gameId, InstallFolder FROM Games WHERE LibrarySource = 'Xbox' AND IsContainerChild = 0 " +
                             "AND InstallFolder IS NOT NULL AND InstallFolder <> '';",
                r => (GameId: Str(r, "gameId"), Folder: Str(r, "InstallFolder")));
            var packs = new List<XboxContentPack>();
            foreach (var (gameId, folder) in rows)
            {
                try
                {
                    string path = System.IO.Path.Combine(folder, "MicrosoftGame.Config");
                    // Folders without the config file are skipped.
                    if (!File.Exists(path)) continue;
                    // XboxGameConfig.Parse reads the file text, and XboxContentPack.From returns
                    // null for a config that yields no pack.
                    var pack = XboxContentPack.From(Services.StoreAccounts.Xbox.XboxGameConfig.Parse(File.ReadAllText(path)), gameId, folder);
                    // The parent identity is compared case-insensitively; a null filter keeps
                    // every pack.
                    if (pack != null && (parentIdentity == null || string.Equals(pack.ParentIdentity, parentIdentity, StringComparison.OrdinalIgnoreCase)))
                        packs.Add(pack);
                }
                catch (Exception ex)
                {
                    // A read or parse failure in one folder is logged and skipped, so the
                    // remaining folders are still read.
                    Logger.Instance.LogError($"{Tag} content pack config of '{gameId}' unreadable: {ex.Message}");
                }
            }
            return packs;
        }

        /// <summary>
        /// Takes content-pack rows out of the library: a pack row with playtime or groups is hidden,
        /// any other is deleted.
        /// </summary>
        public static (int Deleted, int Hidden) RemovePackGameRows(IEnumerable<XboxContentPack> packs)
        {
            int deleted = 0, hidden = 0;
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            foreach (var pack in packs)
            {
                // A pack's Identity is the gameId of its own Xbox rows; container children are
                // excluded.
                var rows = Query(conn, tx, "SELECT dbId, WHId, TimePlayed FROM Games WHERE LibrarySource = 'Xbox' AND gameId = @G AND IsContainerChild = 0;",
                    r => (DbId: Int(r, "dbId"), WhId: Int(r, "WHId"), Played: Long(r, "TimePlayed") ?? 0), ("@G", pack.Identity));
                foreach (var row in rows)
                {
                    // A row with WHId 0 cannot be in a group, because AddGameToGroup refuses it,
                    // so the group query is skipped for it.
                    bool grouped = row.WhId != 0 && Scalar(conn, "SELECT 1 FROM GameGroups WHERE GameWhId = @W LIMIT 1;", ("@W", row.WhId)) != null;
                    // For example, a pack row with 30 seconds played is hidden rather than
                    // deleted, and so is a row in any group. Hidden counts only rows that were not
                    // already hidden; any other pack row is deleted.
                    if (row.Played > 0 || grouped)
                        hidden += Exec(conn, tx, "UPDATE Games SET IsHidden = 1 WHERE dbId = @dbId AND IsHidden = 0;", ("@dbId", row.DbId));
                    else
                        deleted += Exec(conn, tx, "DELETE FROM Games WHERE dbId = @dbId;", ("@dbId", row.DbId));
                }
            }
            // The hides and deletes for all packs commit together.
            tx.Commit();
            return (deleted, hidden);
        }
    }
}
