using System;
using System.Collections.Generic;
using System.Linq;
using SybeTix.Util;

namespace SybeTix.Data
{
    /// <summary>
    /// The play sessions (GameSessions, unix seconds, EndTime 0 while open) and the play time they add
    /// to a game's row, by the rules of <see cref="GameSessionRules"/>. GameMonitor opens a row when it
    /// finds the game and closes it when the game exits or ObdaVel closes.
    /// </summary>
    public static partial class DatabaseHelper
    {
        /// <summary>When this instance started: a row still open from before it was left by a closed run.</summary>
        private static readonly long InstanceStartUnix =
            new DateTimeOffset(System.Diagnostics.Process.GetCurrentProcess().StartTime).ToUnixTimeSeconds();

        // The database file whose first session this instance has opened (the startup sweep runs then, once).
        private static string _sessionsSweptFor;

        /// <summary>
        /// Opens a session row for the game and returns its id. Every other open row is an orphan and
        /// is deleted with no play time added: at this instance's first session those older than the
        /// instance (reason startup), and any other (reason new-launch).
        /// </summary>
        public static long StartGameSession(int dbId, int whId, long nowUnix)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            Exec(conn, tx, "INSERT INTO GameSessions (GameWHId, GamedbId, StartTime, EndTime) VALUES (@WHId, @DbId, @Start, 0);",
                ("@WHId", whId), ("@DbId", dbId), ("@Start", nowUnix));
            long id = conn.LastInsertRowId;

            var open = Query(conn, tx, "SELECT Id, GamedbId, GameWHId, StartTime FROM GameSessions WHERE EndTime = 0;",
                r => (Session: new GameSessionRules.OpenSession(Long(r, "Id") ?? 0, Long(r, "StartTime") ?? 0),
                      DbId: Int(r, "GamedbId"), WhId: Int(r, "GameWHId")));
            bool firstOfInstance = _sessionsSweptFor != DatabasePath;
            _sessionsSweptFor = DatabasePath;
            var startup = firstOfInstance
                ? GameSessionRules.StartupOrphans(open.Select(o => o.Session), InstanceStartUnix).ToHashSet()
                : new HashSet<GameSessionRules.OpenSession>();
            var lines = new List<string> { GameSessionRules.StartedLine(dbId, whId) };
            foreach (var orphan in GameSessionRules.Orphans(open.Select(o => o.Session), id))
            {
                var row = open.First(o => o.Session == orphan);
                Exec(conn, tx, "DELETE FROM GameSessions WHERE Id = @Id;", ("@Id", orphan.Id));
                lines.Add(GameSessionRules.OrphanLine(row.DbId, row.WhId, orphan.StartUnix,
                    startup.Contains(orphan) ? GameSessionRules.ReasonStartup : GameSessionRules.ReasonNewLaunch));
            }
            tx.Commit();
            foreach (string line in lines) Logger.Instance.Log(line);
            return id;
        }

        /// <summary>
        /// Closes the session row and adds its length, clamped to the launch, to the game's TimePlayed,
        /// setting LastPlayed to now. Returns the seconds added, or null when the row is no longer open
        /// (a sweep discarded it).
        /// </summary>
        public static long? EndGameSession(long sessionId, int dbId, int whId, long launchStartUnix, long nowUnix, string reason = null)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            var start = Query(conn, tx, "SELECT StartTime FROM GameSessions WHERE Id = @Id AND EndTime = 0;",
                r => Long(r, "StartTime") ?? 0, ("@Id", sessionId));
            if (start.Count == 0) return null;

            var (duration, clamped) = GameSessionRules.Duration(start[0], nowUnix, launchStartUnix);
            Exec(conn, tx, "UPDATE GameSessions SET EndTime = @End WHERE Id = @Id;", ("@End", nowUnix), ("@Id", sessionId));
            Exec(conn, tx, "UPDATE Games SET TimePlayed = TimePlayed + @Duration, LastPlayed = @Last " +
                           "WHERE (@DbId > 0 AND dbId = @DbId) OR (@DbId <= 0 AND @WHId > 0 AND WHId = @WHId);",
                ("@Duration", duration), ("@Last", nowUnix * 1000), ("@DbId", dbId), ("@WHId", whId));
            tx.Commit();
            if (clamped)
                Logger.Instance.Log(GameSessionRules.ClampedLine(dbId, whId, Math.Max(0, nowUnix - start[0]), duration, launchStartUnix));
            Logger.Instance.Log(GameSessionRules.EndedLine(dbId, whId, duration, reason));
            return duration;
        }
    }
}
