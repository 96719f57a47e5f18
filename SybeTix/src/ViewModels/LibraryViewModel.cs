using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using SybeTix.Controls;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.GamePass;
using SybeTix.Services.StoreAccounts.Models;

namespace SybeTix.ViewModels
{
    /// <summary>
    /// Exposes one filtered view over every game from the database, plus the store pill buttons
    /// whose counts are taken once at construction.
    /// </summary>
    public class LibraryViewModel : INotifyPropertyChanged, IDisposable
    {
        private static readonly StringComparer TitleComparer =
            StringComparer.Create(CultureInfo.CurrentCulture, ignoreCase: true);

        /// <summary>The selected group; null shows every game with no owned entries.</summary>
        private Group _group;
        private Func<Game, bool> _groupPredicate;
        /// <summary>Whether the group lists owned titles too, and from which store (null: all).</summary>
        private bool _ownedScope;
        private StoreProvider? _ownedProvider;

        /// <summary>The Game Pass entries are offered only once the account is known to have it.</summary>
        public static bool ShowGamePassTab => GamePassAvailability.Known == true;

        /// <summary>Raised when the owned titles behind the grid may have changed (a store sync).</summary>
        public event Action OwnedEntriesChanged;

        /// <summary>Raised when the filtered games must be read again (group change, library scan or an enriched game).</summary>
        public event Action FilteredViewInvalidated;
        private int _selectedIndex = 0;
        private ICollectionView _filteredGames;
        private string _selectedLibrarySource;

        public ICollectionView FilteredGames
        {
            get => _filteredGames;
            set
            {
                if (_filteredGames != value)
                {
                    _filteredGames = value;
                    OnPropertyChanged(nameof(FilteredGames));
                }
            }
        }

        public ObservableCollection<BumperButton> bumperViewButtons { get; set; }
        public ObservableCollection<Game> AllGamesList { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {            
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// There is no equality check, so setting the same source still refreshes the view and
        /// reselects the first game. FilteredGames must already be assigned, which the constructor
        /// does.
        /// </summary>
        public string SelectedLibrarySource
        {
            get => _selectedLibrarySource;
            set
            {
                _selectedLibrarySource = value;
                OnPropertyChanged(nameof(SelectedLibrarySource));                
                FilteredGames.Refresh();
                SelectFirstGame();
            }
        }

        /// <summary>
        /// Null, empty or "All" shows every game. Otherwise LibrarySource must equal the source
        /// exactly, case included. Non-Game items are hidden.
        /// </summary>
        private bool FilterGames(object item)
        {
            // El filtro solo es válido si el ítem es Game
            if (item is Game game)
            {
                if (_groupPredicate != null && !_groupPredicate(game))
                    return false;
                if (SelectedLibrarySource == "All")
                    return true;

                return string.IsNullOrEmpty(SelectedLibrarySource) || game.LibrarySource == SelectedLibrarySource;
            }
            return false;
        }

        public LibraryViewModel(Group group = null)
        {
            var allGames = DatabaseHelper.GetAllGames();
            AllGamesList = new ObservableCollection<Game>(allGames);

            // GetDefaultView returns the shared default view of AllGamesList, so this filter
            // applies to every binding that uses that default view.
            ICollectionView collectionView = CollectionViewSource.GetDefaultView(AllGamesList);
            FilteredGames = collectionView;
            FilteredGames.Filter = FilterGames;

            string all = LocalizationManager.GetString("all_games_filter");
            string other = LocalizationManager.GetString("other_games_filter");
            bumperViewButtons = new ObservableCollection<BumperButton>
            {
                new BumperButton
                {
                    // Ids must match the cases in LibraryView.ChangeFilter. Counts are snapshots:
                    // with 10 games, 4 of them Steam, the first label ends in "(10)" and the next
                    // reads "Steam (4)", and neither updates later.
                    Id = "all_games",
                    Text = $"{all} ({allGames.Count})",
                    IsSelected = true,
                    Type = BumperButton.ButtonType.Button
                },
                new BumperButton
                {
                    Id = "steam_games",
                    Text = $"Steam ({CountGamesByLibrarySource("Steam")})",
                    IsSelected = false,
                    Type = BumperButton.ButtonType.Button
                },
                new BumperButton
                {
                    Id = "xbox_games",
                    Text = $"Xbox PC ({CountGamesByLibrarySource("Xbox")})",
                    IsSelected = false,
                    Type = BumperButton.ButtonType.Button
                },
                new BumperButton
                {
                    Id = "epic_games",
                    Text = $"Epic ({CountGamesByLibrarySource("Epic")})",
                    IsSelected = false,
                    Type = BumperButton.ButtonType.Button
                },
                new BumperButton
                {
                    Id = "other_games",
                    Text = $"{other} ({CountGamesByLibrarySource("Manual")})",
                    IsSelected = false,
                    Type = BumperButton.ButtonType.Button
                },
            };

            GameLibraryOrchestrator.Instance.LibraryChanged += OnLibraryChanged;
            GameLibraryOrchestrator.Instance.GameEnriched += OnGameEnriched;
            StoreAccountSyncService.StatusChanged += OnStoreStatusChanged;
            if (group != null) ApplyGroupSelection(group);
        }

        /// <summary>
        /// Filters the games to <paramref name="group"/>: a manual group by its members, any other
        /// by its rule. A rule scoped to a store (or to all games) also brings that store's owned,
        /// not installed titles into the grid.
        /// </summary>
        public void ApplyGroupSelection(Group group)
        {
            _group = group;
            if (group == null)
            {
                _groupPredicate = null;
                _ownedScope = false;
                _ownedProvider = null;
            }
            else
            {
                if (group.Type == "manual")
                {
                    var members = new HashSet<int>(DatabaseHelper.GetGameWhIdsInGroup(group.Id));
                    _groupPredicate = g => members.Contains(g.whId);
                }
                else
                {
                    _groupPredicate = GroupRuleEvaluator.BuildPredicate(group.Rule);
                }
                _ownedScope = GroupRuleEvaluator.TryGetOwnedScope(group.Rule, out _ownedProvider);
            }

            FilteredGames.Refresh();
            FilteredViewInvalidated?.Invoke();
        }

        /// <summary>
        /// The grid's order for <paramref name="games"/>: the installed games and, when the group
        /// lists owned titles, the owned ones not installed, merged by title (LibraryMerge).
        /// </summary>
        public List<object> ArrangeForGrid(List<Game> games)
        {
            var installed = games.Select(g => StoreKeyRule.TryGetKey(g.LibrarySource, g.PackageFamilyId, g.gameId, out var p, out var key)
                    ? new MergeInstalled(g, g.DisplayTitle, p, key, false)
                    : new MergeInstalled(g, g.DisplayTitle, null, null, false))
                .ToList();

            var owned = new List<MergeOwned>();
            if (_ownedScope)
            {
                var providers = _ownedProvider.HasValue ? new[] { _ownedProvider.Value } : Enum.GetValues<StoreProvider>();
                foreach (var provider in providers)
                    foreach (var o in DatabaseHelper.GetOwnedGames(provider))
                        owned.Add(new MergeOwned(new OwnedLibraryEntry(o), string.IsNullOrWhiteSpace(o.Title) ? o.ProviderGameId : o.Title,
                            o.Provider, o.ProviderGameId, o.InstalledGameId));
            }

            return LibraryMerge.Build(installed, owned, _ownedProvider, LibrarySort.AZ, TitleComparer, out _);
        }

        /// <summary>
        /// <paramref name="games"/> arranged as the grid does, followed by the Game Pass catalog
        /// titles that are not installed (leaving soon first, then by title).
        /// </summary>
        public List<object> ArrangeGamePassForGrid(IEnumerable<Game> games)
        {
            var items = ArrangeForGrid(games.ToList());
            var installedStoreIds = new HashSet<string>(AllGamesList.Where(g => !string.IsNullOrEmpty(g.StoreId)).Select(g => g.StoreId),
                StringComparer.OrdinalIgnoreCase);
            foreach (var entry in GamePassLibrary.Order(GamePassCatalogService.Entries, TitleComparer))
            {
                if (!string.IsNullOrEmpty(entry.StoreId) && installedStoreIds.Contains(entry.StoreId)) continue;
                items.Add(new OwnedLibraryEntry(GamePassLibrary.AsOwned(entry)) { MarkKey = GamePassLibrary.MarkKeyFor(entry) });
            }
            return items;
        }

        /// <summary>A library scan finished: the games are read again and the view refreshed.</summary>
        private void OnLibraryChanged()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(OnLibraryChanged);
                return;
            }

            var games = DatabaseHelper.GetAllGames();
            AllGamesList.Clear();
            foreach (var game in games) AllGamesList.Add(game);
            FilteredViewInvalidated?.Invoke();
        }

