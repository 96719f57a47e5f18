using System.Data.SQLite;
using System.Text.Json;
using SybeTix.Data;
using SybeTix.Services.Downloads.Epic;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Util;
using Xunit;

namespace SybeTix.Tests.Data;

// DatabaseHelper is static: these run in one class, each on its own temporary file.
public class DatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh database file.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "sybetix-db-" + Guid.NewGuid().ToString("N") + ".sqlite");

    public DatabaseTests() => DatabaseHelper.DatabaseFile = _file;

    public void Dispose()
    {
        // Cleared so nothing later writes into the deleted file.
        DatabaseHelper.DatabaseFile = null;
        // The WAL and shared-memory side files go too. A file still held open is left rather than
        // failing the test.
        foreach (var f in new[] { _file, _file + "-wal", _file + "-shm" }) try { File.Delete(f); } catch (IOException) { }
    }

    private static Game G(int whId, string id, string title, string source = "Steam", string card = null)
        => new() { whId = whId, gameId = id, Title = title, LibrarySource = source, libraryAdd = true, CardId = card };

    [Fact]
    public void WebCoverUrlResolvesUntouched() =>
        Assert.Equal("https://cdn.example/cover.jpg", AppPaths.ResolveImagePath("https://cdn.example/cover.jpg"));

    [Fact]
    public void GamesAddedAreReadBackFilteredAndLimited()
    {
        DatabaseHelper.AddGame(G(1, "10", "Beta"));
        DatabaseHelper.AddGame(G(2, "20", "Alpha"));
        DatabaseHelper.AddGame(G(3, "30", "Gamma"));
        // WHId 0 with the Steam key "10" merges into the existing row and takes the new title.
        DatabaseHelper.AddGame(G(0, "10", "Beta renamed"));   // same store key: merged, not added

        Assert.Equal(new[] { "Alpha", "Beta renamed", "Gamma" }, DatabaseHelper.GetAllGames().Select(g => g.Title));
        // Ordered by title and cut at two: Gamma, the third match, is left out.
        var two = DatabaseHelper.GetGamesWithLimitAndFilter("WHERE Title LIKE '%a%' ORDER BY Title", 2);
        Assert.Equal(new[] { "Alpha", "Beta renamed" }, two.Select(g => g.Title));
    }

    [Fact]
    public void ScanDiffAddsUpdatesAndRemovesButLeavesCardsOutAndHandAddedRows()
    {
        DatabaseHelper.AddGame(G(1, "10", "Kept"));
        DatabaseHelper.AddGame(G(2, "20", "Gone"));
        DatabaseHelper.AddGame(G(3, "30", "On card", card: "CARD1"));              // CARD1 is out
        DatabaseHelper.AddGame(G(7, "70", "Moved off card", card: "CARD1"));
        DatabaseHelper.AddGame(G(6, "60", "Uninstalled from card", card: "CARD2"));  // CARD2 is in
        DatabaseHelper.AddGame(G(4, ManualGameIdentity.Prefix + "ab", "By hand", "Manual"));
        DatabaseHelper.AddGame(G(5, "77", "Steam shortcut", "Manual"));   // shortcuts are scanned: gone when not found

        var kept = G(0, "10", "Kept"); kept.Path = @"D:\kept.exe";
        // The scan found a game just installed on the inserted card, under its CardId.
        var onCard = G(0, "50", "Installed to card", card: "CARD2");
        // The second argument is the set of cards currently inserted.
        int changes = DatabaseHelper.ApplyScanResultsDiff(new List<Game> { kept, G(0, "40", "New"), onCard, G(0, "70", "Moved off card") }, new HashSet<string> { "CARD2" });

        Assert.Equal(6, changes);                                   // two inserts, three rows no longer installed, one off its card
        // "On card" survives unfound because CARD1 is not inserted. "By hand" survives by its
        // manual prefix. "Steam shortcut" is gone.
        Assert.Equal(new[] { "By hand", "Installed to card", "Kept", "Moved off card", "New", "On card" }, DatabaseHelper.GetAllGames().Select(g => g.Title));
        // A lowercase provider still finds the row.
        Assert.Equal(@"D:\kept.exe", DatabaseHelper.FindGameByStoreKey("steam", "10").Path);
        Assert.Equal("CARD2", DatabaseHelper.FindGameByStoreKey("Steam", "50").CardId);
        Assert.Null(DatabaseHelper.FindGameByStoreKey("Steam", "70").CardId);   // found off every card
        Assert.False(DatabaseHelper.InstalledGameExists("Steam", "20"));

        // CARD1 now holds only "On card", since "Moved off card" lost its CardId above.
        Assert.Equal(1, DatabaseHelper.ApplyCardScanResultsDiff("CARD1", new List<Game>()));
        Assert.False(DatabaseHelper.InstalledGameExists("Steam", "30"));
    }

    [Fact]
    public void AnEpicCopyObdaVelInstalledIsFoundOnItsDriveAndReplacesTheLauncherRow()
    {
        var temp = Directory.CreateTempSubdirectory("epic-drive").FullName;
        string root = Path.Combine(temp, "D");
        // A folder as the engine leaves it: the game, its saved manifest and install record, and
        // while it is unfinished its download state too.
        string Install(string name, bool unfinished)
        {
            string folder = EpicInstallFolderRule.TargetFor(root, name);
            Directory.CreateDirectory(EpicInstallFiles.FolderOf(folder));
            File.WriteAllText(Path.Combine(folder, "Game.exe"), "");
            // The download state file written below marks an install unfinished. Find skips such a
            // folder, so "Paused" is not found.
            File.WriteAllBytes(EpicInstallFiles.ManifestOf(folder), [1]);
            var record = new EpicInstallRecord(EpicInstalledGames.RecordFormat, name, "ns", "item", name, "b1", "", "", 17, "Game.exe", "",
                1, 1, null, [], "", "", "", DateTimeOffset.UtcNow);
            EpicInstallFiles.WriteAtomic(EpicInstallFiles.RecordOf(folder), JsonSerializer.SerializeToUtf8Bytes(record, EpicInstallFiles.Json));
            if (unfinished) new EpicDownloadStateFile { AppName = name }.Write(EpicInstallFiles.StateOf(folder));
            return folder;
        }
        try
        {
            string folder = Install("App", false);
            Install("Paused", true);
            var launcher = G(1, "App", "Game", "Epic"); launcher.Path = "com.epicgames.launcher://apps/App?action=launch&silent=true";
            DatabaseHelper.AddGame(launcher);

            var found = Assert.Single(EpicInstalledGames.Find([root]));
            // The launcher entry with the same app name is dropped in favour of the found install.
            Assert.Empty(EpicInstalledGames.DropLauncherCopies([launcher], g => g.gameId, [found], out _));
            // The row EpicDownloads.GameForAsync makes of it (that class needs the app's queue and toasts).
            var copy = new Game { Title = "Game", gameId = found.Record.AppName, LibrarySource = "Epic", InstallFolder = found.Folder,
                Path = found.ExecutablePath, InstalledBy = EpicInstalledGames.InstalledByObdaVel };
            DatabaseHelper.ApplyScanResultsDiff(new List<Game> { copy }, new HashSet<string>());

            var row = DatabaseHelper.FindGameByStoreKey("Epic", "App");
            Assert.True(EpicLaunchRule.IsObdaVelCopy(row.LibrarySource, row.InstalledBy));
            // The launcher row now points at the installed folder and exe instead of the launcher
            // URL.
            Assert.Equal((folder, Path.Combine(folder, "Game.exe")), (row.InstallFolder, row.Path));
        }
        finally { Directory.Delete(temp, true); }
    }

    [Fact]
    public void AnEpicCopyObdaVelInstalledFoldsOnlyIntoAHolderOfItsOwnStore()
    {
        DatabaseHelper.AddGame(G(7, "570", "Steam copy"));
        DatabaseHelper.AddGame(G(8, "Edition", "Launcher copy", "Epic"));
        Game Ours(int whId, string id) => new() { whId = whId, gameId = id, Title = "Ours", LibrarySource = "Epic", libraryAdd = true,
            InstalledBy = EpicInstalledGames.InstalledByObdaVel };
        DatabaseHelper.ApplyScanResultsDiff(new List<Game> { Ours(0, "App"), Ours(0, "Other") }, new HashSet<string>());   // their provisional rows

        DatabaseHelper.AddGame(Ours(7, "App"));      // held by the Steam row: kept apart, its own row enriched
        DatabaseHelper.AddGame(Ours(8, "Other"));    // held by an Epic row: folded into it, marked ObdaVel's

        // WHId 7 is now on two rows: the Steam row, unchanged, and the Epic "App" row.
        Assert.Equal(7, DatabaseHelper.FindGameByStoreKey("Steam", "570")?.whId);
        Assert.Equal(7, DatabaseHelper.FindGameByStoreKey("Epic", "App").whId);
        var folded = DatabaseHelper.GetGameByWhId(8);
        // The Epic row takes the new gameId, so "Edition" no longer names it.
        Assert.Equal(("Other", EpicInstalledGames.InstalledByObdaVel), (folded.gameId, folded.InstalledBy));
    }

    [Fact]
    public void GroupsAreCreatedFilledOrderedRenamedAndDeleted()
    {
        // Names are trimmed, and a blank name creates nothing.
        var a = DatabaseHelper.CreateGroup(" Shooters ");
        var b = DatabaseHelper.CreateGroup("RPG");
        Assert.Null(DatabaseHelper.CreateGroup("  "));
        Assert.Equal("Shooters", a.Name);
        // Each new group sorts after the existing ones.
        Assert.True(b.SortOrder > a.SortOrder);

        Assert.True(DatabaseHelper.AddGameToGroup(a.Id, 7));
        Assert.False(DatabaseHelper.AddGameToGroup(a.Id, 0));      // no WHId yet: cannot join
        // A negative order moves RPG ahead of Shooters.
        DatabaseHelper.SetGroupOrder(b.Id, -1);
        DatabaseHelper.RenameGroup(a.Id, "FPS");
        DatabaseHelper.SetGroupShowOnHome(a.Id, true);
        var groups = DatabaseHelper.GetGroups(showHidden: false);
        Assert.Equal(b.Id, groups[0].Id);
        Assert.Contains(groups, g => g.Id == a.Id && g.Name == "FPS" && g.ShowOnHome);
        Assert.Equal(new[] { 7 }, DatabaseHelper.GetGameWhIdsInGroup(a.Id));

        DatabaseHelper.DeleteGroup(a.Id);
        Assert.DoesNotContain(DatabaseHelper.GetGroups(true), g => g.Id == a.Id);
        // Deleting a group also removes its memberships.
        Assert.Empty(DatabaseHelper.GetGroupIdsForGame(7));
    }

    [Fact]
    public void HiddenFlagAndCustomTitleAreStoredAndReset()
    {
        DatabaseHelper.AddGame(G(5, "50", "Store title"));
        DatabaseHelper.SetCustomTitle(5, "Mine");
        DatabaseHelper.SetGameHidden(5, true);
        var g = DatabaseHelper.GetGameByWhId(5);
        Assert.Equal("Mine", g.DisplayTitle);
        Assert.True(g.IsHidden);

        DatabaseHelper.ResetCustomizations(5);
        Assert.Equal("Store title", DatabaseHelper.GetGameByWhId(5).DisplayTitle);
    }

    [Fact]
    public void WhIdZeroChangesNoRow()
    {
        // Two games the server hasn't matched share WHId 0: a write for one must touch neither.
        DatabaseHelper.AddGame(G(0, "60", "Unmatched one"));
        DatabaseHelper.AddGame(G(0, "70", "Unmatched two"));
        DatabaseHelper.SetCustomTitle(0, "Renamed");
        DatabaseHelper.SetGameHidden(0, true);
        DatabaseHelper.SetGamePath(0, "x.exe");
        Assert.All(DatabaseHelper.GetAllGames(), g =>
            Assert.True(g.DisplayTitle.StartsWith("Unmatched") && !g.IsHidden && g.Path != "x.exe"));
    }

    [Fact]
    public void OwnedGamesUpsertKeepsPlaytimeAndPlaytimeUpdatesOnlyKnownRows()
    {
        DatabaseHelper.UpsertOwnedGames(new[] { new OwnedGame { Provider = StoreProvider.Steam, ProviderGameId = "730", Title = "CS" } });
        // Only "730" is known. The unknown id and the empty id update nothing.
        Assert.Equal(1, DatabaseHelper.UpdateOwnedGamePlaytimes(new[]
            { (StoreProvider.Steam, "730", 95), (StoreProvider.Steam, "999", 5), (StoreProvider.Steam, "", 1) }));
        // The title updates, but the playtime of 95 set above is kept.
        DatabaseHelper.UpsertOwnedGames(new[] { new OwnedGame { Provider = StoreProvider.Steam, ProviderGameId = "730", Title = "CS2" } });

        var owned = DatabaseHelper.GetOwnedGamesIndexed(null)[(StoreProvider.Steam, "730")];
        Assert.Equal(("CS2", 95), (owned.Title, owned.PlaytimeMinutes));
    }

    [Fact]
    public async Task QueuedEventsAreReadBackAndOnlyASentOneLeavesTheQueue()
    {
        DatabaseHelper.InsertPendingEvent("zd:a", 1, null, null, "1.0");
        DatabaseHelper.InsertPendingEvent("zd:b", 2, "E2", "detail", "1.1");
        var tried = new List<string>();

        int sent = await SybeTix.Services.PendingEvents.SendQueuedAsync(e =>
        {
            tried.Add($"{e.EventName}:{e.ObjectId}:{e.ErrorCode}:{e.ErrorDetail}:{e.AppVersion}");
            // Only zd:b reports success, so zd:a stays queued.
            return Task.FromResult(e.EventName == "zd:b");
        });

        // Both are tried in insertion order, and null fields print as empty.
        Assert.Equal(new[] { "zd:a:1:::1.0", "zd:b:2:E2:detail:1.1" }, tried);
        Assert.Equal(1, sent);
        Assert.Equal("zd:a", Assert.Single(DatabaseHelper.GetPendingEvents()).EventName);
    }

    [Fact]
    public void SessionsAddTheirPlayTimeClampedToTheLaunchAndSetLastPlayed()
    {
        DatabaseHelper.AddGame(G(7, "70", "Played"));
        int dbId = DatabaseHelper.GetAllGames().Single().dbId;
        long first = DatabaseHelper.StartGameSession(dbId, 7, 1_000);
        // 1,600 − 1,000 = 600 seconds.
        Assert.Equal(600, DatabaseHelper.EndGameSession(first, dbId, 7, launchStartUnix: 1_000, nowUnix: 1_600));
        long second = DatabaseHelper.StartGameSession(dbId, 7, 2_000);
        // The session started at 2,000, but the launch began at 2,100, so only 2,300 − 2,100 = 200
        // counts.
        Assert.Equal(200, DatabaseHelper.EndGameSession(second, dbId, 7, launchStartUnix: 2_100, nowUnix: 2_300));
        // A session already ended gives null and adds nothing.
        Assert.Null(DatabaseHelper.EndGameSession(second, dbId, 7, 2_100, 2_400));

        var game = DatabaseHelper.GetGameByDbId(dbId);
        // 600 + 200 = 800 seconds in all.
        Assert.Equal(TimeSpan.FromSeconds(800), game.TimePlayed);
        // LastPlayed is the end of the latest session, in local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(2_300).LocalDateTime, game.LastPlayed);
    }

    [Fact]
    public void ASessionAClosedRunLeftOpenIsDiscardedWithNoPlayTime()
    {
        DatabaseHelper.AddGame(G(8, "80", "Left open"));
        int dbId = DatabaseHelper.GetAllGames().Single().dbId;
        long left;
        // Pooling off so the file is released when this connection closes.
        using (var conn = new SQLiteConnection($"Data Source={_file};Pooling=False;"))
        {
            conn.Open();
            // A row with a start and no end, as a run closed without ending its session leaves it.
            using var cmd = new SQLiteCommand("INSERT INTO GameSessions (GameWHId, GamedbId, StartTime) VALUES (8, @DbId, 1000);", conn);
            cmd.Parameters.AddWithValue("@DbId", dbId);
            cmd.ExecuteNonQuery();
            left = conn.LastInsertRowId;
        }

        long own = DatabaseHelper.StartGameSession(dbId, 8, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // It gives null and no time, though 5,000 is 4,000 s after its start.
        Assert.Null(DatabaseHelper.EndGameSession(left, dbId, 8, 0, 5_000));
        Assert.Equal(TimeSpan.Zero, DatabaseHelper.GetGameByDbId(dbId).TimePlayed);
        Assert.NotEqual(left, own);
    }
}
