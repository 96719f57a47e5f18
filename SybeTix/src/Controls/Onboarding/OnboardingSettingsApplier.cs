/*
 * Applies the tutorial choices when it is closed after its last page: the intro video setting, the
 * completed flag in the database, console mode and hardware control. Apply runs the first three in
 * order on the calling thread and starts hardware control on a thread-pool task, so it returns
 * before that step finishes. The intro, completed-flag and console steps each catch and log their
 * own exceptions, so a failure in one does not stop the next. Console mode writes Windows gaming
 * registry values when the GamingConfiguration key exists, and otherwise runs a startup batch file
 * elevated.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using BRITEZA.PlatformControl.Performance;
using BRITEZA.PlatformControl.Settings;
using BRITEZA.PlatformControl.Settings.Profiles;
using SybeTix.Data;
using SybeTix.Devices;
using SybeTix.Settings;
using SybeTix.Util;

namespace SybeTix.Controls.Onboarding
{
    // Aplica los toggles del tutorial al cerrarlo tras la última página.
    //
    // Toggles:
    //  - ConsoleMode: Xbox mode de Windows (HKCU\...\GamingConfiguration) con fallback a AddAppStartup.bat.
    //  - PlayIntroVideo: settings.PlayIntroVideo.
    //  - HardwareControl: TDP en AutoPilot + supresión HID (DeviceManager.StopDeviceServices con ReadHidReports).
    public static class OnboardingSettingsApplier
    {
        public const bool DryRun = false;

        private const string LogTag = "OnboardingApply";

        /// <summary>
        /// Registry.SetValue takes the hive inside the key name, hence the full form; the sub-key
        /// form is used with Registry.CurrentUser.OpenSubKey.
        /// </summary>
        private const string GamingConfigFullKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\GamingConfiguration";
        internal const string GamingConfigSubKey = @"Software\Microsoft\Windows\CurrentVersion\GamingConfiguration";
        internal const string GamingHomeAppValueName = "GamingHomeApp";
        private const string StartupToGamingHomeValueName = "StartupToGamingHome";
        internal const string GamingHomeAppAumid = "ObdaVelFSE_ft3d80yj17w5g!App";

        public static void Apply(bool consoleMode, bool playIntro, bool hardwareControl)
        {
            Logger.Instance.Log($"[{LogTag}] === Cierre onboarding (DryRun={DryRun}) " +
                                $"ConsoleMode={consoleMode} PlayIntroVideo={playIntro} HardwareControl={hardwareControl} ===");

            // The completed flag is written whatever the outcome of the intro save, and before
            // console mode is attempted.
            ApplyPlayIntro(playIntro);
            ApplyOnboardingCompleted();
            ApplyConsoleMode(consoleMode);

            // Not awaited, so the host's teardown goes on while the TDP and device changes run in
            // the background.
            Task.Run(() => ApplyHardwareControl(hardwareControl));
        }

        private static void ApplyPlayIntro(bool playIntro)
        {
            try
            {
                SettingsManager.Settings.PlayIntroVideo = playIntro;
                SettingsManager.Save();
                Logger.Instance.Log($"[{LogTag}] PlayIntroVideo={playIntro} persistido OK");
            }
            catch (Exception ex) { Logger.Instance.LogError("[OnboardingApply] PlayIntroVideo falló: " + ex.Message); }
        }

        private static void ApplyOnboardingCompleted()
        {
            try
            {
                // OnboardingCompleted vive en la tabla AppSettings de la base de datos, no en IAppSettings.
                DatabaseHelper.SetAppSettingInt("OnboardingCompleted", 1);
                Logger.Instance.Log($"[{LogTag}] OnboardingCompleted=1 persistido OK");
            }
            catch (Exception ex) { Logger.Instance.LogError("[OnboardingApply] OnboardingCompleted falló: " + ex.Message); }
        }

        private static void ApplyHardwareControl(bool hardwareControl)
        {
            if (!hardwareControl)
            {
                Logger.Instance.Log($"[{LogTag}] HardwareControl OFF -> no se toca nada (estado seguro)");
                // Devuelve el TDP al modo equilibrado sin control.
                ProfileRuntime.Mutate(
                    delegate(IAppSettings g)
                    {
                        g.ControlTDP = false;
                        g.TDPMode = "balanced";
                    },
                    _ => { });
                // The same save-then-apply order as the enabled path.
                SettingsManager.Save();
                PerformanceManager.SetTDPByProfile();
                return;
            }
            try
            {
                // CanSuppress is read again at apply time rather than taken from the host.
                bool canSuppress = DeviceManager.Instance.CanSuppress;
                string detected = DeviceManager.Instance.GetDetectedDevice();

                // 1) TDP por perfil en AutoPilot.
                ProfileRuntime.Mutate(
                    delegate(IAppSettings g)
                    {
                        g.ControlTDP = true;
                        g.TDPMode = "autopilot";
                    },
                    _ => { });
                SettingsManager.Save();

                // 2) Supresión HID vía DeviceManager.
                if (canSuppress)
                    DeviceManager.Instance.StopDeviceServices(DeviceManager.Instance.ReadHidReports);

                // TDP is applied after the optional suppression step.
                PerformanceManager.SetTDPByProfile();

                Logger.Instance.Log($"[{LogTag}] HardwareControl aplicado OK " +
                                    $"(ControlTDP=true, supresión={canSuppress}, TDP por perfil / AutoPilot)");
            }
            catch (Exception ex) { Logger.Instance.LogError("[OnboardingApply] HardwareControl falló: " + ex.Message); }
        }

        // Xbox mode si el sistema expone GamingConfiguration; si no, AddAppStartup.bat.
        private static void ApplyConsoleMode(bool consoleMode)
        {
            try
            {
                if (IsXboxModeAvailable())
                {
                    ApplyXboxMode(consoleMode);
                }
                else
                {
                    ApplyAutostartFallback(consoleMode);
                }
            }
            catch (Exception ex) { Logger.Instance.LogError("[OnboardingApply] ConsoleMode falló: " + ex.Message); }
        }

        // ON: GamingHomeApp apunta al AUMID propio y StartupToGamingHome=1. OFF: GamingHomeApp vacío y el flag a 0.
        private static void ApplyXboxMode(bool enable)
        {
            // Example: enable true writes the AUMID string and 1; false writes an empty string and
            // 0. Registry.SetValue creates the key if it does not exist.
            string appValue = enable ? GamingHomeAppAumid : "";
            int startupFlag = enable ? 1 : 0;
            string action = enable ? "activar" : "desactivar";

            Registry.SetValue(GamingConfigFullKey, GamingHomeAppValueName, appValue, RegistryValueKind.String);
            Registry.SetValue(GamingConfigFullKey, StartupToGamingHomeValueName, startupFlag, RegistryValueKind.DWord);
            Logger.Instance.Log($"[{LogTag}] Xbox mode {action}: GamingHomeApp=\"{appValue}\", " +
                                $"StartupToGamingHome={startupFlag} escritos OK — efecto al próximo arranque");
        }

        // Sin Xbox mode: sólo al activar se programa el autostart; al desactivar no se toca nada.
        private static void ApplyAutostartFallback(bool enable)
        {
            if (!enable)
            {
                Logger.Instance.Log($"[{LogTag}] ConsoleMode OFF sin Xbox mode -> autostart sin cambios");
                return;
            }
            string batPath = Path.Combine(AppContext.BaseDirectory, "start", "AddAppStartup.bat");
            // With runas, Windows shows an elevation prompt. If the user declines, Process.Start
            // throws, the success log is skipped and ApplyConsoleMode logs the error.
            RunBatAsAdmin(batPath);
            Logger.Instance.Log($"[{LogTag}] autostart habilitado OK (AddAppStartup.bat) — efecto al próximo arranque");
        }

        // Heurística: se considera disponible si existe la clave GamingConfiguration en HKCU.
        private static bool IsXboxModeAvailable()
        {
            try
            {
                // OpenSubKey returns null when the key is absent. An exception counts as
                // unavailable, which leads to the batch fallback.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(GamingConfigSubKey))
                {
                    bool available = k != null;
                    Logger.Instance.Log($"[{LogTag}] Xbox mode disponible: {available} (heurística: existe HKCU\\...\\GamingConfiguration)");
                    return available;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[OnboardingApply] detección Xbox mode falló: " + ex.Message);
                return false;
            }
        }

        private static bool IsHkcuBranchAccessible()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion", false))
                    return k != null;
            }
            catch { return false; }
        }

        // Lanza el .bat con `runas` para forzar la elevación.
        private static void RunBatAsAdmin(string batPath)
        {
            // UseShellExecute must be true for the runas Verb to take effect.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });
        }
    }
}
