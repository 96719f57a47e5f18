/*
 * Reads and writes the store-account tables: linked accounts, owned games and achievements. Each
 * public method gets its own connection from Open and works through the Exec, Query and Scalar
 * helpers in the other half of DatabaseHelper. Rows are keyed by the provider enum's name as text
 * plus the store's game id, and times are stored as Unix seconds through Seconds and FromSeconds.
 * Writes that span several statements run in one transaction, so an exception before Commit leaves
 * nothing written. The list readers drop rows whose Provider text no longer parses as a
 * StoreProvider instead of failing the whole read.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Data
{
    /// <summary>
    /// The store-account half of the database: linked accounts, owned libraries and achievements,
    /// on the tables and statements of StoreAccountsSql.
    /// </summary>
    public static partial class DatabaseHelper
    {
        // ===================== store accounts =====================

        private static StoreAccount ReadAccount(SQLiteDataReader r) => new()
        {
            Provider = Enum.Parse<StoreProvider>(Str(r, "Provider")),
            ProviderUserId = Str(r, "ProviderUserId"),
            DisplayName = Str(r, "DisplayName"),
            Status = Enum.TryParse(Str(r, "Status"), out AccountStatus status) ? status : AccountStatus.NotLinked,
            LinkedAt = FromSeconds(Long(r, "LinkedAt")),
            LastSyncAt = FromSeconds(Long(r, "LastSyncAt")),
        };

        /// <summary>
        /// SaveStoreAccount upserts on Provider, so there is at most one row per store.
        /// FirstOrDefault returns that row, or null when the store was never linked.
        /// </summary>
        public static StoreAccount GetStoreAccount(StoreProvider provider)
            => Query("SELECT * FROM StoreAccounts WHERE Provider = @Provider;", ReadAccount, ("@Provider", provider.ToString())).FirstOrDefault();

        /// <summary>
        /// A row whose Provider text no longer names a StoreProvider maps to null and is filtered
        /// out. Without this, ReadAccount's Enum.Parse would throw for the whole list.
        /// </summary>
        public static List<StoreAccount> GetStoreAccounts()
            => Query("SELECT * FROM StoreAccounts;", r => Enum.TryParse(Str(r, "Provider"), out StoreProvider _) ? ReadAccount(r) : null)
                .Where(a => a != null).ToList();

        /// <summary>Inserts or replaces the account row; the Game Pass columns of an existing row are kept.</summary>
        public static void SaveStoreAccount(StoreAccount account)
            => Exec("INSERT INTO StoreAccounts (Provider, ProviderUserId, DisplayName, Status, LinkedAt, LastSyncAt) " +
                    "VALUES (@Provider, @ProviderUserId, @DisplayName, @Status, @LinkedAt, @LastSyncAt) " +
                    "ON CONFLICT(Provider) DO UPDATE SET ProviderUserId = excluded.ProviderUserId, DisplayName = excluded.DisplayName, " +
                    "Status = excluded.Status, LinkedAt = excluded.LinkedAt, LastSyncAt = excluded.LastSyncAt;",
                ("@Provider", account.Provider.ToString()), ("@ProviderUserId", account.ProviderUserId), ("@DisplayName", account.DisplayName),
                ("@Status", account.Status.ToString()), ("@LinkedAt", Seconds(account.LinkedAt)), ("@LastSyncAt", Seconds(account.LastSyncAt)));

        /// <summary>
        /// Forgets everything of one store's account: the account row, its owned games, achievements
        /// and their metadata. Returns the owned rows removed.
        /// </summary>
        public static int ClearStoreAccountData(StoreProvider provider)
        {
            // One connection and one transaction cover all five deletes, so a failure part-way
            // rolls back and the store's data is never left half cleared.
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // The parameter tuple is built once and reused by every delete. The cast to object
            // gives it the (string, object) shape that the Exec params array takes.
            var p = ("@Provider", (object)provider.ToString());
            // Only the OwnedGames delete count is kept as the return value; the counts of the
            // other four deletes are discarded.
            int removed = Exec(conn, tx, "DELETE FROM OwnedGames WHERE Provider = @Provider;", p);
            Exec(conn, tx, "DELETE FROM Achievements WHERE Provider = @Provider;", p);
            Exec(conn, tx, "DELETE FROM AchievementSchema WHERE Provider = @Provider;", p);
            Exec(conn, tx, "DELETE FROM OwnedGameMetadata WHERE Provider = @Provider;", p);
            Exec(conn, tx, "DELETE FROM StoreAccounts WHERE Provider = @Provider;", p);
            // If Commit is not reached, disposing the transaction rolls it back and none of the
            // deletes persist.
            tx.Commit();
            return removed;
        }

        /// <summary>
        /// Passes the provider's name and the confirmation time in Unix seconds to
        /// StoreAccountsSql. A MinValue time reaches it as NULL, because Seconds maps MinValue to
        /// DBNull.
        /// </summary>
        public static void RecordGamePassConfirmed(StoreProvider provider, DateTime confirmedAt)
        {
            using var conn = Open();
            StoreAccountsSql.RecordGamePassConfirmed(conn, provider.ToString(), Seconds(confirmedAt));
        }

        /// <summary>When Game Pass was last confirmed on the account; null when never.</summary>
        public static DateTime? GetGamePassConfirmedAt(StoreProvider provider)
            => Scalar(StoreAccountsSql.SelectGamePassConfirmedAt, ("@Provider", provider.ToString())) is object v and not DBNull
                ? FromSeconds(Convert.ToInt64(v))
                : null;

        // ===================== owned games =====================

        private static OwnedGame ReadOwned(SQLiteDataReader r)
        {
            // XboxCatalog.FromPackageState turns the stored PackageState (null when the column is
            // NULL) into three values: the no-installable-package flag, the launcher and whether
            // the package is a stub.
            var (noPackage, launcher, isStub) = XboxCatalog.FromPackageState((int?)Long(r, "PackageState"));
            // The size is read once because the same column feeds either DownloadSizeBytes or
            // StubInstallSizeBytes below, depending on isStub. For example, a stub row with 5000
            // stored gives DownloadSizeBytes null and StubInstallSizeBytes 5000.
            long? size = Long(r, "DownloadSizeBytes");
            return new OwnedGame
            {
                Provider = Enum.Parse<StoreProvider>(Str(r, "Provider")),
                ProviderGameId = Str(r, "ProviderGameId"),
                Title = Str(r, "Title"),
                PlaytimeMinutes = (int?)Long(r, "PlaytimeMinutes"),
                LastPlayed = FromSeconds(Long(r, "LastPlayed")),
                IconUrl = Str(r, "IconUrl"),
                StoreProductId = Str(r, "StoreProductId"),
                ProviderTitleId = Str(r, "ProviderTitleId"),
                SupportsAchievements = Bool(r, "SupportsAchievements"),
                SupportsCloudSaves = NBool(r, "SupportsCloudSaves"),
                IgdbId = Long(r, "IgdbId"),
                InstalledGameId = Str(r, "InstalledGameId"),
                SyncedAt = FromSeconds(Long(r, "SyncedAt")),
                AchievementsFetchedAt = FromSeconds(Long(r, "AchievementsFetchedAt")),
                PlaytimeFetchedAt = FromSeconds(Long(r, "PlaytimeFetchedAt")),
                PosterUrl = Str(r, "PosterUrl"),
                HeroUrl = Str(r, "HeroUrl"),
                // A stub shell's size is the stub's, not the game's download.
                DownloadSizeBytes = isStub ? null : size,
                StubInstallSizeBytes = isStub ? size : null,
                IsStubPackage = isStub,
                NoInstallablePackage = noPackage,
                Launcher = launcher,
                CatalogFetchedAt = FromSeconds(Long(r, "CatalogFetchedAt")),
                IsEntitled = NBool(r, "IsEntitled"),
                EntitlementKind = Str(r, "EntitlementKind"),
                EntitlementCheckedAt = FromSeconds(Long(r, "EntitlementCheckedAt")),
                CatalogNamespace = Str(r, "CatalogNamespace"),
                CatalogItemId = Str(r, "CatalogItemId"),
            };
        }

        /// <summary>
        /// Exact lookup on the (Provider, ProviderGameId) pair. Returns null when the game is not
        /// in that store's owned library.
        /// </summary>
        public static OwnedGame GetOwnedGame(StoreProvider provider, string providerGameId)
            => Query("SELECT * FROM OwnedGames WHERE Provider = @Provider AND ProviderGameId = @Id;", ReadOwned,
                ("@Provider", provider.ToString()), ("@Id", providerGameId)).FirstOrDefault();

        /// <summary>
        /// Sorts titles case-insensitively with SQLite's NOCASE, which folds ASCII letters only, so
        /// "apex" and "Apex" sort together.
        /// </summary>
        public static List<OwnedGame> GetOwnedGames(StoreProvider provider)
            => Query("SELECT * FROM OwnedGames WHERE Provider = @Provider ORDER BY Title COLLATE NOCASE;", ReadOwned,
                ("@Provider", provider.ToString()));

        /// <summary>The owned rows keyed by store and store id; every store's when <paramref name="provider"/> is null.</summary>
        public static Dictionary<(StoreProvider Store, string CanonicalId), OwnedGame> GetOwnedGamesIndexed(StoreProvider? provider)
        {
            // With a provider, the per-store reader is reused. Without one, every owned row is
            // read, and rows whose Provider text no longer parses map to null and are dropped, as
            // in GetStoreAccounts.
            var rows = provider is StoreProvider p
                ? GetOwnedGames(p)
                : Query("SELECT * FROM OwnedGames;", r => Enum.TryParse(Str(r, "Provider"), out StoreProvider _) ? ReadOwned(r) : null)
                    .Where(o => o != null).ToList();
            var index = new Dictionary<(StoreProvider Store, string CanonicalId), OwnedGame>();
            // The indexer overwrites instead of throwing, so a duplicate (Provider,
            // ProviderGameId) pair keeps the later row rather than failing the way Dictionary.Add
            // would.
            foreach (var o in rows) index[(o.Provider, o.ProviderGameId)] = o;
            return index;
        }

        /// <summary>Upserts a store's owned library (StoreAccountsSql.UpsertOwnedGames) with the Epic catalog ids; returns the rows written.</summary>
        public static int UpsertOwnedGames(IEnumerable<OwnedGame> games)
        {
            // A null sequence becomes an empty list. The sequence is materialised once because it
            // is enumerated twice: by the upsert and by the catalog-id loop.
            var list = games?.ToList() ?? new List<OwnedGame>();
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // NowSeconds is read once here, so every row written by this call gets the same sync
            // timestamp.
            int written = StoreAccountsSql.UpsertOwnedGames(conn, tx, list, NowSeconds);
            // The catalog ids are written by a separate UPDATE in the same transaction, and only
            // for non-null games that carry at least one of the two ids. A game with both ids null
            // keeps whatever its row already held. When only one id is set, the other column is
            // overwritten with NULL.
            foreach (var g in list.Where(g => g != null && (g.CatalogNamespace != null || g.CatalogItemId != null)))
                Exec(conn, tx, "UPDATE OwnedGames SET CatalogNamespace = @Ns, CatalogItemId = @Item WHERE Provider = @Provider AND ProviderGameId = @Id;",
                    ("@Ns", g.CatalogNamespace), ("@Item", g.CatalogItemId), ("@Provider", g.Provider.ToString()), ("@Id", g.ProviderGameId));
            // The upsert and the catalog-id updates commit together; an exception before this
            // point rolls back both.
            tx.Commit();
            return written;
        }

        /// <summary>Writes reported playtimes onto existing owned rows; returns the rows written.</summary>
        public static int UpdateOwnedGamePlaytimes(IEnumerable<(StoreProvider Provider, string ProviderGameId, int PlaytimeMinutes)> playtimes)
        {
            // The playtimes sequence is passed on as given; StoreAccountsSql enumerates it inside
            // this transaction.
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // As in UpsertOwnedGames, a single NowSeconds value stamps every row written by this
            // call.
            int written = StoreAccountsSql.UpdateOwnedGamePlaytimes(conn, tx, playtimes, NowSeconds);
            tx.Commit();
            return written;
        }

        /// <summary>
        /// Stores what a catalog read found for an owned row; art and size that were not found keep
        /// their stored value.
        /// </summary>
        public static void UpdateOwnedCatalog(StoreProvider provider, string providerGameId, string posterUrl, string heroUrl,
            long? sizeBytes, DateTime fetchedAt, int? packageState, bool isStub)
            => Exec("UPDATE OwnedGames SET PosterUrl = COALESCE(@Poster, PosterUrl), HeroUrl = COALESCE(@Hero, HeroUrl), " +
                    "DownloadSizeBytes = COALESCE(@Size, DownloadSizeBytes), CatalogFetchedAt = @At, " +
                    "PackageState = COALESCE(@State, PackageState) WHERE Provider = @Provider AND ProviderGameId = @Id;",
                ("@Poster", posterUrl), ("@Hero", heroUrl), ("@Size", sizeBytes), ("@At", Seconds(fetchedAt)),
                ("@State", packageState), ("@Provider", provider.ToString()), ("@Id", providerGameId));

        /// <summary>
        /// All three entitlement columns are overwritten unconditionally, unlike
        /// UpdateOwnedCatalog's COALESCE, so a null entitlementKind clears the stored kind. Nothing
        /// is written when the owned row does not exist.
        /// </summary>
        public static void UpdateOwnedEntitlement(StoreProvider provider, string providerGameId, bool isEntitled, string entitlementKind, DateTime checkedAt)
            => Exec("UPDATE OwnedGames SET IsEntitled = @E, EntitlementKind = @K, EntitlementCheckedAt = @At " +
                    "WHERE Provider = @Provider AND ProviderGameId = @Id;",
                ("@E", isEntitled ? 1 : 0), ("@K", entitlementKind), ("@At", Seconds(checkedAt)),
                ("@Provider", provider.ToString()), ("@Id", providerGameId));

        /// <summary>
        /// The flag is stored as 0 or 1, which ReadOwned's Bool reads back as true for any nonzero
        /// value.
        /// </summary>
        public static void SetSupportsAchievements(StoreProvider provider, string providerGameId, bool supports)
            => Exec("UPDATE OwnedGames SET SupportsAchievements = @V WHERE Provider = @Provider AND ProviderGameId = @Id;",
                ("@V", supports ? 1 : 0), ("@Provider", provider.ToString()), ("@Id", providerGameId));

        /// <summary>
        /// Only the fetch time is stamped. If there is no such owned row, the UPDATE matches zero
        /// rows and nothing happens.
        /// </summary>
        public static void SetAchievementsFetchedAt(StoreProvider provider, string providerGameId, DateTime fetchedAt)
            => Exec("UPDATE OwnedGames SET AchievementsFetchedAt = @At WHERE Provider = @Provider AND ProviderGameId = @Id;",
                ("@At", Seconds(fetchedAt)), ("@Provider", provider.ToString()), ("@Id", providerGameId));

        /// <summary>Links owned rows to installed rows (StoreAccountsSql.ReconcileInstalledGameIds).</summary>
        internal static StoreAccountsSql.ReconcileCounts? ReconcileInstalledGameIds(StoreProvider provider, IReadOnlyDictionary<string, string> matches)
        {
            // The reconcile runs in its own transaction, so all of the provider's installed-game
            // links change together or not at all.
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // The counts are passed back exactly as StoreAccountsSql reports them, including null.
            var counts = StoreAccountsSql.ReconcileInstalledGameIds(conn, tx, provider, matches);
            tx.Commit();
            return counts;
        }

        /// <summary>The Xbox owned key (package family) whose title id is <paramref name="titleId"/>.</summary>
        public static string FindXboxOwnedKeyByTitleId(string titleId)
        {
            // Both sides go through XboxTitleIdRule.Normalize, so the wanted id and the stored ids
            // are compared in the same form. An id that normalises to null finds nothing.
            string wanted = XboxTitleIdRule.Normalize(titleId);
            if (wanted == null) return null;
            // Every Xbox row with a title id is read and filtered in memory, because the
            // normalised form cannot be matched in SQL. With no match, FirstOrDefault yields a
            // default tuple, whose Key is null.
            return Query("SELECT ProviderGameId, ProviderTitleId FROM OwnedGames WHERE Provider = 'Xbox' AND ProviderTitleId IS NOT NULL;",
                    r => (Key: Str(r, "ProviderGameId"), TitleId: Str(r, "ProviderTitleId")))
                .FirstOrDefault(o => XboxTitleIdRule.Normalize(o.TitleId) == wanted).Key;
        }

        // ===================== achievements =====================

        /// <summary>One game's achievements, with their schema, in schema order.</summary>
        public static List<Achievement> GetAchievements(StoreProvider provider, string providerGameId)
            => Query("SELECT s.AchievementId, s.Name, s.Description, s.LockedDescription, s.IconUrl, s.Score, s.GlobalPercent, s.IsSecret, " +
                     "s.IsRevoked, a.State, a.UnlockedAt, a.ProgressCurrent, a.ProgressTarget FROM AchievementSchema s " +
                     "LEFT JOIN Achievements a ON a.Provider = s.Provider AND a.ProviderGameId = s.ProviderGameId AND a.AchievementId = s.AchievementId " +
                     "WHERE s.Provider = @Provider AND s.ProviderGameId = @Id ORDER BY s.rowid;",
                r =>
                {
                    int i = r.GetOrdinal("GlobalPercent");
                    return new Achievement
                    {
                        Provider = provider,
                        ProviderGameId = providerGameId,
                        AchievementId = Str(r, "AchievementId"),
                        Name = Str(r, "Name"),
                        Description = Str(r, "Description"),
                        LockedDescription = Str(r, "LockedDescription"),
                        IconUrl = Str(r, "IconUrl"),
                        Score = (int?)Long(r, "Score"),
                        GlobalPercent = r.IsDBNull(i) ? null : Convert.ToDouble(r.GetValue(i)),
                        IsSecret = Bool(r, "IsSecret"),
                        IsRevoked = Bool(r, "IsRevoked"),
                        State = Enum.TryParse(Str(r, "State"), out AchievementState st) ? st : AchievementState.NotStarted,
                        UnlockedAt = FromSeconds(Long(r, "UnlockedAt")),
                        Progress = Long(r, "ProgressTarget") is long target
                            ? new AchievementProgress((int)(Long(r, "ProgressCurrent") ?? 0), (int)target)
                            : null,
                    };
                },
                ("@Provider", provider.ToString()), ("@Id", providerGameId));

        /// <summary>
        /// Writes achievements and their schema; returns how many rows actually changed, so an
        /// unchanged answer reads as 0.
        /// </summary>
        public static int UpsertAchievements(IEnumerable<Achievement> achievements)
        {
            // Sums the rows affected by both upserts of each achievement. Each ON CONFLICT update
            // has a WHERE that fires only when some column differs, and IS NOT treats two NULLs as
            // equal. So resending an identical achievement adds 0, a new one adds 2 (one insert
            // per table), and a change to the unlock state alone adds 1.
            int changed = 0;
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // A null sequence writes nothing; an empty transaction commits and the method returns
            // 0.
            foreach (var a in achievements ?? Enumerable.Empty<Achievement>())
            {
                // The three key parameters are shared by both statements and concatenated with
                // each statement's own values.
                var key = new (string, object)[] { ("@Provider", a.Provider.ToString()), ("@Game", a.ProviderGameId), ("@Id", a.AchievementId) };
                // Writes the schema row. IsSecret and IsRevoked go in as 0 or 1, so the IS NOT
                // comparison sees the same integers that were stored earlier.
                changed += Exec(conn, tx,
                    "INSERT INTO AchievementSchema (Provider, ProviderGameId, AchievementId, Name, Description, LockedDescription, IconUrl, " +
                    "Score, GlobalPercent, IsSecret, IsRevoked) VALUES (@Provider, @Game, @Id, @Name, @Description, @Locked, @Icon, @Score, " +
                    "@Percent, @Secret, @Revoked) ON CONFLICT(Provider, ProviderGameId, AchievementId) DO UPDATE SET Name = excluded.Name, " +
                    "Description = excluded.Description, LockedDescription = excluded.LockedDescription, IconUrl = excluded.IconUrl, " +
                    "Score = excluded.Score, GlobalPercent = excluded.GlobalPercent, IsSecret = excluded.IsSecret, IsRevoked = excluded.IsRevoked " +
                    "WHERE Name IS NOT excluded.Name OR Description IS NOT excluded.Description OR LockedDescription IS NOT excluded.LockedDescription " +
                    "OR IconUrl IS NOT excluded.IconUrl OR Score IS NOT excluded.Score OR GlobalPercent IS NOT excluded.GlobalPercent " +
                    "OR IsSecret IS NOT excluded.IsSecret OR IsRevoked IS NOT excluded.IsRevoked;",
                    key.Concat(new (string, object)[]
                    {
                        ("@Name", a.Name), ("@Description", a.Description), ("@Locked", a.LockedDescription), ("@Icon", a.IconUrl),
                        ("@Score", a.Score), ("@Percent", a.GlobalPercent), ("@Secret", a.IsSecret ? 1 : 0), ("@Revoked", a.IsRevoked ? 1 : 0),
                    }).ToArray());
                // Writes the achievement state row. A null Progress stores NULL in both progress
                // columns, which GetAchievements reads back as no progress.
                changed += Exec(conn, tx,
                    "INSERT INTO Achievements (Provider, ProviderGameId, AchievementId, State, UnlockedAt, ProgressCurrent, ProgressTarget) " +
                    "VALUES (@Provider, @Game, @Id, @State, @Unlocked, @Current, @Target) ON CONFLICT(Provider, ProviderGameId, AchievementId) " +
                    "DO UPDATE SET State = excluded.State, UnlockedAt = excluded.UnlockedAt, ProgressCurrent = excluded.ProgressCurrent, " +
                    "ProgressTarget = excluded.ProgressTarget WHERE State IS NOT excluded.State OR UnlockedAt IS NOT excluded.UnlockedAt " +
                    "OR ProgressCurrent IS NOT excluded.ProgressCurrent OR ProgressTarget IS NOT excluded.ProgressTarget;",
                    key.Concat(new (string, object)[]
                    {
                        ("@State", a.State.ToString()), ("@Unlocked", Seconds(a.UnlockedAt)),
                        ("@Current", a.Progress?.Current), ("@Target", a.Progress?.Target),
                    }).ToArray());
            }
            // Both tables commit together for every achievement in the batch.
            tx.Commit();
            return changed;
        }
    }
}
