/*
 * Pins the Xbox and Game Pass rules as pure functions on inline strings, records and bytes. The
 * areas covered are title-id resolution, game config and TitleHub mapping, catalog shell merging,
 * install target choice, progress and route decisions, and the recent-downloads plan. It also
 * covers Game Pass ordering and the cloud-save index, rule, launch trace and exit toasts. Each
 * test fixes the output of one rule for a handful of chosen cases.
 */
using System.Text;
using System.Text.Json;
using SybeTix.Services;
using SybeTix.Services.CloudSaves;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.GamePass;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using Xunit;

namespace SybeTix.Tests.Xbox;

public class XboxTitleIdAndMappingTests
{
    [Fact]
    public void TitleIdsNormalizeAndResolveBestSourceFirst()
    {
        Assert.Equal("1234", XboxTitleIdRule.Normalize(" 1234 "));
        // The zero-padded 00001234 is read as hex, giving 0x1234 = 4660, and 0xFF gives 255. Zero
        // and strings with non-digits give null.
        Assert.Equal("4660", XboxTitleIdRule.Normalize("00001234"));
        Assert.Equal("255", XboxTitleIdRule.Normalize("0xFF"));
        Assert.Null(XboxTitleIdRule.Normalize("0"));
        Assert.Null(XboxTitleIdRule.Normalize("12-34"));

        // Resolve takes the first usable id in the order owned row, Game Pass catalog, game
        // config. "0" is unusable, so the catalog's 7 wins, and a blank catalog id falls through
        // to config. When none normalises, Known is false.
        Assert.Equal(new XboxTitleIdAnswer("255", XboxTitleIdOrigin.OwnedRow), XboxTitleIdRule.Resolve("0xff", "7", "8"));
        Assert.Equal(new XboxTitleIdAnswer("7", XboxTitleIdOrigin.GamePassCatalog), XboxTitleIdRule.Resolve("0", "7", "8"));
        Assert.Equal(XboxTitleIdOrigin.GameConfig, XboxTitleIdRule.Resolve(null, " ", "8").Origin);
        Assert.False(XboxTitleIdRule.Resolve(null, null, "x").Known);
    }

    [Fact]
    public void ConfigSkipsCommentedElementsAndFlagsStubsAndPacks()
    {
        // The TitleId inside the XML comment must be skipped in favour of 0x10. The text carries
        // stub wording and a MainPackageDependency, and both flags must come out set, while the
        // StoreId given must parse to null.
        const string xml = "<!-- Pre-order stub --><Game><!-- <TitleId>1</TitleId> --><TitleId>0x10</TitleId><StoreId>0000</StoreId>"
            + "<ShellVisuals DefaultDisplayName=\"Halo Stub\" /><DesktopRegistration><MainPackageDependency Name=\"Base\" /></DesktopRegistration></Game>";
        var config = XboxGameConfig.Parse(xml);
        Assert.True(config.IsStub && config.IsContentPack);
        Assert.Null(config.StoreId);
        // A root other than Game gives null rather than an empty config.
        Assert.Null(XboxGameConfig.Parse("<NotAGame />"));
    }

