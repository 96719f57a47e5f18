/*
 * Unit tests pin down library-side rules by feeding small hand-built inputs to static helpers and
 * view models and asserting exact outputs. The rules covered are container children and stats
 * modes, card manifest files and card detection, the merged recents row and group rules, manual
 * game identities, stored launch options and disk-space rules. Most tests are pure, but the card
 * and home-row tests set or fill shared static state, CardDetection.Enumerate and
 * ProvisionalInstallStore.Instance. The manifest test writes a uniquely named temp file and
 * deletes it right after reading its bytes.
 */
using System.Globalization;
using System.Text;
using SybeTix.Models;
using SybeTix.Services;
using SybeTix.Services.Containers;
using SybeTix.Services.StoreAccounts;
using SybeTix.Util;
using SybeTix.ViewModels;
using SybeTix.ZDCard;
using Xunit;

namespace SybeTix.Tests.Data;

public class ContainerRulesTests
{
    /// <summary>
    /// Builds a COD title under parent "P" whose TitleKey is key and whose display title is key
    /// plus " title". The always argument sets the last flag, which the first test uses to make HQ
    /// a child without any detected pack.
    /// </summary>
    private static GameContainerTitle T(string key, bool always = false)
        => new("Xbox", "P", null, "COD", key, key + " title", null, null, null, always);

    /// <summary>
    /// Builds a content pack named name under parent with no extra keys. stub marks packs that
    /// DetectedKeys must skip.
    /// </summary>
    private static XboxContentPack Pack(string name, string parent = "P", bool stub = false)
        => new(name, name, null, parent, Array.Empty<string>(), null, stub);

    [Fact]
    public void ChildrenComeFromNonStubPacksOfTheParentAndUnknownKeysAreOnlyReported()
    {
        var titles = new[] { T("MW"), T("HQ", always: true), T("WZ") };
        // Expected detection: "mw  Season Pack" yields MW despite its case and double space, and
        // parent "p" matches the packs' "P". The stub pack, the pack under Q and the blank name
        // add nothing, and "BO6 pack" yields BO6.
        var detected = ContainerDerivation.DetectedKeys(
            new[] { Pack("mw  Season Pack"), Pack("WZ x", stub: true), Pack("WZ y", parent: "Q"), Pack("BO6 pack"), Pack(" ") }, "p");
        // Children keeps title order. It takes MW because a pack detected it and HQ because of its
        // always flag, and it leaves WZ out because both WZ packs were excluded.
        Assert.Equal(new[] { "MW", "HQ" }, ContainerDerivation.Children(titles, detected).Select(t => t.TitleKey));
        // BO6 matches no title, so it is only reported here and never becomes a child.
        Assert.Equal(new[] { "BO6" }, ContainerDerivation.UnknownKeys(titles, detected));
    }

    [Fact]
    public void StatsGoToTheOwnTitleIdOrAreSharedWithTheParent()
    {
        // The hex id 0x1A is read as 26, which is the decimal string the OwnTitle mode carries.
        var own = ContainerStatsRule.Resolve(true, "pk", "0x1A");
        Assert.Equal((ContainerStatsRule.Mode.OwnTitle, "26"), (own.Mode, own.TitleId));
        // An id that does not parse, such as "zz", falls back to sharing the parent's stats.
        Assert.Equal(ContainerStatsRule.Mode.SharedWithParent, ContainerStatsRule.Resolve(true, "pk", "zz").Mode);
    }
}

