/*
 * Keeps a registry of graphics adapters found through Direct3D 9. It makes the one driving the
 * primary screen the current GPU, and changes that screen's refresh rate and resolution through
 * DisplayModeManager. Setup runs Initialize or InitializeAsync first: these create the monitor
 * service, subscribe to ScreenConnected, list the adapters and wrap supported ones in GpuDevice
 * objects. Start or StartAsync then starts the current GPU and raises OnInitialized. Each
 * ScreenConnected event can switch the current GPU, stopping the old one and starting the new one.
 * Most display methods read _monitorService without a null check, so an initializer must have run
 * first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Hardware.Display;
using BRITEZA.PlatformControl.Logging;
using SharpDX.Direct3D9;

namespace BRITEZA.PlatformControl.Hardware.GPU
{
    public static class GPUManager
    {
        private static string _tag = $"GPUManager";
        /// <summary>
        /// Set by both initializers. Every screen lookup below goes through its Primary screen.
        /// </summary>
        public static DisplayMonitorService _monitorService;
        /// <summary>
        /// Null until a screen is matched to a registered adapter. It is changed only in
        /// ConnectGPU.
        /// </summary>
        private static GpuDevice currentGPU;
        /// <summary>
        /// Keyed by adapter, so TryAddGPU adds each adapter at most once. Only adapters that
        /// produced a ready GpuDevice are stored.
        /// </summary>
        private static readonly ConcurrentDictionary<AdapterInformation, GpuDevice> gpuDevices = new();
        /// <summary>
        /// Every enumerated adapter, including ones that share a device identifier.
        /// </summary>
        private static readonly List<AdapterInformation> adapterList = new();
        /// <summary>
        /// IsInitialized is set by both Start variants. _initialized guards InitializeAsync and
        /// _started guards StartAsync; Stop clears all three.
        /// </summary>
        public static bool IsInitialized { get; private set; }
        private static volatile bool _initialized;
        private static volatile bool _started;
        /// <summary>
        /// Both Start variants raise this with (false, false) once startup finishes.
        /// </summary>
        public static event Action<bool, bool> OnInitialized;
        /// <summary>
        /// OnGPUConnected fires after the GPU's Start, and OnGPUDisconnected fires before its Stop.
        /// </summary>
        public static event Action<GpuDevice> OnGPUConnected;
        public static event Action<GpuDevice> OnGPUDisconnected;

        /// <summary>
        /// Lets one InitializeAsync run at a time, so concurrent callers wait and then find
        /// _initialized already set.
        /// </summary>
        private static readonly SemaphoreSlim _initGate = new(1, 1);
        /// <summary>
        /// Completes on the first successful InitializeAsync, or faults with its exception. Its
        /// continuations run asynchronously, so awaiters do not resume inside the gated block.
        /// </summary>
        private static readonly TaskCompletionSource _readyTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// StartAsync awaits this, so it cannot go on before InitializeAsync finishes. If
        /// initialization failed, the await rethrows.
        /// </summary>
        public static Task Ready => _readyTcs.Task;

        public static GpuDevice GetCurrentGPU()
        {
            return currentGPU;
        }

        public static async Task InitializeAsync(CancellationToken ct = default)
        {
            // This wait sits outside the try. If ct is cancelled while waiting, the method throws
            // without reaching the finally, so Release is never called for a gate that was not
            // taken.
            await _initGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // After a successful setup, later calls return here without redoing it.
                if (_initialized) return;

                PlatformLog.Log($"[{_tag}] - Initialize");

                _monitorService = new DisplayMonitorService();
                // BindEvents subscribes and refreshes the screens before any adapter is listed.
                // Any ScreenConnected raised then finds no GPU and only logs, so TryAddGPU
                // connects the primary screen itself later on.
                BindEvents();
                RefreshAdapters();
                DetectConnectedGPUs();

                // Set only after every step succeeds. An exception leaves it false, so a later
                // call runs the whole setup again.
                _initialized = true;
                _readyTcs.TrySetResult();
            }
            catch (Exception ex)
            {
                // Faults Ready so StartAsync callers see the failure, then rethrows it to this
                // caller.
                _readyTcs.TrySetException(ex);
                throw;
            }
            finally
            {
                _initGate.Release();
            }
        }

        public static async Task StartAsync(CancellationToken ct = default)
        {
            // Waits until InitializeAsync has finished, and throws if it failed.
            await Ready.ConfigureAwait(false);
            if (_started) return;
            _started = true;

            PlatformLog.Log($"[{_tag}] - Start");

            // IsInitialized is shared with Start. If the synchronous Start already ran, StartAsync
            // stops here without starting the GPU again or raising OnInitialized.
            if (IsInitialized)
                return;

            // currentGPU is still null if no screen matched an adapter. In that case nothing is
            // started, but the manager still counts as started.
            currentGPU?.Start();

            IsInitialized = true;

            PlatformLog.Log($"[{_tag}] - GPUManager has started");
            OnInitialized?.Invoke(false, false);
        }

        /// <summary>
        /// Runs the same steps as InitializeAsync, but with no gate, no _initialized flag and no
        /// Ready completion. Each call creates a new monitor service and subscribes to it. Pair
        /// this with Start, not StartAsync, because StartAsync waits on Ready.
        /// </summary>
        public static void Initialize()
        {
            PlatformLog.Log($"[{_tag}] - Initialize");
            _monitorService = new DisplayMonitorService();
            BindEvents();
            RefreshAdapters();
            DetectConnectedGPUs();
        }

        public static void Start()
        {
            PlatformLog.Log($"[{_tag}] - Start");
            if (IsInitialized)
                return;

            currentGPU?.Start();

            IsInitialized = true;

            PlatformLog.Log($"[{_tag}] - GPUManager has started");
            OnInitialized?.Invoke(false, false);
        }

        /// <summary>
        /// Does nothing unless a Start variant ran. Clearing _initialized lets InitializeAsync run
        /// again, Ready stays complete, and _started is cleared so StartAsync can run again.
        /// </summary>
        public static void Stop()
        {
            if (!IsInitialized)
                return;

            // Only the handler is removed; the monitor service object stays assigned.
            _monitorService.ScreenConnected -= _monitorService_ScreenConnected;

            // Stops every registered GPU, not only the current one. The registry and currentGPU
            // are kept, so a later start reuses them.
            foreach (var gpu in gpuDevices.Values)
                gpu.Stop();

            IsInitialized = false;
            _initialized = false;
            _started = false;
            PlatformLog.Log($"GPUManager has stopped");
        }

        private static void BindEvents()
        {
            // Subscribing before Refresh means any ScreenConnected raised by that refresh reaches
            // the handler.
            _monitorService.ScreenConnected += _monitorService_ScreenConnected;
            _monitorService.Refresh();
        }

        private static void _monitorService_ScreenConnected(ScreenDevice screen)
        {
            // A screen whose name matches no registered adapter leaves the current GPU unchanged
            // and only logs an error.
            if (TryGetGPUForScreen(screen, out var gpu))
            {
                SwitchCurrentGPU(gpu);
            }
            else
            {
                PlatformLog.LogError($"[{_tag}] - No GPU found for screen {screen}");
            }
        }

        private static void RefreshAdapters()
        {
            PlatformLog.Log($"[{_tag}] - RefreshAdapters");
            // Creates a new Direct3D object on each call. The list is then cleared and rebuilt, so
            // it holds only the latest enumeration.
            var direct3D = new Direct3D();
            var adapterCollection = direct3D.Adapters;

            adapterList.Clear();
            foreach (var adapter in adapterCollection)
            {
                adapterList.Add(adapter);
            }
        }

        private static void DetectConnectedGPUs()
        {
            PlatformLog.Log($"[{_tag}] - DetectConnectedGPUs");
            foreach (var adapter in adapterList)
            {
                TryAddGPU(adapter);
            }
        }

        private static void TryAddGPU(AdapterInformation adapter)
        {
            PlatformLog.Log($"[{_tag}] - TryAddGPU");
            // An adapter already in the dictionary is skipped, so running detection twice adds
            // nothing.
            if (gpuDevices.ContainsKey(adapter))
            {
                return;
            }

            var gpu = CreateGPU(adapter);
            // Adapters that CreateGPU does not handle, or whose device is not ready, are logged
            // and left out, so they can never become the current GPU.
            if (gpu == null || !gpu.IsReady)
            {
                PlatformLog.LogError($"[{_tag}] - Failed to initialize GPU for adapter: {adapter.Details.Description}");
                return;
            }

            PlatformLog.Log($"[{_tag}] - trying to add GPU: {adapter.Details.Description}");
            gpuDevices.TryAdd(adapter, gpu);
            PlatformLog.Log($"[{_tag}] - GPU added: {adapter.Details.Description}");
            // After each added GPU, the primary screen's refresh-rate list is pushed to
            // AutoPilotManager and the screen is matched again. That match may make this GPU the
            // current one.
            if (_monitorService.Primary != null)
            {
                // set refresh frequencies to AutoPilot
                var mode = DisplayModeManager.GetCurrentMode(_monitorService.Primary.SystemName);
                if (mode != null)
                {
                    // Update available refresh rates for this resolution
                    AutoPilotManager.SetRefreshFrequencies(DisplayModeManager.GetFrequenciesForResolution(_monitorService.Primary.SystemName, mode.Value.Width, mode.Value.Height, mode.Value.BitsPerPixel));
                }
                // Reuses the screen-connected path, so the GPU driving the primary screen is
                // started even when no ScreenConnected event arrives.
                _monitorService_ScreenConnected(_monitorService.Primary);
            }
        }

        private static GpuDevice CreateGPU(AdapterInformation adapter)
        {
            PlatformLog.Log($"[{_tag}] - CreateGPU: {adapter.Details.Description}");

            // Only adapters whose description contains this substring get a device; every other
            // adapter gets null.
            if (adapter.Details.Description.Contains("AMD"))
                return new AMDGraphics(adapter);
            return null;
        }

        private static bool TryGetGPUForScreen(ScreenDevice screen, out GpuDevice gpu)
        {
            // Exact, case-sensitive match of the adapter's DeviceName against the screen's
            // SystemName. When several adapters share a name, the first one found wins.
            var adapter = gpuDevices.Keys.FirstOrDefault(k => k.Details.DeviceName == screen.SystemName);
            if (adapter == null)
            {
                gpu = null;
                return false;
            }

            return gpuDevices.TryGetValue(adapter, out gpu);
        }

        private static void SwitchCurrentGPU(GpuDevice gpu)
        {
            // Reference check: reconnecting the current GPU's screen does nothing, so Start is not
            // called twice.
            if (currentGPU == gpu)
                return;

            // The old GPU is disconnected first, so OnGPUDisconnected fires before OnGPUConnected.
            if (currentGPU != null)
                DisconnectGPU(currentGPU);

            ConnectGPU(gpu);
        }

        private static void ConnectGPU(GpuDevice gpu)
        {
            PlatformLog.Log($"[{_tag}] - Connecting GPU: isReady: {gpu.IsReady}");
            // Assigned before Start, so anything that reads currentGPU during Start already sees
            // the new GPU.
            currentGPU = gpu;
            gpu.Start();
            OnGPUConnected?.Invoke(gpu);
        }

        private static void DisconnectGPU(GpuDevice gpu)
        {
            PlatformLog.Log($"[{_tag}] - Disconnecting GPU: {gpu}");
            // Subscribers are notified before Stop runs on the GPU.
            OnGPUDisconnected?.Invoke(gpu);
            gpu.Stop();
        }

        public static bool ChangeRefreshRate(int targetHz)
        {
            if (_monitorService.Primary == null)
                return false;
            var current = DisplayModeManager.GetCurrentMode(_monitorService.Primary.SystemName);
            if (current == null)
                return false;
            // Validate that the target refresh rate is supported for the current resolution
            var supportedRates = DisplayModeManager.GetFrequenciesForResolution(_monitorService.Primary.SystemName, current.Value.Width, current.Value.Height, current.Value.BitsPerPixel);
            // Only rates listed for the current width, height and depth are tried. For example, on
            // a 1920x1080 mode listing [144, 60], asking for 120 returns false without touching
            // the display.
            if (!supportedRates.Contains(targetHz))
            {
                PlatformLog.Log($"[{_tag}] - Refresh rate {targetHz}Hz is not supported for resolution {current.Value.Width}x{current.Value.Height}.");
                return false;
            }
            // Keeps the current size and depth and changes only the rate.
            var videoMode = new VideoMode(
                current.Value.Width,
                current.Value.Height,
                current.Value.BitsPerPixel,
                targetHz
            );

            bool success = DisplayModeManager.ApplyDisplayMode(_monitorService.Primary.SystemName, videoMode);
            if (!success)
            {
                PlatformLog.Log($"[{_tag}] - ChangeDisplaySettingsEx failed to apply the mode.");
            }
            return success;
        }

        public static bool ChangeResolutionAndRefreshRate(string res, int targetHz)
        {
            // Expects text such as "2560x1440". Anything that does not split into exactly two
            // parts is rejected, and a non-numeric part makes int.Parse throw.
            var resolution = res.Split("x");

            if (resolution.Length != 2)
            {
                PlatformLog.LogError($"[{_tag}] - {res} is not a valid resolution.");
                return false;
            }
            if (_monitorService.Primary == null)
                return false;
            var current = DisplayModeManager.GetCurrentMode(_monitorService.Primary.SystemName);
            if (current == null)
                return false;
            // Validate that the target refresh rate is supported for the requested resolution
            var supportedRates = DisplayModeManager.GetFrequenciesForResolution(_monitorService.Primary.SystemName, int.Parse(resolution[0]), int.Parse(resolution[1]), current.Value.BitsPerPixel);
            // The bit depth comes from the current mode. The requested size is checked as given,
            // with no landscape swap.
            if (!supportedRates.Contains(targetHz))
            {
                PlatformLog.LogError($"[{_tag}] - Refresh rate {targetHz}Hz is not supported for resolution {int.Parse(resolution[0])}x{int.Parse(resolution[1])}.");
                return false;
            }
            var videoMode = new VideoMode(
                int.Parse(resolution[0]),
                int.Parse(resolution[1]),
                current.Value.BitsPerPixel,
                targetHz
            );

            bool success = DisplayModeManager.ApplyDisplayMode(_monitorService.Primary.SystemName, videoMode);
            if (!success)
            {
                PlatformLog.Log($"[{_tag}] - ChangeDisplaySettingsEx failed to apply the mode.");
            }
            return success;
        }

        /// <summary>
        /// Returns 0 when there is no primary screen or its mode cannot be read.
        /// </summary>
        public static int GetCurrentRefreshRate()
        {
            if (_monitorService.Primary == null)
                return 0;
            var current = DisplayModeManager.GetCurrentMode(_monitorService.Primary.SystemName);
            return current?.RefreshRate ?? 0;
        }

        public static List<int> GetAvailableRefreshRates()
        {
            if (_monitorService.Primary == null)
            {
                PlatformLog.Log($"[{_tag}] - GetAvailableRefreshRates - _monitorService.Primary null");
                // The empty list also comes back when the mode cannot be read. Otherwise the
                // result holds the current resolution's rates, highest first.
                return [];
            }
            var current = DisplayModeManager.GetCurrentMode(_monitorService.Primary.SystemName);
            if (current == null)
            {
                PlatformLog.Log($"[{_tag}] - GetAvailableRefreshRates - current null");
                return [];
            }
            return DisplayModeManager.GetFrequenciesForResolution(_monitorService.Primary.SystemName, current.Value.Width, current.Value.Height, current.Value.BitsPerPixel);
        }

        public static string GetCurrentResolution()
        {
            var screen = _monitorService.Primary;
            // Returns an empty string, not null, in both failure cases. Otherwise it gives text
            // such as "1920x1080", the format the string overloads parse.
            if (screen == null)
                return "";

            var current = DisplayModeManager.GetCurrentMode(screen.SystemName);
            if (current == null)
                return "";

            return $"{current.Value.Width}x{current.Value.Height}";
        }

        /// <summary>
        /// The primary screen's current mode, or null when there is no primary screen or the mode
        /// cannot be read.
        /// </summary>
        public static NativeDisplayMode? GetCurrentResolutionObj()
        {
            var screen = _monitorService?.Primary;
            if (screen == null)
                return null;

            return DisplayModeManager.GetCurrentMode(screen.SystemName);
        }

        public static List<VideoMode> GetAvailableResolutions()
        {
            var screen = _monitorService.Primary;
            if (screen == null)
                return [];

            // One entry per resolution, largest first, as built by GetAvailableModes.
            var modes = DisplayModeManager.GetAvailableModes(screen.SystemName);
            return modes;
        }

        public static bool ChangeResolution(string res)
        {
            var resolution = res.Split("x");

            // Uses the same format as ChangeResolutionAndRefreshRate; a non-numeric part makes
            // int.Parse throw.
            if (resolution.Length != 2) return false;

            return ChangeResolution(int.Parse(resolution[0]), int.Parse(resolution[1]));
        }

        /// <summary>
        /// GetAvailableModes keeps one entry per resolution, so at most one candidate matches. That
        /// candidate carries the rate and depth of the first entry the driver listed for that size.
        /// </summary>
        public static bool ChangeResolution(int targetWidth, int targetHeight)
        {
            // Swaps to landscape so the request matches the normalised entries from
            // GetAvailableModes; for example, 1080x1920 becomes 1920x1080.
            if(targetWidth < targetHeight)
            {
                var width = targetHeight;
                var height = targetWidth;
                targetHeight = height;
                targetWidth = width;
            }
            // A missing monitor service or primary screen makes the method return false.
            if (_monitorService?.Primary == null)
                return false;

            // Get the device name (e.g., \\.\DISPLAY1)
            string deviceName = _monitorService.Primary.SystemName;

            // Get all available modes for this device
            var availableModes = DisplayModeManager.GetAvailableModes(deviceName);

            // Get the current mode for this device
            var current = DisplayModeManager.GetCurrentMode(deviceName);

            // Filter for the target resolution
            var candidateModes = availableModes
                .Where(m => m.Width == targetWidth && m.Height == targetHeight)
                .ToList();

            // Check if the resolution exists
            if (candidateModes.Count == 0)
            {
                // The requested size, after the swap, is not offered by the device.
                PlatformLog.Log($"[{_tag}] - Resolución {targetWidth}x{targetHeight} no soportada.");
                return false;
            }

            // Sort by highest refresh rate, then highest bit depth (BPP)
            var newMode = candidateModes
                .OrderByDescending(m => m.RefreshRate)
                .ThenByDescending(m => m.BitsPerPixel)
                .First();

            if (newMode == null)
            {
                PlatformLog.Log($"[{_tag}] - The combination {targetWidth}x{targetHeight}{(current == null ? "" : $" @ {current.Value.RefreshRate}Hz ({current.Value.BitsPerPixel}bpp)")} unsupported.");
                return false;
            }

            // Apply the selected mode
            bool success = DisplayModeManager.ApplyDisplayMode(deviceName, newMode);
            if (!success)
            {
                PlatformLog.LogError($"[{_tag}] - ChangeDisplaySettingsEx failed to apply resolution.");
            }

            return success;
        }


        public static void RefreshScreens()
        {
            // Does nothing until an initializer has created the monitor service.
            if (_monitorService == null)
                return;

            // Re-reads the screens. Any ScreenConnected this raises can switch the current GPU
            // through the handler while it is still subscribed.
            _monitorService.Refresh();
        }
    }
}
