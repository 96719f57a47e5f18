/*
 * Pure, stateless rules that turn each store reading of a download, together with the history kept
 * for its row, into a queue state, a percentage and a reason. They also decide when a row is
 * admitted, replaced or aged out. Derive is the core: it handles an ended report first, then keeps
 * byte counts from going backwards, then checks pause, install, transfer, movement, queued and
 * stall signals in a fixed order. The admission helpers classify a reading before it is applied,
 * and the rest build labels and log lines. Nothing is stored between calls, so the caller must
 * carry the history and pass it back each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeTix.Services.DownloadQueue
{
	/// <summary>
	/// One result from Derive. Percent is null when the state has no meaningful progress or the
	/// total is unknown. HasEverMoved is passed back in through the history, so later verdicts
	/// still know the row once moved.
	/// </summary>
	public readonly record struct DownloadVerdict(
        DownloadQueueState State,
        double? Percent,
        long? DoneBytes,
        DateTime? LastMovedUtc,
        string Reason,
        bool HasEverMoved = false
    );

    public static class DownloadQueueRules
    {
        /// How long frozen byte counts read as "stalled" rather than "slow". Long
        /// enough not to flicker over a network wobble, short enough that a dead
        /// link stops reading as a download.
        public static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(40);

        /// <summary>
        /// Grace before a row cancelled outside this app ages out; ShouldAgeOut skips this wait for
        /// cancellations made here.
        /// </summary>
        public static readonly TimeSpan CancelledElsewhereGrace = TimeSpan.FromSeconds(10);
        /// <summary>
        /// How long a completed row lingers, unless the library already has the item.
        /// </summary>
        public static readonly TimeSpan CompletedGrace = TimeSpan.FromSeconds(20);


        public static bool IsTerminal(DownloadQueueState state) =>
            state == DownloadQueueState.Completed
            || state == DownloadQueueState.Cancelled
            || state == DownloadQueueState.Failed;

        public static bool IsLive(DownloadQueueState state) => !IsTerminal(state);

        /// <summary>
        /// Failed is terminal but is left out here, so ShouldAgeOut never removes a failed row.
        /// </summary>
        public static bool AgesOut(DownloadQueueState state) =>
            state == DownloadQueueState.Completed || state == DownloadQueueState.Cancelled;

        public static bool ShouldAgeOut(
            DownloadQueueState state,
            DateTime? terminalSinceUtc,
            DateTime utcNow,
            bool libraryHasIt = false,
            bool cancelledHere = false)
        {
            // A terminal row with no recorded terminal time never ages out, even when completed.
            if (!AgesOut(state) || terminalSinceUtc is not DateTime since) return false;

            // Example: completed at time t and checked at t+15 s gives an age of 15 s, under the
            // 20 s grace, so the row stays unless libraryHasIt.
            var age = utcNow - since;
            if (state == DownloadQueueState.Completed)
                return libraryHasIt || age >= CompletedGrace;

            return cancelledHere || age >= CancelledElsewhereGrace;
        }

        /// <summary>
        /// Upper bound for a store-reported position; PlausiblePosition drops anything outside 0 to
        /// 63.
        /// </summary>
        public const int MaxPlausiblePosition = 63;

        /// <summary>
        /// A live row accepts any incoming state, but a terminal one accepts only the same state
        /// again: Completed followed by Downloading gives false.
        /// </summary>
        public static bool TerminalMayBeReplaced(
            DownloadQueueState previous,
            DownloadQueueState incoming) =>
            !IsTerminal(previous) || previous == incoming;

        /// <summary>
        /// A real incoming title wins. A blank incoming title, or one equal to id ignoring case,
        /// keeps the previous title. The id is used only when neither has a name.
        /// </summary>
        public static string BestTitle(string previous, string incoming, string id)
        {
            bool incomingIsBareId = string.IsNullOrWhiteSpace(incoming)
                                    || string.Equals(incoming, id, StringComparison.OrdinalIgnoreCase);
            if (!incomingIsBareId) return incoming;

            return string.IsNullOrWhiteSpace(previous) ? id : previous;
        }

        /// <summary>
        /// Returns false only for the one provider name matched, ignoring case; a null provider
        /// gives true.
        /// </summary>
        public static bool ProviderRefreshesProgress(string provider) =>
            !string.Equals(provider, "Steam", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Example: 0 and 63 pass through, while -1 and 64 become null.
        /// </summary>
        public static int? PlausiblePosition(int? raw) =>
            raw is int p && p >= 0 && p <= MaxPlausiblePosition ? raw : null;

        /// <summary>
        /// Settling returns null, meaning no verdict yet. Any RecordedEnd not listed counts as
        /// cancelled, and MissingRowReason gives those, and Settling, the generic "left the queue"
        /// text.
        /// </summary>
        public static DownloadQueueState? MissingRowVerdict(RecordedEnd recorded) => recorded switch
        {
            RecordedEnd.Completed => DownloadQueueState.Completed,
            RecordedEnd.Cancelled => DownloadQueueState.Cancelled,
            RecordedEnd.Settling => null,
            _ => DownloadQueueState.Cancelled,
        };

        public static string MissingRowReason(RecordedEnd recorded) => recorded switch
        {
            RecordedEnd.Completed => "the store reported it completed",
            RecordedEnd.Cancelled => "the store reported it cancelled",
            _ => "it left the store's queue without completing",
        };

        /// <summary>
        /// A row already in the queue goes on to be applied while live, or when the store says it
        /// ended, so the ending can be recorded. A new row needs a live download and joins;
        /// RejectedJoin is the only outcome IsNotYet treats as retry-later.
        /// </summary>
        public static SteamAdmission DecideSteam(
            bool alreadyInQueue, bool isLiveDownload, bool storeSaysEnded, bool joins)
        {
            if (alreadyInQueue)
            {
                if (!isLiveDownload)
                {
                    return storeSaysEnded
                        ? SteamAdmission.KnownRowEnding
                        : SteamAdmission.KnownRowNothingNew;
                }
                return SteamAdmission.KnownRow;
            }

            if (!isLiveDownload)
            {
                return storeSaysEnded
                    ? SteamAdmission.RejectedEndedWithNoRow
                    : SteamAdmission.RejectedNotLive;
            }

            return joins ? SteamAdmission.Admitted : SteamAdmission.RejectedJoin;
        }

        public static string DecisionText(SteamAdmission decision) => decision switch
        {
            SteamAdmission.Admitted => "admitted",
            SteamAdmission.KnownRow => "known row",
            SteamAdmission.KnownRowEnding => "known row: ending",
            SteamAdmission.KnownRowNothingNew => "known row: nothing new to say",
            SteamAdmission.RejectedNotLive => "rejected: not a live download",
            SteamAdmission.RejectedEndedWithNoRow => "rejected: ended with no row",
            _ => "rejected: join",
        };

        public static bool ProceedsToApply(SteamAdmission decision) =>
            decision == SteamAdmission.Admitted
            || decision == SteamAdmission.KnownRow
            || decision == SteamAdmission.KnownRowEnding;

        public static bool IsNotYet(SteamAdmission decision) =>
            decision == SteamAdmission.RejectedJoin;

        /// <summary>
        /// Only a reading with no ended state may create a row.
        /// </summary>
        public static bool AdmitsNewRow(DownloadReading reading) =>
            !reading.StoreSaysEnded.HasValue;

        /// <summary>
        /// Nulls count as 0, so the result is never below previous: previous 500 and incoming 300
        /// give 500, and two nulls give 0, not null.
        /// </summary>
        public  static long ClampMonotonic(long? previous, long? incoming) =>
            Math.Max(previous ?? 0L, incoming ?? 0L);

        /// <summary>
        /// True for a paused reading whose done bytes are missing or zero while the history holds a
        /// positive count; Derive then keeps the last percent instead of showing 0%.
        /// </summary>
        public static bool PauseWipedTheNumbers(DownloadReading now, DownloadHistory history) =>
            now.StoreSaysPaused
            && (now.DoneBytes is not long b0 || b0 == 0L)
            && history.LastBytes is long last && last > 0;

        /// <summary>
        /// Any state not listed maps to null.
        /// </summary>
        public static string SteamStateLabelKey(DownloadQueueState state) => state switch
        {
            DownloadQueueState.Downloading => "library_installing",
            DownloadQueueState.Queued => "library_queued",
            DownloadQueueState.Paused => "library_paused",
            DownloadQueueState.Installing => "library_installing",
            DownloadQueueState.Failed => "library_install_failed",
            _ => null,
        };

        /// <summary>
        /// Math.Round rounds halves to even, so 42.5 shows as 42 and 42.6 as 43. A custom format
        /// receives the word as {0} and the percent text as {1}.
        /// </summary>
        public static string OperationLabel(string word, double? percent, string format = null)
        {
            if (percent is not double p) return word;
            var template = string.IsNullOrWhiteSpace(format) ? "{0} {1}%" : format;
            return string.Format(template, word, Math.Round(p).ToString("0"));
        }


        /// <summary>
        /// Example: 750 of 1000 gives 75.0. Done above total is capped at 100, and a missing or
        /// non-positive total gives null.
        /// </summary>
        public static double? PercentFor(DownloadQueueState state, long? done, long? total)
        {
            if (state == DownloadQueueState.Queued
                || state == DownloadQueueState.Completed
                || state == DownloadQueueState.Cancelled
                || state == DownloadQueueState.Failed)
                return null;

            if (done is not long d || total is not long t || t <= 0) return null;
            return Math.Clamp(d * 100.0 / t, 0.0, 100.0);
        }


        public static DownloadVerdict Derive(DownloadReading now, DownloadHistory history, DateTime utcNow, bool clockMayStall = true)
        {
            // An ended report overrides every other signal. Completed counts as all of TotalBytes,
            // the other ends keep the last recorded bytes, and the last-moved time is not
            // advanced.
            if (now.StoreSaysEnded is DownloadQueueState end)
            {
                var doneBytes = end == DownloadQueueState.Completed
                    ? now.TotalBytes
                    : history.LastBytes;
                return new DownloadVerdict(
                    end,
                    PercentFor(end, doneBytes, now.TotalBytes),
                    doneBytes,
                    history.LastMovedUtc,
                    end == DownloadQueueState.Completed ? "the store reported it completed"
                        : end == DownloadQueueState.Cancelled ? "the store reported it cancelled"
                        : "the store reported it failed",
                    history.HasEverMoved);
            }

            // When the store gave no byte count the last one carries over; otherwise the clamp
            // stops a dip from reading as progress lost.
            long? bytes = now.BytesKnown
                ? ClampMonotonic(history.LastBytes, now.DoneBytes)
                : history.LastBytes;

            // Movement means strictly more than before. Last 1000 and now 1500 counts as moved and
            // stamps utcNow, but a first reading of 0 with no history does not.
            bool movedNow = now.BytesKnown
                            && bytes is long cur
                            && cur > (history.LastBytes ?? 0L);

            var lastMoved = movedNow ? (DateTime?)utcNow : history.LastMovedUtc;
            var everMoved = history.HasEverMoved || movedNow;

            // Order is deliberate.
            if (now.StoreSaysPaused)
            {
                // Pause is checked before every other signal, so a paused row reads as paused even
                // if its bytes are full or the transfer flag is still set.
                bool wiped = PauseWipedTheNumbers(now, history);
                return new DownloadVerdict(
                    DownloadQueueState.Paused,
                    wiped ? history.LastPercent
                          : PercentFor(DownloadQueueState.Paused, bytes, now.TotalBytes),
                    bytes,
                    lastMoved,
                    wiped ? "the store said paused (its numbers wiped; keeping the last figure)"
                          : "the store said paused",
                    everMoved);
            }

            // Reaching the total counts as installing even without the store's flag: 1000 of 1000
            // bytes is Installing. Checked before movement, so the burst that finishes the bytes
            // reports Installing, not Downloading.
            if (now.StoreSaysInstalling
                || (bytes is long b && now.TotalBytes is long t && t > 0 && b >= t))
            {
                return new DownloadVerdict(
                    DownloadQueueState.Installing,
                    PercentFor(DownloadQueueState.Installing, bytes, now.TotalBytes),
                    bytes,
                    lastMoved,
                    "every byte is in; the store is installing",
                    everMoved);
            }

            if (now.StoreSaysTransferring)
                return new DownloadVerdict(
                    DownloadQueueState.Downloading,
                    PercentFor(DownloadQueueState.Downloading, bytes, now.TotalBytes),
                    bytes,
                    lastMoved,
                    "the store said the transfer is running",
                    everMoved);

            if (movedNow)
                return new DownloadVerdict(
                    DownloadQueueState.Downloading,
                    PercentFor(DownloadQueueState.Downloading, bytes, now.TotalBytes),
                    bytes,
                    lastMoved,
                    "bytes moved",
                    true);

            // Quiet time runs from the last movement or, for a row that never moved, from when it
            // was first seen.
            var since = lastMoved ?? history.FirstSeenUtc;
            var quietFor = utcNow - since;

            // Checked before the stall test, so a row waiting behind others with no bytes yet
            // never shows as stalled.
            if (!everMoved && now.StoreSaysQueued)
                return new DownloadVerdict(
                    DownloadQueueState.Queued,
                    null,
                    bytes,
                    lastMoved,
                    "queued behind another download, no bytes yet",
                    false);

            // Example: last movement 45 s ago gives Stalled with "bytes frozen for 45 s". With
            // clockMayStall false the row drops through to Downloading or Queued instead.
            if (clockMayStall && quietFor >= StallThreshold)
                return new DownloadVerdict(
                    DownloadQueueState.Stalled,
                    PercentFor(DownloadQueueState.Stalled, bytes, now.TotalBytes),
                    bytes,
                    lastMoved,
                    $"bytes frozen for {quietFor.TotalSeconds:0} s",
                    everMoved);

            // A row that has moved before stays Downloading through quiet spells shorter than the
            // threshold.
            if (everMoved)
                return new DownloadVerdict(
                    DownloadQueueState.Downloading,
                    PercentFor(DownloadQueueState.Downloading, bytes, now.TotalBytes),
                    bytes,
                    lastMoved,
                    $"no new bytes for {quietFor.TotalSeconds:0} s, inside the window",
                    true);

            // Reached only by a row that never moved, is not queued per the store, and is not
            // stalled.
            return new DownloadVerdict(
                DownloadQueueState.Queued,
                null,
                bytes,
                lastMoved,
                bytes is long z && z > 0 ? "bytes reported but none has ever moved" : "no bytes yet",
                false);
        }

        /// <summary>
        /// Returns the first inconsistency found, or null if there is none. Checks run in order:
        /// more than one row downloading, duplicate positions, then the moving row not at the
        /// lowest position. Rows without a position are ignored by the last two, so positions 1 and
        /// 3 with the downloading row at 3 report "behind 1".
        /// </summary>
        public static string SerialOrderComplaint(
            IReadOnlyList<(string Title, DownloadQueueState State, int? Position)> rows)
        {
            var downloading = rows.Where(r => r.State == DownloadQueueState.Downloading).ToList();
            if (downloading.Count > 1)
            {
                return $"{downloading.Count} rows are downloading at once "
                     + $"({string.Join(", ", downloading.Select(a => "'" + a.Title + "'"))}); "
                     + "Gaming Services is serial";
            }

            var placed = rows.Where(r => r.Position is not null).ToList();
            if (placed.Count == 0) return null;

            var dupes = placed.GroupBy(r => r.Position).Where(g => g.Count() > 1).ToList();
            if (dupes.Count > 0) return $"two rows share queue position {dupes[0].Key}";

            if (downloading.Count == 1
                && downloading[0].Position is int mine
                && mine != placed.Min(r => r.Position!.Value))
            {
                return $"'{downloading[0].Title}' is the one moving but its position is {mine}, "
                     + $"behind {placed.Min(r => r.Position!.Value)}";
            }

            return null;
        }

        public static string TransitionLine(
            string provider, string title,
            DownloadQueueState from, DownloadQueueState to, string reason) =>
            $"[DownloadQueue] {provider} '{title}' {from} -> {to} ({reason})";

        /// <summary>
        /// A null from-state marks a new row. An unchanged state returns null, so only real
        /// transitions produce a log line.
        /// </summary>
        public static string StateLine(
            string provider, string title,
            DownloadQueueState? from, DownloadQueueState to, string reason)
        {
            if (from is null)
                return $"[DownloadQueue] {provider} '{title}' joined the queue as {to} ({reason})";

            return from == to ? null : TransitionLine(provider, title, from.Value, to, reason);
        }
    }
}
