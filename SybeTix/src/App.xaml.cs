using System.Windows;
using BRITEZA.PlatformControl.Auth;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Hardware.GPU;
using BRITEZA.PlatformControl.Performance;
using BRITEZA.PlatformControl.Settings;
using BRITEZA.PlatformControl.Settings.Profiles;
using SybeTix.Controls.Onboarding;
using SybeTix.Data;
using SybeTix.Devices;
using SybeTix.Input;
using SybeTix.Localization;
using SybeTix.Navigation;
using SybeTix.Processes;
using SybeTix.Services;
using SybeTix.Settings;
using SybeTix.Theming;
using SybeTix.Util;
using SybeTix.Util.Power;
using SybeTix.ZDCard;

namespace SybeTix
{
    /// <summary>
    /// The WPF application Program.Main runs. It holds the app-wide state other parts read
    /// (version, session, drive watcher, status) and, on startup, sets the services going and opens
    /// MainWindow.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>major.minor.patch of this build.</summary>
        public static string AppVersion { get; } = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>
        /// Set to "resume" when the machine wakes from sleep; InputManager reads and clears it.
        /// </summary>
        public static string AppStatus { get; set; } = "";

        /// <summary>The ObdaVel sign-in session; Auth is the same object, named for its sign-in calls.</summary>
        public static SessionManager Session { get; private set; }
        public static SessionManager Auth => Session;

        /// <summary>Watches removable drives for ZD cards; null until startup creates it.</summary>
        public static SDDriveWatcher DriveWatcher { get; private set; }

        private PipeServer _pipeServer;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            InitializeLogger();
            Logger.Instance.Log($"[App] Startup v{AppVersion}");
            // Data an older portable install kept beside the exe is copied to %LOCALAPPDATA%\ObdaVel
            // before anything opens the database.
            AppDataMigrator.MigrateLegacyDataIfNeeded();