    [Fact]
    public void LibraryKeepsPcTitlesOncePerFamilyMostRecentlyPlayed()
    {
        // Two PC entries share title 1, with families differing only in case. The console-only
        // title and the one with a blank titleId must be dropped.
        const string json = """
        {"titles":[
          {"titleId":"1","pfn":"A_x","name":"Old","devices":["PC"],"titleHistory":{"lastTimePlayed":"2024-01-01T00:00:00Z"}},
          {"titleId":"1","pfn":"a_X","name":"New","devices":["pc"],"titleHistory":{"lastTimePlayed":"2024-02-01T00:00:00Z"},
           "displayImage":"http://img.example:80/a.png",
           "detail":{"attributes":[{"name":"XblAchievements"}],"availabilities":[{"productId":"CON","platforms":["Xbox"]},{"productId":"PCID","platforms":["PC"]}]}},
          {"titleId":"2","pfn":"B_x","devices":["XboxSeries"]},
          {"titleId":"","pfn":"C_x","devices":["PC"]}
        ]}
        """;
        var titles = JsonSerializer.Deserialize<TitleHubResponse>(json, XboxJson.Options).Titles;
        // The later-played "New" entry wins and the other counts as one duplicate. Its PC
        // availability supplies the store product id, the XblAchievements attribute turns on
        // achievements, and cloud saves come out false rather than null.
        var library = XboxMapping.MapLibrary(titles, out int duplicates);
        var only = Assert.Single(library);
        Assert.Equal(1, duplicates);
        Assert.Equal(("a_X", "New", "PCID", true, (bool?)false), (only.Pfn, only.Name, only.StoreProductId, only.SupportsAchievements, only.SupportsCloudSaves));
        // ForceHttps switches http to https and drops the default port 80; any other scheme gives
        // null.
        Assert.Equal("https://img.example/a.png", XboxMapping.ForceHttps("http://img.example:80/a.png"));
        Assert.Null(XboxMapping.ForceHttps("ftp://img.example/a.png"));
    }

    [Fact]
    public void AchievementsMapStateScoreUnlockAndProgress()
    {
        // Entry one is achieved, worth 50, with a single requirement whose current is a string and
        // target a number. Entry two has an unknown state and two requirements, and entry three
        // has a blank id.
        const string json = """
        [{"id":"1","progressState":"Achieved","rewards":[{"type":"Gamerscore","value":"50"}],
          "progression":{"timeUnlocked":"2024-03-01T10:00:00Z","requirements":[{"current":"3","target":10}]}},
         {"id":"2","progressState":"Weird","progression":{"timeUnlocked":"2024-03-01T10:00:00Z","requirements":[{"current":"1","target":"2"},{"current":"1","target":"2"}]}},
         {"id":"","progressState":"Achieved"}]
        """;
        var wire = JsonSerializer.Deserialize<List<XboxAchievement>>(json, XboxJson.Options);
        var tally = new XboxProgressTally();
        // Progress is 3 of 10 from the one requirement. The unlock time keeps its clock value,
        // 10:00, with no zone shift.
        var won = XboxMapping.MapAchievement("A_x", wire[0], tally: tally);
        Assert.Equal((AchievementState.Achieved, (int?)50, new AchievementProgress(3, 10)), (won.State, won.Score, won.Progress));
        Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), won.UnlockedAt);

        // An unknown progressState maps to NotStarted and the unlock time and score are dropped.
        // Two requirements give no progress.
        var odd = XboxMapping.MapAchievement("A_x", wire[1], tally: tally);
        Assert.Equal((AchievementState.NotStarted, (DateTime?)null, (int?)null), (odd.State, odd.UnlockedAt, odd.Score));
        Assert.Null(odd.Progress);
        // A blank id yields no achievement.
        Assert.Null(XboxMapping.MapAchievement("A_x", wire[2]));
        // The tally spans both calls: one usable progress and one unusable, counted under multiple
        // requirements.
        Assert.Equal("1 with progress, 1 with requirements but unusable (multiple: 1)", tally.Describe());
    }
}

public class XboxCatalogMergeTests
{
    [Fact]
    public void ShellWithAPackagedButUnsizedChildIsNotMarkedPackageless()
    {
        // The shell points at CHILD, which has a package but no size. The merge must leave
        // NoInstallablePackage null (unknown) rather than true.
        var shell = new XboxCatalogEntry("SHELL", null, null, null, "CHILD");
        var child = new XboxCatalogEntry("CHILD", null, null, null, null, NoInstallablePackage: false);
        Assert.Null(XboxCatalog.MergeShell(shell, new Dictionary<string, XboxCatalogEntry> { ["CHILD"] = child }).NoInstallablePackage);
    }
}

