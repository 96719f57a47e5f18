using System;
using System.ComponentModel;
using System.IO;
using BRITEZA.PlatformControl.Interface;
using SybeTix.Interface;
using SybeTix.Util;
using SybeTix.ZDCard;

namespace SybeTix.Models
{
    /// <summary>
    /// Library entry; only the selection, hover and playtime members notify the UI.
    /// </summary>
    public class Game : INotifyPropertyChanged, ILibraryItem
    {
        private bool _isSelected;

        public int dbId { get; set; }
        public int whId { get; set; }
        public bool libraryAdd { get; set; }
        public string gameId { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// The user's own name for the game; null keeps the store title.
        /// </summary>
        public string CustomTitle { get; set; }
        /// <summary>
        /// What the library shows: the custom title when set, else the store title.
        /// </summary>
        public string DisplayTitle => string.IsNullOrEmpty(CustomTitle) ? Title : CustomTitle;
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
        /// <summary>
        /// GPU power the applied smart profile asked for; null when none was given.
        /// </summary>
        public int? AutoPilot_Plus_PowerGPU { get; set; }
        public bool dynamicLighting { get; set; }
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
        /// <summary>
        /// User-picked artwork, stored relative to the user-data folder; null keeps the store art.
        /// </summary>
        public string CustomGridPath { get; set; }
        public string CustomHeroPath { get; set; }
        /// <summary>
        /// The grid art the library shows: the custom grid when set, else the store grid.
        /// </summary>
        public string DisplayGridPath => string.IsNullOrEmpty(CustomGridPath)
            ? GridImagePath
            : AppPaths.ResolveImagePath(CustomGridPath);
        /// <summary>
        /// The hero art the library shows: the custom hero when set, else the store hero.
        /// </summary>
        public string DisplayHeroPath => string.IsNullOrEmpty(CustomHeroPath)
            ? HeroImagePath
            : AppPaths.ResolveImagePath(CustomHeroPath);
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

        public bool IsHidden { get; set; }
        /// <summary>
        /// A placeholder tile shown while the library loads; never a stored row.
        /// </summary>
        public bool IsSkeleton { get; set; }
        /// <summary>
        /// A title a store is still installing, not yet a scanned row.
        /// </summary>
        public virtual bool IsProvisional => false;
        /// <summary>
        /// Microsoft Store product id, Xbox only.
        /// </summary>
        public string StoreId { get; set; }
        /// <summary>
        /// Unix seconds of the last server metadata sync; null when never synced.
        /// </summary>
        public long? MetadataSyncedAt { get; set; }
        public DateTime? InstalledAt { get; set; }
        /// <summary>
        /// Who installed the copy ("ObdaVel" for installs made here); null for the store's own.
        /// </summary>
        public string InstalledBy { get; set; }
        /// <summary>
        /// Unix seconds when the row was first stored.
        /// </summary>
        public long? DateAdded { get; set; }
        /// <summary>
        /// For a title inside a multi-title container: the container row's dbId.
        /// </summary>
        public int? ParentGameId { get; set; }
        public bool IsContainerChild { get; set; }
        public string ContainerTitleKey { get; set; }
        /// <summary>
        /// The ZD card the game is installed on; null for internal storage.
        /// </summary>
        public string CardId { get; set; }
        /// <summary>
        /// True for internal-storage games and for games whose card is inserted.
        /// </summary>
        public bool IsSDCardAvailable => string.IsNullOrEmpty(CardId) || SDCardState.InsertedCardIds.Contains(CardId);
        /// <summary>
        /// Set for Xbox games on a card written by another device.
        /// </summary>
        public bool IsSDOnForeignDevice { get; set; }

        /// <summary>
        /// Last play, else the install time; whichever is later.
        /// </summary>
        public DateTime? LastActivity
        {
            get
            {
                DateTime? played = LastPlayed == DateTime.MinValue ? null : LastPlayed;
                if (played == null) return InstalledAt;
                if (InstalledAt == null) return played;
                return played > InstalledAt ? played : InstalledAt;
            }
        }

        DateTime? ILibraryItem.DateAdded => DateAdded.HasValue
            ? DateTimeOffset.FromUnixTimeSeconds(DateAdded.Value).LocalDateTime
            : null;
    }
}
