/*
 * Checks the store-account rules as plain static calls on hand-built data: how an installed row is
 * keyed, which capability chips and subtitle key a set of flags yields, how stats are formatted,
 * how installed rows are matched and pruned, and how unlink is offered and sequenced. The unlink
 * test uses two small fake providers that record each call, so the order of steps can be compared
 * directly.
 */
using System.Globalization;
using SybeTix.Services.StoreAccounts;
using Xunit;

namespace SybeTix.Tests.Store;

public class StoreRulesTests
{
    [Fact]
    public void StoreKeyRuleKeysXboxOnFamilyAndSteamOnGameId()
    {
        // Xbox is keyed on the family argument and Steam on the game id. Provider names match
        // regardless of case, and the argument the store doesn't use is ignored.
        Assert.True(StoreKeyRule.TryGetKey("xbox", "Pfn_1", "ignored", out var p, out var k));
        Assert.Equal((StoreProvider.Xbox, "Pfn_1"), (p, k));
        Assert.True(StoreKeyRule.TryGetKey("Steam", null, "730", out p, out k));
        Assert.Equal((StoreProvider.Steam, "730"), (p, k));
        // A blank family for Xbox fails rather than falling back to the game id, and the key comes
        // back as the empty string, not null.
        Assert.False(StoreKeyRule.TryGetKey("Xbox", " ", "730", out _, out k));
        Assert.Equal(string.Empty, k);
        // A provider the rule doesn't know is rejected.
        Assert.False(StoreKeyRule.TryGetKey("Epic", "x", "y", out _, out _));
    }

    [Fact]
    public void CapabilityChipsKeepTheirOrderAndInstallChipTakesEitherRoute()
    {
        // Chips follow a fixed order whatever order the flags are given in: owned games, install,
        // uninstall. AccountPicker yields no chip, and InstallViaProtocol alone earns the install
        // chip.
        var chips = StoreCapabilityChips.For(StoreCapabilities.UninstallHeadless | StoreCapabilities.InstallViaProtocol
            | StoreCapabilities.OwnedGames | StoreCapabilities.AccountPicker);
        Assert.Equal(new[] { "store_capability_owned_games", "store_capability_install", "store_capability_uninstall" },
            chips.Select(c => c.LabelKey));
        // No flags gives an empty list, not null.
        Assert.Empty(StoreCapabilityChips.For(StoreCapabilities.None));
    }

    [Fact]
    public void SubtitleSaysWhetherAllSomeOrNoneInstall()
    {
        var both = StoreCapabilities.InstallHeadless | StoreCapabilities.UninstallHeadless;
        // A store with an install route but no uninstall flag doesn't count as installing, so a
        // lone InstallHeadless entry still gets the plain key.
        Assert.Equal("store_accounts_desc", StoreCapabilityChips.SubtitleKey([]));
        Assert.Equal("store_accounts_desc", StoreCapabilityChips.SubtitleKey([StoreCapabilities.InstallHeadless]));
        // One installing store out of two gives the _some key. Two installing stores give _all,
        // even when one installs headless and the other via protocol.
        Assert.Equal("store_accounts_desc_install_some", StoreCapabilityChips.SubtitleKey([both, StoreCapabilities.OwnedGames]));
        Assert.Equal("store_accounts_desc_install_all", StoreCapabilityChips.SubtitleKey([both, StoreCapabilities.InstallViaProtocol | StoreCapabilities.UninstallHeadless]));
    }

    [Fact]
    public void StatsFormatGroupsNumbersAndScalesRarity()
    {
        // Invariant culture fixes the group and decimal separators, so the expected strings hold
        // on any machine.
        var c = CultureInfo.InvariantCulture;
        Assert.Equal("1,234 / 2,000", StoreStatsFormat.Ratio(1234, 2000, c));
        // Rarity arrives as a percentage, so 4.25 is shown as P1 of 0.0425. The expected value
        // uses the same format, so no percent layout is hard-coded.
        Assert.Equal(0.0425.ToString("P1", c), StoreStatsFormat.Rarity(4.25, c));
        // Points fills the caller's format string with the grouped number: 12345 becomes "12,345
        // G".
        Assert.Equal("12,345 G", StoreStatsFormat.Points(12345, "{0} G", c));
    }

    [Fact]
    public void MatchingKeepsLowestRowAndCountsCards()
    {
        // Three Steam rows, whose provider names differ in case, and one Xbox row that a Steam
        // pass must pass over.
        var rows = new[]
        {
            new InstalledRow(7, "Steam", null, null, "730"),
            new InstalledRow(3, "steam", null, "CARD1", "730"),
            new InstalledRow(9, "Steam", null, "CARD2", "440"),
            new InstalledRow(1, "Xbox", "Pfn", null, "x"),
        };
        // Game 730 has rows 7 and 3, and the lower DbId 3 wins, counting 7 as one duplicate. Row 9
        // carries CARD2, which isn't among the present cards, so it is removed and reported, yet
        // 440 still maps to "9". Row 3's CARD1 is present, so it stays.
        var map = InstallMatching.BuildMatches(StoreProvider.Steam, rows, new HashSet<string> { "CARD1" },
            out int dup, out int removed, out var removedRows);
        Assert.Equal(new Dictionary<string, string> { ["730"] = "3", ["440"] = "9" }, map);
        Assert.Equal((1, 1), (dup, removed));
        Assert.Equal(9, removedRows.Single().DbId);

        // With false as the extra argument and no cards present, neither card row (3 or 9) is
        // removed; both are counted as left alone.
        InstallMatching.BuildMatches(StoreProvider.Steam, rows, new HashSet<string>(), false,
            out _, out removed, out _, out int leftAlone);
        Assert.Equal((0, 2), (removed, leftAlone));
    }

