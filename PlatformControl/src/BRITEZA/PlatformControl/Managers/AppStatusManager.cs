/*
 * Keeps process-wide app state in static properties with defaults, and exposes static events for
 * device sleep, wake, app close and update availability. The Update methods only assign the
 * matching property. DeviceSleep, DeviceAwake and DeviceClose raise their event and change no
 * state. Nothing is locked, so concurrent writers simply overwrite one another.
 */
namespace BRITEZA.PlatformControl.Managers
{ 
    public static  class AppStatusManager
    {
        public enum GameState
        {
            NoActiveGame,
            StartGame,
            Running,
        }

        public static GameState AppStatus { get; set; } = GameState.NoActiveGame;
        public static string DeviceMode { get; set; } = "game";
        public static int GameId { get; set; } = 0;
        public static bool WHOverlay { get; set; } = false;
        public static string AppVer = "v0.0.0.01 AP";
        public static string UWPAppId = "ObdaVelBar_sj55jc4kn4xgw";
        /// <summary>
        /// Where the library keeps its files (e.g. the autopilotplus configs): %LOCALAPPDATA%\ObdaVel.
        /// </summary>
        public static string AppBaseSavePath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaVel");

        private static bool _appUpdateAvailable = false;

        public static event Action<bool>? OnDeviceSleep;
        public static event Action<bool>? OnDeviceAwake;
        public static event Action<bool>? OnAppClose;
        public static event Action<bool>? OnUpdateAvailableChanged;
        /// <summary>
        /// Every assignment raises OnUpdateAvailableChanged with the new value, even when it equals
        /// the old one, so setting false twice notifies subscribers twice.
        /// </summary>
        public static bool AppUpdateAvailable
        {
            get => _appUpdateAvailable;
            set
            {
                _appUpdateAvailable = value;
                OnUpdateAvailableChanged?.Invoke(value);    // <-- raise inside the property
            }
        }

        // Methods that update the properties
        public static void UpdateStatusMode(GameState status)
        {
            AppStatus = status;
        }

        public static void UpdateDeviceMode(string mode)
        {
            DeviceMode = mode;
        }

        public static void UpdateGameId(int gameId)
        {
            GameId = gameId;
        }

        public static void UpdateAvailable(bool _updateAvailable)
        {
            AppUpdateAvailable = _updateAvailable;
        }

        /// <summary>
        /// Each device event is raised with true as its argument; with no subscribers the
        /// null-conditional call does nothing.
        /// </summary>
        public static void DeviceSleep()
        {
            OnDeviceSleep?.Invoke(true);
        }
        public static void DeviceAwake()
        {
            OnDeviceAwake?.Invoke(true);
        }
        public static void DeviceClose()
        {
            OnAppClose?.Invoke(true);
        }
       
    }
}