        /// <summary>
        /// A game got its server metadata: its row is read again in place, so an open library shows
        /// the enriched title and art without waiting for the next scan.
        /// </summary>
        private void OnGameEnriched(Game enriched)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnGameEnriched(enriched));
                return;
            }

            if (string.IsNullOrEmpty(enriched?.gameId)) return;
            int i = AllGamesList.ToList().FindIndex(g => g.gameId == enriched.gameId
                && string.Equals(g.LibrarySource, enriched.LibrarySource, StringComparison.OrdinalIgnoreCase));
            var fresh = i < 0 ? null : DatabaseHelper.FindGameByStoreKey(enriched.LibrarySource, enriched.gameId);
            if (fresh == null) return;
            AllGamesList[i] = fresh;
            FilteredViewInvalidated?.Invoke();
        }

        private void OnStoreStatusChanged(StoreProvider provider, AccountStatus status) => OwnedEntriesChanged?.Invoke();

        public void Dispose()
        {
            GameLibraryOrchestrator.Instance.LibraryChanged -= OnLibraryChanged;
            GameLibraryOrchestrator.Instance.GameEnriched -= OnGameEnriched;
            StoreAccountSyncService.StatusChanged -= OnStoreStatusChanged;
        }

        public int CountGamesByLibrarySource(string librarySource)
        {
            return AllGamesList.Count(game => game.LibrarySource == librarySource);
        }

        private void SelectFirstGame()
        {
            // Every game is cleared, not only visible ones, so no hidden game stays selected. Then
            // the first game in the view's current order is marked. An empty result leaves nothing
            // selected.
            foreach (Game game in AllGamesList)
            {
                game.IsSelected = false;
            }
            if (FilteredGames.Cast<Game>().Any())
            {
                Game? firstGame = FilteredGames.Cast<Game>().FirstOrDefault();
                if (firstGame != null)
                {
                    _selectedIndex = 0;
                    firstGame.IsSelected = true;
                }
            }
        }
    }
}
