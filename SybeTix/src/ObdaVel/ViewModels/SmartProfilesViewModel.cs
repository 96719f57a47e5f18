/*
 * Backs the smart profile list for one game. It holds the game id, the current profile id and the
 * active filter, and fills AvailableProfiles from a web API call for the detected device.
 * InitializeAsync loads the "recommended" list, then subscribes to profile-applied events. Each
 * such event stores the new profile id and reloads with the current filter on the UI dispatcher.
 * UpdateCurrentFilter only stores the filter, so a LoadProfilesAsync call is needed to refresh the
 * list.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using BRITEZA.PlatformControl.Events;
using ObdaVel.Models;
using SybeTix.Devices;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Services;
using SybeTix.Util;

namespace ObdaVel.ViewModels
{
    public class SmartProfilesViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public ObservableCollection<SmartProfileItem> AvailableProfiles { get; set; }

        public string? GameName { get; set; }

        /// <summary>
        /// The localized text is used as a format string, with GameName, or an empty string, passed
        /// as its first argument.
        /// </summary>
        public string AvailableProfilesTitle
            => string.Format(LocalizationManager.GetString("applus_available_profiles")!, GameName ?? string.Empty);
        private string _tag = "SmartProfilesViewModel";
        /// <summary>
        /// Stays -1 only until the constructor assigns it; it is sent to the API with every load.
        /// </summary>
        private int _currentProfileId = -1;
        private ulong _igdbId = 0;
        private string _currentFilter = "recommended";
        private SmartProfileItem? _selectedProfile;
        public ObservableCollection<BumperButton> bumperViewButtons { get; set; }

        public SmartProfileItem? SelectedProfile
        {
            get => _selectedProfile;
            set
            {
                // Compares references, so assigning the same item again raises no change
                // notification.
                if (!ReferenceEquals(_selectedProfile, value))
                {
                    _selectedProfile = value;
                    OnPropertyChanged(nameof(SelectedProfile));
                }
            }
        }

        public SmartProfilesViewModel(ulong igdbId,int profileId, string gameName) {
            AvailableProfiles = new ObservableCollection<SmartProfileItem>();
            _currentProfileId = profileId;
            _igdbId = igdbId;
            GameName = gameName;
            var recommendedTab = LocalizationManager.GetString("recommended_filter");
            var inCommunityTab = LocalizationManager.GetString("community_filter");
            // The button Ids equal the filter strings, and "recommended" starts selected, matching
            // the filter InitializeAsync loads first.
            bumperViewButtons = new ObservableCollection<BumperButton>{
                new BumperButton{
                   Id = "recommended",
                   Text = recommendedTab ?? "",
                   IsSelected = true,
                   Type = BumperButton.ButtonType.Button
                },
                         new BumperButton{
                   Id = "community",
                   Text = inCommunityTab ?? "",
                   IsSelected = false,
                   Type = BumperButton.ButtonType.Button
                }
            };
        }
        public async Task InitializeAsync()
        {
            Logger.Instance.Log($"[{_tag}] - InitializeAsync init");
            _currentFilter = "recommended";
            await LoadProfilesAsync(_currentFilter);
                // Removing the handler first keeps repeated InitializeAsync calls from subscribing
                // it twice.
                AppEvents.OnSmartProfileApplied-=AppEvents_OnSmartProfileApplied;
                AppEvents.OnSmartProfileApplied+=AppEvents_OnSmartProfileApplied;
        }

        /// <summary>
        /// This is async void as an event handler, so the event raiser never observes this work or
        /// its exceptions.
        /// </summary>
        private async void AppEvents_OnSmartProfileApplied(int newId)
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                UpdateCurrentProfileId(newId);
                await LoadProfilesAsync(_currentFilter);
            });
            return;

        }

        public async Task LoadProfilesAsync(string filter)
        {
            // _igdbId is cast to int for the call. A null result leaves the current list
            // untouched; otherwise the list is cleared and refilled one item at a time.
            var profiles = await SybeTixWebAPI.GetSmartProfilesByIGDBDeviceAndCurrent((int)_igdbId,DeviceManager.Instance.GetDetectedDevice(),_currentProfileId,filter);
            if (profiles != null)
            {
                AvailableProfiles.Clear();
                foreach (var profile in profiles)
                {
                    AvailableProfiles.Add(profile);
                }
            }
        }
        public void UpdateCurrentProfileId(int _newId)
        {
            // Only stores the id; the list reflects it after the next LoadProfilesAsync.
            _currentProfileId = _newId;
        }
        public void UpdateCurrentFilter(string newFilter)
        {
            _currentFilter = newFilter;
        }
    }
}