public class XboxInstallTargetTests
{
    /// <summary>
    /// Builds a volume that passes every check by default, with 100 free of 1000, so each case
    /// changes only the argument under test.
    /// </summary>
    static InstallVolume Vol(string mount, DiskKind kind = DiskKind.Fixed, bool ready = true, string format = "NTFS",
        bool offline = false, bool folder = true, long free = 100)
        => new(mount, offline, true, true, ready, format, true, kind, free, 1000, folder);

    [Fact]
    public void VolumesClassifyReadinessFirstThenCapability()
    {
        // Not ready is reported before not-NTFS when both apply.
        Assert.Equal((InstallTargetState.Unsupported, "drive-not-ready"), InstallTargetRules.Classify(Vol("E:", ready: false, format: "exFAT")));
        Assert.Equal((InstallTargetState.Unsupported, "not-ntfs"), InstallTargetRules.Classify(Vol("E:", format: "exFAT")));
        Assert.Equal(InstallTargetState.Ready, InstallTargetRules.Classify(Vol("E:")).State);
        // A volume that is otherwise fine but lacks the install folder needs setup rather than
        // being unsupported.
        Assert.Equal(InstallTargetState.NeedsSetup, InstallTargetRules.Classify(Vol("E:", folder: false)).State);
    }

    [Fact]
    public void CandidatesKeepTheOnlineCopyAndOrderSystemThenCards()
    {
        // Mounts come back as an upper-case letter and colon, so f:\ and d:/ become F: and D:, and
        // the offline copy of D: gives way to the online one. The system disk comes first, then
        // the card, then the others. The unready G: stays listed but is marked unsupported.
        var offered = InstallTargetRules.Candidates(new[]
        {
            Vol("f:\\"), Vol("D:", DiskKind.Card, offline: true), Vol("d:/", DiskKind.Card), Vol("C:", DiskKind.System), Vol("G:", ready: false),
        });
        Assert.Equal(new[] { "C:", "D:", "F:", "G:" }, offered.Select(v => v.Mount));
        Assert.False(offered[1].IsOffline);
        Assert.Equal("C:(ready),D:(ready),F:(ready),G:(unsupported:drive-not-ready)", InstallTargetRules.OfferedForLog(offered));
    }

    [Fact]
    public void DefaultChoicePrefersRememberedThenDefaultThatFits()
    {
        var eligible = new[] { Vol("C:", free: 10), Vol("D:", free: 50), Vol("E:", free: 500) };
        // Remembered d:\ matches D: and fits 40. When remembered D: can't fit 100, the default E:
        // is taken, and with neither given, E: is still chosen as the only one that fits 100. When
        // nothing fits 9999, the first eligible volume, C:, is returned.
        Assert.Equal("D:", InstallTargetRules.DefaultChoice(eligible, "d:\\", "E:", 40).Mount);
        Assert.Equal("E:", InstallTargetRules.DefaultChoice(eligible, "D:", "E:", 100).Mount);
        Assert.Equal("E:", InstallTargetRules.DefaultChoice(eligible, null, " ", 100).Mount);
        Assert.Equal("C:", InstallTargetRules.DefaultChoice(eligible, "D:", null, 9999).Mount);
        // No eligible volumes gives null.
        Assert.Null(InstallTargetRules.DefaultChoice(Array.Empty<InstallVolume>(), "C:", null, null));
        // One volume gives single; with more, the flag true gives user and false gives default.
        Assert.Equal(("single", "user", "default"),
            (InstallTargetRules.Reason(1, true), InstallTargetRules.Reason(2, true), InstallTargetRules.Reason(2, false)));
    }
}

