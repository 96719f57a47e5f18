using System;
using System.ComponentModel;
using System.IO;
using BRITEZA.PlatformControl.Interface;
using SybeTix.Util;

namespace SybeTix.Models
{
    /// <summary>
    /// Library entry; only the selection, hover and playtime members notify the UI.
    /// </summary>
    public class Game : INotifyPropertyChanged
    {
        private bool _isSelected;

        public int dbId { get; set; }
        public int whId { get; set; }
        public bool libraryAdd { get; set; }
        public string gameId { get; set; }
        public string Title { get; set; }
        public int igdbId { get; set; }
        public string Description { get; set; }
        public string Developer { get; set; }
        public string Publisher { get; set; }
        public string ReleaseDate { get; set; }
        public int PlaytimeMain { get; set; }
        public int PlaytimeExtra { get; set; }
        public int PlaytimeCompletionist { get; set; }
        public int AutoPilot_Plus_ConfigId { get; set; }
        public int AutoPilot_Plus_UserChoice { get; set; }
        public int AutoPilot_Plus { get; set; }
        /// <summary>
        /// Only the value 1 counts as enabled; any other value is off.
        /// </summary>
        public bool IsAutoPilotPlus => AutoPilot_Plus == 1;
        public string DisplayConfigPath { get; set; }
        private TimeSpan timePlayed;
        /// <summary>
        /// Also raises TimePlayedInHours because that text is derived from this value.
        /// </summary>
        public TimeSpan TimePlayed
        {
            get{ return timePlayed; }
            set {
                timePlayed = value;
                OnPropertyChanged(nameof(TimePlayed));
                OnPropertyChanged(nameof(TimePlayedInHours));
            }
        }
        /// <summary>
        /// Example: 90 minutes gives "1.5 Hours", formatted with the current culture.
        /// </summary>
        public string TimePlayedInHours => $"{TimePlayed.TotalHours:N1} Hours";

        private DateTime? lastPlayed;
        public DateTime? LastPlayed
        {
            get { return lastPlayed; }
            set
            {
                lastPlayed = value;
                OnPropertyChanged(nameof(LastPlayed));
            }
        }
        private bool isSelected;

        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        private bool _isHovered;
        public bool IsHovered
        {
            get { return _isHovered; }
            set { _isHovered = value; OnPropertyChanged(nameof(IsHovered)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _gridImagePath;
        private string _heroImagePath;

        /// <summary>
        /// Getters check the disk on every read; setters do not raise change notifications.
        /// </summary>
        public string GridImagePath
        {
            get => GetCustomImageIfExists(_gridImagePath);
            set => _gridImagePath = value;
        }

        public string HeroImagePath
        {
            get => GetCustomImageIfExists(_heroImagePath);
            set => _heroImagePath = value;
        }

        /// <summary>
        /// Prefers a sibling file with "_custom" before the extension, for example C:\art\g.png
        /// becomes C:\art\g_custom.png, when that file exists.
        /// </summary>
        private string GetCustomImageIfExists(string originalPath)
        {
            if (string.IsNullOrEmpty(originalPath)) return originalPath;

            string folder = System.IO.Path.GetDirectoryName(originalPath);
            string nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(originalPath);
            string ext = System.IO.Path.GetExtension(originalPath);

            string customPath = System.IO.Path.Combine(folder, nameWithoutExt + "_custom" + ext);

            return File.Exists(customPath) ? customPath : originalPath;
        }
        public string BlurredHeroImagePath { get; set; }
        public string AvgColor { get; set; }
        public List<string> Genre { get; set; }
        public string LogoImagePath { get; set; }
        public string LibrarySource { get; set; }
        /// <summary>
        /// Returns null for an unknown source or when the icon file is missing, so the badge can be
        /// hidden.
        /// </summary>
        public string LibraryBadgePath
        {
            get
            {
                string badge = LibrarySource switch
                {
                    "Steam" => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "steam-icon.png"),
                    "Xbox" => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "xbox-icon.png"),
                    "Epic" => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "epic-icon.png"),
                    "Manual" => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "manual-icon.png"),
                    _ => null
                };

                return File.Exists(badge) ? badge : null;
            }
        }
        public string PackageFamilyId { get; set; }
        public string PackageappId { get; set; }
        public string Path { get; set; }
        public string InstallFolder { get; set; }

    }
}
