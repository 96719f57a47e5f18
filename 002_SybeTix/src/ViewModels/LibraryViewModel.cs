using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Services;

namespace SybeTix.ViewModels
{
    /// <summary>
    /// Exposes one filtered view over every game from the database, plus the store pill buttons
    /// whose counts are taken once at construction.
    /// </summary>
    public class LibraryViewModel : INotifyPropertyChanged
    {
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
                if (SelectedLibrarySource == "All")
                    return true;

                return string.IsNullOrEmpty(SelectedLibrarySource) || game.LibrarySource == SelectedLibrarySource;
            }
            return false;
        }

        public LibraryViewModel()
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
