/*
 * Checks how Steam content-log lines are parsed and how a progress fold is built from them.
 * SteamContentLog.Parse turns one line into a record, or into null when it does not recognise the
 * line. SteamDownloadProgress.Apply folds those records for one app id from a start time, and Read
 * projects a state and percent for any given moment. The last test runs SteamContentLogReader
 * against a real temp file whose folder comes from LogFolderProbe. In finally it clears that hook
 * and the tracked app, because the reader is static.
 */
using SybeTix.Services.Steam;
using Xunit;

namespace SybeTix.Tests.Steam;

public class SteamContentLogTests
{
    /// <summary>
    /// Rows start at this moment. Earlier log lines are ignored, as
    /// LinesBeforeTheRowAndOfOtherAppsAreIgnored asserts.
    /// </summary>
    static readonly DateTime Since = new(2026, 1, 1, 10, 0, 30);

    static SteamDownloadProgress Fold(params string[] lines)
    {
        var fold = new SteamDownloadProgress("730", Since);
        // Value assumes every line given to Fold parses. An unrecognised line would throw here.
        foreach (var l in lines) fold.Apply(SteamContentLog.Parse(l).Value);
        return fold;
    }

    [Fact]
    public void ParsesRateAndUpdateLines()
    {
        var rate = SteamContentLog.Parse("[2026-01-01 10:00:00] Download rate: 12.5 Mbps").Value;
        Assert.Equal((SteamLogKind.DownloadRate, 12.5), (rate.Kind, rate.Mbps));
        var start = SteamContentLog.Parse("[2026-01-01 10:01:00] AppID 730 update started : download 100/400, store 0/0").Value;
        Assert.Equal(("730", SteamLogKind.UpdateStarted, 100L, 400L), (start.AppId, start.Kind, start.Done, start.Total));
        // A non-numeric app id makes the line unrecognised, just like text with no stamp.
        Assert.Null(SteamContentLog.Parse("[2026-01-01 10:01:00] AppID x1 state changed"));
        Assert.Null(SteamContentLog.Parse("garbage"));
    }

    [Fact]
    public void EstimatesBetweenAnchorsAndStepsThroughStates()
    {
        var fold = Fold(
            "[2026-01-01 10:00:00] Download rate: 40.000 Mbps",
            "[2026-01-01 10:01:00] AppID 730 update started : download 100000000/1000000000, store 0/0",
            "[2026-01-01 10:01:30] Download rate: 80.000 Mbps");
        // 100 MB anchored, then 30 s at 80 Mbps (10 MB/s) = 300 MB more.
        var at = fold.Read(new DateTime(2026, 1, 1, 10, 1, 30));
        Assert.Equal((SteamContentState.Downloading, 40.0), (at.State, at.Percent.Value));
        // Ten more seconds at 10 MB/s add 100 MB, giving 500 of 1000 MB, which is 50% to three
        // decimals.
        Assert.Equal(50.0, fold.Read(new DateTime(2026, 1, 1, 10, 1, 40)).Percent.Value, 3);
        // An hour later the projection would pass 100%, so Read holds it at CapBeforeCommitting.
        Assert.Equal(SteamDownloadProgress.CapBeforeCommitting, fold.Read(new DateTime(2026, 1, 1, 11, 0, 0)).Percent);

        fold.Apply(SteamContentLog.Parse("[2026-01-01 11:00:01] AppID 730 update canceled : Suspended").Value);
        // A Suspended cancel maps to Paused. Read with the current clock still gives 95, so a
        // paused row's percent no longer grows with time.
        Assert.Equal((SteamContentState.Paused, 95.0), (fold.State, fold.Read(DateTime.Now).Percent.Value));
        fold.Apply(SteamContentLog.Parse("[2026-01-01 11:00:02] AppID 730 App update changed : Committing,").Value);
        // Committing maps to Installing and fixes the percent at 100.
        Assert.Equal((SteamContentState.Installing, 100.0), (fold.State, fold.Read(DateTime.Now).Percent.Value));
        fold.Apply(SteamContentLog.Parse("[2026-01-01 11:00:03] AppID 730 state changed : Fully Installed,").Value);
        // Fully Installed maps to Finished.
        Assert.Equal(SteamContentState.Finished, fold.State);
    }

    [Fact]
    public void LinesBeforeTheRowAndOfOtherAppsAreIgnored()
    {
        var fold = Fold(
            "[2026-01-01 09:00:00] AppID 730 state changed : Fully Installed,",
            "[2026-01-01 10:01:00] AppID 440 update canceled : Suspended");
        // A Fully Installed line for the same app stamped before Since, and a line for another
        // app, both leave the fold at Downloading with 0%.
        Assert.Equal((SteamContentState.Downloading, 0.0), (fold.State, fold.Read(Since).Percent.Value));
    }

    [Fact]
    public void ReaderFollowsTheLogFileAsItGrows()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var log = Path.Combine(dir, SteamContentLog.LogFileName);
        try
        {
            SteamContentLogReader.LogFolderProbe = () => dir;
            File.WriteAllText(log, "[2026-01-01 10:01:00] AppID 620 update started : download 5/10, store 0/0\n");
            // The line was already in the file before Track, so the first reading already shows
            // Downloading with a total of 10.
            SteamContentLogReader.Track("620", Since);
            Assert.Equal((SteamContentState.Downloading, 10L), (SteamContentLogReader.ReadingFor("620").Value.State, SteamContentLogReader.ReadingFor("620").Value.Total));

            // This append ends in the middle of a line. Poll must apply the complete Stopping line
            // as Paused and hold the partial line until its rest is appended.
            File.AppendAllText(log, "[2026-01-01 10:02:00] AppID 620 state changed : Stopping,\n[2026-01-01 10:02:01] AppID 620 sta");
            SteamContentLogReader.Poll();
            Assert.Equal(SteamContentState.Paused, SteamContentLogReader.ReadingFor("620").Value.State);
            File.AppendAllText(log, "te changed : Fully Installed,\n");
            SteamContentLogReader.Poll();
            Assert.Equal(SteamContentState.Finished, SteamContentLogReader.ReadingFor("620").Value.State);

            Directory.CreateDirectory(Path.Combine(dir, "downloading", "620"));
            // A blank entry in the roots does not stop the match in the second root, where
            // downloading/620 now exists.
            Assert.True(SteamContentLogReader.DownloadFolderPresent(new[] { " ", dir }, "620"));
        }
        finally
        {
            // The reader's static state is cleared so later tests see no tracked app and the
            // default folder probe.
            SteamContentLogReader.Forget("620");
            SteamContentLogReader.LogFolderProbe = null;
            Directory.Delete(dir, true);
        }
    }
}
