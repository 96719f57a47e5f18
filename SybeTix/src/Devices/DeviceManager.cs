using Microsoft.Win32;
using BRITEZA.PlatformControl.Devices;
using BRITEZA.PlatformControl.Interface;
using SybeTix.Util;

namespace SybeTix.Devices
{
    /// <summary>
    /// The handheld this runs on: which device it is (from the firmware's system names), its stable
    /// id, its OEM buttons and the suppression of its OEM software. It is handed to the library's
    /// ZDDeviceManager facade when first used, so PlatformControl sees the same device.
    /// </summary>
    public sealed class DeviceManager : IDeviceManager
    {
        private static readonly Lazy<DeviceManager> _instance = new Lazy<DeviceManager>(() =>
        {
            var manager = new DeviceManager();
            ZDDeviceManager.SetDeviceManager(manager);
            return manager;
        });
        public static DeviceManager Instance => _instance.Value;

        private const string Generic = DeviceDetection.Generic;
        private const string MsiClaw = "MSIClaw";
        private static readonly TimeSpan RestoreWait = TimeSpan.FromSeconds(10);

        private readonly string _device;
        private readonly string _displayName;
        private readonly Lazy<string> _id = new Lazy<string>(DeviceIdentifier.GenerateSecureId);
        private readonly OemTransitionGate _oemGate = new OemTransitionGate(line => Logger.Instance.Log(line));
        private string _controller = string.Empty;
        private string _mode = "game";
        private Timer _watchdogTimer;
        private int _ticks;

        public event Action<string> DeviceConnected;
        public event Action<string> DeviceDisconnected;
        public event Action<string> ButtonPressed;
        public event Action<string> ButtonReleased;

        private DeviceManager()
        {
            string manufacturer = Bios("SystemManufacturer");
            string model = Bios("SystemProductName");
            string family = Bios("SystemFamily") + " " + Bios("SystemVersion");
            (_device, _displayName) = Detect(manufacturer, model, family);
            Logger.Instance.Log($"[DeviceManager] manufacturer='{manufacturer}' model='{model}' family='{family.Trim()}' -> {_device}");
        }

        /// <summary>
        /// The device name the rest of the app keys on: AcerAtlas8, or what DeviceDetection
        /// reads from the names (GenericPC for anything it does not know).
        /// </summary>
        internal static (string Device, string DisplayName) Detect(string manufacturer, string model, string family)
        {
            if (AcerAtlasOem.Matches(manufacturer, model)) return (AcerAtlasOem.DeviceName, "Acer Predator");
            return DeviceDetection.Detect(manufacturer, model, family);
        }

        private static string Bios(string value)
        {
            try
            {
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", value, null)?.ToString()?.Trim() ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[DeviceManager] BIOS {value}: {ex.Message}");
                return string.Empty;
            }
        }

        public bool IsRecognizedDevice => _device != Generic;

        public string DisplayName => _displayName;

        /// <summary>The OEM software of this device can be shut off while the app runs.</summary>
        public bool CanSuppress => _device == MsiClaw;

        /// <summary>The device's OEM buttons are read by this app.</summary>
        public bool CanRespondPhysicalButton => _device == AcerAtlasOem.DeviceName;

        public string GetDetectedDevice() => _device;

        public string GetDeviceUniqueId() => _id.Value;

        public string GetDetectedController() => _controller;

        public void SetDetectedController(string name) => _controller = name ?? string.Empty;

        public string GetCurrentMode() => _mode;

        public Task ChangeDeviceMode(string mode)
        {
            _mode = mode ?? _mode;
            return Task.CompletedTask;
        }

        public void StartDetection()
        {
            if (IsRecognizedDevice) DeviceConnected?.Invoke(_device);
            // The driver gate and the restore wait for PerformanceManager.Ready (up to 30 s), so
            // they run on a worker: the gate, the diagnostic block it reports, then the restore.
            if (_device == AcerAtlasOem.DeviceName) Task.Run(() =>
            {
                var (state, reason) = AcerAtlasOem.EvaluateTdpDriver(CancellationToken.None);
                Logger.Instance.Log($"{AcerAtlasOem.Tag} TDP driver gate: state={state?.ToString() ?? "not evaluated"} reason={reason ?? "none"}");
                AcerAtlasOem.LogStartupDiagnostics(null);
                AcerAtlasOem.RestoreFirmwarePowerLimitsAtStartup(true);
            });
        }

        public void StopDetection()
        {
            AcerAtlasButtons.Stop();
            if (IsRecognizedDevice) DeviceDisconnected?.Invoke(_device);
        }

        /// <summary>Starts reading the device's OEM buttons; each press is raised as ButtonPressed.</summary>
        public void ReadHidReports()
        {
            if (_device == AcerAtlasOem.DeviceName)
                AcerAtlasButtons.Start(button => ButtonPressed?.Invoke(button));
        }

        public void RestartHIDGameController()
        {
            AcerAtlasButtons.Stop();
            ReadHidReports();
        }

        // This build sends nothing to the controller firmware.
        public void SendHidControlWrite(byte[] data) { }

        public void StopDeviceServices() => StopDeviceServices(null);

        /// <summary>
        /// Shuts off the OEM software under the OEM lock, then calls <paramref name="onInputSafe"/>
        /// (unless a restore cancelled the run) and keeps the watchdog sampling.
        /// </summary>
        public void StopDeviceServices(Action onInputSafe)
        {
            if (!CanSuppress) return;
            Task.Run(() =>
            {
                MsiOemWatchdog.Reset();
                bool done = _oemGate.RunSuppression("stop device services",
                    run => run.Step("msi oem", () => MsiOemSuppressor.Apply(run.Token)),
                    onInputSafe);
                if (done) _watchdogTimer ??= new Timer(_ => { if (++_ticks % MsiOemWatchdog.IntervalTicks == 0) MsiOemWatchdog.Tick(); },
                                                       null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            });
        }

        /// <summary>
        /// Puts the OEM software back (from the snapshot), cancelling a suppression in flight. On
        /// the Atlas (the exit path) the power limits go back to the firmware, TDP writes stay
        /// blocked from then on, and PredatorSense is relaunched when it is not running.
        /// </summary>
        public void StartDeviceService()
        {
            if (_device == AcerAtlasOem.DeviceName)
            {
                AcerAtlasOem.RestoreFirmwarePowerLimitsOnExit("app exit");
                if (!AcerAtlasOem.IsPredatorSenseRunning()) AcerAtlasOem.RelaunchPredatorSense();
                return;
            }
            if (!CanSuppress && !MsiOemSuppressor.IsSuppressed) return;
            _watchdogTimer?.Dispose();
            _watchdogTimer = null;
            MsiOemWatchdog.Reset();
            _oemGate.RunRestore("start device services", () => MsiOemSuppressor.Restore(), RestoreWait);
        }
    }
}