public class CardTests
{
    [Fact]
    public async Task ManifestIsWrittenAndReadBack()
    {
        // A fresh GUID in the name keeps parallel runs from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), "zdcard-" + Guid.NewGuid().ToString("N") + ".json");
        var manifest = new ZDCardManifest { CardId = "C1", DeviceId = "dev", Games = { new ZDCardGame { GameId = "g", Title = "Game" } } };
        // WriteAsync returns null for this successful write, while Parse below reports problems
        // through its out parameter instead.
        Assert.Null(await ZDCardManifestFile.WriteAsync(manifest, path));
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        Assert.NotEqual(0xEF, bytes[0]);                            // no byte order mark

        var read = ZDCardManifestFile.Parse(bytes, out var corrupt);
        Assert.Null(corrupt);
        Assert.Equal(("C1", "dev", "Game"), (read.CardId, read.DeviceId, read.Games.Single().Title));
        // A leading UTF-8 byte order mark must not make the same content unreadable.
        Assert.NotNull(ZDCardManifestFile.Parse(Encoding.UTF8.GetPreamble().Concat(bytes).ToArray(), out _));
    }

    /// <summary>
    /// Each case gives the start of the reason Parse reports. The invalid-JSON case pins only the
    /// prefix, because the parser's own message follows it.
    /// </summary>
    [Theory]
    [InlineData("", "empty")]
    [InlineData("\0\0\0", "3 zero bytes")]
    [InlineData("{\"deviceId\":\"d\"}", "no cardId")]
    [InlineData("null", "no cardId")]
    [InlineData("{", "invalid JSON: ")]
    public void ManifestThatCannotServeNamesWhy(string content, string reason)
    {
        Assert.Null(ZDCardManifestFile.Parse(Encoding.UTF8.GetBytes(content), out var corrupt));
        Assert.StartsWith(reason, corrupt);
    }

    [Fact]
    public async Task DetectionPublishesTheEnumeratedCardsOrStaysUnknownOnFailure()
    {
        // Enumerate is a replaceable static hook. A throwing enumerator must leave the card state
        // unknown, so EnsureKnownAsync returns false rather than throwing.
        CardDetection.Enumerate = () => throw new IOException("no wmi");
        Assert.False(await CardDetection.EnsureKnownAsync("test"));

        // Once enumeration succeeds with one card, the state becomes known. Being static, the hook
        // stays set after the test.
        CardDetection.Enumerate = () => Task.FromResult<IReadOnlyList<DetectedCard>>(new[] { new DetectedCard("CARD-X", true) });
        Assert.True(await CardDetection.EnsureKnownAsync("test"));
    }
}

public class RecentsAndGroupsTests
{
    [Fact]
    public void DownloadsLeadTheRowUnlessARecentStandsForThem()
    {
        var t = new DateTime(2026, 1, 1);
        var downloads = new[] { new RecentEntry("dl-A", "A", t.AddHours(2)), new RecentEntry("dl-B", "B", t), new RecentEntry("dl-B2", "b", t.AddHours(3)) };
        var recents = new[] { new RecentEntry("rec-a", "a", t), new RecentEntry("rec-c", "c", t) };
        // With room for two tiles, "A" is dropped as superseded because recent "a" stands for it,
        // and only dl-B of the B/b downloads appears. dl-B leads the row, rec-a fills the second
        // slot and the limit cuts rec-c.
        var row = RecentsMerge.Build(downloads, recents, 2, out var superseded);
        Assert.Equal(new object[] { "dl-B", "rec-a" }, row);
        Assert.Equal(new[] { "A" }, superseded);
    }

    [Fact]
    public void HomeRowLeadsWithDownloadsAndHandsASupersededOneToItsGame()
    {
        // ProvisionalInstallStore is a process-wide singleton, so the item added here stays
        // visible to any later reader until ShowRecents hands it to its game.
        ProvisionalInstallStore.Instance.Add(new ProvisionalInstallItem("Steam", "4242", "Just installed", DateTime.UtcNow));
        var played = new Game { LibrarySource = "Epic", gameId = "fn", Title = "Played" };
        var home = new MainViewModel();
        // ShowRecents returns true when the row changed, and the pending download takes the first
        // tile ahead of the played game.
        Assert.True(home.ShowRecents(new List<Game> { played }));
        Assert.True(home.RecentGames[0].IsProvisional);

        // The download finished and its game leads the recents under the same key: its tile takes over.
        var recents = new List<Game> { new() { LibrarySource = "Steam", gameId = "4242", Title = "Just installed" }, played };
        Assert.True(home.ShowRecents(recents));
        Assert.Equal(new[] { "4242", "fn" }, home.RecentGames.Select(g => g.gameId));
        Assert.False(home.RecentGames[0].IsProvisional);
        // The download leaves the store; the same row is not redrawn.
        Assert.False(ProvisionalInstallStore.Instance.Contains("Steam", "4242"));
        Assert.False(home.ShowRecents(recents));
    }

