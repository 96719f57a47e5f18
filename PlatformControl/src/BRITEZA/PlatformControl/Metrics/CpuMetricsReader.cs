/*
 * Reads CPU load, core clocks, temperature and power from the CPU hardware of a shared LhmHost.
 * The constructor refreshes the hardware once and picks the sensors to use. UpdateFast, UpdateSlow
 * and ReadPowerWatts each ask the host to refresh before reading those cached sensors. Power comes
 * from the best-scoring named power sensor, else from a sum of per-core sensors, else from the
 * best-scoring power sensor that still holds a value, and it is NaN when none of these yields one.
 */
using LibreHardwareMonitor.Hardware;

namespace BRITEZA.PlatformControl.Metrics;

public sealed class CpuMetricsReader
{
    private readonly LhmHost _host;
    /// <summary>
    /// When this is null, the constructor returns early and leaves the sensor fields unset. Every
    /// method checks this field first, so those fields are never read in that case.
    /// </summary>
    private readonly IHardware? _cpu;

    private readonly ISensor? _cpuTotalLoad;
    private readonly ISensor? _temp;
    private readonly ISensor[] _coreClocks;

    private readonly ISensor? _cpuPowerPreferred;
    private readonly IReadOnlyList<ISensor> _perCorePowerFallback;

