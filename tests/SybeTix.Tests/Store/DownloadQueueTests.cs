/*
 * Checks the download queue's rules and how its commands are routed. A Reading is what a store
 * reports on one poll, and a History is what the queue remembered from earlier polls.
 * DownloadQueueRules.Derive combines the two at a given UTC time into a state, a byte count and a
 * percent. DownloadCommandsTests registers recording store modules in the static StoreDownloads
 * registry, runs pause, cancel and resume, and unregisters the modules in finally so none stay
 * registered for other tests.
 */
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.Downloads;
using SybeTix.Services.StoreAccounts;
using Xunit;

namespace SybeTix.Tests.Store;

public class DownloadQueueTests
{
    static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    static DownloadReading Reading(long? done, long? total, bool paused = false, bool queued = false,
        bool installing = false, DownloadQueueState? ended = null) =>
        new(done, total, paused, queued, installing, ended, done.HasValue);

    static DownloadHistory History(long? last, DateTime? moved = null, bool everMoved = false, double? pct = null) =>
        new(last, moved, T0, pct, everMoved);

    [Fact]
    public void DeriveTakesEndingThenPauseThenInstallingInThatOrder()
    {
        var ended = DownloadQueueRules.Derive(Reading(50, 100, paused: true, ended: DownloadQueueState.Completed), History(40), T0);
        // The ending wins over the pause. Completed reports the total of 100 as DoneBytes instead
        // of the 50 read, and gives no percent.
        Assert.Equal((DownloadQueueState.Completed, 100L, (double?)null), (ended.State, ended.DoneBytes, ended.Percent));

        var paused = DownloadQueueRules.Derive(Reading(100, 100, paused: true), History(40), T0);
        // A paused 100 of 100 gives Paused, not Installing, so the pause is checked first.
        Assert.Equal((DownloadQueueState.Paused, 100.0), (paused.State, paused.Percent));

        // A pause that zeroed the store's counters keeps the last figure.
        var wiped = DownloadQueueRules.Derive(Reading(0, 100, paused: true), History(40, pct: 40), T0);
        // The reading alone would give 0 of 100, but the history's 40 percent and 40 bytes are
        // kept.
        Assert.Equal((DownloadQueueState.Paused, 40.0, 40L), (wiped.State, wiped.Percent, wiped.DoneBytes));

        // With no pause, 100 of 100 gives Installing.
        Assert.Equal(DownloadQueueState.Installing, DownloadQueueRules.Derive(Reading(100, 100), History(40), T0).State);
    }

    [Fact]
    public void QueuedHoldsOnlyUntilBytesMoveThenQuietRowsStall()
    {
        Assert.Equal(DownloadQueueState.Queued,
            DownloadQueueRules.Derive(Reading(null, 100, queued: true), History(null), T0.AddMinutes(5)).State);
        var moved = DownloadQueueRules.Derive(Reading(60, 100, queued: true), History(40), T0);
        // Done rising from 40 to 60 ends Queued and sets LastMovedUtc to the current time.
        Assert.Equal((DownloadQueueState.Downloading, T0), (moved.State, moved.LastMovedUtc));
        // Bytes never go backwards.
        var back = DownloadQueueRules.Derive(Reading(30, 100), History(40, T0, true), T0.AddSeconds(10));
        // A reading of 30 after 40 keeps DoneBytes at 40 and the row Downloading.
        Assert.Equal((DownloadQueueState.Downloading, 40L), (back.State, back.DoneBytes));
        Assert.Equal(DownloadQueueState.Stalled,
            DownloadQueueRules.Derive(Reading(40, 100, queued: true), History(40, T0, true), T0.AddSeconds(41)).State);
        // The same 41 seconds without movement that stalls the queued row above leaves this one
        // Downloading when clockMayStall is false.
        Assert.Equal(DownloadQueueState.Downloading,
            DownloadQueueRules.Derive(Reading(40, 100), History(40, T0, true), T0.AddSeconds(41), clockMayStall: false).State);
    }

    [Fact]
    public void EndingsAgeOutAndAreNotRevived()
    {
        Assert.False(DownloadQueueRules.TerminalMayBeReplaced(DownloadQueueState.Cancelled, DownloadQueueState.Completed));
        // A Cancelled ending may not be replaced by Completed, while a Paused row may.
        Assert.True(DownloadQueueRules.TerminalMayBeReplaced(DownloadQueueState.Paused, DownloadQueueState.Completed));
        Assert.False(DownloadQueueRules.ShouldAgeOut(DownloadQueueState.Completed, T0, T0.AddSeconds(19)));
        // Completed stays at 19 seconds but ages out at once when the library has the game.
        Assert.True(DownloadQueueRules.ShouldAgeOut(DownloadQueueState.Completed, T0, T0, libraryHasIt: true));
        Assert.True(DownloadQueueRules.ShouldAgeOut(DownloadQueueState.Cancelled, T0, T0.AddSeconds(10)));
        // Cancelled ages out at 10 seconds, and Failed stays even after an hour.
        Assert.False(DownloadQueueRules.ShouldAgeOut(DownloadQueueState.Failed, T0, T0.AddHours(1)));
        // A Cancelled row with no end time that was cancelled here stays.
        Assert.False(DownloadQueueRules.ShouldAgeOut(DownloadQueueState.Cancelled, null, T0, cancelledHere: true));
        Assert.Null(DownloadQueueRules.MissingRowVerdict(RecordedEnd.Settling));
        // A missing row whose end is still Settling gets no verdict yet. With no recorded end it
        // is taken as Cancelled.
        Assert.Equal(DownloadQueueState.Cancelled, DownloadQueueRules.MissingRowVerdict(RecordedEnd.None));
    }

