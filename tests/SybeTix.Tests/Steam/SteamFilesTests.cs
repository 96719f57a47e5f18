/*
 * Checks Steam file formats and decision helpers that run without the client: pending app
 * manifests, install-branch choice, install-folder naming, the auto-update window, state-flag
 * mapping, uninstall planning, and parsing of achievements, login users and the remote cache. Most
 * helpers take text or callbacks, so the tests pass literal VDF or JSON and lambdas instead of
 * reading disk. Where a helper exposes a static hook, such as FolderLister or CatalogSource, the
 * test sets it inside try and restores it in finally.
 */
using SybeTix.Services.CloudSaves;
using SybeTix.Services.Steam;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Util;
using Xunit;

namespace SybeTix.Tests.Steam;

public class SteamFilesTests
{
    [Fact]
    public void PendingManifestIsWrittenOnceReadBackAndRecognised()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var fields = new SteamManifestFields("440", "Team Fortress 2", "Team Fortress 2", @"C:\ObdaVel\ObdaVel.exe", "7656", "english");
            var path = SteamManifestFile.Write(dir, fields);
            Assert.Equal(Path.Combine(dir, "appmanifest_440.acf"), path);
            // A second Write with the same fields returns null, so the manifest is written only
            // once.
            Assert.Null(SteamManifestFile.Write(dir, fields));

