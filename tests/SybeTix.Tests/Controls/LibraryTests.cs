using SybeTix.Controls;
using SybeTix.Services.StoreAccounts;
using Xunit;

namespace SybeTix.Tests.Controls;

// The library grid: the merged tile list (LibraryMerge) and how focus moves over its rows (LibraryGrid).
public class LibraryMergeTests
{
    /// <summary>
    /// Build returns the first argument and sorts by the second; here both are the title.
    /// </summary>
    private static MergeInstalled Inst(string title, StoreProvider? p = null, string key = null) => new(title, title, p, key, false);
    private static MergeOwned Own(string title, StoreProvider p, string id, string installedId = null) => new(title, title, p, id, installedId);

    private static List<object> Build(LibrarySort sort, StoreProvider? filter, out int ownedOnly, params object[] rows) =>
        LibraryMerge.Build(rows.OfType<MergeInstalled>().ToList(), rows.OfType<MergeOwned>().ToList(),
            filter, sort, StringComparer.OrdinalIgnoreCase, out ownedOnly);

    [Fact]
    public void Owned_copy_of_an_installed_game_is_dropped_and_the_rest_sorted_by_title()
    {
        // Halo's owned copy has the same Steam key as the installed one, and Forza has an
        // installedId, so both are dropped. Only Celeste counts as owned-only.
        var list = Build(LibrarySort.AZ, null, out int ownedOnly,
            Inst("Halo", StoreProvider.Steam, "976730"),
            Own("Halo", StoreProvider.Steam, "976730"),
            Own("Celeste", StoreProvider.Epic, "c1"),
            Own("Forza", StoreProvider.Xbox, "f1", installedId: "12"),
            Inst("Doom"));

        Assert.Equal(new object[] { "Celeste", "Doom", "Halo" }, list);
        Assert.Equal(1, ownedOnly);
    }

    [Fact]
    public void Provider_filter_applies_to_owned_entries_only()
    {
        // Zelda is filtered out as a Steam entry, but the installed Apex, with no provider, stays.
        // ZA puts Braid before Apex.
        var list = Build(LibrarySort.ZA, StoreProvider.Epic, out _,
            Inst("Apex"), Own("Zelda", StoreProvider.Steam, "z"), Own("Braid", StoreProvider.Epic, "b"));

        Assert.Equal(new object[] { "Braid", "Apex" }, list);
    }

    [Fact]
    public void Equal_titles_keep_input_order_installed_first()
    {
        var a = new MergeInstalled("a", "Same", null, null, false);
        var b = new MergeOwned("b", "Same", StoreProvider.Steam, "1", null);
        // Even under ZA, equal titles keep installed before owned.
        Assert.Equal(new object[] { "a", "b" }, LibraryMerge.Build(new[] { a }, new[] { b }, null, LibrarySort.ZA,
            StringComparer.Ordinal, out _));
    }

    [Fact]
    public void Same_game_across_types_needs_equal_store_keys()
    {
        (StoreProvider, string)? Key(object o) => o switch
        {
            string s => (StoreProvider.Steam, s),
            int i => (StoreProvider.Steam, i.ToString()),
            _ => null
        };
        Assert.True(LibraryMerge.SameGame("ABC", "ABC", Key));
        Assert.False(LibraryMerge.SameGame("1", "2", Key));         // same type, other object
        // "5" and 5 both map to (Steam, "5"), so types may differ.
        Assert.True(LibraryMerge.SameGame("5", 5, Key));
        // A null key never matches.
        Assert.False(LibraryMerge.SameGame(5, 1.0, Key));           // no key for a double
    }
}

public class LibraryGridTests
{
    /// <summary>
    /// Ten tiles at four a row give rows 0–3, 4–7 and 8–9. Down from 7 lands on 11 and is clamped
    /// to 9. Index 25 is clamped to 9 before Left takes it to 8.
    /// </summary>
    [Theory]
    [InlineData(0, LibraryMove.Left, true, 9)]    // wraps round the whole library
    [InlineData(9, LibraryMove.Right, true, 0)]
    [InlineData(3, LibraryMove.Up, false, 3)]     // first row: no move
    [InlineData(6, LibraryMove.Up, true, 2)]
    [InlineData(7, LibraryMove.Down, true, 9)]    // clamps onto the last tile
    [InlineData(25, LibraryMove.Left, true, 8)]   // stale index pulled into range first
    public void Moves_over_ten_tiles_four_a_row(int from, LibraryMove move, bool moved, int to)
    {
        Assert.Equal((moved, to), LibraryGrid.Move(from, 10, 4, move));
    }

    [Fact]
    public void Empty_library_never_moves()
    {
        // With no tiles the index comes back unchanged.
        Assert.Equal((false, 3), LibraryGrid.Move(3, 0, 4, LibraryMove.Right));
    }

    [Fact]
    public void Width_gives_tiles_per_row_and_rows_are_cut_from_it()
    {
        // 1271.6 / 318 is about 3.999 and still counts as 4. A NaN width gives at least one tile
        // per row.
        Assert.Equal(4, LibraryGrid.TilesPerRow(1271.6, 318));   // half a pixel short still fits
        Assert.Equal(1, LibraryGrid.TilesPerRow(double.NaN, 318));
        // Ten items cut at four give rows of 4, 4 and 2, and item 9 is in row 2.
        Assert.Equal(new[] { 4, 4, 2 }, LibraryGrid.Group(Enumerable.Range(0, 10).ToList(), 4).Select(r => r.Count));
        Assert.Equal(2, LibraryGrid.RowOf(9, 4));
    }

    [Fact]
    public void Focus_after_rebuild_follows_the_object_then_the_same_game_then_the_index()
    {
        string halo = "Halo", haloOwned = "halo";
        var items = new List<string> { "A", haloOwned, "B", "C" };
        // The same object is found first.
        Assert.Equal(1, LibraryGrid.IndexAfterRebuild(items, haloOwned, 3));
        // "Halo" matches only through the case-insensitive predicate.
        Assert.Equal(1, LibraryGrid.IndexAfterRebuild(items, halo, 3,
            (p, x) => string.Equals(p, x, StringComparison.OrdinalIgnoreCase)));
        // With no match, the old index 12 is clamped to the last item, 3.
        Assert.Equal(3, LibraryGrid.IndexAfterRebuild(items, halo, 12));
        // An empty list gives -1.
        Assert.Equal(-1, LibraryGrid.IndexAfterRebuild(new List<string>(), halo, 0));
    }
}
