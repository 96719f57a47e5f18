using System.Windows;
using BRITEZA.PlatformControl.Settings;
using SybeTix.Localization;
using SybeTix.Settings;
using SybeTix.Util;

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

        private PipeServer _pipeServer;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            InitializeLogger();
            Logger.Instance.Log($"[App] Startup v{AppVersion}");

            // Settings first: the language, and everything PlatformControl reads, come from them.
            ConfigureSettingsJson();
            SettingsManager.Load();
            try { LocalizationManager.SetCulture(SettingsManager.Settings.Language); }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[App] language '{SettingsManager.Settings.Language}' unknown, following Windows: {ex.Message}");
                LocalizationManager.SetCulture("windows");
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Show();

            // Local pipe for companion tools (obdavel_pipe).
            _pipeServer = new PipeServer();
            _pipeServer.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _pipeServer?.Stop();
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
        /// ZDAppSettings (ProfileRuntime.Global). Runs before SettingsManager.Load.
        /// </summary>
        public static void ConfigureSettingsJson()
        {
            ZDAppSettings.SetProvider(() => SettingsManager.Settings as IAppSettings);
        }
    }
}