            var text = File.ReadAllText(path);
            Assert.True(SteamManifest.IsOursAndPending(text));
            Assert.Equal("Team Fortress 2", SteamManifest.InstallDirOf(text));
            var data = SteamManifestData.FromText(text);
            // The written text reads back with the given app id, PendingStateFlags and no byte
            // count to download.
            Assert.Equal(("440", SteamManifest.PendingStateFlags, (long?)null), (data.AppId, data.StateFlags, data.BytesToDownload));
            // Changing buildid from 0 to 123 makes IsOursAndPending false, so a zero buildid is
            // part of the pending check.
            Assert.False(SteamManifest.IsOursAndPending(text.Replace("\"buildid\"\t\t\"0\"", "\"buildid\"\t\t\"123\"")));
            // An AppState block that holds only a name gives no data.
            Assert.Null(SteamManifestData.FromText("\"AppState\" { \"name\" \"x\" }"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void InstallDecisionAndDirResolver()
    {
        Assert.Equal("not owned by the linked account", SteamInstallDecision.RefusalReason(false, true, true));
        Assert.Equal(SteamInstallBranch.Headless, SteamInstallDecision.Decide(false, false, true, false).Branch);
        Assert.Equal(SteamInstallBranch.Protocol, SteamInstallDecision.Decide(false, false, null, false).Branch);
        // In these cases Decide picks Headless only when the third argument is true and the fourth
        // is false. A null third argument or a true fourth gives Protocol.
        Assert.Equal(SteamInstallBranch.Protocol, SteamInstallDecision.Decide(false, false, true, true).Branch);
        // The process name alone is enough, even with the other two arguments null.
        Assert.True(SteamInstallDecision.RunningUnderSteam("Steam.exe", null, null));

        // Derive trims the surrounding spaces and removes the slash and the trailing dots, but
        // keeps the inner space.
        Assert.Equal("Portal 2", SteamInstallDirResolver.Derive(" Portal/ 2.. "));
        // A name made only of slashes, a dot and a space derives to nothing. With no library path,
        // Resolve finds no folder.
        Assert.Null(SteamInstallDirResolver.Resolve("1", "//. ", null));
        try
        {
            SteamInstallDirResolver.FolderLister = common => common.EndsWith("common") ? new[] { "HALF-LIFE" } : [];
            var found = SteamInstallDirResolver.Resolve("70", "Half-Life", @"D:\Lib");
            // The lister returns a folder only under a path ending in common. Resolve matches the
            // given name to it regardless of case and keeps the folder's own capitals.
            Assert.Equal(("HALF-LIFE", InstallDirSource.ExistingFolder), (found.Value.Dir, found.Value.Source));
            SteamInstallDirResolver.CatalogSource = id => id == "70" ? "Half-Life" : null;
            // Once CatalogSource knows app 70, Resolve reports the catalog as the source, even for
            // the name "x" and with no library path.
            Assert.Equal(InstallDirSource.Catalog, SteamInstallDirResolver.Resolve("70", "x", null).Value.Source);
        }
        finally { SteamInstallDirResolver.FolderLister = null; SteamInstallDirResolver.CatalogSource = delegate { return null; }; }
    }

    [Fact]
    public void UpdateWindowAndStateFlags()
    {
        var cfg = "\"InstallConfigStore\" { \"Software\" { \"Valve\" { \"Steam\" { \"AutoUpdateWindowEnabled\" \"1\" " +
                  "\"AutoUpdateWindowStart\" \"22\" \"AutoUpdateWindowEnd\" \"6\" } } } }";
        var w = SteamAutoUpdateWindow.Parse(cfg, null);
        // A start of 22 and an end of 6 describe a window that wraps past midnight.
        Assert.Equal((true, 22, 6), (w.Enabled, w.StartHour.Value, w.EndHour.Value));
        Assert.False(SteamAutoUpdateWindow.Blocks(w, new DateTime(2026, 1, 1, 3, 0, 0)));
        // At 3:00, inside that window, nothing is blocked. At 6:00 updates are blocked, so the end
        // hour is not part of the window.
        Assert.True(SteamAutoUpdateWindow.Blocks(w, new DateTime(2026, 1, 1, 6, 0, 0)));
        // An enabled window with no end hour blocks, checked here at the current time.
        Assert.True(SteamAutoUpdateWindow.Blocks(w with { EndHour = null }, DateTime.Now));
        // No config text gives a window that blocks nothing.
        Assert.False(SteamAutoUpdateWindow.Blocks(SteamAutoUpdateWindow.Parse(null, null), DateTime.Now));

        // 4|32|1024 and 4|1024 differ by one bit, and the test pins that this bit changes the
        // result from Updating to NeedsRepair.
        Assert.Equal(Models.GameUpdateState.NeedsRepair, SteamStateFlags.Map(4 | 32 | 1024));
        Assert.Equal(Models.GameUpdateState.Updating, SteamStateFlags.Map(4 | 1024));
        Assert.Equal(Models.GameUpdateState.Installing, SteamStateFlags.Map(2 | 256));
        Assert.Equal(Models.GameUpdateState.Queued, SteamStateFlags.Map(2));
        Assert.Equal(Models.GameUpdateState.UpdateRequired, SteamStateFlags.Map(6));
        Assert.True(SteamStateFlags.IsNoReading(100, 1026, 0));
        // With the same first and last arguments, 1026 counts as no reading and 1030 does not.
        Assert.False(SteamStateFlags.IsNoReading(100, 1030, 0));
    }

    [Fact]
    public void UninstallPlanRefusesWhatItMayNotRemove()
    {
        var files = new Dictionary<string, string>();
        string Acf(string id, string dir) => $"\"AppState\" {{ \"appid\" \"{id}\" \"installdir\" \"{dir}\" }}";
        var lib = SteamLibraryPaths.Split(@"D:\Lib").SteamAppsPath;
        (SteamUninstallTarget t, string r) Plan(string id) => SteamUninstallPlan.Build(id, new[] { @"C:\Empty", @"D:\Lib" },
            p => files.TryGetValue(p, out var t) ? t : null, p => p.EndsWith("Game"), _ => files.Keys);

        files[SteamManifest.PathIn(lib, "1")] = Acf("1", "Game");
        var (target, reason) = Plan("1");
        Assert.Null(reason);
        // C:\Empty has no manifest, so the target comes from the second library.
        Assert.Equal((@"D:\Lib", "1"), (target.LibraryPath, target.AppId));
        Assert.EndsWith("Game", target.FolderPath);
        // With no manifest in either library, Build returns NotInstalled.
        Assert.Equal(SteamUninstallPlan.NotInstalled, Plan("2").r);

        files[SteamManifest.PathIn(lib, "3")] = Acf("3", "..");
        // An installdir of ".." leaves common and is refused.
        Assert.Equal(SteamUninstallPlan.FolderOutsideCommon, Plan("3").r);
        files[SteamManifest.PathIn(lib, "4")] = Acf("4", "Game");
        // App 1's plan fails once app 4 names the same folder, so Build checks the other manifests
        // listed in the library.
        Assert.Equal(SteamUninstallPlan.FolderShared, Plan("1").r);
        files[SteamManifest.PathIn(lib, "5")] = Acf("5", "Other");
        // Other fails the exists check, so Build returns FolderMissing.
        Assert.Equal(SteamUninstallPlan.FolderMissing, Plan("5").r);
        // Windows reads "..." as common itself, and "Foo Inc." as the folder Steam made.
        files[SteamManifest.PathIn(lib, "6")] = Acf("6", "...");
        Assert.Equal(SteamUninstallPlan.FolderOutsideCommon, Plan("6").r);
        Assert.NotNull(SteamUninstallPlan.ResolveUnder(@"D:\Lib\steamapps\common", "Foo Inc."));
    }

    [Fact]
    public void AchievementStampInMillisecondsReadsAsUnknownTime()
    {
        var p = SteamAchievementsResponse.Parse(
            "{\"linked\":true,\"achievements\":[{\"id\":\"A\",\"state\":\"achieved\",\"unlockedAt\":1700000000000}]}", "440");
        // The 13-digit stamp is not turned into a time, so the single achievement has a null
        // UnlockedAt.
        Assert.Null(Assert.Single(p.Achievements).UnlockedAt);
    }

    [Fact]
    public void LoginUsersPickMostRecentThenNewestStamp()
    {
        VdfNode Users(string text) => Vdf.Parse(text).Node("users");
        Assert.Equal("B", SteamLoginUsers.PickAccount(Users("\"users\" { \"A\" { \"Timestamp\" \"9\" } \"B\" { \"MostRecent\" \"1\" } }").Children));
        Assert.Equal("A", SteamLoginUsers.PickAccount(Users("\"users\" { \"A\" { \"Timestamp\" \"9\" } \"B\" { \"Timestamp\" \"x\" } }").Children));
        Assert.Null(SteamLoginUsers.PickAccount(Users("\"users\" { \"A\" { } \"B\" { } }").Children));
        // A MostRecent entry wins, and otherwise the numeric Timestamp does, since a stamp that
        // does not parse is ignored. Two entries with neither give null, but a lone entry is
        // picked anyway.
        Assert.Equal("A", SteamLoginUsers.PickAccount(Users("\"users\" { \"A\" { } }").Children));
        // A blank name matches no client account.
        Assert.Null(SteamClientAccount.Matches(" "));
    }

    [Fact]
    public void RemoteCacheTellsSyncedFromWaitingUploads()
    {
        const string Cache = "\"440\" { \"ChangeNumber\" \"5\" \"a.sav\" { \"syncstate\" \"1\" \"time\" \"1700000000\" \"remotetime\" \"1700000000\" } " +
                             "\"b.sav\" { \"syncstate\" \"1\" \"time\" \"1700000100\" \"remotetime\" \"1700000100\" } }";
        var files = SteamRemoteCache.Parse(Cache, "440");
        Assert.Equal(2, files.Count);
        var status = SteamRemoteCache.Evaluate(files);
        // Both files have syncstate 1 and a time equal to remotetime, so the result is Synced at
        // the later stamp, converted to local time.
        Assert.Equal((CloudSaveState.Synced, DateTimeOffset.FromUnixTimeSeconds(1700000100).LocalDateTime), (status.State, status.SyncedAt.Value));
        // Syncstate 3 on a single file makes the whole result Failed.
        Assert.Equal(CloudSaveState.Failed, SteamRemoteCache.Evaluate(SteamRemoteCache.Parse(Cache.Replace("\"syncstate\" \"1\" \"time\" \"1700000000\"", "\"syncstate\" \"3\" \"time\" \"1700000000\""), "440")).State);
        // An app id that is not in the cache text gives Unknown.
        Assert.Equal(CloudSaveState.Unknown, SteamRemoteCache.Evaluate(SteamRemoteCache.Parse(Cache, "730")).State);
        // Moving b.sav's remotetime past its local time gives Unknown, not Synced.
        Assert.Equal(CloudSaveState.Unknown, SteamRemoteCache.Evaluate(SteamRemoteCache.Parse(Cache.Replace("1700000100\" }", "1700000200\" }"), "440")).State);
    }

    [Fact]
    public void CatalogRules()
    {
        Assert.True(SteamCatalogRules.IsNotAGame("Steamworks Common Redistributables"));
        // A null title is not flagged.
        Assert.False(SteamCatalogRules.IsNotAGame(null));
    }
}
