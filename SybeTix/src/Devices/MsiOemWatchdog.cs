using System.Diagnostics;
using System.ServiceProcess;
using SybeTix.Util;
using PlatSettings = BRITEZA.PlatformControl.Settings;

namespace SybeTix.Devices;

/// <summary>
/// Keeps watch over the MSI OEM suppression (<see cref="MsiOemSuppressor"/>) for as long as ZD runs.
/// Samples the hunted processes, their scheduled tasks and the MSI Foundation Service, and logs
/// whichever of them reappears or clears.
/// </summary>
internal static class MsiOemWatchdog
{
    private const string Tag = "[OemSuppression]";
    public const int IntervalTicks = 20;

    // Monitor-guarded maps persist across check cycles; _generation orphans old cycles.
    private static readonly object StateLock = new();
    private static readonly Dictionary<string, HashSet<int>> ProcessPids =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> EnabledTasks = new(StringComparer.OrdinalIgnoreCase);

    // At most one check at a time.
    private static int _busy;
    private static int _generation;
    private static bool _serviceRunning;
    // Losing the scheduler must not log "cleared" or re-log once per cycle.
    private static bool _taskQueryFailing;

    /// <summary>Returns immediately; the sampling runs on a worker.</summary>
    public static void Tick()
    {
        // Platform Control off → don't fight the user's own apps.
        if (!PlatSettings.Profiles.ProfileRuntime.Global.ControlTDP) return;
        if (!MsiOemSuppressor.IsSuppressed) return;
        // The flag is released in the worker's finally, so a check that throws still frees the
        // next tick. Ticks that arrive while a check is running are skipped, not queued.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        int generation = Volatile.Read(ref _generation);
        _ = Task.Run(() =>
        {
            try { Check(generation); }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} watchdog check failed: {ex.GetType().Name}: {ex.Message}"); }
            finally { Volatile.Write(ref _busy, 0); }
        });
    }

    /// <summary>Orphans any in-flight check and forgets the map, so each suppression session
    /// begins by assuming nothing is running.</summary>
    public static void Reset()
    {
        lock (StateLock)
        {
            Interlocked.Increment(ref _generation);
            ProcessPids.Clear();
            EnabledTasks.Clear();
            _serviceRunning = false;
            _taskQueryFailing = false;
        }
    }

    private static void Check(int generation)
    {
        // 1. Hunted processes: pids per name.
        var currentPids = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in MsiOemSuppressor.ProcessNames)
            currentPids[name] = new HashSet<int>();
        Process[] procs = Process.GetProcesses();
        try
        {
            foreach (Process p in procs)
            {
                // ProcessName throws once the process has exited, so that process is skipped for
                // this cycle.
                try { if (currentPids.TryGetValue(p.ProcessName, out HashSet<int>? set)) set.Add(p.Id); }
                catch (InvalidOperationException) { /* raced with exit */ }
            }
        }
        finally { foreach (Process p in procs) p.Dispose(); }

        // 2. Scheduled tasks. A query failure must not read as "tasks gone",
        //    so track liveness separately and keep the last known state on failure.
        HashSet<string>? currentEnabled = new(StringComparer.OrdinalIgnoreCase);
        string? queryError = null;
        try
        {
            using MsiTaskScheduler sched = MsiTaskScheduler.Connect();
            foreach (string path in MsiOemSuppressor.TaskNames)
            {
                MsiTaskScheduler.TaskInfo? info = sched.Find(path, true);
                if (info != null && info.Enabled) currentEnabled.Add(path);
            }
        }
        catch (Exception ex) { currentEnabled = null; queryError = ex.GetType().Name + ": " + ex.Message; }

        // 3. The service's PID only matters at a fresh running transition, so look it up outside the lock.
        MsiOemSuppressor.ServiceState? service = null;
        try { service = MsiOemSuppressor.ReadService(); }
        catch (Exception) { /* unreadable service config must not break the process watch */ }
        // StartPending counts as running, so a service that is still starting reports as
        // reappeared.
        bool serviceRunning = service?.Status is ServiceControllerStatus.Running
                            or ServiceControllerStatus.StartPending;
        // The WMI lookup runs only on a not-running to running transition, once per reappearance
        // rather than every cycle. The unlocked read of _serviceRunning can be stale, which at
        // worst costs one extra lookup or leaves an empty pid in the log.
        string servicePid = serviceRunning && !Volatile.Read(ref _serviceRunning)
            ? ServicePid(service!.ServiceName) : "";

        // 4. Publish only if the suppression session that produced this snapshot is still live.
        lock (StateLock)
        {
            // A check that started before Reset carries the old generation and is dropped here, so
            // its snapshot cannot repopulate the maps that Reset just cleared.
            if (generation != _generation) return;

            foreach (var (name, set) in currentPids)
            {
                ProcessPids.TryGetValue(name, out HashSet<int>? previous);
                // After Reset, or on the first cycle, every running pid counts as new and is
                // logged once.
                previous ??= new HashSet<int>();
                foreach (int pid in set)
                {
                    if (!previous.Contains(pid))
                        Logger.Instance.Log($"{Tag} reappeared: {name} pid:{pid}");
                }
                // "Cleared" fires only when a name goes from at least one pid to none. A pid swap
                // within one cycle logs only the new pid as reappeared.
                if (previous.Count > 0 && set.Count == 0)
                    Logger.Instance.Log($"{Tag} cleared: {name}");
                // Storing the whole set lets an exited pid that later reappears log again.
                ProcessPids[name] = set;
            }

            // A failed query keeps EnabledTasks untouched and logs the error once until a query
            // succeeds again, so a lost scheduler never reports every task as cleared.
            if (currentEnabled == null)
            {
                if (!_taskQueryFailing)
                    Logger.Instance.LogError($"{Tag} watchdog cannot read MSI scheduled tasks: {queryError}");
                _taskQueryFailing = true;
            }
            else
            {
                _taskQueryFailing = false;
                foreach (string path in MsiOemSuppressor.TaskNames)
                {
                    bool enabled = currentEnabled.Contains(path);
                    bool wasEnabled = EnabledTasks.Contains(path);
                    if (enabled && !wasEnabled)
                    {
                        Logger.Instance.Log($"{Tag} reappeared: task {path} (enabled)");
                        EnabledTasks.Add(path);
                    }
                    else if (!enabled && wasEnabled)
                    {
                        Logger.Instance.Log($"{Tag} cleared: task {path}");
                        EnabledTasks.Remove(path);
                    }
                }
            }

            if (serviceRunning && !_serviceRunning)
                Logger.Instance.Log($"{Tag} reappeared: service {service!.ServiceName} pid:{servicePid} ({service.Status}, {service.StartType})");
            else if (!serviceRunning && _serviceRunning)
                Logger.Instance.Log($"{Tag} cleared: service {service?.ServiceName ?? "MSI Foundation Service"}");
            _serviceRunning = serviceRunning;
        }
    }

    private static string ServicePid(string serviceName)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessId FROM Win32_Service WHERE Name = '" + serviceName.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
            using System.Management.ManagementObjectCollection results = searcher.Get();
            foreach (System.Management.ManagementObject obj in results)
            {
                // Only the first match is used. "?" stands for no match, a null value or a failed
                // query.
                using (obj) return Convert.ToString(obj["ProcessId"]) ?? "?";
            }
        }
        catch (Exception) { }
        return "?";
    }
}
