/*
 * Records named timing marks measured from process start, each with the gap since the previous
 * mark, and writes them to the log on Dump. Both methods share the mark list under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ObdaVel.Util
{
    public static class StartupProfiler
    {
        private static readonly DateTime _procStart = Process.GetCurrentProcess().StartTime;
        private static readonly object _lock = new();
        private static readonly List<(string Name, double TMs, double DMs)> _marks = new();
        private static double _last;

        public static void Mark(string name)
        {
            double t = (DateTime.Now - _procStart).TotalMilliseconds;
            lock (_lock)
            {
                // _last starts at 0, so the first mark's gap equals its own time since process
                // start.
                _marks.Add((name, t, t - _last));
                _last = t;
            }
        }

        public static void Dump()
        {
            lock (_lock)
                foreach (var m in _marks)
                    SybeTix.Util.Logger.Instance.Log($"[Startup] {m.Name,-26} t+{m.TMs,7:F0}ms (+{m.DMs,6:F0}ms)");
        }
    }
}
