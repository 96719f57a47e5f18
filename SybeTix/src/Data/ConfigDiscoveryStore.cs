/*
 * Stores configuration discovery sessions in the application's SQLite database, and reads and
 * updates the discovery columns on the Games table. A caller starts with CreateSession, which
 * returns the new session id or -1. It then saves steps, observations and watcher errors against
 * that id and closes the session with FinishSession. Every method that takes a session id returns
 * early for ids of zero or below, so a failed create turns the later writes into no-ops. Each call
 * opens and closes its own connection, and the only shared state is two lock-guarded flags
 * recording that the discovery tables and Games columns were set up in this process. Exceptions
 * are caught, logged and turned into a fallback result (-1, null, false, 0 or an empty list)
 * instead of propagating.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SybeTix.Services.ConfigDiscovery;
using SybeTix.Util;

namespace SybeTix.Data
{
    /// <summary>
    /// Config Path discovery persistence. Owns the discovery table creation and all
    /// discovery SQL. The schema bootstraps lazily on first use.
    /// </summary>
    public static class ConfigDiscoveryStore
    {
        /// <summary>
        /// Every method builds a fresh connection from this string. Pooling=False means each Open
        /// creates a new physical SQLite connection to the database file, and each Close releases
        /// it.
        /// </summary>
        private static readonly string DatabasePath =
            $"Data Source={AppPaths.DatabaseFile};Version=3;Pooling=False;";

        // Forces DbOpenTiming.Attach() at type initialisation so the call runs once.
        private static readonly bool _openTimingAttached = DbOpenTiming.Attach();

        /// <summary>
        /// Log prefix used by several messages; others write the same text literally, so renaming
        /// the prefix means changing both forms.
        /// </summary>
        private const string _tag = "ConfigDiscoveryStore";
        /// <summary>
        /// Serialises EnsureSchema so two first callers cannot both run the DDL; _schemaReady is
        /// only read or written while holding it.
        /// </summary>
        private static readonly object _schemaLock = new();
        /// <summary>
        /// Serialises EnsureGamesColumn the same way; _gamesColumnReady is only touched inside that
        /// lock.
        /// </summary>
        private static readonly object _gamesColumnLock = new();
        /// <summary>
        /// Set only after the whole schema script succeeds. A failed attempt leaves it false, so
        /// the next call from any method tries again.
        /// </summary>
        private static bool _schemaReady;
        /// <summary>
        /// Set only after every missing Games column has been added. After a failure, later calls
        /// rerun the column check.
        /// </summary>
        private static bool _gamesColumnReady;

        /// <summary>
        /// Creates the discovery tables if absent. Idempotent; called lazily on first use.
        /// </summary>
        public static void EnsureSchema()
        {
            // The check and the creation share one lock, so a thread that finds the flag false
            // runs the script while others wait and then see it true.
            lock (_schemaLock)
            {
                if (_schemaReady) return;
                try
                {
                    using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                    conn.Open();
                    // Timestamps in every table are Unix seconds. The Steps key (SessionId,
                    // StepIndex) is what SaveStep's upsert conflicts on, and the Observations key
                    // is what INSERT OR REPLACE matches. No foreign keys are declared, so child
                    // rows are removed explicitly by the delete methods. WatcherErrors has no key
                    // and accepts duplicates.
                    using var cmd = new System.Data.SQLite.SQLiteCommand(
                        /*lang=sql*/@"
                CREATE TABLE IF NOT EXISTS ConfigDiscoverySessions (
                    SessionId       INTEGER PRIMARY KEY AUTOINCREMENT,
                    WHId            INTEGER NOT NULL,
                    GameId          TEXT,
                    LibrarySource   TEXT,
                    InstallDir      TEXT,
                    PackageFamily   TEXT,
                    StartedUtc      INTEGER NOT NULL,
                    FinishedUtc     INTEGER,
                    State           TEXT NOT NULL,
                    AnchorStepIndex INTEGER NOT NULL DEFAULT -1,
                    Classification  TEXT,
                    BufferOverflow  INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS ConfigDiscoverySteps (
                    SessionId       INTEGER NOT NULL,
                    StepIndex       INTEGER NOT NULL,
                    OpenedUtc       INTEGER NOT NULL,
                    ClosedUtc       INTEGER,
                    ClosedByMarker  INTEGER NOT NULL DEFAULT 0,
                    Outcome         TEXT,
                    ChangedCount    INTEGER NOT NULL DEFAULT 0,
                    EventCount      INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY (SessionId, StepIndex)
                );

                CREATE TABLE IF NOT EXISTS ConfigDiscoveryObservations (
                    SessionId       INTEGER NOT NULL,
                    StepIndex       INTEGER NOT NULL,
                    Kind            TEXT NOT NULL,
                    Path            TEXT NOT NULL,
                    ValueName       TEXT,
                    View            TEXT,
                    Present         INTEGER NOT NULL DEFAULT 0,
                    Size            INTEGER NOT NULL DEFAULT 0,
                    Hash            TEXT,
                    Data            TEXT,
                    DataKind        TEXT,
                    Error           TEXT,
                    RetainedCopy    TEXT,
                    PRIMARY KEY (SessionId, StepIndex, Kind, Path, ValueName, View)
                );

                CREATE INDEX IF NOT EXISTS IX_ConfigDiscoveryObservations_Session
                    ON ConfigDiscoveryObservations (SessionId, StepIndex);

                CREATE TABLE IF NOT EXISTS ConfigDiscoveryWatcherErrors (
                    SessionId       INTEGER NOT NULL,
                    WhenUtc         INTEGER NOT NULL,
                    Scope           TEXT,
                    Message         TEXT,
                    WasOverflow     INTEGER NOT NULL DEFAULT 0,
                    Restarted       INTEGER NOT NULL DEFAULT 0
                );",
                        conn);
                    // System.Data.SQLite runs every statement in the command text here. IF NOT
                    // EXISTS makes rerunning harmless when another process or an earlier run
                    // already created the tables.
                    cmd.ExecuteNonQuery();
                    conn.Close();
                    _schemaReady = true;
                    Logger.Instance.Log($"[ConfigDiscoveryStore] schema ready");
                }
                catch (System.Exception ex)
                {
                    // The error is only logged. Callers continue, and their own statements then
                    // fail on the missing tables and log separately.
                    Logger.Instance.LogError($"[ConfigDiscoveryStore] EnsureSchema failed: {ex.Message}");
                }
            }
        }

        /// <summary>Persists session header row at session start. Returns the new SessionId.</summary>
        public static long CreateSession(int whId, string gameId, string librarySource,
            string installDir, string packageFamily)
        {
            // Runs before the insert, so a fresh database gets its tables on the first session.
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                // The INSERT and the last_insert_rowid() query run in one command on this private
                // connection, so the id returned belongs to this insert and not to another writer.
                // With AUTOINCREMENT, the first session in an empty table gets id 1.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                INSERT INTO ConfigDiscoverySessions
                    (WHId, GameId, LibrarySource, InstallDir, PackageFamily, StartedUtc, State)
                VALUES (@WHId, @GameId, @LibrarySource, @InstallDir, @PackageFamily, @StartedUtc, 'Running');
                SELECT last_insert_rowid();",
                    conn);
                cmd.Parameters.AddWithValue("@WHId", whId);
                // Null arguments are sent as DBNull.Value so the nullable columns hold SQL NULL.
                // New sessions start in state 'Running', and FindResumableSession looks for that
                // state.
                cmd.Parameters.AddWithValue("@GameId", gameId ?? (object)System.DBNull.Value);
                cmd.Parameters.AddWithValue("@LibrarySource", librarySource ?? (object)System.DBNull.Value);
                cmd.Parameters.AddWithValue("@InstallDir", installDir ?? (object)System.DBNull.Value);
                cmd.Parameters.AddWithValue("@PackageFamily", packageFamily ?? (object)System.DBNull.Value);
                // Whole seconds. FindResumableSession orders by this value, so two sessions
                // started in the same second tie.
                cmd.Parameters.AddWithValue("@StartedUtc", System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // ExecuteScalar returns the SELECT's value boxed; Convert.ToInt64 unboxes it
                // whatever integer type the provider chose.
                long sessionId = System.Convert.ToInt64(cmd.ExecuteScalar());
                conn.Close();
                Logger.Instance.Log($"[{_tag}] session {sessionId} created for whId:{whId}");
                return sessionId;
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[ConfigDiscoveryStore] CreateSession failed: {ex.Message}");
                // The -1 sentinel fails the sessionId <= 0 guards in the save, finish and delete
                // methods.
                return -1;
            }
        }

        /// <summary>Persists one step row (upsert on SessionId+StepIndex).</summary>
        public static void SaveStep(long sessionId, ConfigDiscoveryStepResult step)
        {
            if (sessionId <= 0) return;
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                // The first save of a step inserts it. Later saves of the same index update only
                // the closing fields, so OpenedUtc keeps its first value. Example: step 2 saved at
                // open with OpenedUtc 100 and no ClosedUtc, then saved again at close with
                // ClosedUtc 160, leaves one row holding 100 and 160.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                INSERT INTO ConfigDiscoverySteps
                    (SessionId, StepIndex, OpenedUtc, ClosedUtc, ClosedByMarker, Outcome, ChangedCount, EventCount)
                VALUES (@SessionId, @StepIndex, @OpenedUtc, @ClosedUtc, @ClosedByMarker, @Outcome, @ChangedCount, @EventCount)
                ON CONFLICT(SessionId, StepIndex) DO UPDATE SET
                    ClosedUtc = excluded.ClosedUtc,
                    ClosedByMarker = excluded.ClosedByMarker,
                    Outcome = excluded.Outcome,
                    ChangedCount = excluded.ChangedCount,
                    EventCount = excluded.EventCount;",
                    conn);
                cmd.Parameters.AddWithValue("@SessionId", sessionId);
                cmd.Parameters.AddWithValue("@StepIndex", step.Index);
                // The DateTime is read as UTC through a zero offset, and sub-second parts are
                // dropped. A value of Local kind whose local offset is not zero makes the
                // DateTimeOffset constructor throw, which lands in the catch below.
                cmd.Parameters.AddWithValue("@OpenedUtc", new System.DateTimeOffset(step.OpenedUtc, System.TimeSpan.Zero).ToUnixTimeSeconds());
                // An unset ClosedUtc (default DateTime) marks a step still open and is stored as
                // NULL. LoadClosedSteps and FindResumableSession both treat NULL as open.
                cmd.Parameters.AddWithValue("@ClosedUtc", step.ClosedUtc == default ? System.DBNull.Value : (object)new System.DateTimeOffset(step.ClosedUtc, System.TimeSpan.Zero).ToUnixTimeSeconds());
                cmd.Parameters.AddWithValue("@ClosedByMarker", step.ClosedByMarker ? 1 : 0);
                // The outcome is stored by enum member name. LoadClosedSteps parses it back by
                // name, so renaming a member makes existing rows load as the default outcome.
                cmd.Parameters.AddWithValue("@Outcome", step.Outcome.ToString());
                cmd.Parameters.AddWithValue("@ChangedCount", step.ChangedCandidateCount);
                cmd.Parameters.AddWithValue("@EventCount", step.ObservedEventCount);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] SaveStep {step.Index} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Batch-inserts all observations of a step in one transaction.
        /// </summary>
        public static void SaveObservations(long sessionId, int stepIndex,
            IEnumerable<(ConfigCandidate Candidate, CandidateObservation Observation, string RetainedCopy)> rows)
        {
            if (sessionId <= 0) return;
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                // All rows of the step go in one transaction. If any insert or the enumeration
                // throws, the transaction is disposed without Commit and none of the step's rows
                // are kept.
                using var tx = conn.BeginTransaction();
                // Re-saving the same candidate (Kind, Path, ValueName, View) for the same step
                // replaces the earlier row instead of failing on the key.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                INSERT OR REPLACE INTO ConfigDiscoveryObservations
                    (SessionId, StepIndex, Kind, Path, ValueName, View, Present, Size, Hash, Data, DataKind, Error, RetainedCopy)
                VALUES (@SessionId, @StepIndex, @Kind, @Path, @ValueName, @View, @Present, @Size, @Hash, @Data, @DataKind, @Error, @RetainedCopy);",
                    conn, tx);
                // The sequence is enumerated here, inside the open transaction, so a lazily built
                // sequence runs while the connection is held.
                foreach (var (candidate, obs, retained) in rows)
                {
                    // One command is reused for all rows; parameters are cleared each time so
                    // values never carry over between rows.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@SessionId", sessionId);
                    cmd.Parameters.AddWithValue("@StepIndex", stepIndex);
                    cmd.Parameters.AddWithValue("@Kind", candidate.Kind.ToString());
                    cmd.Parameters.AddWithValue("@Path", candidate.Path);
                    // Null becomes an empty string because ValueName is part of the primary key.
                    // SQLite treats NULLs in such a key as distinct, so null names would never
                    // match and INSERT OR REPLACE would add duplicate rows.
                    cmd.Parameters.AddWithValue("@ValueName", candidate.ValueName ?? string.Empty);
                    // Kind and View are stored by enum name and are both key columns, so renaming
                    // a member changes which existing rows a replace matches.
                    cmd.Parameters.AddWithValue("@View", candidate.View.ToString());
                    cmd.Parameters.AddWithValue("@Present", obs.Present ? 1 : 0);
                    cmd.Parameters.AddWithValue("@Size", obs.Size);
                    // Optional observation fields are stored as NULL when absent. Size and Present
                    // are non-null columns and are always written.
                    cmd.Parameters.AddWithValue("@Hash", obs.Hash ?? (object)System.DBNull.Value);
                    cmd.Parameters.AddWithValue("@Data", obs.Data ?? (object)System.DBNull.Value);
                    cmd.Parameters.AddWithValue("@DataKind", obs.DataKind ?? (object)System.DBNull.Value);
                    cmd.Parameters.AddWithValue("@Error", obs.Error ?? (object)System.DBNull.Value);
                    cmd.Parameters.AddWithValue("@RetainedCopy", retained ?? (object)System.DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                conn.Close();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] SaveObservations step {stepIndex} failed: {ex.Message}");
            }
        }

        /// <summary>Batch-inserts watcher error records for the session.</summary>
        public static void SaveWatcherErrors(long sessionId, IEnumerable<WatcherErrorRecord> errors)
        {
            if (sessionId <= 0) return;
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                using var tx = conn.BeginTransaction();
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                INSERT INTO ConfigDiscoveryWatcherErrors (SessionId, WhenUtc, Scope, Message, WasOverflow, Restarted)
                VALUES (@SessionId, @WhenUtc, @Scope, @Message, @WasOverflow, @Restarted);",
                    conn, tx);
                foreach (var err in errors)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@SessionId", sessionId);
                    // Same conversion as the step timestamps: whole UTC seconds, with a Local-kind
                    // value able to throw into the catch.
                    cmd.Parameters.AddWithValue("@WhenUtc", new System.DateTimeOffset(err.WhenUtc, System.TimeSpan.Zero).ToUnixTimeSeconds());
                    cmd.Parameters.AddWithValue("@Scope", err.Scope);
                    cmd.Parameters.AddWithValue("@Message", err.Message);
                    cmd.Parameters.AddWithValue("@WasOverflow", err.WasBufferOverflow ? 1 : 0);
                    cmd.Parameters.AddWithValue("@Restarted", err.RestartSucceeded ? 1 : 0);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                conn.Close();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[ConfigDiscoveryStore] SaveWatcherErrors failed: {ex.Message}");
            }
        }

        /// <summary>Final session state update.</summary>
        public static void FinishSession(long sessionId, int anchorStepIndex,
            string classification, bool bufferOverflow)
        {
            if (sessionId <= 0) return;
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                // Moving State to 'Finished' takes the session out of FindResumableSession's
                // results. The affected-row count is not checked, so an unknown id only logs the
                // success line.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                UPDATE ConfigDiscoverySessions
                SET FinishedUtc = @FinishedUtc, State = 'Finished', AnchorStepIndex = @Anchor,
                    Classification = @Classification, BufferOverflow = @Overflow
                WHERE SessionId = @SessionId;",
                    conn);
                cmd.Parameters.AddWithValue("@SessionId", sessionId);
                cmd.Parameters.AddWithValue("@FinishedUtc", System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // Overwrites the -1 default. Classification is stored exactly as passed.
                cmd.Parameters.AddWithValue("@Anchor", anchorStepIndex);
                cmd.Parameters.AddWithValue("@Classification", classification);
                cmd.Parameters.AddWithValue("@Overflow", bufferOverflow ? 1 : 0);
                cmd.ExecuteNonQuery();
                conn.Close();
                Logger.Instance.Log($"[{_tag}] session {sessionId} finished: {classification}");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[ConfigDiscoveryStore] FinishSession failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The Games row's persisted discovery mapping. ReadExistingMapping returns
        /// null when the row does not exist or cannot be read.
        /// </summary>
        public sealed class ExistingMapping
        {
            /// <summary>
            /// NULL in the column reads as 0, so "never set" and "off" look the same to callers.
            /// </summary>
            public int AutoPilotPlus { get; init; }
            public string DisplayConfigPath { get; init; }
            public string Confidence { get; init; }
        }

        /// <summary>
        /// Runs the Games column migration first because the query reads ConfigDiscoveryConfidence,
        /// which that migration adds. AutoPilot_Plus and DisplayConfigPath are not added by it and
        /// must already exist on Games. Only the first matching row is read; null means no row or a
        /// failure.
        /// </summary>
        public static ExistingMapping ReadExistingMapping(int whId)
        {
            EnsureGamesColumn();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/"SELECT AutoPilot_Plus, DisplayConfigPath, ConfigDiscoveryConfidence FROM Games WHERE WHId = @WHId;",
                    conn);
                cmd.Parameters.AddWithValue("@WHId", whId);
                using var reader = cmd.ExecuteReader();
                // No row for this WHId gives null. The using declarations still dispose the reader
                // and connection on this early return.
                if (!reader.Read()) return null;
                return new ExistingMapping
                {
                    AutoPilotPlus = reader.IsDBNull(0) ? 0 : System.Convert.ToInt32(reader.GetValue(0)),
                    DisplayConfigPath = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Confidence = reader.IsDBNull(2) ? null : reader.GetString(2),
                };
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[ConfigDiscoveryStore] ReadExistingMapping failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>Ensures the discovery columns exist on the Games table.</summary>
        public static void EnsureDiscoveryColumns()
        {
            // Public way to run the Games column migration up front, outside any read or write.
            EnsureGamesColumn();
        }

        /// <summary>
        /// Resets the discovery output columns for one title. The other Games
        /// columns are untouched. Returns true when a row was updated.
        /// </summary>
        public static bool RevertDiscoveryResult(int whId)
        {
            EnsureGamesColumn();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                // DisplayConfigPath is reset to an empty string, not NULL, while confidence and
                // shareable become NULL. ConfigWritesDeferred is left as it was. Every row with
                // this WHId is reset.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                UPDATE Games SET
                    AutoPilot_Plus = 0,
                    DisplayConfigPath = '',
                    ConfigDiscoveryConfidence = NULL,
                    ConfigPathShareable = NULL
                WHERE WHId = @WHId;",
                    conn);
                cmd.Parameters.AddWithValue("@WHId", whId);
                int rows = cmd.ExecuteNonQuery();
                conn.Close();
                Logger.Instance.Log($"[{_tag}] REVERT whId:{whId} AutoPilot_Plus:0, " +
                    $"path, confidence and shareable cleared ({rows} row(s))");
                // True when at least one Games row had this WHId; an unknown title returns false
                // but still logs the revert line.
                return rows > 0;
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] RevertDiscoveryResult {whId} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes the discovery output to the Games row with its own UPDATE.
        /// Returns false when no row matched or the write failed.
        /// </summary>
        public static bool CommitDiscoveryResult(int whId, string configPath,
            string confidence, bool shareable)
        {
            EnsureGamesColumn();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                // Sets the flag, path, confidence and shareable together in one statement, so the
                // four columns change as a unit for each matched row.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                UPDATE Games SET
                    AutoPilot_Plus = 1,
                    DisplayConfigPath = @Path,
                    ConfigDiscoveryConfidence = @Confidence,
                    ConfigPathShareable = @Shareable
                WHERE WHId = @WHId;",
                    conn);
                cmd.Parameters.AddWithValue("@WHId", whId);
                cmd.Parameters.AddWithValue("@Path", configPath);
                cmd.Parameters.AddWithValue("@Confidence", confidence);
                // Stored as 1 or 0; RevertDiscoveryResult later clears it to NULL.
                cmd.Parameters.AddWithValue("@Shareable", shareable ? 1 : 0);
                int rows = cmd.ExecuteNonQuery();
                conn.Close();
                // Zero affected rows means the title has no Games row. It is logged as an error
                // and reported as false, unlike the revert, which only logs.
                if (rows == 0)
                {
                    Logger.Instance.LogError($"[{_tag}] CommitDiscoveryResult matched no row " +
                        $"for whId {whId}");
                    return false;
                }
                Logger.Instance.Log($"[{_tag}] COMMIT whId:{whId} AutoPilot_Plus:1 " +
                    $"ConfigDiscoveryConfidence:'{confidence}' ConfigPathShareable:{(shareable ? 1 : 0)} " +
                    $"DisplayConfigPath:'{configPath}'");
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] CommitDiscoveryResult failed for whId {whId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sets only the discovery confidence for a title; the other discovery
        /// columns are left untouched.
        /// </summary>
        public static void SetDiscoveryConfidence(int whId, string confidence)
        {
            EnsureGamesColumn();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                // Only the confidence column changes; AutoPilot_Plus, DisplayConfigPath and
                // ConfigPathShareable stay as they were.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/"UPDATE Games SET ConfigDiscoveryConfidence = @C WHERE WHId = @WHId;",
                    conn);
                cmd.Parameters.AddWithValue("@WHId", whId);
                cmd.Parameters.AddWithValue("@C", confidence);
                // The affected-row count is ignored, so an unknown WHId changes nothing and still
                // logs the confidence line.
                cmd.ExecuteNonQuery();
                conn.Close();
                Logger.Instance.Log($"[{_tag}] whId {whId} ConfigDiscoveryConfidence:'{confidence}' (registry, no path and no compatibility flag)");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] SetDiscoveryConfidence failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores the flag as 1 or 0 for GetConfigWritesDeferred to read back. Nothing happens for
        /// a WHId with no Games row.
        /// </summary>
        public static void SetConfigWritesDeferred(int whId, bool deferred)
        {
            EnsureGamesColumn();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"UPDATE Games SET ConfigWritesDeferred = @V WHERE WHId = @WHId;",
                    conn);
                cmd.Parameters.AddWithValue("@WHId", whId);
                cmd.Parameters.AddWithValue("@V", deferred ? 1 : 0);
                cmd.ExecuteNonQuery();
                conn.Close();
                Logger.Instance.Log($"[{_tag}] whId {whId} ConfigWritesDeferred = {(deferred ? 1 : 0)}");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] SetConfigWritesDeferred failed: {ex.Message}");
            }
        }

        /// Null if the row or value is absent, or on a read failure.
        public static bool? GetConfigWritesDeferred(int whId)
        {
            EnsureGamesColumn();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"SELECT ConfigWritesDeferred FROM Games WHERE WHId = @WHId;",
                    conn);
                cmd.Parameters.AddWithValue("@WHId", whId);
                // ExecuteScalar gives null when no row matches, and DBNull when the row exists but
                // the column was never written. Columns added by the migration start as NULL in
                // existing rows.
                object v = cmd.ExecuteScalar();
                conn.Close();
                if (v == null || v == System.DBNull.Value)
                    return null;
                // Any nonzero value counts as deferred. For example, 1 gives true and 0 gives
                // false.
                return System.Convert.ToInt64(v) != 0;
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] GetConfigWritesDeferred failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Adds the three discovery Games columns if absent. Runs lazily and stops
        /// once it has succeeded in this process.
        /// </summary>
        private static void EnsureGamesColumn()
        {
            lock (_gamesColumnLock)
            {
                if (_gamesColumnReady) return;
                try
                {
                    using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                    conn.Open();
                    // Column name mapped to the SQL type used when adding it. Matching is
                    // case-insensitive because SQLite column names are case-insensitive.
                    var need = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                    {
                        ["ConfigWritesDeferred"] = "INTEGER",
                        ["ConfigDiscoveryConfidence"] = "TEXT",
                        ["ConfigPathShareable"] = "INTEGER",
                    };
                    var present = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                    using (var q = new System.Data.SQLite.SQLiteCommand(/*lang=sql*/"PRAGMA table_info(Games);", conn))
                    using (var r = q.ExecuteReader())
                        while (r.Read())
                            present.Add(r["name"]?.ToString() ?? "");
                    // Each absent column is added with no default, so existing rows hold NULL in
                    // it. The ALTERs run without a transaction: columns added before a failure
                    // stay, and the retry skips them as present.
                    foreach (var kv in need)
                    {
                        if (present.Contains(kv.Key)) continue;
                        using var cmd = new System.Data.SQLite.SQLiteCommand(
                            /*lang=sql*/$"ALTER TABLE Games ADD COLUMN {kv.Key} {kv.Value};", conn);
                        cmd.ExecuteNonQuery();
                        Logger.Instance.Log($"[{_tag}] Migrated: added {kv.Key} column to Games.");
                    }
                    conn.Close();
                    _gamesColumnReady = true;
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.LogError($"[ConfigDiscoveryStore] EnsureGamesColumn failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// All SessionIds currently stored, or <c>null</c> on a read failure, so
        /// callers can distinguish "table empty" from "could not read".
        /// </summary>
        public static HashSet<long> GetAllSessionIds()
        {
            // Built before the try so a successful read with no rows still returns an empty set.
            var result = new HashSet<long>();
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"SELECT SessionId FROM ConfigDiscoverySessions;", conn);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    result.Add(reader.GetInt64(0));
                conn.Close();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[ConfigDiscoveryStore] GetAllSessionIds failed: {ex.Message}");
                // Null here, distinct from the empty set, lets callers tell a read failure from an
                // empty table.
                return null;
            }
            return result;
        }

        /// <summary>
        /// Removes a session and everything hanging off it.
        /// </summary>
        public static void DeleteSession(long sessionId)
        {
            if (sessionId <= 0) return;
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                using var tx = conn.BeginTransaction();
                // Child tables are cleared before the session header. The statements run in one
                // transaction, so a failure partway rolls back the earlier deletes.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                DELETE FROM ConfigDiscoveryObservations  WHERE SessionId = @SessionId;
                DELETE FROM ConfigDiscoverySteps         WHERE SessionId = @SessionId;
                DELETE FROM ConfigDiscoveryWatcherErrors WHERE SessionId = @SessionId;
                DELETE FROM ConfigDiscoverySessions      WHERE SessionId = @SessionId;",
                    conn, tx);
                cmd.Parameters.AddWithValue("@SessionId", sessionId);
                // The deleted-row count is not used here; an unknown id commits an empty delete
                // and still logs the deleted line.
                cmd.ExecuteNonQuery();
                tx.Commit();
                conn.Close();
                Logger.Instance.Log($"[{_tag}] session {sessionId} deleted");
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] DeleteSession {sessionId} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes every session row for one title, with its steps, observations
        /// and watcher errors. Returns the deleted-row count, 0 on failure.
        /// </summary>
        public static int DeleteSessionsFor(int whId)
        {
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                int total;
                using var tx = conn.BeginTransaction();
                // The header rows are deleted last because the three child deletes find their
                // session ids through them. Deleting headers first would leave the children
                // unreachable.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                DELETE FROM ConfigDiscoveryObservations  WHERE SessionId IN (SELECT SessionId FROM ConfigDiscoverySessions WHERE WHId = @WHId);
                DELETE FROM ConfigDiscoverySteps         WHERE SessionId IN (SELECT SessionId FROM ConfigDiscoverySessions WHERE WHId = @WHId);
                DELETE FROM ConfigDiscoveryWatcherErrors WHERE SessionId IN (SELECT SessionId FROM ConfigDiscoverySessions WHERE WHId = @WHId);
                DELETE FROM ConfigDiscoverySessions      WHERE WHId = @WHId;",
                    conn, tx);
                cmd.Parameters.AddWithValue("@WHId", whId);
                // The count ExecuteNonQuery reports for the script is what gets logged and
                // returned.
                total = cmd.ExecuteNonQuery();
                tx.Commit();
                conn.Close();
                Logger.Instance.Log($"[{_tag}] cleared sessions for whId {whId} ({total} rows)");
                return total;
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] DeleteSessionsFor {whId} failed: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Newest Running session for a title that has a closed step past the
        /// baseline step, or -1.
        /// </summary>
        public static long FindResumableSession(int whId)
        {
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                // A session qualifies only while 'Running' and with at least one closed step at
                // index 1 or above; a closed step 0 alone does not count. Example: session 5 with
                // only step 0 closed is skipped, and session 7 with step 1 closed is returned.
                // Among several, the latest StartedUtc wins.
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                SELECT s.SessionId FROM ConfigDiscoverySessions s
                WHERE s.WHId = @WHId AND s.State = 'Running'
                  AND EXISTS (SELECT 1 FROM ConfigDiscoverySteps st
                              WHERE st.SessionId = s.SessionId
                                AND st.StepIndex >= 1
                                AND st.ClosedUtc IS NOT NULL)
                ORDER BY s.StartedUtc DESC LIMIT 1;",
                    conn);
                cmd.Parameters.AddWithValue("@WHId", whId);
                object v = cmd.ExecuteScalar();
                conn.Close();
                // No qualifying session gives null from ExecuteScalar and maps to -1, the same
                // value returned on failure.
                return v == null || v == System.DBNull.Value ? -1 : System.Convert.ToInt64(v);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] FindResumableSession failed: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Closed steps of a session, StepIndex ascending. Steps still open are
        /// not included. Empty on any read failure.
        /// </summary>
        public static List<ConfigDiscoveryStepResult> LoadClosedSteps(long sessionId)
        {
            var result = new List<ConfigDiscoveryStepResult>();
            // An invalid id returns the empty list without touching the database, just like a
            // session with no closed steps.
            if (sessionId <= 0) return result;
            EnsureSchema();
            try
            {
                using var conn = new System.Data.SQLite.SQLiteConnection(DatabasePath);
                conn.Open();
                using var cmd = new System.Data.SQLite.SQLiteCommand(
                    /*lang=sql*/@"
                SELECT StepIndex, OpenedUtc, ClosedUtc, ClosedByMarker, Outcome, ChangedCount, EventCount
                FROM ConfigDiscoverySteps
                WHERE SessionId = @SessionId AND ClosedUtc IS NOT NULL
                ORDER BY StepIndex;",
                    conn);
                cmd.Parameters.AddWithValue("@SessionId", sessionId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Stored Unix seconds become UTC DateTimes, so sub-second precision lost on
                    // save stays lost. ClosedUtc is never NULL here because the query filters on
                    // it.
                    result.Add(new ConfigDiscoveryStepResult
                    {
                        Index = reader.GetInt32(0),
                        OpenedUtc = System.DateTimeOffset.FromUnixTimeSeconds(
                            reader.GetInt64(1)).UtcDateTime,
                        ClosedUtc = System.DateTimeOffset.FromUnixTimeSeconds(
                            reader.GetInt64(2)).UtcDateTime,
                        ClosedByMarker = reader.GetInt32(3) != 0,
                        Outcome = System.Enum.TryParse<ConfigDiscoveryStepOutcome>(
                            reader.IsDBNull(4) ? null : reader.GetString(4), out var oc)
                            ? oc : default(ConfigDiscoveryStepOutcome),
                        ChangedCandidateCount = reader.GetInt32(5),
                        ObservedEventCount = reader.GetInt32(6),
                    });
                }
                conn.Close();
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] LoadClosedSteps failed: {ex.Message}");
            }
            // On a failure midway, the list still holds the steps read before the exception.
            return result;
        }
    }
}
