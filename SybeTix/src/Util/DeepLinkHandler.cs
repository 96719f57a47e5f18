/*
 * Parses a deep-link URL and, for host "profile" with path "apply" plus "id" and "store" query
 * values, applies a Smart Profile in the background. The apply step shows a loading overlay and
 * fetches the profile from the web API. It then finds the local game by WhId, checks that the game
 * has been launched, and writes the profile's steps either to a registry path or to the game's
 * config file after backing it up. Each failed check sends an event, shows a toast and returns. A
 * successful apply stores the profile id locally, raises an update notification and reports usage.
 * The overlay is hidden in a finally block.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using ObdaVel.Notifications;
using SybeTix.Controls;
using SybeTix.Data;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services;
using BRITEZA.PlatformControl;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Models;

namespace SybeTix.Util
{
    public static class DeepLinkHandler
    {
        public static void Handle(string url)
        {
            try
            {
                // A malformed url makes the Uri constructor throw, and the outer catch logs it.
                // The host is lowercased, so "Profile" also matches.
                var uri = new Uri(url);
                var query = HttpUtility.ParseQueryString(uri.Query);

                switch (uri.Host.ToLowerInvariant())
                {
                    case "profile":
                        {
                            // For a host of profile with path "/apply", the trimmed path splits
                            // into ["apply"]. An empty path yields [""], so action becomes "" and
                            // nothing happens.
                            var segments = uri.AbsolutePath.Trim('/').Split('/');
                            var action = segments.Length > 0 ? segments[0] : "";

                            if (action == "apply")
                            {
                                var profileId = query["id"];
                                var store = query["store"];
                                // If either query value is missing or empty, the link is ignored
                                // without a log line.
                                if (!string.IsNullOrEmpty(profileId) && !string.IsNullOrEmpty(store))
                                    _ = HandleProfileApply(profileId, store).ContinueWith(t =>
                                    {
                                        // Handle does not await the apply. Faults are only
                                        // observed here and logged, including any exception thrown
                                        // before the apply method's own try block.
                                        if (t.IsFaulted)
                                            Logger.Instance.LogError("[DeepLink] HandleProfileApply faulted: " + t.Exception?.GetBaseException().Message);
                                    });
                            }
                            break;
                        }

                    default:
                        Logger.Instance.Log($"[DeepLink] Unknown action: {uri.Host}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[DeepLink] Handle error: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the whole apply sequence. UI work is marshalled through the dispatcher because
        /// continuations after an await may resume off the UI thread.
        /// </summary>
        private static async Task HandleProfileApply(string profileId, string store)
        {
            Logger.Instance.Log($"[DeepLink] profile/apply → id={profileId}, store={store}");

            // Show loading overlay
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The overlay is shown on the window and also pushed onto the navigation stack. It
                // is removed only by HideOverlay in the finally block.
                var overlay = new LoadingOverlay(LocalizationManager.GetString("deeplink_applying_profile"));
                MainWindow.Instance.ShowOverlay(overlay, false);
                NavigationManager.Instance.PushOverlay(overlay);
            });

            // Smart Profile apply start event
            await SybeTixWebAPI.SendEventAsync($"zd:ap+:dl:{profileId}-{store}", 0, null, null, null);

            // Every exit from this point on, whether an early return or an exception, passes
            // through finally, which hides the overlay.
            try
            {

                // 1. Fetch config from Web API
                var accessGrant = await SybeTixWebAPI.GetSmartProfileConfig(profileId, store);
                // A null response is treated as profile not found: an event and a toast are sent,
                // then the method returns.
                if (accessGrant == null)
                {
                    Logger.Instance.Log($"[DeepLink] Smart Profile not found: id={profileId}");
                    await SybeTixWebAPI.SendEventAsync($"zd:ap+:dl:p_not_found:{profileId}", 0, "PROFILE_NOT_FOUND", $"[DeepLink] Smart Profile not found: id={profileId}", null);
                    ToastManager.Show(LocalizationManager.GetString("applus_toast_notfound_title"), LocalizationManager.GetString("applus_toast_notfound_body"), null, 3500);
                    return;
                }

                // 2. Resolve game by WhId
                var game = DatabaseHelper.GetGameByWhId(accessGrant.WhId);
                // The game must exist in the local database under the profile's WhId. Otherwise
                // the user is told the game is not installed.
                if (game == null)
                {
                    Logger.Instance.Log($"[DeepLink] Game not found in local DB for WHId={accessGrant.WhId}");
                    await SybeTixWebAPI.SendEventAsync($"zd:ap+:dl:g_not_found:{profileId}:{accessGrant.id}", accessGrant.WhId, "GAME_NOT_FOUND", $"[DeepLink] Game not found in local DB for WHId={accessGrant.WhId}", null);
                    ToastManager.Show(LocalizationManager.GetString("deeplink_game_not_installed_title"), LocalizationManager.GetString("deeplink_game_not_installed_body"), null, 3500);
                    return;
                }

                // Stays 0 for non-Steam games. For Steam games gameId is parsed as a number, and a
                // non-numeric id throws a FormatException that ends in the error toast.
                long steamLaunchId = 0;
                if (game.LibrarySource == "Steam")
                {
                    steamLaunchId = long.Parse(game.gameId);
                }
                // 3. Verify game is launched before applying
                if (!AutoPilotPlusManager.CheckGameLaunched(game.DisplayConfigPath.Trim(), steamLaunchId))
                {
                    // Reached when CheckGameLaunched reports false for the trimmed config path.
                    // The user is asked to launch the game once before applying.
                    Logger.Instance.Log($"[DeepLink] Game '{game.Title}' not launched yet, cannot apply profile");
                    await SybeTixWebAPI.SendEventAsync($"zd:ap+:dl:not_launched:{profileId}:{accessGrant.id}", accessGrant.WhId, "GAME_NOT_LAUNCHED", $"[DeepLink] Game '{game.Title}' not launched yet, cannot apply profile", null);
                    ToastManager.Show(LocalizationManager.GetString("deeplink_launch_once_title"), LocalizationManager.GetString("deeplink_launch_once_body"), null, 3500);
                    return;
                }

                // 4. Determine config file path
                string? filePath = AutoPilotPlusManager.ResolveConfigFile(game.DisplayConfigPath, steamLaunchId, "apply (deep link)").Path;

                // filePath may be null. It is only used on the file branch, where
                // File.Exists(null) is false, so that case ends in the config-not-found path.
                Logger.Instance.Log($"[DeepLink] Config path: {filePath}");

                // Copies the fields from the web response into a ConfigSteps object. This object
                // is saved as conf_{id}.json before either write branch runs.
                var configSteps = new BRITEZA.PlatformControl.Models.ConfigSteps
                {
                    id = accessGrant.id,
                    igdbid = accessGrant.igdbid,
                    upscaling = accessGrant.upscaling,
                    framegen = accessGrant.framegen,
                    raytrace = accessGrant.raytrace,
                    powergpu = accessGrant.powergpu,
                    device_snapshot = accessGrant.device_snapshot,
                    title = accessGrant.title,
                    afmf_ready = accessGrant.afmf_ready,
                    rsr_ready = accessGrant.rsr_ready,
                    fsr = accessGrant.fsr,
                    file_replace = accessGrant.file_replace,
                    changes = accessGrant.changes,
                    steps = accessGrant.steps,
                    res_width = accessGrant.res_width,
                    res_height = accessGrant.res_height
                };
                bool success = false;
                AutoPilotPlusManager.SaveConfig($"conf_{accessGrant.id}.json", configSteps);
                // A config path containing "WinReg:" selects the registry branch. For example,
                // "WinReg:HKCU\Software\X" becomes the key path "HKCU\Software\X" once every
                // occurrence of the prefix is removed.
                if (game.DisplayConfigPath.Contains("WinReg:")) // Write to registry
                {
                    string regPath = game.DisplayConfigPath.Replace("WinReg:", "");

                    Logger.Instance.Log("[DeepLink] Smart Profiles, Reg key path: " + regPath);

                    Logger.Instance.Log($"[DeepLink] Smart Profiles, Applying normalized registry to: {regPath}");
                    // The igdbid is passed as a string together with the raw steps text.
                    AutoPilotPlusManager.ApplyConf_NormalizedRegistry(regPath, accessGrant.igdbid.ToString(), accessGrant.steps);

                    Logger.Instance.Log($"[DeepLink] Smart Profiles, Applied profile to: {regPath}");
                    success = true;

                }
                else // Write to file
                {
                    Logger.Instance.Log($"[DeepLink] Applying to file: {filePath}");

                    // The config file must already exist. A missing file sends an event, shows the
                    // launch-once toast and returns, leaving success false.
                    if (File.Exists(filePath))
                    {

                        // The existing file is backed up before its entire content is replaced by
                        // the steps text.
                        AutoPilotPlusManager.BackupConf_File(filePath);
                        File.WriteAllText(filePath, accessGrant.steps);
                        success = true;

                    }
                    else
                    {
                        Logger.Instance.Log($"[DeepLink] Config file not found at: {filePath}");
                        await SybeTixWebAPI.SendEventAsync($"zd:ap+:dl:not_found:{profileId}:{accessGrant.id}", accessGrant.WhId, "CONFIG_FILE_NOT_FOUND", $"[DeepLink] Config file not found at: {filePath}", null);
                        ToastManager.Show(LocalizationManager.GetString("deeplink_launch_once_title"), LocalizationManager.GetString("deeplink_launch_once_body"), null, 3500);
                        return;

                    }
                }

                // success is only set by the two write branches, so this block runs after a
                // completed write. It stores the profile id and powergpu against the game's whId.
                if (success)
                {
                    DatabaseHelper.SetAutoPilotPlusConfigId(game.whId, accessGrant.id, accessGrant.powergpu);
                    ObdaVelEvents.NotifyGameProfileUpdated(game.whId, accessGrant.id, accessGrant.powergpu);
                    await SybeTixWebAPI.SendEventAsync($"zd:ap+:dl:apply:{profileId}:{accessGrant.id}", accessGrant.WhId, null, null, null);
                    ToastManager.Show(LocalizationManager.GetString("applus_toast_found_title"), LocalizationManager.GetString("applus_toast_found_body"), null, 3500);
                    await SybeTixWebAPI.SetUsageByProfileId(accessGrant.id);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is logged with its stack trace and shown as
                // an error toast. The return still runs finally.
                Logger.Instance.LogError($"[DeepLink] HandleProfileApply error: {ex.Message} StackTrace:{ex.StackTrace}");
                ToastManager.Show(LocalizationManager.GetString("deeplink_error_title"), LocalizationManager.GetString("deeplink_error_body"), null, 3500);
                return;
            }
            finally
            {
                // Hide loading overlay
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Hiding is marshalled to the UI thread because this can run after an await on
                    // a worker thread.
                    MainWindow.Instance.HideOverlay();
                });
            }
        }
    }
}
