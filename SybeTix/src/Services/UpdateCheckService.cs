using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using BRITEZA.PlatformControl.Managers;
using ObdaVel.Models;
using SybeTix.Devices;
using SybeTix.Util;

namespace SybeTix.Services
{
    public static class UpdateCheckService
    {
        // Static
        #region Private Members

        // JSON file containing update information
        // The beta feed is used on one specific device, the release feed everywhere else
        private static readonly string UpdateUrl = DeviceManager.Instance.GetDeviceUniqueId() == "40E6798401EADDE9" ? "https://ota.updates.example/version_beta.json" : "https://ota.updates.example/version.json";

        // Cached version info from last check
        private static UpdateInfo _lastUpdateInfo = null;
        #endregion

        #region Properties

        // Last checked update information
        public static UpdateInfo LastUpdateInfo => _lastUpdateInfo;
        #endregion

        #region Public Methods

        // Fetch update information from the OTA server
        public static async Task<UpdateInfo> GetUpdateInfoAsync()
        {
            try
            {
                using HttpClient client = new HttpClient();
                string json = await client.GetStringAsync(UpdateUrl);
                // Any network or JSON failure is logged and returned as null. Callers treat null
                // as "check failed".
                return JsonSerializer.Deserialize<UpdateInfo>(json);
            }
            catch (System.Exception ex)
            {
                Logger.Instance.LogError($"[UpdateCheckService] - GetUpdateInfoAsync - Error: {ex.Message}");
                return null;
            }
        }

        // Get current application version
        public static string GetAppVersion()
        {
            // Uses the file version from the assembly's version resource, not the assembly
            // version.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return fvi.FileVersion;
        }

        public static bool IsNewerVersion(string newVersion, string currentVersion)
        {
            try
            {
                // System.Version needs two to four numeric parts. For example, "1.3" beats "1.2.9"
                // because the parts are compared numerically.
                System.Version v1 = System.Version.Parse(newVersion);
                System.Version v2 = System.Version.Parse(currentVersion);
                return v1 > v2;
            }
            catch
            {
                // An unparseable version on either side reports "not newer", so a malformed feed
                // never signals an update.
                return false;
            }
        }

        // Check for updates and notify user if a new version is available
        public static async Task CheckForUpdatesAsync()
        {
            UpdateInfo info = await GetUpdateInfoAsync();
            // Cached even when null, so LastUpdateInfo reflects the most recent attempt, failed
            // ones included.
            _lastUpdateInfo = info; // Cache for update status check

            // A feed entry without a download link counts as a failed check, and AppStatusManager
            // is left untouched.
            if (info == null || string.IsNullOrEmpty(info.DownloadUrl))
            {
                Logger.Instance.LogError($"[UpdateCheckService] - Failed to check for updates.");
                return;
            }

            string currentVersion = GetAppVersion();

            // Only a strictly greater version signals an update. An equal or older feed version
            // reports "latest".
            if (IsNewerVersion(info.Version, currentVersion))
            {
                Logger.Instance.Log($"[UpdateCheckService] - New version available ({info.Version})");
                
                // Signal to StatusService that update is available
                AppStatusManager.UpdateAvailable(true);
            }
            else
            {
                Logger.Instance.Log($"[UpdateCheckService] - Already on latest version.");
                
                // Signal to StatusService that no update is available
                AppStatusManager.UpdateAvailable(false);
            }
        }

        #endregion
    }
}
