using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Windows.ApplicationModel;
using BRITEZA.PlatformControl.AutoPilot;
using BRITEZA.PlatformControl.Performance;
using BRITEZA.PlatformControl.Processor;
using BRITEZA.PlatformControl.Settings.Profiles;
using SybeTix.Services;
using SybeTix.Util;

namespace SybeTix.Devices
{
    /// <summary>
    /// Support for the Acer Predator handheld (model "Predator PA08"): detection, the TDP
    /// driver gate, diagnostics of the PredatorSense services and processes, relaunching the
    /// PredatorSense launcher task, and handing the power limits back to the firmware.
    /// PredatorSense is left running; <see cref="LogState"/> records what it is doing.
    /// </summary>
    internal static class AcerAtlasOem
    {
        /// <summary>
        /// Prefix on every log line from this class, so a support log can be filtered to this
        /// device.
        /// </summary>
        internal const string Tag = "[AcerAtlas]";

        /// <summary>
        /// 0 until the exit restore has been claimed, then 1 for the rest of the process. It is
        /// never reset, so the exit restore runs at most once.
        /// </summary>
        private static int _exitPowerLimitRestoreDone;

        internal const string DeviceName = "AcerAtlas8";

        /// <summary>Scheduled task that launches PredatorSense.</summary>
        private const string TaskName = "PredatorHandheldLauncher";

        /// <summary>
        /// Used only by the startup diagnostics. It is compared against each package's Id.Name,
        /// ignoring case.
        /// </summary>
        private const string WidgetPackageName = "ULICTekInc.PredatorSenseforHandHeldWidget";

        /// <summary>What PredatorSense runs as.</summary>
        internal static readonly string[] ServiceNames = { "AcerHandheld.Service", "AASHHSvc" };

        /// <summary>Vendor process names.</summary>
        internal static readonly string[] ProcessNames =
        {
            "Handheld.Service",
            "AcerCentralService",
            "AcerAgentService",
            "AcerHardwareService",
            "PredatorHandheldLauncher",
            "Handheld.Desktop",
            "Handheld.Widget"
        };

        /// <summary>Process-table prefixes the diagnostic log picks up for field reports.</summary>
        private static readonly string[] ProcessPrefixes = { "Acer", "Handheld", "Predator" };

        /// <summary>
        /// Upper bound on waiting for PerformanceManager.Ready, both in the driver gate and in the
        /// startup restore.
        /// </summary>
        private static readonly TimeSpan ControllerWait = TimeSpan.FromSeconds(30);

        /// <summary>Second measurement point to tell "stays stopped" from "restarts later".</summary>
        private static readonly TimeSpan FollowUpDelay = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Cap on the foreground wait for the task Run(). The wait is bounded rather than
        /// hanging the caller; the run is left to finish.
        /// </summary>
        private static readonly TimeSpan RelaunchCap = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Cap on the foreground wait for the firmware-limit restore; past it the restore
        /// is left to finish on its own.
        /// </summary>
        private static readonly TimeSpan PowerLimitRestoreCap = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Manufacturer must equal "Acer" after trimming, ignoring case. Model must start with
        /// "Predator PA08" after trimming, ignoring case. A null model gives false. For example, "
        /// acer " with "Predator PA08-71" matches; "Acer Inc." does not.
        /// </summary>
        internal static bool Matches(string systemManufacturer, string systemModel)
            => string.Equals(systemManufacturer?.Trim(), "Acer", StringComparison.OrdinalIgnoreCase)
            && (systemModel?.Trim().StartsWith("Predator PA08", StringComparison.OrdinalIgnoreCase) ?? false);