    [Fact]
    public void GroupRulesSelectByHiddenTypeFlagOrStoreAndFailClosed()
    {
        var hidden = new Game { Title = "h", IsHidden = true, LibrarySource = "Xbox" };
        var xbox = new Game { Title = "x", LibrarySource = "Xbox" };
        var smart = new Game { Title = "s", LibrarySource = "Steam", AutoPilot_Plus = 1 };
        var games = new[] { hidden, xbox, smart };
        // Titles concatenates, in list order, the titles that the predicate built from rule
        // accepts, so "xs" means x then s.
        string Titles(string rule) => string.Concat(games.Where(GroupRuleEvaluator.BuildPredicate(rule)).Select(g => g.Title));

        // Hidden games match only a rule that asks for hidden, and type all without it leaves h
        // out.
        Assert.Equal("h", Titles("{\"hidden\":true,\"type\":\"all\"}"));
        Assert.Equal("xs", Titles("{\"type\":\"all\"}"));
        Assert.Equal("s", Titles("{\"flag\":\"smartprofile\"}"));
        // The store match ignores case against LibrarySource and still leaves out the hidden game
        // of the same store.
        Assert.Equal("x", Titles("{\"store\":\"xbox\"}"));
        // A non-string type and unparseable JSON both yield a predicate that matches nothing.
        Assert.Equal("", Titles("{\"type\":5}"));
        Assert.Equal("", Titles("{"));

        // A store rule scopes ownership to that provider, and type all is owned across every
        // store, shown as a null provider. A hidden rule has no owned scope.
        Assert.True(GroupRuleEvaluator.TryGetOwnedScope("{\"store\":\"steam\"}", out var p) && p == StoreProvider.Steam);
        Assert.True(GroupRuleEvaluator.TryGetOwnedScope("{\"type\":\"all\"}", out p) && p == null);
        Assert.False(GroupRuleEvaluator.TryGetOwnedScope("{\"hidden\":true}", out _));
        // Only GamePassRule maps to its tab; other JSON, such as an array, gives None.
        Assert.Equal(GroupTab.GamePass, GroupTabRule.Of(GroupTabRule.GamePassRule));
        Assert.Equal(GroupTab.None, GroupTabRule.Of("[1]"));
    }
}

public class LaunchAndInstallRulesTests
{
    [Fact]
    public void ManualIdentityIgnoresPathCaseAndBlankArgs()
    {
        // Surrounding spaces and letter case in the path do not change the identity, and
        // whitespace-only arguments count as none.
        string id = ManualGameIdentity.Build(@" C:\Games\X.EXE ");
        Assert.Equal(id, ManualGameIdentity.Build(@"c:\games\x.exe", "  "));
        Assert.NotEqual(id, ManualGameIdentity.Build(@"c:\games\x.exe", "-dx12"));
        Assert.True(ManualGameIdentity.IsManual(id));
        // The check depends on the id's exact case, so the upper-cased id is not recognised.
        Assert.False(ManualGameIdentity.IsManual(id.ToUpperInvariant()));
    }

