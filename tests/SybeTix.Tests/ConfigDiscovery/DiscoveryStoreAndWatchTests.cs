using System.Data.SQLite;
using SybeTix.Data;
using SybeTix.Services.ConfigDiscovery;
using SybeTix.Util;
using Xunit;

namespace SybeTix.Tests.ConfigDiscovery;

public class DiscoveryStoreAndWatchTests
{
    private static ConfigCandidate File(string path) => new() { Kind = ConfigCandidateKind.File, Path = path };

    [Fact]
    public void StoreWritesASessionWithStepsAndObservationsAndReadsThemBack()
    {
        const int whId = 987001;
        ConfigDiscoveryStore.DeleteSessionsFor(whId);
        long id = ConfigDiscoveryStore.CreateSession(whId, "570", "Steam", "/games/x", null);
        Assert.True(id > 0);
        var opened = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        ConfigDiscoveryStore.SaveStep(id, new ConfigDiscoveryStepResult { Index = 0, OpenedUtc = opened, ClosedUtc = opened.AddSeconds(10) });
        ConfigDiscoveryStore.SaveStep(id, new ConfigDiscoveryStepResult
        {
            Index = 1, OpenedUtc = opened.AddSeconds(10), ClosedUtc = opened.AddSeconds(30.9), ClosedByMarker = true,
            Outcome = ConfigDiscoveryStepOutcome.ChangeInjected, ChangedCandidateCount = 2, ObservedEventCount = 5,
        });
        ConfigDiscoveryStore.SaveStep(id, new ConfigDiscoveryStepResult { Index = 2, OpenedUtc = opened.AddSeconds(31) }); // still open
        var file = File("/games/x/settings.ini");
        var reg = new ConfigCandidate { Kind = ConfigCandidateKind.RegistryValue, Path = @"HKCU\Software\Game", ValueName = "Quality" };
        ConfigDiscoveryStore.SaveObservations(id, 1, new[]
        {
            (file, new CandidateObservation { Present = true, Size = 9, Hash = "ab" }, "/copies/1.ini"),
            (file, new CandidateObservation { Present = true, Size = 10, Hash = "cd" }, (string)null), // same key: replaces
            (reg, new CandidateObservation { Present = true, Data = "3", DataKind = "DWord" }, (string)null),
        });

        Assert.Equal(id, ConfigDiscoveryStore.FindResumableSession(whId));
        var steps = ConfigDiscoveryStore.LoadClosedSteps(id);
        Assert.Equal(new[] { 0, 1 }, steps.Select(s => s.Index));
        Assert.Equal(opened.AddSeconds(30), steps[1].ClosedUtc); // whole seconds
        Assert.True(steps[1].ClosedByMarker);
        Assert.Equal(ConfigDiscoveryStepOutcome.ChangeInjected, steps[1].Outcome);
        Assert.Equal((2, 5), (steps[1].ChangedCandidateCount, steps[1].ObservedEventCount));
        Assert.Equal(new[] { "File|/games/x/settings.ini||10|cd|", @"RegistryValue|HKCU\Software\Game|Quality|0||3" }, Observations(id));

        ConfigDiscoveryStore.FinishSession(id, 1, "Verified", false);
        Assert.Equal(-1, ConfigDiscoveryStore.FindResumableSession(whId));
        ConfigDiscoveryStore.DeleteSession(id);
        Assert.Empty(Observations(id));
        Assert.DoesNotContain(id, ConfigDiscoveryStore.GetAllSessionIds());
    }

    private static List<string> Observations(long sessionId)
    {
        using var conn = new SQLiteConnection($"Data Source={AppPaths.DatabaseFile};Pooling=False;");
        conn.Open();
        using var cmd = new SQLiteCommand("SELECT Kind, Path, ValueName, Size, Hash, Data FROM ConfigDiscoveryObservations WHERE SessionId = @S ORDER BY Kind;", conn);
        cmd.Parameters.AddWithValue("@S", sessionId);
        using var r = cmd.ExecuteReader();
        var rows = new List<string>();
        while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, 6).Select(i => r.IsDBNull(i) ? "" : r.GetValue(i).ToString())));
        return rows;
    }

    [Fact]
    public async Task TrackerRecordsFilesTouchedUnderTheRootButNotUnderAnExcludedSegment()
    {
        string root = Directory.CreateTempSubdirectory("cfgwatch").FullName;
        Directory.CreateDirectory(Path.Combine(root, "Temp"));
        using var tracker = new FileTouchTracker(ConfigDiscoveryRoots.Resolve(root, null, "Game"), TimeSpan.FromMilliseconds(200));
        var quiet = new TaskCompletionSource();
        tracker.QuietAfterWrite += () => quiet.TrySetResult();
        tracker.Start();

        System.IO.File.WriteAllText(Path.Combine(root, "Temp", "scratch.ini"), "x");
        string settings = Path.Combine(root, "settings.ini");
        System.IO.File.WriteAllText(settings, "quality=1");
        await quiet.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(new[] { settings }, tracker.TouchedPaths);
        Assert.True(tracker.EventCount >= 1);
        Assert.Equal(0, tracker.Seed(new[] { settings, " " })); // already seen, blank skipped
        Directory.Delete(root, true);
    }

    [Fact]
    public void TiebreakNeedsExactlyOneCandidateOutsideASyncedContainer()
    {
        const string synced = "/Users/p/AppData/Local/Packages/Pkg_x/SystemAppData/xgs/01/settings.ini";
        var own = File("/Users/p/Documents/Game/settings.ini");
        Assert.Null(VerifiedTiebreakRule.PreferOutsideSyncedContainer(new[] { own }));
        Assert.Null(VerifiedTiebreakRule.PreferOutsideSyncedContainer(new[] { own, File("/Users/p/Documents/Game/user.ini"), File(synced) }));
        Assert.Null(VerifiedTiebreakRule.PreferOutsideSyncedContainer(new[] { File(synced), File(synced.Replace("/01/", "/02/")) }));
        // A registry value never lies in a container, whatever its path looks like.
        var reg = new ConfigCandidate { Kind = ConfigCandidateKind.RegistryValue, Path = synced };
        Assert.Same(reg, VerifiedTiebreakRule.PreferOutsideSyncedContainer(new[] { File(synced), reg }));
    }
}
