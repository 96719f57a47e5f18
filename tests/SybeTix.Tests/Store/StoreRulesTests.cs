using System.Globalization;
using SybeTix.Services.StoreAccounts;
using Xunit;

namespace SybeTix.Tests.Store;

public class StoreRulesTests
{
    [Fact]
    public void StoreKeyRuleKeysXboxOnFamilyAndSteamOnGameId()
    {
        Assert.True(StoreKeyRule.TryGetKey("xbox", "Pfn_1", "ignored", out var p, out var k));
        Assert.Equal((StoreProvider.Xbox, "Pfn_1"), (p, k));
        Assert.True(StoreKeyRule.TryGetKey("Steam", null, "730", out p, out k));
        Assert.Equal((StoreProvider.Steam, "730"), (p, k));
        Assert.False(StoreKeyRule.TryGetKey("Xbox", " ", "730", out _, out k));
        Assert.Equal(string.Empty, k);
        Assert.False(StoreKeyRule.TryGetKey("Epic", "x", "y", out _, out _));
    }

    [Fact]
    public void CapabilityChipsKeepTheirOrderAndInstallChipTakesEitherRoute()
    {
        var chips = StoreCapabilityChips.For(StoreCapabilities.UninstallHeadless | StoreCapabilities.InstallViaProtocol
            | StoreCapabilities.OwnedGames | StoreCapabilities.AccountPicker);
        Assert.Equal(new[] { "store_capability_owned_games", "store_capability_install", "store_capability_uninstall" },
            chips.Select(c => c.LabelKey));
        Assert.Empty(StoreCapabilityChips.For(StoreCapabilities.None));
    }

    [Fact]
    public void SubtitleSaysWhetherAllSomeOrNoneInstall()
    {
        var both = StoreCapabilities.InstallHeadless | StoreCapabilities.UninstallHeadless;
        Assert.Equal("store_accounts_desc", StoreCapabilityChips.SubtitleKey([]));
        Assert.Equal("store_accounts_desc", StoreCapabilityChips.SubtitleKey([StoreCapabilities.InstallHeadless]));
        Assert.Equal("store_accounts_desc_install_some", StoreCapabilityChips.SubtitleKey([both, StoreCapabilities.OwnedGames]));
        Assert.Equal("store_accounts_desc_install_all", StoreCapabilityChips.SubtitleKey([both, StoreCapabilities.InstallViaProtocol | StoreCapabilities.UninstallHeadless]));
    }

    [Fact]
    public void StatsFormatGroupsNumbersAndScalesRarity()
    {
        var c = CultureInfo.InvariantCulture;
        Assert.Equal("1,234 / 2,000", StoreStatsFormat.Ratio(1234, 2000, c));
        Assert.Equal(0.0425.ToString("P1", c), StoreStatsFormat.Rarity(4.25, c));
        Assert.Equal("12,345 G", StoreStatsFormat.Points(12345, "{0} G", c));
    }

    [Fact]
    public void MatchingKeepsLowestRowAndCountsCards()
    {
        var rows = new[]
        {
            new InstalledRow(7, "Steam", null, null, "730"),
            new InstalledRow(3, "steam", null, "CARD1", "730"),
            new InstalledRow(9, "Steam", null, "CARD2", "440"),
            new InstalledRow(1, "Xbox", "Pfn", null, "x"),
        };
        var map = InstallMatching.BuildMatches(StoreProvider.Steam, rows, new HashSet<string> { "CARD1" },
            out int dup, out int removed, out var removedRows);
        Assert.Equal(new Dictionary<string, string> { ["730"] = "3", ["440"] = "9" }, map);
        Assert.Equal((1, 1), (dup, removed));
        Assert.Equal(9, removedRows.Single().DbId);

        InstallMatching.BuildMatches(StoreProvider.Steam, rows, new HashSet<string>(), false,
            out _, out removed, out _, out int leftAlone);
        Assert.Equal((0, 2), (removed, leftAlone));
    }

    [Fact]
    public void XboxCardRowsClearOnlyWhenSurelyNotRegistered()
    {
        var rows = new[]
        {
            new InstalledRow(1, "Xbox", "A", "CARD"), new InstalledRow(2, "Xbox", "B", "CARD"),
            new InstalledRow(3, "Xbox", "C", "CARD"), new InstalledRow(4, "Xbox", "D", null),
        };
        var asked = new List<string>();
        var gone = InstallMatching.XboxCardRowsNotRegistered(rows, new HashSet<string>(), true,
            f => { asked.Add(f); return f == "A" ? false : f == "B" ? null : true; }, out var failed);
        Assert.Equal(1, gone.Single().DbId);
        Assert.Equal(2, failed.Single().DbId);
        Assert.Equal(new[] { "A", "B", "C" }, asked);
        Assert.Empty(InstallMatching.XboxCardRowsNotRegistered(rows, new HashSet<string>(), false, _ => false, out _));
    }
}