        /// <summary>
        /// Evaluated once the processor controller has finished starting (or the wait has
        /// run out). Returns the gate state and its machine-readable reason, for the startup
        /// log line.
        /// </summary>
        internal static (PawnIoState? State, string Reason) EvaluateTdpDriver(CancellationToken ct)
        {
            // Waiting on Ready from the UI thread would stall the window, so the gate is
            // not evaluated there.
            if (System.Windows.Application.Current?.Dispatcher.CheckAccess() ?? false)
            {
                // A null state tells the caller the gate was not evaluated. Callers must treat it
                // as "not ready", not as "not required".
                Logger.Instance.LogError(Tag + " TDP driver gate called on the UI thread; treated as not ready");
                return (null, "called on the UI thread");
            }

            // Both a timeout and a faulted controller start fall through to evaluation. Only
            // cancellation propagates.
            try
            {
                if (!PerformanceManager.Ready.Wait(ControllerWait, ct))
                {
                    Logger.Instance.Log($"{Tag} processor controller not ready after {ControllerWait.TotalSeconds:0}s; evaluating anyway");
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                Logger.Instance.Log($"{Tag} processor controller start faulted ({e.GetBaseException().Message}); evaluating anyway");
            }

            // Bring the driver service up when it is installed.
            if (PawnIOInstaller.IsInstalled())
            {
                // Blocking on the async start cannot stall the window, because UI-thread calls
                // returned above.
                bool started = PawnIOInstaller.TryStartServiceAsync().GetAwaiter().GetResult();
                Logger.Instance.Log($"{Tag} PawnIO service running:{started}");
            }

            // Refresh runs after the service start so the state reflects it. Tuple elements
            // evaluate left to right, so Reason is read after this Refresh.
            return (TdpDriverRequirement.Refresh(), TdpDriverRequirement.Reason);
        }

        /// <summary>Vendor services currently running, for before/after measurement.</summary>
        internal static List<string> RunningServices()
            => ServiceNames
                .Where(n => ReadService(n).Status == ServiceControllerStatus.Running)
                .ToList();

        /// <summary>
        /// Service and process state for measurement. Observation only: nothing is changed.
        /// </summary>
        internal static void LogState(string when)
        {
            // Callers only measure, so any failure is logged here and never propagates.
            try
            {
                Logger.Instance.Log(Tag + " " + when + ": services "
                    + string.Join(", ", ServiceNames.Select(n => n + "=" + ReadService(n).Detail)));
                Logger.Instance.Log($"{Tag} {when}: processes {DescribeVendorProcesses()}");
            }
            catch (Exception e)
            {
                Logger.Instance.LogError($"{Tag} {when}: state log failed: {e.Message}");
            }
        }

        /// <summary>
        /// One measurement a minute after the event, on a background task. Nothing waits on it.
        /// </summary>
        internal static void ScheduleFollowUp()
        {
            // Fire-and-forget. Every exception is caught inside, so the discarded task never
            // faults.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(FollowUpDelay).ConfigureAwait(false);
                    LogState($"+{FollowUpDelay.TotalSeconds:0}s after suppression");
                }
                catch (Exception e)
                {
                    Logger.Instance.LogError(Tag + " follow-up measurement failed: " + e.Message);
                }
            });
        }

        /// <summary>
        /// One diagnostic block describing the device, so a support log alone shows what the
        /// gate decided and why. Detection fields come from SystemHardwareInfo.
        /// </summary>
        internal static void LogStartupDiagnostics(bool? cpuSensorsReadable)
        {
            try
            {
                Logger.Instance.Log($"{Tag} detection: system manufacturer='{SystemHardwareInfo.SystemManufacturer}' "
                    + $"model='{SystemHardwareInfo.SystemModel}' board manufacturer='{SystemHardwareInfo.Manufacturer}' "
                    + $"product='{SystemHardwareInfo.ProductName}'");

                // Read separately so a throwing getter still lets the rest of the block be logged.
                string state, reason;
                try
                {
                    state = TdpDriverRequirement.State.ToString();
                    reason = TdpDriverRequirement.Reason ?? "none";
                }
                catch (Exception e) { state = "unreadable"; reason = e.Message; }

                Logger.Instance.Log($"{Tag} TDP driver: requires={TdpDriverRequirement.RequiresPawnIO} state={state} reason={reason}");
                // A null value is logged as "unknown", not as false.
                Logger.Instance.Log(Tag + " CPU sensors readable: " + (cpuSensorsReadable.HasValue ? cpuSensorsReadable.Value.ToString() : "unknown"));
                LogState("startup");
                // "\\" in the interpolated string emits a single backslash before the task name.
                Logger.Instance.Log($"{Tag} startup: task \\{TaskName} {DescribeTask()}");
                Logger.Instance.Log(Tag + " startup: widget package " + DescribeWidgetPackage());
            }
            catch (Exception e) { Logger.Instance.LogError(Tag + " startup diagnostics failed: " + e.Message); }
        }

        /// <summary>Processes whose presence means PredatorSense is running.</summary>
        private static readonly string[] PredatorSenseProcesses = { "PredatorHandheldLauncher", "Handheld.Desktop" };

        /// <summary>
        /// Whether the vendor launcher or panel is running right now.
        /// </summary>
        internal static bool IsPredatorSenseRunning()
        {
            // A name whose lookup throws is skipped, not counted as running. If every lookup
            // throws, the result is false.
            foreach (string name in PredatorSenseProcesses)
            {
                Process[] matches;
                bool found;
                try { matches = Process.GetProcessesByName(name); }
                catch (Exception e)
                {
                    Logger.Instance.Log($"{Tag} could not look for '{name}' ({e.GetType().Name}: {e.Message})");
                    continue;
                }
                // Every returned Process is disposed before returning, including when a match was
                // found.
                found = matches.Length != 0;
                foreach (var p in matches) p.Dispose();
                if (found) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the PredatorHandheldLauncher task. Never changes the task definition. Disabled
        /// or missing tasks are logged, not forced.
        /// </summary>
        internal static void RelaunchPredatorSense()
        {
            // The scheduler calls run on the thread pool, so the caller waits at most RelaunchCap.
            Task run = Task.Run(() =>
            {
                using (MsiTaskScheduler scheduler = MsiTaskScheduler.Connect())
                {
                    MsiTaskScheduler.TaskInfo task = scheduler.Find(TaskName, false);
                    if (task == null)
                    {
                        Logger.Instance.Log("[AcerAtlas] relaunch: task \\PredatorHandheldLauncher not found; PredatorSense not relaunched");
                        return;
                    }
                    if (!task.Enabled)
                    {
                        Logger.Instance.Log("[AcerAtlas] relaunch: task " + task.Path + " is disabled; not run (not modified)");
                        return;
                    }
                    scheduler.Run(task.Path);
                    Logger.Instance.Log("[AcerAtlas] relaunch: task " + task.Path + " Run() issued");
                }
            });
            try
            {
                // On timeout the task keeps running. A fault within the cap makes Wait throw,
                // which is handled below.
                if (!run.Wait(RelaunchCap))
                    Logger.Instance.Log($"{Tag} relaunch: task run still pending after {RelaunchCap.TotalSeconds:0}s; left to finish");
            }
            catch (AggregateException e)
            {
                Exception x = e.GetBaseException();
                // HResult is printed as eight hex digits, for example -2147467259 as 0x80004005.
                Logger.Instance.LogError($"{Tag} relaunch: task run failed ({x.GetType().Name} hr=0x{x.HResult:X8}: {x.Message})");
            }
        }

        /// <summary>
        /// Hands the power limits back to the firmware defaults, waiting at most
        /// <see cref="PowerLimitRestoreCap"/> for the result.
        /// </summary>
        internal static void RestoreFirmwarePowerLimits(string reason)
        {
            // Started before Task.Run, so the logged time includes the thread-pool queue delay.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            System.Threading.Tasks.Task<PowerLimitRestoreResult> work = System.Threading.Tasks.Task.Run(
                () => PowerLimitRestore.RestoreFirmwareLimits(reason));
            try
            {
                // On timeout this returns without touching Result, and the restore keeps running.
                if (!work.Wait(PowerLimitRestoreCap))
                {
                    Logger.Instance.Log($"{Tag} power limits ({reason}): no result after {PowerLimitRestoreCap.TotalSeconds:0}s; continuing, left to finish");
                    return;
                }

                // Wait returned true, so Result does not block here.
                PowerLimitRestoreResult r = work.Result;
                Logger.Instance.Log($"{Tag} power limits ({reason}): {r.Outcome} reason={r.Reason ?? "none"} "
                    + $"before={Hex(r.Before)} written={Hex(r.Written)} in {sw.ElapsedMilliseconds}ms");
            }
            catch (AggregateException e)
            {
                Exception x = e.GetBaseException();
                Logger.Instance.LogError($"{Tag} power limits ({reason}): threw {x.GetType().Name}: {x.Message}");
            }
        }

        /// <summary>
        /// Same restore for the exit path, which runs only once. Stops AutoPilot and blocks
        /// TDP writes first so nothing rewrites the limits after the restore.
        /// </summary>
        internal static void RestoreFirmwarePowerLimitsOnExit(string blockReason)
        {
            // Exchange returns the previous value, so only the first caller sees 0. Concurrent or
            // repeated exit calls return immediately.
            if (Interlocked.Exchange(ref _exitPowerLimitRestoreDone, 1) != 0) return;

            // Order matters: stop AutoPilot, then block TDP writes, then restore. A failed step is
            // logged and the next step still runs.
            try { AutoPilotManager.StopAutoPilot(); }
            catch (Exception e) { Logger.Instance.LogError(Tag + " power limits (exit): StopAutoPilot threw " + e.GetBaseException().Message); }
            try { PerformanceManager.BlockTdpWrites(blockReason); }
            catch (Exception e) { Logger.Instance.LogError(Tag + " power limits (exit): BlockTdpWrites threw " + e.GetBaseException().Message); }

            RestoreFirmwarePowerLimits("exit");
        }

        /// <summary>
        /// Same restore at startup while hardware control is off, once the processor
        /// controller is ready and only where the TDP driver requires PawnIO.
        /// </summary>
        internal static void RestoreFirmwarePowerLimitsAtStartup(bool isAtlas)
        {
            // This Wait takes no token, so the caller can block for up to ControllerWait.
            const string context = "startup, hardware control off";
            try
            {
                if (!PerformanceManager.Ready.Wait(ControllerWait))
                {
                    // Only the Atlas path logs. Other callers return silently.
                    if (isAtlas)
                        Logger.Instance.Log($"{Tag} power limits ({context}): processor controller not ready after {ControllerWait.TotalSeconds:0}s; not restored");
                    return;
                }

                // Returns silently when PawnIO is not required.
                if (!TdpDriverRequirement.RequiresPawnIO) return;
                // Checked after the wait because the setting can change during it.
                if (ProfileRuntime.Global.ControlTDP)
                {
                    Logger.Instance.Log($"{Tag} power limits ({context}): hardware control turned on meanwhile; not restored");
                    return;
                }

                // The start result is ignored; the restore is attempted either way.
                if (PawnIOInstaller.IsInstalled()) PawnIOInstaller.TryStartServiceAsync().GetAwaiter().GetResult();
                RestoreFirmwarePowerLimits(context);
            }
            catch (Exception e)
            {
                if (isAtlas)
                    Logger.Instance.LogError($"{Tag} power limits ({context}): not restored ({e.GetBaseException().Message})");
            }
        }

        /// <summary>
        /// Null prints as "none"; 255 prints as 0x00000000000000FF.
        /// </summary>
        private static string Hex(ulong? v) => v.HasValue ? $"0x{v.Value:X16}" : "none";

        private static (ServiceControllerStatus? Status, string Detail) ReadService(string name)
        {
            try
            {
                // A new controller per read, disposed each time, so the status is current.
                using (var sc = new ServiceController(name))
                {
                    ServiceControllerStatus s = sc.Status;
                    // Detail takes the form "StartType/Status", for example "Automatic/Running".
                    return (s, sc.StartType + "/" + s);
                }
            }
            catch (InvalidOperationException e)
            {
                // A missing service surfaces as InvalidOperationException. Its inner message is
                // preferred because it carries the cause.
                return (null, "not found or unreadable (" + (e.InnerException?.Message ?? e.Message) + ")");
            }
            catch (Exception e)
            {
                return (null, "unreadable (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        /// <summary>
        /// Names of running processes that share the expected prefixes, so changed
        /// filenames are caught in the field.
        /// </summary>
        private static string DescribeVendorProcesses()
        {
            var found = new List<string>();
            // Each Process is disposed through the using below, including those whose name read
            // throws.
            Process[] all = Process.GetProcesses();
            for (int i = 0; i < all.Length; i++)
            {
                using (Process p = all[i])
                    try
                    {
                        // ProcessName can throw for a process that has exited. The empty catch
                        // keeps one such process from aborting the scan.
                        if (ProcessPrefixes.Any(x => p.ProcessName.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
                            found.Add(p.ProcessName + "(" + p.Id + ")");
                    }
                    catch { }
            }
            // Sorted ignoring case so the line is comparable across runs. No matches gives "none".
            return found.Count == 0 ? "none" : string.Join(", ", found.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
        }

        private static string DescribeTask()
        {
            try
            {
                using (MsiTaskScheduler scheduler = MsiTaskScheduler.Connect())
                {
                    MsiTaskScheduler.TaskInfo task = scheduler.Find(TaskName, false);
                    // Output takes the form "<path> enabled", "<path> disabled" or "<path>
                    // enabled+running".
                    return task == null
                        ? "not found"
                        : task.Path + " " + (task.Enabled ? "enabled" : "disabled") + (task.Running ? "+running" : "");
                }
            }
            catch (Exception e) { return $"unreadable ({e.GetType().Name}: {e.Message})"; }
        }

        private static string DescribeWidgetPackage()
        {
            try
            {
                // The name comparison ignores case. Several matching packages are joined with ";
                // ".
                var packages = new Windows.Management.Deployment.PackageManager()
                    .FindPackagesForUser(string.Empty)
                    .Where(p => string.Equals(p.Id.Name, WidgetPackageName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                return packages.Count == 0
                    ? WidgetPackageName + " not installed for this user"
                    : string.Join("; ", packages.Select(p => p.Id.FullName + " ok:" + p.Status.VerifyIsOK() + " disabled:" + p.Status.Disabled));
            }
            catch (Exception e) { return $"unreadable ({e.GetType().Name} hr=0x{e.HResult:X8}: {e.Message})"; }
        }
    }
}
