using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Linq;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Performance;

namespace BRITEZA.PlatformControl.Metrics
{
    /// <summary>
    /// Reads one graphics device chosen once at construction; sensor references are resolved once
    /// and then only their values are refreshed.
    /// </summary>
    public sealed class GpuMetricsReader
    {
        private readonly LhmHost _host;

        // GPU
        private readonly IHardware _gpu;
        private readonly ISensor _coreLoad, _coreClock, _temp, _vramUsed, _vramTotal;
        private readonly ISensor _gpuPowerPreferred;
        private readonly IReadOnlyList<ISensor> _railsFallback;

        // Steam Deck/AMD APU fallback (CPU "package" power)
        private readonly bool _isSteamDeck;
        private readonly ISensor _cpuTempFallback;
        private readonly ISensor _apuPackagePowerFallback;

        // Private field for smoothed GPU watts
        private BRITEZA.PlatformControl.AutoPilot.EMASmoother gpuWattsSmoothed;

        // Intel “POWER/GFXPWR_*” sensors (Iris Xe)
        private readonly ISensor _railGpuCoreW, _railGpuSocW;
        private readonly ISensor _cpuCoresPowerFallback;

        private float MinValidW = 0.5f;

        public GpuMetricsReader(LhmHost host)
        {
            _host = host;

            _gpu = host.GpuPreferDiscrete;                // dGPU, else iGPU (Iris Xe)
            // With neither a GPU nor a CPU every sensor field stays null, and the public methods
            // return zeros or NaN.
            if (_gpu == null && host.Cpu == null) return;

            if (_gpu != null)
            {
                // Interval 0 forces a refresh so the sensor list and values exist before the name
                // matching below runs.
                _host.UpdateIfNeeded(_gpu, 0);
                var s = _gpu.Sensors;

                // "GPU Core" load is preferred; "D3D 3D" is the fallback when no core load sensor
                // is reported.
                _coreLoad = s.FirstOrDefault(x => x.SensorType == SensorType.Load && x.Name.Contains("GPU Core", StringComparison.OrdinalIgnoreCase))
                         ?? s.FirstOrDefault(x => x.SensorType == SensorType.Load && x.Name.Contains("D3D 3D", StringComparison.OrdinalIgnoreCase));

                _coreClock = s.FirstOrDefault(x => x.SensorType == SensorType.Clock && x.Name.Contains("GPU Core", StringComparison.OrdinalIgnoreCase));

                // Takes the first temperature sensor of any name, so the reading depends on the
                // order the library reports sensors in.
                _temp = s.FirstOrDefault(x => x.SensorType == SensorType.Temperature);

                _vramUsed = s.FirstOrDefault(x => x.SensorType == SensorType.SmallData &&
                                                  (x.Name.Contains("Memory Used", StringComparison.OrdinalIgnoreCase) ||
                                                   x.Name.Contains("VRAM Used", StringComparison.OrdinalIgnoreCase)));

                _vramTotal = s.FirstOrDefault(x => x.SensorType == SensorType.SmallData &&
                                                   (x.Name.Contains("Memory Total", StringComparison.OrdinalIgnoreCase) ||
                                                    x.Name.Contains("VRAM Total", StringComparison.OrdinalIgnoreCase)));

                // Intel Iris Xe “POWER/GFXPWR_*” → CORE/SOC rails
                _railGpuCoreW = s.FirstOrDefault(x => x.SensorType == SensorType.Power &&
                                                      x.Name.Contains("GPU Core", StringComparison.OrdinalIgnoreCase));
                // The plain "SoC" match makes the "GPU SoC" test redundant; any power sensor with
                // SoC in its name is accepted.
                _railGpuSocW  = s.FirstOrDefault(x => x.SensorType == SensorType.Power &&
                                                      (x.Name.Contains("GPU SoC", StringComparison.OrdinalIgnoreCase) ||
                                                       x.Name.Contains("SoC", StringComparison.OrdinalIgnoreCase)));

                // choose preferred totals only if no clean Iris rails are present
                _gpuPowerPreferred = PickPowerSensorForGpu(_gpu, out var rails, out var gpuTotal);
                // Never left null, so callers can enumerate it without a null check.
                _railsFallback = rails ?? Array.Empty<ISensor>();

                // If Iris rail sensors exist, don't fall back to LHM’s package/“total” sensor (that’s the +~4W uncore).
                // Only Intel devices that expose a core rail drop the preferred total; other
                // vendors keep it.
                if (_gpu?.HardwareType == HardwareType.GpuIntel && _railGpuCoreW != null)
                    _gpuPowerPreferred = null;
            }
            else
            {
                _railsFallback = Array.Empty<ISensor>();
            }

            // Alpha 0.2: each new sample moves the smoothed value a fifth of the way toward it.
            gpuWattsSmoothed = new BRITEZA.PlatformControl.AutoPilot.EMASmoother(0.2);

            // CPU fallbacks so Steam Deck has CPU temp + APU package watts
            if (host.Cpu != null)
            {
                _host.UpdateIfNeeded(host.Cpu, 0);
                var c = host.Cpu.Sensors;

                // Tctl, Package or Core (Average) is preferred; any CPU temperature is the
                // fallback.
                _cpuTempFallback = c.FirstOrDefault(x => x.SensorType == SensorType.Temperature &&
                                                         (x.Name.Contains("Tctl",   StringComparison.OrdinalIgnoreCase) ||
                                                          x.Name.Contains("Package", StringComparison.OrdinalIgnoreCase) ||
                                                          x.Name.Contains("Core (Average)", StringComparison.OrdinalIgnoreCase)))
                                    ?? c.FirstOrDefault(x => x.SensorType == SensorType.Temperature);

                _apuPackagePowerFallback = PickCpuPackagePower(host.Cpu);

                // Intel Iris Xe: CPU Cores power as extra fallback/augment
                _cpuCoresPowerFallback = PickCpuCoresPower(host.Cpu);
            }
        }

