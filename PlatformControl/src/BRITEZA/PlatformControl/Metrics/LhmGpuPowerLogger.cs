/*
 * Logs GPU power readings for a fixed span of time, or until cancelled, writing a line only when a
 * sensor's value is new or has moved by at least a set amount. Each pass refreshes every hardware
 * device through the shared update visitor. It then refreshes each GPU and its sub-devices once
 * more before reading their Power sensors.
 */
using LibreHardwareMonitor.Hardware;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BRITEZA.PlatformControl.Metrics
{
    public static class LhmGpuPowerLogger
    {
        public static async Task LogGpuPowerLiveAsync(Computer computer, TimeSpan duration, TimeSpan interval, float epsilonWatts = 0.25f, CancellationToken ct = default)
        {
            // memoize last printed value per sensor-id so we only print on change
            var lastValues = new Dictionary<string, float>();
            var sw = Stopwatch.StartNew();
            // Elapsed time is checked only at the top of each pass, so the last pass can run past
            // the requested duration by up to one interval plus its own work time.
            while (sw.Elapsed < duration && !ct.IsCancellationRequested)
            {
                computer.Accept(new UpdateVisitor());

                foreach (var hw in computer.Hardware)
                {
                    if (hw.HardwareType == HardwareType.GpuAmd ||
                        hw.HardwareType == HardwareType.GpuNvidia ||
                        hw.HardwareType == HardwareType.GpuIntel)
                    {
                        // deeper refresh for some vendors
                        hw.Update();
                        foreach (var sh in hw.SubHardware) sh.Update();

                        // print all Power sensors (includes rails/totals)
                        foreach (var s in EnumerateAllSensors(hw).Where(x => x.SensorType == SensorType.Power))
                        {
                            var id = s.Identifier.ToString();
                            // A sensor with no value becomes NaN here and is skipped without
                            // touching the stored value.
                            var val = (float)(s.Value ?? float.NaN);
                            if (float.IsNaN(val)) continue;

                            // The stored value changes only when a line is printed, so slow drift
                            // adds up against the last printed value. With epsilon 0.25 and 10.0
                            // printed, a reading of 10.2 is not printed, but a later 10.3 is.
                            if (!lastValues.TryGetValue(id, out var prev) || Math.Abs(val - prev) >= epsilonWatts)
                            {
                                lastValues[id] = val;
                                PlatformLog.Log($"[{DateTime.Now:HH:mm:ss.fff}] GPU={hw.Name} | Sensor={s.Name} | Id={s.Identifier} | {val:F2} W");
                            }
                        }
                    }
                }

                // Cancelling during the wait ends the loop quietly instead of throwing to the
                // caller.
                try { await Task.Delay(interval, ct); } catch (TaskCanceledException) { break; }
            }
        }

        private static IEnumerable<ISensor> EnumerateAllSensors(IHardware hw)
        {
            // Only one level of sub-hardware is walked here; deeper sensors are not read.
            foreach (var s in hw.Sensors) yield return s;
            foreach (var sub in hw.SubHardware)
                foreach (var s in sub.Sensors) yield return s;
        }
    }
}
