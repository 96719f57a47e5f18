using System.Windows;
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

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            InitializeLogger();
            Logger.Instance.Log($"[App] Startup v{AppVersion}");

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        /// <summary>
        /// Hands PlatformControl our logger, so its lines go to the same log as the app's.
        /// </summary>
        public static void InitializeLogger()
        {
            BRITEZA.PlatformControl.Logging.PlatformLog.SetLogger(Logger.Instance);
        }
    }
}