            // Settings first: the language, and everything PlatformControl reads, come from them.
            ConfigureSettingsJson();
            SettingsManager.Load();
            try { LocalizationManager.SetCulture(SettingsManager.Settings.Language); }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[App] language '{SettingsManager.Settings.Language}' unknown, following Windows: {ex.Message}");
                LocalizationManager.SetCulture("windows");
            }
            // The saved theme's palette and icons, before the first window reads them.
            ThemeManager.ApplyTheme(SettingsManager.Settings.Theme);

            Session = new SessionManager();
            // The Steam sign-in page opens inside the app (SteamLoginFlow's overlay), not in the browser.
            Session.ShowSignInPage = SteamLoginFlow.ShowPage;

            // The device first: it hands itself to PlatformControl, whose managers read it.
            var device = DeviceManager.Instance;
            device.StartDetection();

            // Sleep and wake: the Sleeping Games chain, and "resume" for InputManager.
            SystemPowerNotifications.ResumeConfirmed += () => AppStatus = "resume";
            SystemPowerNotifications.Start();

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
            if (SettingsManager.Settings.PlayIntroVideo)
                window.PlayBootVideo(SettingsManager.Settings.BootVideo);
            InputManager.Instance.StartListening(window);
            // The accent: the last game's colour, a picked one, or the theme's.
            DynamicAccentManager.Initialize();

            // OEM software off (with its watchdog) while Platform Control holds the TDP; the
            // device's own buttons are read either way.
            if (device.CanSuppress && ProfileRuntime.Global.ControlTDP)
                device.StopDeviceServices(device.ReadHidReports);
            else
                device.ReadHidReports();

            DriveWatcher = new SDDriveWatcher();
            StartLibrary(DriveWatcher);
            StartDownloads();
            // A Steam install whose folder has settled re-enumerates the library.
            SteamUpdateWatcher.Instance.LibraryRefreshRequested +=
                () => _ = GameLibraryOrchestrator.Instance.RefreshAfterRunningScanAsync("steam install settled");
            StartXbox();
            DriveWatcher.Start();

            // Local pipe for companion tools (obdavel_pipe).
            _pipeServer = new PipeServer();
            _pipeServer.Start();

            _ = Task.Run(StartPlatformControlAsync);
            _ = PawnIOTdpNotice.CheckAtStartupAsync();
            EpicCloudSaveUploads.Register();
            ObdaVel.Notifications.CloudSaveExitToasts.Start();
            // What starts and ends with a game: session row, Lossless, smart profile, TDP, AutoPilot.
            StartGames();
            StartStores();
            // Epic saves a closed launcher left behind are uploaded (the providers are registered now).
            _ = Task.Run(() => EpicCloudSaveUploads.CheckAtStartupAsync(CancellationToken.None));
            // The announcement cards (update, what's new, remote, session) start gathering now.
            _ = Services.Announcements.AnnouncementService.Instance;
            _ = UpdateCheckService.CheckForUpdatesAsync();
            // Events an earlier run could not send go out now; each one sent leaves the queue.
            _ = Task.Run(() => PendingEvents.SendQueuedAsync(q =>
                SybeTixWebAPI.SendEventAsync(q.EventName, q.ObjectId, q.ErrorCode, q.ErrorDetail, q.AppVersion)));
            _ = Task.Run(() =>
            {
                SleepOptimizer.Instance.RecoverOrphanedMutes();
                SleepOptimizer.Instance.EnsureCriticalBatteryHibernate();
            });

            // The database opens here (its schema is made on the first open); no
            // OnboardingCompleted row means the first run.
            if (DatabaseHelper.GetAppSettingInt("OnboardingCompleted", 0) == 0)
            {
                var onboarding = new OnboardingHost { Navegador = window };
                window.ShowOverlay(onboarding);
                NavigationManager.Instance.PushOverlay(onboarding);
            }
        }

        /// <summary>
        /// PlatformControl's GPU, TDP and AutoPilot managers; PerformanceManager.Ready releases
        /// the parts that wait on the TDP (Acer power limits, PawnIO notice).
        /// </summary>
        private static async Task StartPlatformControlAsync()
        {
            try
            {
                await GPUManager.InitializeAsync();
                await GPUManager.StartAsync();
                await PerformanceManager.InitializeAsync();
                await PerformanceManager.StartAsync();
                await AutoPilotManager.InitializeAsync();
                await AutoPilotManager.StartAsync();
                if (ProfileRuntime.Global.ControlTDP) PerformanceManager.SetTDPByProfile();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[App] PlatformControl start: {ex.Message}");
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _pipeServer?.Stop();
            StopGames();
            StopStores();
            // Background work (library scan, store syncs) is cancelled.
            BRITEZA.PlatformControl.Managers.AppStatusManager.DeviceClose();
            Services.StoreAccounts.StoreAccountSyncService.NotifyShutdown();
            InputManager.Instance.Close();
            SystemPowerNotifications.Stop();
            DriveWatcher?.Dispose();
            DeviceManager.Instance.StartDeviceService();
            DeviceManager.Instance.StopDetection();
            Logger.Instance.Log("[App] Exit");
            Logger.Instance.Shutdown();
            base.OnExit(e);
        }

        /// <summary>
        /// Hands PlatformControl our logger, so its lines go to the same log as the app's.
        /// </summary>
        public static void InitializeLogger()
        {
            BRITEZA.PlatformControl.Logging.PlatformLog.SetLogger(Logger.Instance);
        }

        /// <summary>
        /// Makes settings.json (SettingsManager) the settings PlatformControl reads through
        /// ZDAppSettings (ProfileRuntime.Global), and SettingsManager's load, set and save the ones
        /// ZDAppSettings runs (ProfileRuntime.Mutate saves through them). Runs before SettingsManager.Load.
        /// </summary>
        public static void ConfigureSettingsJson()
        {
            ZDAppSettings.SetProvider(() => SettingsManager.Settings as IAppSettings);
            ZDAppSettings.SetActions(SettingsManager.Load, s => SettingsManager.Settings = (AppSettings)s, SettingsManager.Save);
        }
    }
}
