/*
 * Owns a LibreHardwareMonitor computer, which is opened when the host is built and closed on
 * dispose. The battery is always enabled; the other device groups are set by the constructor
 * flags. Device refreshes go through a per-device lock and a per-device timestamp taken from one
 * stopwatch, so callers can set a minimum gap between updates of the same device.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;

namespace BRITEZA.PlatformControl.Metrics
{
    public sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);
        /// <summary>
        /// Updates the device, then recurses into its sub-devices so nested sensors refresh too.
        /// </summary>
        public void VisitHardware(IHardware h) { h.Update(); foreach (var s in h.SubHardware) s.Accept(this); }
        public void VisitSensor(ISensor s) { }
        public void VisitParameter(IParameter p) { }
    }

    public sealed class LhmHost : IDisposable
    {
        public Computer Comp { get; }

        private readonly UpdateVisitor _visitor = new UpdateVisitor();

        // One lock per hardware object, so concurrent callers don't update the same device at once.
        private readonly ConcurrentDictionary<IHardware, object> _locks = new();
        private readonly ConcurrentDictionary<IHardware, long> _lastUpdate = new();
        private readonly Stopwatch _sw = Stopwatch.StartNew();

        public LhmHost(bool enableCpu = true, bool enableGpu = true, bool enableMemory = false, bool enableMainboard = false)
        {
            Comp = new Computer
            {
                IsCpuEnabled = enableCpu,
                IsGpuEnabled = enableGpu,
                IsBatteryEnabled = true,
                IsMemoryEnabled = enableMemory,
                IsMotherboardEnabled = enableMainboard
            };
            Comp.Open();
        }

        /// <summary>
        /// The timestamp is checked and set inside the lock, so callers racing within the gap cause
        /// one update. A gap of 0 always updates. The timestamp defaults to 0, so with a 500 ms gap
        /// a first call at stopwatch time 300 ms returns without updating.
        /// </summary>
        public void UpdateIfNeeded(IHardware hw, int minIntervalMs = 0)
        {
            lock (_locks.GetOrAdd(hw, _ => new object()))
            {
                var now = _sw.ElapsedMilliseconds;
                var last = _lastUpdate.GetOrAdd(hw, 0L);
                if (now - last < minIntervalMs) return;

                hw.Accept(_visitor);
                _lastUpdate[hw] = now;
            }
        }

        public IHardware Cpu => Comp.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
        /// <summary>
        /// Picks the first NVIDIA or AMD GPU, else the first Intel GPU, else null.
        /// </summary>
        public IHardware GpuPreferDiscrete =>
             Comp.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuNvidia || h.HardwareType == HardwareType.GpuAmd)
             ?? Comp.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuIntel);
        public IHardware Battery => Comp.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Battery);

        public void Dispose()
        {
            Comp.Close();
        }
    }
}
