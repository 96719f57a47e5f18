using System.Collections.ObjectModel;
using SybeTix.Data;
using SybeTix.Models;
using SybeTix.Services;

namespace SybeTix.ViewModels
{
    /// <summary>
    /// The recent row, free of WPF: the downloads in ProvisionalInstallStore lead it, then the
    /// recent games (RecentsMerge), and it is redrawn only when its keys change or a tile changes
    /// between download and game (RecentRowComposition).
    /// </summary>
    public partial class MainViewModel
    {
        /// <summary>The installed games, most recently played first, and the row's size.</summary>
        private const string RecentFilter = "WHERE InstalledDevice = 1 ORDER BY LastPlayed DESC";
        private const int RecentLimit = 8;

        public ObservableCollection<Game> RecentGames { get; } = new ObservableCollection<Game>();

        private readonly RecentRowComposition _row = new RecentRowComposition();
        private IReadOnlyList<Game> _recents = Array.Empty<Game>();

        /// <summary>Reads the recent games from the database (blocking).</summary>
        public static List<Game> ReadRecents() => DatabaseHelper.GetGamesWithLimitAndFilter(RecentFilter, RecentLimit);

        /// <summary>
        /// Composes the row from <paramref name="recents"/> and the downloads in flight; true when
        /// it was redrawn.
        /// </summary>
        public bool ShowRecents(IReadOnlyList<Game> recents)
        {
            _recents = recents;
            return ComposeRow();
        }

        /// <summary>
        /// A download whose game has a recent entry is not listed again: the game's own tile has
        /// taken over, so its provisional entry leaves the store (after the row is drawn, as the
        /// removal raises Changed and composes again).
        /// </summary>
        private bool ComposeRow()
        {
            var downloads = ProvisionalInstallStore.Instance.Snapshot();
            var row = RecentsMerge.Build(
                downloads.Select(d => new RecentEntry(d, KeyOf(d), d.StartedAtUtc)).ToList(),
                _recents.Select(g => new RecentEntry(g, KeyOf(g), g.LastPlayed ?? DateTime.MinValue)).ToList(),
                RecentLimit, out var superseded);

            // A download and its game share a key: the drawn keys tell the tiles apart, so the row is
            // redrawn when a download's tile gives way to its game (or back).
            bool redraw = _row.NeedsRedraw(RecentRowComposition.Keys(row.Cast<Game>(), g => (g.IsProvisional ? "download:" : "") + KeyOf(g)));
            if (redraw)
            {
                RecentGames.Clear();
                foreach (Game game in row)
                    RecentGames.Add(game);
            }

            foreach (var download in downloads)
                if (superseded.Contains(KeyOf(download), StringComparer.OrdinalIgnoreCase))
                    ProvisionalInstallStore.Instance.Remove(download.LibrarySource, download.gameId);
            return redraw;
        }

        /// <summary>Store and native id, as ProvisionalInstallStore keys a download.</summary>
        private static string KeyOf(Game game) => game.LibrarySource + ":" + game.gameId;
    }
}
