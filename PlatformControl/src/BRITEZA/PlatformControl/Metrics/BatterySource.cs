/*
 * Reports battery capacity and a smoothed discharge power from the battery hardware that a shared
 * LhmHost provides. The constructor refreshes the hardware once and caches the sensor references.
 * Each public call asks the host to refresh again and then reads those cached sensors. Discharge
 * readings from either the power sensor or voltage times current feed one shared moving average,
 * so each call builds on the ones before it.
 */
using LibreHardwareMonitor.Hardware;
using BRITEZA.PlatformControl.Interface;

namespace BRITEZA.PlatformControl.Metrics;

public sealed class BatterySource : IBatterySource, IDisposable
{
    private readonly LhmHost _host;
    /// <summary>
    /// Null when the host has no battery, in which case every public method returns null.
    /// </summary>
    private IHardware? _batt;

    // Cache a few likely sensors once (NOT per-tick)
    private ISensor? _powerW;
    private ISensor? _currentA;
    private ISensor? _voltageV;
    private ISensor? _energyCap;

    // smoothing for W
    private double _emaW;
    private bool _emaInit = false;
    /// <summary>
    /// Weight given to the newest sample in the moving average, so 0.25 keeps three quarters of the
    /// previous value.
    /// </summary>
    private const double Alpha = 0.25; // 0.15..0.35 typical

    public BatterySource(LhmHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _batt = _host.Battery;

        if (_batt is null) return;

        // warm-up + cache sensor references once
        _host.UpdateIfNeeded(_batt);

        var ss = _batt.Sensors;

        // W sensor
        _powerW = ss.FirstOrDefault(x => x.SensorType == SensorType.Power);

        // Capacity (Wh usually)
        _energyCap = ss.FirstOrDefault(x =>
            x.SensorType == SensorType.Energy &&
            (x.Name.Contains("Design", StringComparison.OrdinalIgnoreCase) ||
             x.Name.Contains("Full", StringComparison.OrdinalIgnoreCase)));

        // Fallback V*I
        _currentA = ss.FirstOrDefault(x => x.SensorType == SensorType.Current);
        _voltageV = ss.FirstOrDefault(x => x.SensorType == SensorType.Voltage);
    }

    /// <summary>
    /// Values above 300 are treated as milliwatt-hours, so 45000 becomes 45, while 50 is returned
    /// unchanged.
    /// </summary>
    private double NormalizeEnergyWh(double raw)
    {
        // Optional: if it looks like units are mWh (>300Wh unlikely), convert
        if (raw > 300.0) return raw / 1000.0;
        return raw;
    }

    public double? TryGetBatteryCap()
    {
        if (_batt is null) return null;

        _host.UpdateIfNeeded(_batt);

        var raw = _energyCap?.Value;
        if (raw is null) return null;

        return NormalizeEnergyWh((double)raw.Value);
    }

    public double? TryGetDischargeRateW()
    {
        if (_batt is null) return null;

        _host.UpdateIfNeeded(_batt);

        // 1) Prefer power sensor
        var p = _powerW?.Value;
        if (p is not null)
        {
            float w = p.Value;

            // Readings at or below 0.10 W count as not discharging. They return null without
            // touching the average, and the voltage-times-current path is not tried.
            if (w <= 0.10f) return null;

            return Smooth(w);
        }

        // 2) Fallback V*I
        var a = _currentA?.Value;
        var v = _voltageV?.Value;
        if (a is not null && v is not null)
        {
            float w = v.Value * a.Value;

            if (w <= 0.10f) return null;

            return Smooth(w);
        }

        return null;
    }

    /// <summary>
    /// The first sample seeds the average as it is. After that, samples of 10 then 14 give 0.25×14
    /// + 0.75×10 = 11.
    /// </summary>
    private double Smooth(double x)
    {
        if (!_emaInit)
        {
            _emaInit = true;
            _emaW = x;
            return _emaW;
        }

        _emaW = (Alpha * x) + ((1.0 - Alpha) * _emaW);
        return _emaW;
    }

    public void Dispose()
    {
        // nothing (host is external)
    }
}
