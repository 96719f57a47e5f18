/*
 * Checks GameSearch.Rank through a helper that matches titles ignoring case and returns them in
 * rank order. The tests cover where the match falls, installed-before-owned ties, loose matching
 * across accents and punctuation, and a query with nothing left after normalising.
 */
using SybeTix.Services;
using Xunit;

namespace SybeTix.Tests.Views;

// The ranking SearchViewModel hands its candidate pool to (installed, owned and Game Pass titles).
public class SearchTests
{
    private sealed record Row(string Title, bool Installed);

    private static List<string> Search(string query, params Row[] rows) =>
        GameSearch.Rank(rows, query, r => r.Title, r => r.Installed, StringComparer.OrdinalIgnoreCase)
            .Select(r => r.Title).ToList();

    [Fact]
    public void Title_start_outranks_word_start_outranks_mid_word()
    {
        var result = Search("mon",
            new Row("Pokemon Stadium", true),
            new Row("Super Monkey Ball", true),
            new Row("Monster Hunter", true),
            new Row("Halo", true));

        // Halo lacks "mon" and is dropped. "Monster" starts the title, "Monkey" starts a later
        // word, and "Pokemon" holds it mid-word.
        Assert.Equal(new[] { "Monster Hunter", "Super Monkey Ball", "Pokemon Stadium" }, result);
    }

    [Fact]
    public void Installed_copy_comes_before_an_owned_one_of_equal_match()
    {
        var result = Search("forza",
            new Row("Forza Horizon 5", false),
            new Row("Forza Horizon 4", true));

        // Both match equally, so the installed Horizon 4 comes first despite coming second in the
        // input.
        Assert.Equal(new[] { "Forza Horizon 4", "Forza Horizon 5" }, result);
    }

    [Fact]
    public void Accents_apostrophes_and_punctuation_do_not_block_a_match()
    {
        // The title's apostrophe needn't be typed, and in the second case the é matches a plain e
        // and the colon is ignored.
        Assert.Equal(new[] { "Assassin's Creed" }, Search("assassins", new Row("Assassin's Creed", true)));
        Assert.Equal(new[] { "Pokémon: Let's Go" }, Search("pokemon lets", new Row("Pokémon: Let's Go", true)));
    }

    [Fact]
    public void Query_of_only_separators_ranks_nothing()
    {
        // SearchViewModel shows the recent titles instead when the query normalises to nothing.
        Assert.Empty(Search(" - ", new Row("Halo", true)));
    }
}