    [Fact]
    public void LaunchOptionsSurviveTheStoredPathRoundTrip()
    {
        var stored = LaunchOptionsCodec.Encode(new LaunchOptions { ExePath = @"C:\g.exe", Arguments = " -a  -b ", TrackSpawnedGame = true, StreamingSession = true });
        // TrackSpawnedGame and StreamingSession become the two --ZD_ flags placed after "?args="
        // and ahead of the user arguments. The runs of spaces in those arguments collapse to
        // single spaces.
        Assert.Equal(@"C:\g.exe?args=--ZD_findGameWindow --ZD_Streaming -a -b", stored);
        var back = LaunchOptionsCodec.Decode(stored);
        // Decode turns the flags back into booleans; TreatLaunchedAsGame was never set and stays
        // false.
        Assert.Equal((@"C:\g.exe", "-a -b", true, false, true),
            (back.ExePath, back.Arguments, back.TrackSpawnedGame, back.TreatLaunchedAsGame, back.StreamingSession));
        // A bare path decodes to options that encode back to the same bare path, with no "?args="
        // part.
        Assert.Equal(@"C:\g.exe", LaunchOptionsCodec.Encode(LaunchOptionsCodec.Decode(@"C:\g.exe")));
    }

    [Fact]
    public void DiskSpaceRulesJudgeLowFormatClassifyOrderAndFit()
    {
        const long G = 1024L * 1024 * 1024;
        // 15 of 100 GB free and 90 of 1000 GB free both count as low, while 30 of 100 GB does not.
        Assert.True(DiskSpaceRules.IsLow(15 * G, 100 * G));
        Assert.True(DiskSpaceRules.IsLow(90 * G, 1000 * G));
        Assert.False(DiskSpaceRules.IsLow(30 * G, 100 * G));

        var c = CultureInfo.InvariantCulture;
        // Expected formatting: 907.9 GB shows no decimals and reads 907, and 69.29 GB keeps one
        // decimal as 69.2. Exactly 1024 GB stays in GB, while 4.3 TB switches unit.
        Assert.Equal("907 GB", DiskSpaceRules.FormatSize((long)(907.9 * G), c));
        Assert.Equal("69.2 GB", DiskSpaceRules.FormatSize((long)(69.29 * G), c));
        Assert.Equal("1024 GB", DiskSpaceRules.FormatSize(1024 * G, c));
        Assert.Equal("4.3 TB", DiskSpaceRules.FormatSize((long)(4.3 * 1024 * G), c));

        // A USB bus type decides first. With no bus type, the card flag picks Card and otherwise
        // the drive is Removable.
        Assert.Equal(DiskKind.Usb, DiskSpaceRules.ClassifyRemovable(DiskSpaceRules.BusTypeUsb, false));
        Assert.Equal(DiskKind.Card, DiskSpaceRules.ClassifyRemovable(null, true));
        Assert.Equal(DiskKind.Removable, DiskSpaceRules.ClassifyRemovable(null, false));

        // The roots arrive unordered, and the system drive must come first, followed by D: and
        // then E:.
        var drives = DiskSpaceRules.Order(new[] { new DiskInfo(@"E:\", DiskKind.Fixed, 1, 2), new DiskInfo(@"D:\", DiskKind.Card, 1, 2), new DiskInfo(@"C:\", DiskKind.System, 1, 2) });
        Assert.Equal(new[] { @"C:\", @"D:\", @"E:\" }, drives.Select(d => d.Root));
        // Mandatory counts 2 of the three ordered drives. With the other arguments 8, 30 and 0,
        // Fit places two 100-wide items in 240 but only one in 200.
        Assert.Equal(2, DiskSpaceRules.Mandatory(drives));
        Assert.Equal(2, DiskSpaceRules.Fit(new[] { 100.0, 100 }, 8, 30, 240, 0));
        Assert.Equal(1, DiskSpaceRules.Fit(new[] { 100.0, 100 }, 8, 30, 200, 0));

        // Free-space changes alone call for no log line, while a drive disappearing does.
        Assert.False(DiskSpaceRules.ShouldLog(drives, drives.Select(d => d with { FreeBytes = d.FreeBytes + G }).ToList()));
        Assert.True(DiskSpaceRules.ShouldLog(drives, drives.Skip(1).ToList()));
    }
}