        // --- Makes load/clock look alive (no perf spam) ---
        public (float gpuLoad, float gpuClockMHz) UpdateFast()
        {
            // No GPU means zero load and clock rather than NaN, so displays show idle.
            if (_gpu == null) return (0, 0);
            // A 500 ms throttle lets frequent polling reuse values refreshed by any caller within
            // that window.
            _host.UpdateIfNeeded(_gpu, 500);
            return (_coreLoad?.Value ?? 0, _coreClock?.Value ?? 0);
        }

        // --- Slower sensors (VRAM/temps) ---
        public (float gpuTemp, int usedMB, int totalMB) UpdateSlow()
        {
                // The CPU is refreshed when there is no GPU or no GPU temperature, so the
                // temperature fallback below still moves.
                if (_gpu != null) _host.UpdateIfNeeded(_gpu, 1000);
                if ((_gpu == null || _temp?.Value == null) && _host.Cpu != null) _host.UpdateIfNeeded(_host.Cpu, 1000);

            float used = _vramUsed?.Value ?? 0, total = _vramTotal?.Value ?? 0;
            // A total above 256 is taken as MiB; otherwise as GiB. For example, a total of 8
            // becomes 8192 MB, and 8192 stays 8192.
            bool vramReportedInMB = total > 256.0f; // LHM typically in MiB for server sensors
            int usedMB = (int)Math.Round(vramReportedInMB ? used : used * 1024f);
            int totalMB = (int)Math.Round(vramReportedInMB ? total : total * 1024f);

            // When GPU temperature is missing or has no value, the CPU temperature fallback is
            // used.
            float gpuTemp = _temp?.Value ?? _cpuTempFallback?.Value ?? 0f;
            return (gpuTemp, usedMB, totalMB);
        }

        // --- Robust GPU power (watts) every ~1s ---
        public float ReadPowerWatts()
        {
            // NaN, not 0, marks "no GPU", unlike the 0 returned when rails read nothing.
            if (_gpu == null) return float.NaN;

            // Ensure the GPU hardware object is refreshed
            _host.UpdateIfNeeded(_gpu, 0);

            // NOTE: we intentionally do NOT use LHM Package/ASIC "Total" for Intel.
            return TryReadPowerWattsNoUpdate(); // sum of rails
        }