    [Fact]
    public void XboxCardRowsClearOnlyWhenSurelyNotRegistered()
    {
        // Three rows with a card and one without; only card rows are candidates.
        var rows = new[]
        {
            new InstalledRow(1, "Xbox", "A", "CARD"), new InstalledRow(2, "Xbox", "B", "CARD"),
            new InstalledRow(3, "Xbox", "C", "CARD"), new InstalledRow(4, "Xbox", "D", null),
        };
        var asked = new List<string>();
        // The callback answers whether a family is registered: false for A, null for B, true for
        // C. Only a definite false clears a row, an unknown answer puts the row in failed, and D,
        // having no card, is never asked.
        var gone = InstallMatching.XboxCardRowsNotRegistered(rows, new HashSet<string>(), true,
            f => { asked.Add(f); return f == "A" ? false : f == "B" ? null : true; }, out var failed);
        Assert.Equal(1, gone.Single().DbId);
        Assert.Equal(2, failed.Single().DbId);
        // Each card row's family is asked once, in row order.
        Assert.Equal(new[] { "A", "B", "C" }, asked);
        // With the flag false nothing is returned, even though the callback would answer false.
        Assert.Empty(InstallMatching.XboxCardRowsNotRegistered(rows, new HashSet<string>(), false, _ => false, out _));
    }

    // Declares no OffersUnlink, as SteamAccountProvider (its link is the ObdaVel session).
    private class SessionLinkedStore : IStoreAccountProvider
    {
        /// <summary>
        /// Records provider calls and the test's callbacks in one list, so the whole sequence can
        /// be compared.
        /// </summary>
        public readonly List<string> Calls = new();
        /// <summary>
        /// When set, UnlinkAsync completes with an IOException instead of succeeding.
        /// </summary>
        public bool Throws;
        public StoreProvider Provider => StoreProvider.Steam;
        public StoreCapabilities Capabilities => StoreCapabilities.OwnedGames;
        public bool RequiresServerProxy => true;
        public Task<AccountStatus> GetStatusAsync() => Task.FromResult(AccountStatus.Linked);
        /// <summary>
        /// The unlink tests never reach linking, games or achievements, so these members just
        /// throw.
        /// </summary>
        public Task<SybeTix.Services.StoreAccounts.Models.LinkResult> LinkAsync(SybeTix.Services.StoreAccounts.Models.LinkOptions o, CancellationToken ct) => throw new NotSupportedException();
        public Task UnlinkAsync() { Calls.Add("unlink"); return Throws ? Task.FromException(new IOException("token store")) : Task.CompletedTask; }
        public Task<IReadOnlyList<SybeTix.Services.StoreAccounts.Models.OwnedGame>> GetOwnedGamesAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<SybeTix.Services.StoreAccounts.Models.Achievement>> GetAchievementsAsync(string id, CancellationToken ct) => throw new NotSupportedException();
    }

    // Offers unlink, as the Xbox and Epic providers.
    private sealed class UnlinkableStore : SessionLinkedStore, IStoreAccountProvider
    {
        /// <summary>
        /// SessionLinkedStore has no OffersUnlink, so the interface's default answers for it
        /// (false, as the test asserts). Re-listing the interface on this subclass makes this
        /// property the one the interface reports.
        /// </summary>
        public bool OffersUnlink => true;
    }

    /// <summary>
    /// Runs StoreUnlink with callbacks that log their step names: cancel sync, clear rows, mark not
    /// linked. The last callback is ignored.
    /// </summary>
    private static Task<bool> Unlink(SessionLinkedStore p) => StoreUnlink.RunAsync(p, () => p.Calls.Add("cancel sync"),
        () => { p.Calls.Add("clear rows"); return Task.CompletedTask; }, () => p.Calls.Add("not linked"), _ => { });

    [Fact]
    public async Task UnlinkIsOfferedAndRunOnlyWhereTheStoreOffersItAndAFailedUnlinkClearsNothing()
    {
        IStoreAccountProvider steam = new SessionLinkedStore(), xbox = new UnlinkableStore();
        // Offering needs the store to support unlink and an account that isn't NotLinked; an
        // expired token still qualifies.
        Assert.False(StoreUnlink.CanOffer(steam.OffersUnlink, AccountStatus.Linked));
        Assert.True(StoreUnlink.CanOffer(xbox.OffersUnlink, AccountStatus.TokenExpired));
        Assert.False(StoreUnlink.CanOffer(xbox.OffersUnlink, AccountStatus.NotLinked));

        // A store that doesn't offer unlink returns false before any callback or provider call.
        Assert.False(await Unlink((SessionLinkedStore)steam));
        Assert.Empty(((SessionLinkedStore)steam).Calls);
        Assert.True(await Unlink((SessionLinkedStore)xbox));
        // Sync is cancelled before the provider unlinks, and rows are cleared and status changed
        // only after that succeeds.
        Assert.Equal(new[] { "cancel sync", "unlink", "clear rows", "not linked" }, ((SessionLinkedStore)xbox).Calls);

        var failing = new UnlinkableStore { Throws = true };
        // A failed UnlinkAsync propagates to the caller, and the clear-rows and not-linked steps
        // never run.
        await Assert.ThrowsAsync<IOException>(() => Unlink(failing));
        Assert.Equal(new[] { "cancel sync", "unlink" }, failing.Calls);
    }
}
