using System;
using System.Data.SQLite;

namespace SybeTix.Data
{
    // The container half of Requirement 1. `Games` already holds the Container profile row -- the one with WHId = 0 -- so profiles
    // need no change of their own. What does need one is the row for a *child* content application, the one with a WHId in it, and
    // that is what this file produces: either the id Watt-Toolkit minted for it, or a provisional one negated past the minimum
    // already in the table -- which keeps those below zero entirely, where no gid is ever written, so the identifier cannot be
    // mistaken for a real application id. Kept free of the database itself so it both compiles into the test project and reads as
    // the specification before it reads as code.
    internal static class ContainerSql
    {
        // Counts the rekey moved, so the caller can say how many rows had to follow -- overrides, group membership, an open session,
        // a running discovery -- rather than only that something changed. Leaving them behind was how this whole piece went wrong.
        public readonly record struct RekeyCounts(int Sessions, int Groups, int Overrides, int DiscoverySessions);

        // 0 or below is the provisional band -- and it is good down to int.MinValue, not 0. Once a 0 is seeded, MIN(WHId) reads -1
        // and -1 was the original provisional the seeded row was minted *over*, relying on Games' WHId being the primary key to
        // refuse it: refused but still thrown, so a container-only user's first ask was failed rather than saved. int.MinValue is
        // what empty reads as -- MIN over no rows returns null, and the caller's null check is what holds it off. WHId is an
        // Int32 and these stay in it.
        public static int ChildWhId(int? serverGameId, int currentMinWhId)
        {
            // A real server id wins; otherwise the new id is one below the smaller of 0 and the
            // current minimum. With minimum 5 it gives -1; with minimum -3 it gives -4. A minimum
            // of int.MinValue would wrap to int.MaxValue.
            return serverGameId.HasValue && serverGameId.Value > 0
                ? serverGameId.Value
                : Math.Min(0, currentMinWhId) - 1;
        }

        // The other half, and the only reason a row is ever re-keyed: the exe showed up only once the user named the container, and
        // the id Watt-Toolkit then minted for it is not the one it was added under. Once one is known the provisional is replaced
        // rather than run alongside it -- two ids for one process is what corrupted the time.
        public static bool NeedsRekey(int currentWhId, int? serverGameId)
        {
            // Only a provisional row (0 or below) that now has a positive server id moves; a row
            // already holding a real id is never re-keyed.
            return currentWhId <= 0 && serverGameId.HasValue && serverGameId.Value > 0;
        }

        // Moves a row from its provisional id to its real one. Re-keying the parent row alone is the bug this exists to fix: the
        // children still pointed at the old id, so PDH recognised the exe and then charged no time to anything.
        // OR IGNORE on the two keyed tables, not because a collision is ever expected but because an unexpected one should leave a
        // row where it is rather than fail the whole move -- the statement after each one deletes whatever was left on the old id.
        public static RekeyCounts RekeyChild(SQLiteConnection connection, SQLiteTransaction transaction, int dbId, int oldWhId, int newWhId)
        {
            // Matching on both dbId and the old WHId means a row already moved, or one under
            // another dbId, is left untouched and reports no change.
            Run("UPDATE Games SET WHId = @new WHERE dbId = @dbId AND WHId = @old;");

            // The sessions a launch had opened at the moment it was started -- and the one the timer is standing on. A run that went
            // from "Discord closed" to "Discord running" would keep charging to the provisional id, which is no longer one anything
            // else points at.
            int openSessions = Run(
                "UPDATE GameSessions SET GameWHId = @new, GamedbId = 0 "
                + "WHERE GameWHId = @old AND (GamedbId = @dbId OR GamedbId = 0);");

            // The returned count is the rows moved, not the rows that were on the old id; any row
            // OR IGNORE left behind is then deleted and not counted.
            int groups = Run("UPDATE OR IGNORE GameGroups SET GameWhId = @new WHERE GameWhId = @old;");
            Run("DELETE FROM GameGroups WHERE GameWhId = @old;");

            // A channel profile is keyed to the same GameWHId, so a rename has to carry it across -- the bindings and the extra
            // groups are read from the key and would otherwise be left behind on the old id.
            int overrides = Run("UPDATE OR IGNORE SmartProfileOverrides SET WHId = @new WHERE WHId = @old;");
            // Runs after the update so only a colliding override is lost, not the whole set.
            Run("DELETE FROM SmartProfileOverrides WHERE WHId = @old;");

            // Not part of the schema in Database.cs -- it is created lazily when a discovery starts, so it is only there once one has
            // run -- and an add only restarts the one a user is looking at. Checked rather than run blind.
            int discovery = TableExists(connection, transaction, "ConfigDiscoverySessions") ? Run(
                "UPDATE ConfigDiscoverySessions SET WHId = @new WHERE WHId = @old;")
                : 0;

            // Every statement runs in the caller's transaction, so a throw from any one leaves
            // committing or rolling back all of them to the caller.
            return new RekeyCounts(openSessions, groups, overrides, discovery);

            // Each statement binds all three parameters whether it uses them or not; SQLite
            // accepts unused named parameters.
            int Run(string sql)
            {
                using SQLiteCommand command = new SQLiteCommand(sql, connection, transaction);
                command.Parameters.AddWithValue("@dbId", dbId);
                command.Parameters.AddWithValue("@old", oldWhId);
                command.Parameters.AddWithValue("@new", newWhId);
                return command.ExecuteNonQuery();
            }
        }

        static bool TableExists(SQLiteConnection connection, SQLiteTransaction transaction, string table)
        {
            using SQLiteCommand command = new SQLiteCommand(
                "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @name;", connection, transaction);
            command.Parameters.AddWithValue("@name", table);
            // ExecuteScalar returns null when no row matches, so a missing table reads as false
            // rather than throwing.
            return command.ExecuteScalar() != null;
        }
    }
}
