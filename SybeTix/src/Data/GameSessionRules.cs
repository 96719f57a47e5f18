using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SybeTix.Data
{
    // Everything about opening and closing a session that is decidable without a database and without a clock: which rows belong to
    // an application, which to this launch, how long a session is worth, and exactly what is written about each of those decisions.
    // Pulling all of that out of Database.cs is what makes it testable at all -- that file needs SQLiteConnection to build a test
    // database, which is how the same-application branching shipped untested for three releases.
    //
    // Every log line is built here and nowhere else, so the conditions -- "every path that ends or discards a session
    // names it AND says why", the orphan path above all -- are pinned in one place rather than re-verified by reading Database.cs each time.
    public static class GameSessionRules
    {
        /// <summary>
        /// These strings appear verbatim as reason= in the log lines, so changing one changes what
        /// the trace says.
        /// </summary>
        public const string ReasonStartup      = "startup";
        public const string ReasonNewLaunch    = "new-launch";
        public const string ReasonAppClosing   = "app-closing";

        /// <summary>An open row and the unix time it was written at.</summary>
        public readonly record struct OpenSession(long Id, long StartUnix);

        // Every open row handed in except the session this launch opened itself.
        //
        // The id is the one StartSession returned, NOT MAX(id) -- which is what this compared against until it surfaced as
        // hour-long session rows: a still-open session that had another row in the same second never counted as its own and was
        // closed. Doing the orphans under this id before the previous session is ended, rather than after, is the ordering this
        // backs.
        public static IReadOnlyList<OpenSession> Orphans(IEnumerable<OpenSession> open, long? ownSessionId)
            => open.Where(s => ownSessionId is null || s.Id != ownSessionId.Value).ToList();

        // Run once, against the very first session this instance opens. Everything already open when ObdaVel starts is the previous run
        // dying -- a crash, a kill, a power cut -- so every row that started before this instance did is an orphan.
        public static IReadOnlyList<OpenSession> StartupOrphans(IEnumerable<OpenSession> open, long instanceStartUnix)
            => open.Where(s => s.StartUnix < instanceStartUnix).ToList();

        // Whether the user's own session survived the sweep. The caller logs when this is false, so the trace shows a launch it
        // closed as an orphan rather than going quiet about it.
        public static bool OwnIsOpen(IEnumerable<OpenSession> open, long? ownSessionId)
            => ownSessionId is long own && open.Any(s => s.Id == own);

        // Playtime over [start, end], clamped to the current launch. A row can only carry a duration longer than this launch if
        // something let it survive into a second instance. Returns the duration to write and whether it was corrected -- the caller
        // logs the latter, since a row that needs correcting is evidence of the stranded state this launch reconciles away.
        public static (long Duration, bool Clamped) Duration(long startUnix, long endUnix, long launchStartUnix)
        {
            // Negative spans, from a clock stepping back, count as zero rather than subtracting
            // time.
            long duration = Math.Max(0, endUnix - startUnix);
            // The span from this launch's start to the end; a row started before the launch is
            // capped here. Start 100, end 500, launch 300 gives 400 clamped to 200.
            long clamped  = Math.Max(0, endUnix - launchStartUnix);
            // Equal values are not a correction, so an on-time row is never logged as clamped.
            return duration <= clamped ? (duration, false) : (clamped, true);
        }

        // One subject, named without exception. A provisional or zero WHId does not identify a row on its own, so the dbId goes
        // with it.
        public static string Who(int dbId, int whId)
            => whId <= 0 ? $"whId={whId} dbId={dbId}" : $"whId={whId}";

        /// <summary>
        /// Always states that no playtime is added, since an orphan is discarded rather than ended.
        /// </summary>
        public static string OrphanLine(int dbId, int whId, long startUnix, string reason)
            => $"[GameSession] orphaned session {Who(dbId, whId)} started {Utc(startUnix)} discarded (reason={reason}), no playtime added";

        public static string StartedLine(int dbId, int whId)
            => $"[GameSession] started {Who(dbId, whId)}";

        /// <summary>
        /// Reason is optional so a normal end reads without a trailing bracket.
        /// </summary>
        public static string EndedLine(int dbId, int whId, long duration, string reason = null)
            => $"[GameSession] ended {Who(dbId, whId)} duration={duration}"
                + (reason != null ? $" (reason={reason})" : string.Empty);

        public static string ClampedLine(int dbId, int whId, long rowDuration, long clamped, long launchStartUnix)
            => $"[GameSession] duration {rowDuration} s for {Who(dbId, whId)} is longer than this launch (started {Utc(launchStartUnix)});"
                + $" clamped to {clamped} s";

        /// <summary>
        /// Invariant culture and a fixed Z format keep the timestamps the same on every machine
        /// locale.
        /// </summary>
        static string Utc(long unix)
            => DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }
}