        // IMPORTANT: don’t call _gpu.Update() here (prevents re-entrancy)
        private float TryReadPowerWattsNoUpdate()
        {
            double sum = 0;
            // Rails under MinValidW (0.5 W) are ignored as noise. For example, core 0.3 W plus SoC
            // 2 W gives 2 W.
            if (_railGpuCoreW?.Value is float core && core >= MinValidW) sum += core;
            if (_railGpuSocW?.Value is float soc && soc >= MinValidW) sum += soc;

            // The sum is capped at PerformanceManager.TDP_MAX so a spurious rail cannot exceed the
            // platform maximum.
            if (sum >= MinValidW)
                return (float)Math.Clamp(sum, 0, PerformanceManager.TDP_MAX); // rails are already watts

            // No CPU Cores fallback: CPU Cores rail is always 0W on Iris Xe and never reflects GPU load.
            // Return 0 (not NaN) so EstimateWatts can fall through to VRAM/atomic estimation.
            return 0f;
        }

        private static ISensor PickCpuPackagePower(IHardware cpu)
        {
            // Prefer sensors that look like package/APU total power
            var all = EnumerateSensors(cpu, true).Where(s => s.SensorType == SensorType.Power).ToList();
            // Scores add up, so "CPU Package" scores 1980 and beats "Package" alone at 980. When
            // nothing matches, the first power sensor with score 0 wins.
            return all.OrderByDescending(s =>
            {
                var n = s.Name?.ToLowerInvariant() ?? "";
                int score = 0;
                if (n.Contains("cpu package")) score += 1000;
                if (n.Contains("package"))     score += 980;
                if (n.Contains("ppt"))         score += 960;
                if (n.Contains("cpu total"))   score += 940;
                if (n.Contains("total"))       score += 900;
                if (n.Contains("apu"))         score += 880;
                return score;
            }).FirstOrDefault();
        }

        // Intel Iris Xe: "CPU Cores" power sensor as last-resort fallback
        private static ISensor PickCpuCoresPower(IHardware cpu)
        {
            // Same additive scoring: "CPU Cores" gets 1900. With no match, any CPU power sensor is
            // returned.
            return EnumerateSensors(cpu, true)
                .Where(s => s.SensorType == SensorType.Power)
                .ToList()
                .OrderByDescending(s =>
                {
                    var n = s.Name?.ToLowerInvariant() ?? "";
                    int score = 0;
                    if (n.Contains("cpu cores")) score += 1000;
                    if (n.Contains("cores"))     score += 900;
                    if (n.Contains("core power")) score += 880;
                    return score;
                })
                .FirstOrDefault();
        }

        // Tokens for rail and “total-like” preferences
        static readonly string[] RailKeywords = new[]
        { "Core", "SOC", "SoC", "Memory", "VRAM", "Shader" };
        /// <summary>
        /// Not read by the selection code in this class.
        /// </summary>
        static readonly string[] ExcludeKeywords = new[]
        { "Limit", "Cap", "Target", "Budget", "PPT%", "Power Limit", "%", "Average", "Avg", "Long", "Short", "Thermal", "Hotspot" };

        static readonly string[] PreferredTotals = new[]
        {
            "Total Board", "Board Power", "GPU Total", "Total Graphics",
            "GPU Power", "TGP", "TBP", "Package Power",
            "ASIC Power"   // Iris Xe
        };

        /// <summary>
        /// Picks the GPU total Power sensor.
        /// Prefers totals (Board/Total/TGP/ASIC); corrects the value with the rail sum when that is clearly higher.
        /// </summary>
        public static ISensor PickPowerSensorForGpu(IHardware gpu, out IReadOnlyList<ISensor> rails, out double correctedValue)
        {
            // A direct refresh bypasses the LhmHost throttle and lock so that values are filled
            // before filtering on HasValue.
            gpu.Update();
            foreach (var sh in gpu.SubHardware) sh.Update();

            // Sensors with no value are dropped, so a rail that is not reporting yet never becomes
            // preferred.
            var all = EnumerateSensors(gpu, false)
                      .Where(s => s.SensorType == SensorType.Power && s.Value.HasValue)
                      .ToList();

            // Matching is substring-based, so a name such as "GPU Core" counts as a rail.
            rails = all.Where(s => System.Linq.Enumerable.Any(RailKeywords, k =>
                          s.Name.Contains(k, System.StringComparison.OrdinalIgnoreCase)))
                          .ToList();

            double? sum = rails.Count > 0 ? rails.Sum(r => r.Value.Value) : (double?)null;

            // Score comes first; among equal scores the higher reading wins.
            var preferred = all.OrderByDescending(s => ScoreAsTotal(s)).ThenByDescending(s => s.Value.Value).FirstOrDefault();

            correctedValue = preferred?.Value ?? 0f;
            // The rail sum replaces the total only when it exceeds it by more than 20%. With a
            // total of 100 W, rails of 121 W win and rails of 119 W do not.
            if (preferred != null && sum.HasValue && sum.Value > correctedValue * 1.20)
                correctedValue = sum.Value;

            return preferred;
        }

