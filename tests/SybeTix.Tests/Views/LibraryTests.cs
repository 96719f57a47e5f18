using SybeTix.Controls;
using SybeTix.Models;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts;
using Xunit;

namespace SybeTix.Tests.Views;

// What LibraryViewModel hands a group selection to (GroupRuleEvaluator) and how it arranges the
// grid (LibraryMerge: installed games plus the owned titles the group's store scope brings in).
public class LibraryTests
{
    private static Game G(string title, string source, bool hidden = false) =>
        new Game { Title = title, LibrarySource = source, IsHidden = hidden };

    [Fact]
    public void Store_rule_keeps_that_store_visible_games_and_scopes_owned_titles_to_it()
    {
        const string rule = "{\"store\":\"steam\"}";
        var match = GroupRuleEvaluator.BuildPredicate(rule);

        Assert.True(match(G("Hades", "Steam")));
        Assert.False(match(G("Hades", "Steam", hidden: true)));
        Assert.False(match(G("Halo", "Xbox")));
        Assert.True(GroupRuleEvaluator.TryGetOwnedScope(rule, out var provider));
        Assert.Equal(StoreProvider.Steam, provider);
    }

    [Fact]
    public void All_games_rule_scopes_every_store_and_hidden_rule_none()
    {
        Assert.True(GroupRuleEvaluator.TryGetOwnedScope("{\"type\":\"all\"}", out var provider));
        Assert.Null(provider);

        const string hidden = "{\"hidden\":true}";
        Assert.True(GroupRuleEvaluator.BuildPredicate(hidden)(G("Old", "Epic", hidden: true)));
        Assert.False(GroupRuleEvaluator.BuildPredicate(hidden)(G("New", "Epic")));
        Assert.False(GroupRuleEvaluator.TryGetOwnedScope(hidden, out _));
    }

    [Fact]
    public void Malformed_rule_selects_nothing_and_scopes_nothing()
    {
        Assert.False(GroupRuleEvaluator.BuildPredicate("{\"store\":")(G("Hades", "Steam")));
        Assert.False(GroupRuleEvaluator.TryGetOwnedScope("{\"store\":7}", out _));
    }

    [Fact]
    public void Grid_merges_owned_titles_not_installed_by_title_and_drops_installed_ones()
    {
        var installed = new[]
        {
            new MergeInstalled("Portal", "Portal", StoreProvider.Steam, "400", false),
            new MergeInstalled("Manual", "Doom", null, null, false),
        };
        var owned = new[]
        {
            new MergeOwned("owned Portal", "Portal", StoreProvider.Steam, "400", null),
            new MergeOwned("owned Celeste", "Celeste", StoreProvider.Steam, "504230", null),
            new MergeOwned("linked Hades", "Hades", StoreProvider.Steam, "1145360", "12"),
            new MergeOwned("xbox Halo", "Halo", StoreProvider.Xbox, "9MT", null),
        };

        var all = LibraryMerge.Build(installed, owned, null, LibrarySort.AZ, StringComparer.OrdinalIgnoreCase, out var kept);
        Assert.Equal(new object[] { "owned Celeste", "Manual", "xbox Halo", "Portal" }, all);
        Assert.Equal(2, kept);

        // A store-scoped group keeps every installed game but only that store's owned titles.
        var steam = LibraryMerge.Build(installed, owned, StoreProvider.Steam, LibrarySort.AZ, StringComparer.OrdinalIgnoreCase, out kept);
        Assert.Equal(new object[] { "owned Celeste", "Manual", "Portal" }, steam);
        Assert.Equal(1, kept);
    }
}