    public CpuMetricsReader(LhmHost host)
    {
        _host = host;
        _cpu = host.Cpu;
        if (_cpu is null) return;

        _host.UpdateIfNeeded(_cpu);

        var ss = _cpu.Sensors;

        _cpuTotalLoad = ss.FirstOrDefault(x => x.SensorType == SensorType.Load && x.Name.Equals("CPU Total", StringComparison.OrdinalIgnoreCase));

        // IMPORTANT: clocks live on the CPU hardware itself
        _coreClocks = ss
            .Where(x => x.SensorType == SensorType.Clock && x.Name.Contains("Core", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Temperature prefers the first sensor whose name contains Tctl, Package or Core
        // (Average), and otherwise takes the first temperature sensor of any name.
        var pkg = ss.FirstOrDefault(x =>
            x.SensorType == SensorType.Temperature &&
            (x.Name.Contains("Tctl", StringComparison.OrdinalIgnoreCase) ||
             x.Name.Contains("Package", StringComparison.OrdinalIgnoreCase) ||
             x.Name.Contains("Core (Average)", StringComparison.OrdinalIgnoreCase)));
        if (pkg is null)
            pkg = ss.FirstOrDefault(x => x.SensorType == SensorType.Temperature);
        _temp = pkg;

        _cpuPowerPreferred = PickPowerSensorForCpu(_cpu!, out _perCorePowerFallback);
        _perCorePowerFallback = _perCorePowerFallback ?? Array.Empty<ISensor>();
    }

    public (float cpuTotalPct, float coreAvgMHz, float coreMaxMHz) UpdateFast()
    {
        if (_cpu is null) return (0, 0, 0);

        _host.UpdateIfNeeded(_cpu, 500);

        // Null or non-positive clock values are dropped before averaging, so 3000, 0 and 4000 MHz
        // give an average of 3500 and a maximum of 4000.
        var clocks = _coreClocks
            .Select(c => c.Value ?? 0f)
            .Where(v => v > 0)
            .ToArray();

        float cpuTotal = _cpuTotalLoad?.Value ?? 0f;

        // Output: total load, average core clock, max core clock
        float coreAvgMHz = clocks.Length > 0 ? clocks.Average() : 0f;
        float coreMaxMHz = clocks.Length > 0 ? clocks.Max() : 0f;

        return (cpuTotal, coreAvgMHz, coreMaxMHz);
    }

    public (float tempC, float powerW) UpdateSlow()
    {
        // Without a CPU, temperature reads 0 while power reads NaN, the same NaN that
        // ReadPowerWatts returns.
        if (_cpu is null) return (0, float.NaN);

        _host.UpdateIfNeeded(_cpu, 1000);

        float tempC = _temp?.Value ?? 0f;
        float powerW = TryReadPowerWattsNoUpdate();

        return (tempC, powerW);
    }

    public float ReadPowerWatts()
    {
        if (_cpu is null) return float.NaN;
        _host.UpdateIfNeeded(_cpu);
        return TryReadPowerWattsNoUpdate();
    }

    private float TryReadPowerWattsNoUpdate()
    {
        if (_cpu is null) return float.NaN;

        // Primary: package/total
        if (_cpuPowerPreferred is not null && _cpuPowerPreferred.Value is not null)
            return _cpuPowerPreferred.Value.Value;

        // Fallback: sum per-core power sensors (mobile + some OEM boards)
        if (_perCorePowerFallback.Count > 0)
        {
            // Null and negative values are skipped, so per-core readings of 2.5, null, -1 and 3.0
            // sum to 5.5 W. If every value is skipped, no sum is returned and the last-resort
            // search runs.
            double sum = 0;
            int n = 0;
            foreach (var s in _perCorePowerFallback)
            {
                if (s.Value is null) continue;
                var v = s.Value.Value;
                if (v < 0) continue;
                sum += v;
                n++;
            }
            if (n > 0) return (float)sum;
        }

        // Last resort: try to find any plausibly-CPU power via naming (rare)
        var anyCpuish = EnumerateSensors(_cpu, updateSubHardware: false)
            .Where(s => s.SensorType == SensorType.Power)
            .Where(s => s.Value is not null && s.Value.Value >= 0)
            .OrderByDescending(s => ScoreCpuPowerName(s.Name))
            .FirstOrDefault();

        // The last-resort search walks the CPU and its sub-hardware without refreshing them. It
        // keeps only power sensors with a non-negative value and takes the one with the
        // highest-scoring name, returning NaN when none qualifies.
        return anyCpuish?.Value ?? float.NaN;
    }

    // -------- helpers --------

    private static ISensor? PickPowerSensorForCpu(IHardware cpu, out IReadOnlyList<ISensor> perCore)
    {
        // IMPORTANT: do NOT suppress updates here (first-time no-update => null => breaks CPU power)
        var powerSensors = EnumerateSensors(cpu, updateSubHardware: true)
            .Where(s => s.SensorType == SensorType.Power)
            .ToList();

        // Prefer: CPU Package / CPU Total / SoC / APU
        var preferred = powerSensors
            .OrderByDescending(s => ScoreCpuPowerName(s.Name))
            .FirstOrDefault();

        // Collect per-core "Core #" sensors for fallback sum
        perCore = powerSensors.Where(s => IsPerCorePower(s.Name)).ToList();

        // The preferred sensor is the top-scoring power sensor whatever its score, so it is null
        // only when no power sensor exists. The per-core list is drawn from the same sensors.
        return preferred;
    }

    /// <summary>
    /// Scores add up instead of excluding one another, so overlapping words stack: "CPU Package"
    /// scores 1000 + 980 + 60 = 2040, while "CPU Core #1" scores 60 − 300 = −240. Blank names score
    /// 0. Among equal scores, the stable descending sort used by callers keeps the sensor that was
    /// enumerated first.
    /// </summary>
    private static int ScoreCpuPowerName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return 0;

        var s = name.Trim().ToLowerInvariant();

        // Strongly prefer "package/total"
        int score = 0;
        if (s.Contains("cpu package")) score += 1000;
        if (s.Contains("package")) score += 980;
        if (s.Contains("cpu total")) score += 950;
        if (s.Contains("total")) score += 920;

        // Accept common alternates
        if (s.Contains("soc")) score += 900;
        if (s.Contains("apu")) score += 880;

        // If it looks like CPU, slight bump
        if (s.Contains("cpu")) score += 60;

        // If it looks specifically core-level, penalize
        if (IsPerCorePower(s)) score -= 300;

        return score;
    }

    /// <summary>
    /// A name counts as per-core when it contains a core pattern and none of package, total, soc or
    /// apu, so "Core #2" qualifies but "Core Total" does not.
    /// </summary>
    private static bool IsPerCorePower(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;

        var n = name.ToLowerInvariant();

        // Common: "CPU Core #1", "Core #2", "Core 1", "CPU Core 1"
        bool looksCore = n.Contains("core #") || n.Contains("core ") || n.Contains("cpu core");
        // exclude if it also looks like package/total
        bool looksPackageLike = n.Contains("package") || n.Contains("total") || n.Contains("soc") || n.Contains("apu");

        return looksCore && !looksPackageLike;
    }

    /// <summary>
    /// Yields depth-first: the hardware's own sensors come first, then the sensors of each
    /// sub-hardware, recursively. Because the method is lazy, a sub-hardware is refreshed only when
    /// enumeration reaches it. A failure in that refresh is ignored, and that sub-hardware's
    /// sensors are still yielded.
    /// </summary>
    private static IEnumerable<ISensor> EnumerateSensors(IHardware h, bool updateSubHardware)
    {
        if (h.Sensors != null && h.Sensors.Length > 0)
            foreach (var s in h.Sensors) yield return s;

        if (h.SubHardware != null && h.SubHardware.Length > 0)
        {
            foreach (var sub in h.SubHardware)
            {
                if (updateSubHardware)
                {
                    try { sub.Update(); } catch { }
                }

                foreach (var s in EnumerateSensors(sub, updateSubHardware))
                    yield return s;
            }
        }
    }
}