public class XboxProgressAndDecisionTests
{
    /// <summary>
    /// A fixed clock, so the second offsets below are exact.
    /// </summary>
    static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0);

    /// <summary>
    /// Keyed by family, or by id when no family is given, with progress 10 of 100.
    /// </summary>
    static ProgressReading Read(ProgressSource source, string pfn, string id, XboxInstallState state = XboxInstallState.Downloading)
        => new(pfn ?? id, source, pfn, id, state, 10, 100, true);

    [Fact]
    public void TheQueueDrivesUntilItGoesSilent()
    {
        // With the first flag false, the checkpoint drives. With it true, the queue drives when it
        // has no time, or when its time is 4 s old; at 5 s it counts as silent and the checkpoint
        // takes over.
        Assert.Equal(ProgressSource.Checkpoint, XboxProgressJoin.Driver(false, Now, true, Now));
        Assert.Equal(ProgressSource.Queue, XboxProgressJoin.Driver(true, null, false, Now));
        Assert.Equal(ProgressSource.Queue, XboxProgressJoin.Driver(true, Now.AddSeconds(-4), true, Now));
        Assert.Equal(ProgressSource.Checkpoint, XboxProgressJoin.Driver(true, Now.AddSeconds(-5), true, Now));
        // A time 9 s old still suppresses, and no time never does.
        Assert.True(XboxProgressJoin.IsSuppressed(Now.AddSeconds(-9), Now));
        Assert.False(XboxProgressJoin.IsSuppressed(null, Now));
    }

    [Fact]
    public void StatusLogsOnStateChangeOrRisingDecile()
    {
        // A first reading always logs, and unknown progress gives decile -1.
        Assert.True(XboxProgressJoin.ShouldLogItemStatus(null, -1, XboxInstallState.Queued, false, 0, out var d));
        Assert.Equal(-1, d);
        // Same state at 39.9% stays in decile 3, so nothing is logged. 120% is clamped to decile
        // 10 and logs, and a state change logs even when the decile falls.
        Assert.False(XboxProgressJoin.ShouldLogItemStatus(XboxInstallState.Downloading, 3, XboxInstallState.Downloading, true, 39.9, out d));
        Assert.True(XboxProgressJoin.ShouldLogItemStatus(XboxInstallState.Downloading, 3, XboxInstallState.Downloading, true, 120, out d));
        Assert.Equal(10, d);
        Assert.True(XboxProgressJoin.ShouldLogItemStatus(XboxInstallState.Downloading, 5, XboxInstallState.Paused, true, 10, out _));
    }

    [Fact]
    public void AVanishedInstallEndsCompletedCancelledOrPending()
    {
        // An item that ended Completed counts as completed. With the same third flag set and a
        // Downloading state, no elapsed time gives Completed, but 5 s later with the item ended it
        // is still Pending. A paused item 6 s later with the flag clear is Cancelled.
        Assert.Equal(XboxInstallEnding.Completed, XboxInstallLifecycle.Decide(Now, Now, false, XboxInstallState.Completed, itemEnded: true));
        Assert.Equal(XboxInstallEnding.Completed, XboxInstallLifecycle.Decide(Now, Now, true, XboxInstallState.Downloading));
        Assert.Equal(XboxInstallEnding.Pending, XboxInstallLifecycle.Decide(Now, Now.AddSeconds(5), true, XboxInstallState.Downloading, itemEnded: true));
        Assert.Equal(XboxInstallEnding.Cancelled, XboxInstallLifecycle.Decide(Now, Now.AddSeconds(6), false, XboxInstallState.Paused));
        // An installed package turns a cancel into completion unless the item itself ended.
        Assert.Equal(XboxInstallEnding.Completed, XboxProgressJoin.EndingOf(XboxInstallEnding.Cancelled, packageInstalled: true));
        Assert.Equal(XboxInstallEnding.Cancelled, XboxProgressJoin.EndingOf(XboxInstallEnding.Cancelled, true, itemEnded: true));
        // With no current item, a family in the second set but not the first is adopted.
        Assert.True(XboxProgressJoin.ShouldAdopt(null, "P_x", new HashSet<string>(), new HashSet<string> { "P_x" }));
    }

    [Fact]
    public void EntitlementDecidesTheRouteAndGamePassMayVouch()
    {
        // Entitled goes headless and NotEntitled hands off. Unavailable with both flags set starts
        // headless optimistically. Unknown hands off, and whether the screen explains why follows
        // the first flag.
        Assert.Equal(new InstallDecision(InstallRoute.Headless, "entitled"), XboxInstallDecision.Decide(PreflightResult.Entitled, true, false));
        Assert.Equal(InstallRoute.Handoff, XboxInstallDecision.Decide(PreflightResult.NotEntitled, true, true).Route);
        Assert.Equal(new InstallDecision(InstallRoute.Headless, "optimistic", Optimistic: true),
            XboxInstallDecision.Decide(PreflightResult.Unavailable, true, true));
        var explained = XboxInstallDecision.Decide(PreflightResult.Unknown, true, false);
        Assert.Equal((InstallRoute.Handoff, true), (explained.Route, explained.ExplainOnScreen));
        Assert.False(XboxInstallDecision.Decide(PreflightResult.Unknown, false, true).ExplainOnScreen);

        // A failed start writes the error as eight hex digits, so 5 becomes 0x00000005, followed
        // by the detail in brackets. A failed optimistic start falls back to Offered.
        var failedStart = XboxInstallDecision.AfterStart(false, 5, true, "x");
        Assert.Equal("item error 0x00000005 (x)", failedStart.Reason);
        Assert.Equal(InstallRoute.Offered, XboxInstallDecision.AfterOptimisticStart(failedStart).Route);
    }

    [Fact]
    public void RecentPlanRemovesReplacesSkipsAndAdds()
    {
        // Every item shares one checkpoint-origin state, so only family and title vary.
        XboxInstallProgressItem Item(string pfn, string title) =>
            new("i", "P", pfn, title, null, XboxInstallState.Downloading, 0, 0, 0, Now, Origin: InstallOrigin.Checkpoint);
        // Families already shown, with their current tile art.
        var present = new Dictionary<string, string> { ["Gone_x"] = null, ["Tile_x"] = "old.jpg", ["Same_x"] = "same.jpg" };
        var plan = XboxRecentPlan.Plan(
            new[] { Item("Tile_x", "t"), Item("tile_X", "dup"), Item("Same_x", "s"), Item("NoRow_x", "n"), Item("Upd_x", "u"), Item("New_x", "new"), Item("", "blank") },
            present,
            d => d.Title == "n" ? null : new OwnedGame { Provider = StoreProvider.Xbox, ProviderGameId = d.PackageFamilyName, Title = d.Title },
            name => name == "Upd",
            o => new XboxDownloadArtSet(o.Title, null, o.Title == "s" ? "same.jpg" : "new.jpg", null, null));
        // Gone_x has no download and is removed, and Tile_x's art changed so it is replaced. The
        // case-insensitive duplicate tile_X adds nothing, and Same_x's unchanged art adds no step.
        // NoRow_x has no owned row, Upd_x is skipped because the predicate says true for Upd,
        // New_x is added, and the blank family is ignored.
        Assert.Equal(new[] { "Remove Gone_x", "Replace Tile_x", "Skip NoRow_x", "Skip Upd_x", "Add New_x" },
            plan.Select(a => $"{a.Step} {a.Pfn}"));
        // The add step carries the item's origin as its reason.
        Assert.Equal(InstallOrigin.Checkpoint, plan[^1].Reason);
    }
}