        private static int ScoreAsTotal(ISensor s)
        {
            // The first list match wins, so earlier entries rank higher: "Total Board" scores 1000
            // and "Package Power" 930. "ASIC Power" gets only 192 so any other total outranks it.
            for (int i = 0; i < PreferredTotals.Length; i++)
                if (s.Name.Contains(PreferredTotals[i], StringComparison.OrdinalIgnoreCase))
                    return PreferredTotals[i].Equals("ASIC Power", StringComparison.OrdinalIgnoreCase)
                           ? 200 - i
                           : 1000 - i * 10; // strong bonus for totals
            int sc = 0;
            if (s.Name.Contains("Board", StringComparison.OrdinalIgnoreCase)) sc += 60;
            if (s.Name.Contains("Total", StringComparison.OrdinalIgnoreCase)) sc += 40;
            if (s.Name.Contains("TGP", StringComparison.OrdinalIgnoreCase) || s.Name.Contains("TBP", StringComparison.OrdinalIgnoreCase)) sc += 35;
            if (s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)) sc += 25;
            if (s.Name.Contains("GPU", StringComparison.OrdinalIgnoreCase)) sc += 10;
            if (s.Name.Contains("Power", StringComparison.OrdinalIgnoreCase)) sc += 5;
            // Rail-like names lose 25 so they rank below totals that have the same other words.
            if (System.Linq.Enumerable.Any(RailKeywords, k =>
                    s.Name.Contains(k, StringComparison.OrdinalIgnoreCase))) sc -= 25;
            return sc;
        }

        // Basic classifier for summing rails if no preferred total was found
        private static bool IsRailPower(string name)
        {
            // Null, empty or whitespace names are never treated as rails.
            if (string.IsNullOrWhiteSpace(name)) return false;

            var n = name.ToLowerInvariant();

            // keywords that indicate a GPU rail (not a limit/thermal knob)
            string[] goodKeywords = { "core", "chip", "asic", "shader", "soc", "memory", "vram", "mem", "nvdd", "mvdd", "vddc", "vddci", "rail" };

            // keywords that indicate totals we’d handle elsewhere
            string[] excludeTotals = { "board", "total", "package", "tgp", "tbp", "ppt" };

            bool hasRail = goodKeywords.Any(n.Contains);
            bool isTotal = excludeTotals.Any(n.Contains);

            return hasRail && !isTotal; // only rails here; totals handled via “preferredTotals”
        }

        // Enumerate everything hanging off a hardware device
        private static IEnumerable<ISensor> EnumerateSensors(IHardware h, bool updateSubHardware)
        {
            // Library arrays may be empty or null, so both are guarded.
            if (h.Sensors != null && h.Sensors.Length > 0)
                foreach (var s in h.Sensors) yield return s;

            if (h.SubHardware != null && h.SubHardware.Length > 0)
                foreach (var sub in h.SubHardware)
                {
                    if (updateSubHardware)
                    {
                        // Update failures on sub-hardware are swallowed so one failing device does
                        // not stop enumeration.
                        try { sub.Update(); } catch { }
                    }
                    foreach (var s in EnumerateSensors(sub, updateSubHardware)) yield return s;
                }
        }

        /// <summary>
        /// State is static, so all instances share one filter value.
        /// </summary>
        static class Ema
        {
            static double? _y;
            const double Alpha = 0.25; // responsive but steady
            public static double Filter(double x)
            {
                // Alpha 0.25: with y=10 and x=20 the result is 12.5. The first sample is returned
                // as is.
                _y = _y.HasValue ? _y.Value + Alpha * (x - _y.Value) : x;
                return _y.Value;
            }
            public static void Reset() { _y = null; }
        }
    }
}
