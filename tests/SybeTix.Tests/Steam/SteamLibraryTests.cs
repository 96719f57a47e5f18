/*
 * Checks how Steam library folders are read and offered. SteamLibraryReader gets its library paths
 * and drives from two static probes, which the first test replaces and then resets in finally.
 * SteamLibraryRules checks targets with Ineligible, orders the usable ones with Eligible, and
 * picks one with DefaultChoice. Lib builds a target whose drive root is the first three characters
 * of the path, with the given free space and 100 as the last argument.
 */
using SybeTix.Services;
using SybeTix.Services.StoreAccounts.Steam;
using Xunit;

namespace SybeTix.Tests.Steam;

public class SteamLibraryTests
{
    static SteamLibraryTarget Lib(string path, DiskKind kind, long free = 0, bool ready = true, bool apps = true, string error = null) =>
        new(path, path + @"\steamapps", path.Substring(0, 3), kind, ready, apps, error, free, 100);

    [Fact]
    public async Task ReaderBuildsOneTargetPerRootFromTheProbes()
    {
        try
        {
            SteamLibraryReader.LibraryPathsProbe = () => new List<string> { @"D:\Lib", @"d:\LIB\", " ", @"E:\Other" };
            SteamLibraryReader.DrivesProbe = () => new List<DiskInfo>();
            var libs = await SteamLibraryReader.ReadAsync();
            // A path that differs only in case and a trailing separator collapses into the first
            // spelling, and a blank entry is dropped.
            Assert.Equal(new[] { @"D:\Lib", @"E:\Other" }, libs.Select(l => l.Path));
            // No drive listed: not ready, never probed, so not offered.
            Assert.Equal((false, false, "drive not present"), (libs[0].DriveReady, libs[0].SteamAppsExists, SteamLibraryRules.Ineligible(libs[0])));
        }
        finally { SteamLibraryReader.LibraryPathsProbe = null; SteamLibraryReader.DrivesProbe = null; }
    }

    [Fact]
    public void DriveRootLibraryKeepsItsSeparator() =>
        Assert.Equal(@"D:\", SteamLibraryPaths.Split(@"D:\").Root);

    [Fact]
    public void IneligibleReportsTheReadErrorBeforeAnythingElse()
    {
        // With ready false and an error set, the message names the error rather than the drive.
        Assert.Equal("unreadable (IOException)", SteamLibraryRules.Ineligible(Lib(@"D:\L", DiskKind.Fixed, ready: false, error: "IOException")));
        Assert.Equal("steamapps folder missing", SteamLibraryRules.Ineligible(Lib(@"D:\L", DiskKind.Fixed, apps: false)));
        // A blank SteamAppsPath gives its own reason, even though the folder is marked as present.
        Assert.Equal("no steamapps path", SteamLibraryRules.Ineligible(Lib(@"D:\L", DiskKind.Fixed) with { SteamAppsPath = " " }));
        Assert.Null(SteamLibraryRules.Ineligible(Lib(@"D:\L", DiskKind.Fixed)));
    }

    [Fact]
    public void EligibleOrdersBootThenCardThenRestAndDefaultTakesLastUsedElseMostFree()
    {
        var offered = SteamLibraryRules.Eligible(new[]
        {
            Lib(@"F:\L", DiskKind.Usb, 50), Lib(@"E:\L", DiskKind.Fixed, 90), Lib(@"D:\L", DiskKind.Card, 10),
            Lib(@"C:\L", DiskKind.System, 20), Lib(@"G:\L", DiskKind.Fixed, 99, ready: false),
        });
        // G is dropped because its drive is not ready. System comes first, Card second, then E and
        // F.
        Assert.Equal(new[] { @"C:\L", @"D:\L", @"E:\L", @"F:\L" }, offered.Select(l => l.Path));
        // The last-used path matches regardless of case and a trailing separator.
        Assert.Equal(@"D:\L", SteamLibraryRules.DefaultChoice(offered, @"d:\l\").Path);
        // G was not offered, so DefaultChoice falls back to the offered library with the most free
        // space, which is E at 90.
        Assert.Equal(@"E:\L", SteamLibraryRules.DefaultChoice(offered, @"G:\L").Path);
        // An empty offer gives no default.
        Assert.Null(SteamLibraryRules.DefaultChoice([], null));
        Assert.Equal(("user", "only one library", "none offered", "default"),
            (SteamLibraryRules.Reason(1, true), SteamLibraryRules.Reason(1, false), SteamLibraryRules.Reason(0, false), SteamLibraryRules.Reason(3, false)));
    }
}
