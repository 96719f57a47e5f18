/*
 * Collects live system metrics into one immutable SystemMetrics record that callers read from
 * _current. The constructor builds one LhmHost and hands it to the CPU, GPU and battery readers.
 * Each Read method samples one group of values and merges only those fields into the snapshot
 * through UpdateCas. Because every update atomically swaps in a new record, Read methods can run
 * from different threads without losing each other's fields.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Management;
using BRITEZA.PlatformControl.Devices;
using BRITEZA.PlatformControl.Hardware.GPU;
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Performance;
using BRITEZA.PlatformControl.Settings.Profiles;
using static BRITEZA.PlatformControl.Metrics.BatterySource;
using static BRITEZA.PlatformControl.Metrics.LhmHost;

namespace BRITEZA.PlatformControl.Metrics
{
    public sealed class MetricsManager : IDisposable 
    {
        private string _tag = "MetricsManager";
        public Computer computer;
        public LhmHost _host;
        private CpuMetricsReader _cpu;
        private GpuMetricsReader _gpu;
        private BatterySource _battery;
        public int? BatteryCapacity;

        private string _detectedDevice = "";

        private BRITEZA.PlatformControl.Hardware.GPU.GpuDevice currentGPU;

        /// <summary>
        /// Starts as the shared Empty record and is replaced, never mutated, by UpdateCas, so a
        /// reader holding a reference sees a consistent set of fields.
        /// </summary>
        public SystemMetrics _current = SystemMetrics.Empty;

        public AutoPilot.AutoPilotSavings _autoPilotSavings { get;} = new AutoPilot.AutoPilotSavings();


        public MetricsManager() 
        {
            _detectedDevice = BRITEZA.PlatformControl.Devices.ZDDeviceManager.GetDetectedDevice();
            // The host is created first because the CPU, GPU and battery readers are all built on
            // this one instance.
            _host = new LhmHost(true, true, false, false);
            _cpu = new CpuMetricsReader(_host); 
            _gpu = new GpuMetricsReader(_host);
            _battery = new BatterySource(_host);

            currentGPU = GPUManager.GetCurrentGPU();
            BatteryCapacity = (int?)_battery.TryGetBatteryCap();
            PlatformLog.Log($"[{_tag}] - Battery Capacity: HasValue: { BatteryCapacity.HasValue}"); 
            // Capacity is written into the snapshot only when known; otherwise the record's
            // BatteryCapacity stays null.
            if ( BatteryCapacity.HasValue ) 
            {
                PlatformLog.Log($"[{_tag}] - Battery Capacity: Value: {BatteryCapacity.Value}");
                UpdateCas(p => p with { Timestamp = DateTime.UtcNow, BatteryCapacity = BatteryCapacity.Value });
            }
            PlatformLog.Log($"[{_tag}] - init");
        }


        public void ReadFps()
        {
            float fps = -1;
            float frameTimeMs = -1;
            // When RTSS is not hooked, both values are reported as 0, so consumers see 0 rather
            // than a stale reading.
            if (BRITEZA.PlatformControl.AutoPilot.RTSSController.Instance.IsHooked)
            {
                fps = (float)BRITEZA.PlatformControl.AutoPilot.RTSSController.Instance.GetFramerate(true);
                frameTimeMs = (float)BRITEZA.PlatformControl.AutoPilot.RTSSController.Instance.GetFrametime(false);
            }
            else
            {
                fps = 0;
                frameTimeMs = 0;
            }

            UpdateCas(p => p with { Timestamp = DateTime.UtcNow, Fps = fps, Frametime = frameTimeMs });
        }

        public void ReadCpuFast()
        {
            var (load, eff, _) = _cpu.UpdateFast();
            UpdateCas(p => p with { Timestamp = DateTime.UtcNow, CpuUsage = load, CpuClock = eff });
        }

        public void ReadCpuSlow()
        {
            var (t, watts) = _cpu.UpdateSlow();   
            UpdateCas(p => p with { Timestamp = DateTime.UtcNow, CpuTemperature = t, CpuWatts=watts });
        }

        public void ReadGpuFast()
        {
            var (load, clk) = _gpu.UpdateFast();
            UpdateCas(p => p with { Timestamp = DateTime.UtcNow, GpuUsage = load, GpuClock = clk });
        }

        public void ReadGpuSlow()
        {
            var (t, vUsed, vTot) = _gpu.UpdateSlow();
            float watts = currentGPU.GetPowerUsage();
            // VRAM used is taken from the current GPU device, replacing the reader's value, while
            // VRAM total and temperature still come from the reader.
            vUsed = (int)currentGPU.GetVramUsage();
            UpdateCas(
                p => p with
                {
                    Timestamp = DateTime.UtcNow,
                    GpuTemperature = t,
                    VramUsedMB = vUsed,
                    VramTotalMB = vTot,
                    GpuWatts = watts
                });
        }

        /// <summary>
        /// Gathers values owned by other managers; Ris is written as false, and PowerOnline is true
        /// only while Windows reports the power line as online.
        /// </summary>
        public void ReadPerformanceFast()
        {
            UpdateCas(p => p with
            {
                Timestamp = DateTime.UtcNow,
                Tdp = PerformanceManager.currentTDP,
                Resolution = GPUManager.GetCurrentResolution(),
                RefreshRate = ProfileRuntime.Global.CurrentRefreshRate,
                Afmf = PerformanceManager.currentAFMF,
                Ris=false,
                PowerOnline = System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online
            });
        }

        public void ReadSavings()
        {
            // Discharge rate is sampled only while AutoPilot runs; otherwise BatteryDischargeW
            // keeps its last value. A null result from the battery source is stored as null.
            if (!BRITEZA.PlatformControl.AutoPilot.AutoPilotManager.StartedAutoPilot) 
            {
                return;
            }

            double? batteryDischargeW = _battery.TryGetDischargeRateW();

            UpdateCas(p => p with
            {
                Timestamp = DateTime.UtcNow,
                BatteryDischargeW = batteryDischargeW
            });
        }

        public void ReadBattery()
        {
            // With the performance overlay set to off, the battery query is skipped and
            // BatteryRemainingPerc keeps its previous value, or 0 if it was never read.
            if (ProfileRuntime.Effective.PerformanceOverlay == "off")
            {
                return;
            }

            var batteryPerc = GetBatteryStatus();

            UpdateCas(p => p with
            {
                Timestamp = DateTime.UtcNow,
                BatteryRemainingPerc = batteryPerc,
            }); ;
        }

        /// <summary>
        /// Returns the charge of the first Win32_Battery instance, or -1 when WMI lists no battery
        /// or the query throws.
        /// </summary>
        int GetBatteryStatus()
        {
            try
            {
                var s = new ManagementObjectSearcher("SELECT * FROM Win32_Battery");
                var batteries = s.Get();
                if (batteries.Count == 0)
                {
                    // No battery or can't determine
                    return (-1);
                }

                // Typically only 1 battery object
                foreach (ManagementBaseObject b in batteries)
                    return (Convert.ToInt32(b["EstimatedChargeRemaining"])); // 0..100 or 255 if unknown

            }
            catch
            {
                // WMI failure
            }
            return (-1);
        }

        /// <summary>
        /// Reads the snapshot, builds a modified copy with mut, and publishes it only if _current
        /// still references the snapshot that was read; otherwise it loops, so mut may run more
        /// than once and must have no side effects. Example: ReadCpuFast and ReadGpuFast both read
        /// snapshot A; one publishes B, the other's exchange returns B instead of A, so it retries
        /// on B and the result holds both sets of fields.
        /// </summary>
        void UpdateCas(Func<SystemMetrics, SystemMetrics> mut)
        {
            SystemMetrics cur;
            SystemMetrics next;
            do
            {
                cur = System.Threading.Volatile.Read(ref _current);
                next = mut(cur);
            }
            while (!object.ReferenceEquals(
                     System.Threading.Interlocked.CompareExchange(
                         ref _current, next, cur),
                     cur));
        }

        /// <summary>
        /// Readers are dropped before the host is disposed; later ReadCpu and ReadGpu calls would
        /// hit null readers, so Dispose must be the last call.
        /// </summary>
        public void Dispose()
        {
            _cpu = null;
            _gpu = null;
            _host.Dispose();
        }
    }

    /// <summary>
    /// Each with-expression in UpdateCas yields a new instance of this record, which the reference
    /// comparison there relies on.
    /// </summary>
    public record SystemMetrics()
    {
        public static SystemMetrics Empty { get;} = new SystemMetrics { Timestamp = DateTime.UtcNow };

        public DateTime Timestamp { get; init; }
        // Common
        public float Fps { get; init; }
        public float Frametime { get; init; }

        // GPU
        public float GpuUsage { get; init; }          // %
        public float GpuTemperature { get; init; }     // °C
        public float GpuClock { get; init; }        // MHz
        public float GpuWatts { get; init; }        // Power Usage

        // CPU
        public float CpuUsage { get; init; }          // %
        public float CpuTemperature { get; init; }     // °C
        public float CpuClock { get; init; }        // MHz
        public float CpuWatts { get; init; }

        // Other
        public float Tdp { get; init; }
        public string Resolution { get; init; } = string.Empty;
        public int RefreshRate { get; init; }
        public bool Afmf { get; init; }
        public bool Ris { get; init; }

        // Mem
        public int VramUsedMB { get; init; }
        public int VramTotalMB { get; init; }

        // AutoPilot 
        public double AP_whSaved { get; init; }
        /// <summary>
        /// Unlike the other nullable AutoPilot fields, this one starts at 0, not null.
        /// </summary>
        public double? AP_minutesGained { get; init; } = 0;
        public double? AP_LastFixedTdpW { get; init; }
        public double? AP_LastFixedPowerW { get; init; }

        // Battery
        public double? BatteryDischargeW { get; init; }
        public int? BatteryCapacity { get; init; }
        public int BatteryRemainingPerc { get; init; }
        public bool PowerOnline { get; init; }
    }
}