public class GamePassMatchTests
{
    /// <summary>
    /// Only store id, title id, title and the leaving flag vary.
    /// </summary>
    static GamePassEntry Entry(string storeId, string titleId, string title = "T", bool leaving = false)
        => new(storeId, titleId, title, "P", null, null, Array.Empty<string>(), false, null, leaving, false, null);

    [Fact]
    public void LeavingSoonComesFirstThenTitleInInputOrder()
    {
        // The null entry is skipped and the leaving entry 3 comes first. Then comes title order
        // with ties kept in input order: 2 and 4 are both "a", so 2 precedes 4, then 1 ("b").
        var ordered = GamePassLibrary.Order(new[] { Entry("1", null, "b"), null, Entry("2", null, "a"), Entry("3", null, "z", leaving: true), Entry("4", null, "a") },
            StringComparer.Ordinal);
        Assert.Equal(new[] { "3", "2", "4", "1" }, ordered.Select(e => e.StoreId));
        Assert.Equal("gamepass_leaving_soon", GamePassLibrary.MarkKeyFor(ordered[0]));
    }
}

public class XboxCloudSaveTests
{
    /// <summary>
    /// One UTC time serves both header and entries, so parsed times compare exactly.
    /// </summary>
    static readonly DateTime Written = new(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);