    [Fact]
    public void SteamAdmissionAndSerialOrder()
    {
        Assert.Equal(SteamAdmission.RejectedJoin, DownloadQueueRules.DecideSteam(false, true, false, false));
        Assert.Equal(SteamAdmission.RejectedEndedWithNoRow, DownloadQueueRules.DecideSteam(false, false, true, true));
        Assert.True(DownloadQueueRules.ProceedsToApply(DownloadQueueRules.DecideSteam(true, false, true, false)));
        Assert.False(DownloadQueueRules.ProceedsToApply(DownloadQueueRules.DecideSteam(true, false, false, false)));

        Assert.Contains("behind 1", DownloadQueueRules.SerialOrderComplaint(new[]
        { ("A", DownloadQueueState.Downloading, (int?)3), ("B", DownloadQueueState.Queued, (int?)1) }));
        Assert.Contains("2 rows", DownloadQueueRules.SerialOrderComplaint(new[]
        { ("A", DownloadQueueState.Downloading, (int?)null), ("B", DownloadQueueState.Downloading, (int?)null) }));
        Assert.Null(DownloadQueueRules.SerialOrderComplaint(new[] { ("A", DownloadQueueState.Downloading, (int?)1) }));
    }
}

public class DownloadCommandsTests
{
    /// <summary>
    /// Each verb is logged in Calls with the row's id. Pause returns the result passed to the
    /// constructor, ConfirmCancel returns the flag passed to it, and Resume returns Done.
    /// </summary>
    sealed class StoreModule(StoreProvider provider, DownloadControlResult pause, bool cancelShown) : IStoreDownloads
    {
        public readonly List<string> Calls = new();
        public StoreProvider Provider => provider;
        public DownloadProfile Profile => null;
        public bool IsFailed(DownloadTarget target) => false;
        public bool CanCancel(DownloadTarget target) => true;
        public DownloadControlResult Pause(DownloadQueueRow row) { Calls.Add("pause " + row.ProviderGameId); return pause; }
        public DownloadControlResult Resume(DownloadQueueRow row) { Calls.Add("resume " + row.ProviderGameId); return DownloadControlResult.Done; }
        public bool ConfirmCancel(DownloadQueueRow row, object anchor) { Calls.Add("cancel " + row.ProviderGameId); return cancelShown; }
        public void OpenInStore(DownloadQueueRow row) => Calls.Add("open " + row.ProviderGameId);
    }

    static DownloadQueueRow Row(string provider, string id) =>
        new(provider, id, id, null, null, null, null, null, DownloadQueueState.Paused, true, DownloadControls.Resume, null, null);

    [Fact]
    public void EachVerbReachesTheRowsOwnStore()
    {
        var epic = new StoreModule(StoreProvider.Epic, DownloadControlResult.Gone, cancelShown: true);
        var xbox = new StoreModule(StoreProvider.Xbox, DownloadControlResult.Done, cancelShown: false);
        StoreDownloads.Register(epic);
        StoreDownloads.Register(xbox);
        var notices = new List<string>();
        try
        {
            // The approval callback always agrees, and every notice key that Run reports lands in
            // the notices list.
            DownloadCommands.Run(DownloadAction.Pause, Row("Epic", "fn"), null, notices.Add, (_, _) => true);
            DownloadCommands.Run(DownloadAction.Cancel, Row("Xbox", "Pkg_1"), null, notices.Add, (_, _) => true);
            DownloadCommands.Run(DownloadAction.Resume, Row("Steam", "42"), null, notices.Add, (_, _) => true);
        }
        finally
        {
            // The registry is static, so the modules are removed even when Run throws.
            StoreDownloads.Unregister(StoreProvider.Epic);
            StoreDownloads.Unregister(StoreProvider.Xbox);
        }

        // Each module saw only its own single verb, so Run routes by the row's store.
        Assert.Equal(new[] { "pause fn" }, epic.Calls);
        Assert.Equal(new[] { "cancel Pkg_1" }, xbox.Calls);
        // Epic's job was gone, Xbox's confirmation could not open, Steam has no module here.
        Assert.Equal(new[] { "downloads_action_gone", "downloads_action_gone", "downloads_action_failed" }, notices);
    }
}