    // A version 14 containers.index with one entry per etag.
    static byte[] Index(int flag, params string[] etags)
    {
        // Writes ints and longs through BitConverter and strings as a char count followed by
        // UTF-16 text. The header is version, entry count, a zero int, package name, write time,
        // flag, an id string and a zero long. Each entry is three strings with the etag last, a
        // byte, an int, 16 zero bytes and three longs.
        var b = new List<byte>();
        void I(int v) => b.AddRange(BitConverter.GetBytes(v));
        void L(long v) => b.AddRange(BitConverter.GetBytes(v));
        void S(string s) { I(s.Length); b.AddRange(Encoding.Unicode.GetBytes(s)); }
        I(14); I(etags.Length); I(0); S("pkg"); L(Written.ToFileTimeUtc()); I(flag); S("id"); L(0);
        foreach (var etag in etags)
        {
            S("save"); S(""); S(etag); b.Add(0); I(1); b.AddRange(new byte[16]); L(Written.ToFileTimeUtc()); L(0); L(0);
        }
        return b.ToArray();
    }

    [Fact]
    public void IndexReadsEntriesAndTheirEtagTimes()
    {
        // The first etag is the write time's ticks in hex, wrapped in quotes, and reads back as
        // that time. 0x1 gives no time, and the header time becomes LastSaveUtc.
        var index = XboxSaveIndex.TryParse(Index(3, $"\"0x{Written.Ticks:X}\"", "0x1"), out var error);
        Assert.Null(error);
        Assert.Equal((3, 2, Written), (index.HeaderFlag, index.Entries.Count, index.LastSaveUtc));
        Assert.Equal(Written, index.Entries[0].ServerWriteUtc);
        Assert.Null(index.Entries[1].ServerWriteUtc);

        var wrongVersion = Index(3);
        // Overwriting the first byte makes the version 13.
        wrongVersion[0] = 13;
        Assert.Null(XboxSaveIndex.TryParse(wrongVersion, out error));
        Assert.Equal("version 13, only 14 is known", error);
        // Cutting four bytes leaves the last entry short.
        Assert.Null(XboxSaveIndex.TryParse(Index(3, "0x1")[..^4], out error));
        Assert.Equal("truncated or malformed", error);
    }

    [Fact]
    public void HeaderFlagGivesSyncedOrPendingOnlyAfterAMinuteOffline()
    {
        var synced = XboxSaveIndex.TryParse(Index(3, $"0x{Written.Ticks:X}"), out _);
        // Flag 3 with a valid etag reads as Synced at the local write time. A minute's window
        // before it means the upload counts as observed.
        var s = XboxCloudSaveRule.Evaluate(synced, null, null, uploadsSince: Written.ToLocalTime().AddMinutes(-1));
        Assert.Equal((CloudSaveState.Synced, (DateTime?)Written.ToLocalTime(), true), (s.State, s.SyncedAt, s.UploadObserved));

        var queued = XboxSaveIndex.TryParse(Index(2, "0x1"), out _);
        // Flag 2 is Pending only once 60 s offline is given, and without that the cause ends in
        // "online". Flag 7 gives Unknown, and no index gives the missing cause.
        Assert.Equal(CloudSaveState.Pending, XboxCloudSaveRule.Evaluate(queued, null, TimeSpan.FromSeconds(60)).State);
        Assert.EndsWith("online", XboxCloudSaveRule.Evaluate(queued, null, null).Cause);
        Assert.Equal(CloudSaveState.Unknown, XboxCloudSaveRule.Evaluate(XboxSaveIndex.TryParse(Index(7, "0x1"), out _), null, null).State);
        Assert.Equal("index unreadable (missing)", XboxCloudSaveRule.Evaluate(null, null, null).Cause);
    }

    [Fact]
    public void LaunchTraceOfThePackageTellsSkippedDoneOrSyncing()
    {
        // The head names a full package name that the reader must match to Game_pub8.
        const string head = "[BRIDGE] InitializeAsync: Called (Game_1.0.0.0_x64__pub8, more)\r\n";
        const string start = "[SMS] Transitioning from: Launching to: SyncingCloudSaves\n";
        const string done = "[SMS] Transitioning from: SyncingCloudSaves to: Completed\n";
        const string skip = " [CLOUD_SAVES_STATE] Cloud save status is up-to-date. Skipping sync operation.\n";
        // The phase follows the order of transitions: start then done is Done, and done then start
        // is Syncing. A skip line ahead of done gives Skipped, with the [SMS] line as evidence.
        Assert.Equal(XboxLaunchSyncPhase.Done, GamingServicesLaunchTrace.Read(head + start + done, "Game_pub8").Phase);
        Assert.Equal(XboxLaunchSyncPhase.Syncing, GamingServicesLaunchTrace.Read(head + done + start, "Game_pub8").Phase);
        var skipped = GamingServicesLaunchTrace.Read(head + skip + done, "Game_pub8");
        Assert.Equal(XboxLaunchSyncPhase.Skipped, skipped.Phase);
        Assert.StartsWith("[SMS]", skipped.Evidence);
        // A trace naming another package isn't used.
        Assert.Equal((XboxLaunchSyncPhase.NotSeen, "trace is another package's"), GamingServicesLaunchTrace.Read(head + done, "Other_pub8"));
        // A bare publisher suffix doesn't count as naming the package.
        Assert.False(GamingServicesLaunchTrace.NamesPackage(head, "_pub8"));
    }

    [Fact]
    public void ExitFlowToastsSyncingThenSyncedAndStopsOnConflict()
    {
        var exit = new DateTime(2026, 1, 1, 12, 0, 0);
        // Only the state and the upload flag matter to the flow.
        CloudSaveStatus St(CloudSaveState state, bool upload = false) => new(state, null, "", upload);
        var flow = new CloudSaveExitFlow(exit);
        // Syncing toasts once and a repeat a second later stays quiet. Synced then toasts and ends
        // the flow.
        Assert.Equal(CloudSaveToast.Syncing, flow.Next(St(CloudSaveState.Syncing), exit));
        Assert.Equal(CloudSaveToast.None, flow.Next(St(CloudSaveState.Syncing), exit.AddSeconds(1)));
        Assert.Equal(CloudSaveToast.Synced, flow.Next(St(CloudSaveState.Synced), exit.AddMinutes(10)));
        Assert.True(flow.Finished);

        // Synced on the first reading gives no toast, and a conflict toasts at once.
        Assert.Equal(CloudSaveToast.None, new CloudSaveExitFlow(exit).Next(St(CloudSaveState.Synced), exit));
        Assert.Equal(CloudSaveToast.Conflict, new CloudSaveExitFlow(exit).Next(St(CloudSaveState.Conflict), exit));
        var late = new CloudSaveExitFlow(exit);
        // Unknown 31 s after exit gives up silently and ends the flow.
        Assert.Equal(CloudSaveToast.None, late.Next(St(CloudSaveState.Unknown), exit.AddSeconds(31)));
        Assert.True(late.Finished);
    }
}
