using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using SybeTix.Data;
using SybeTix.Util;

namespace SybeTix.Devices
{
    /// <summary>
    /// Shuts off the MSI OEM software (the MSI Center M tasks, the "MSI
    /// Foundation Service" and the MSI processes) while ObdaVel runs, and puts
    /// the tasks and the service back afterwards.
    ///
    /// The original state of every suppressed task and of the service is
    /// recorded in the settings database BEFORE it is first modified, and
    /// restored from that record. The snapshot is only deleted after every
    /// restore step succeeded; otherwise it is kept so the next start or the
    /// next exit retries.
    ///
    /// An existing snapshot is never overwritten, only extended with the MSI
    /// items that were missing when it was recorded. Whether an item is
    /// suppressed is decided by its presence in the snapshot.
    /// </summary>
    internal static class MsiOemSuppressor
    {
        /// <summary>Every log line this class emits starts with this, so
        /// "grep OemSuppression" finds the whole sequence even though
        /// sub-steps run through the generic TryStep wrapper.</summary>
        internal const string Tag = "[OemSuppression]";

        internal static readonly string[] TaskNames =
        {
            "MSI_Center_M_Server",
            "MSI_Center_M_Updater",
        };

        // Process names that keep MSI Center's UI and OSD alive after its
        // tasks and services are disabled.
        internal static readonly string[] ProcessNames =
        {
            "MSI Center M",
            "Gamebar_Widget",
            "MSIAPService",
            "MSI_Center_M_Server",
            "MSI_Center_M_Server_ControlMode",
            "MCMOSDInfo",
            "MSI Center OSD Info",
        };

        private const string SnapshotKey = "MsiOemSuppressionSnapshot";
        private const string ServerTaskName = "MSI_Center_M_Server";

        // The MSI Foundation Service by its display name; ServiceController
        // accepts the display name and resolves the real service name itself.
        internal const string ServiceDisplayName = "MSI Foundation Service";

        private static readonly TimeSpan ServiceStopTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan WaitSlice = TimeSpan.FromMilliseconds(250);

        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_QUERY_CONFIG = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint OpenService(nint scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(
            nint service, uint serviceType, uint startType, uint errorControl,
            string? binaryPathName, string? loadOrderGroup, nint tagId, string? dependencies,
            string? serviceStartName, string? password, string? displayName);

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        private static extern bool CloseServiceHandle(nint handle);

        // True between a completed Apply and the next Restore. Volatile so the
        // exit path and a background thread always see the current value.
        private static volatile bool _suppressed;


        public static bool IsSuppressed => _suppressed;

        // Whether a suppression snapshot exists in the settings DB, i.e.
        // whether a restore is pending.
        public static bool HasSnapshot() =>
            !string.IsNullOrWhiteSpace(DatabaseHelper.GetAppSettingText(SnapshotKey));


        // Description of what an enabled suppression does

        public static string DescribePlan()
        {
            string snapshot;
            try
            {
                snapshot = HasSnapshot() ? "existing snapshot kept" : "would record original state first";
            }
            catch (System.Exception e)
            {
                // Must never throw.
                snapshot = $"snapshot state unreadable ({e.GetType().Name})";
            }
            return $"{Tag} would: stop+disable tasks [{string.Join(", ", TaskNames)}]; " +
                $"set service '{ServiceDisplayName}' to Disabled and stop it; " +
                $"kill [{string.Join(", ", ProcessNames)}]; {snapshot}";
        }


        // Suppression

        public static void Apply(CancellationToken ct = default)
        {
            var sw = Stopwatch.StartNew();
            int failures = 0;
            int killed = 0;
            string outcome = "done";
            Logger.Instance.Log($"{Tag} Apply - begin");
            try
            {
                // Record the original state first. If that is not possible, the
                // tasks and the service are NOT suppressed: without a snapshot
                // there is nothing to restore them from.
                MsiOemSnapshot? snap;
                try
                {
                    snap = EnsureSnapshot();
                }
                catch (System.Exception e)
                {
                    failures++;
                    snap = null;
                    Logger.Instance.LogError($"{Tag} snapshot unavailable ({Describe(e)}) — tasks and service left untouched this run; processes are still killed");
                }
                ct.ThrowIfCancellationRequested();

                // Tasks and the service are touched only when a snapshot object exists; processes
                // below are killed regardless, since killing them needs no restore.
                if (snap is not null && !TryStep("tasks", () => { SuppressTasks(snap); }))
                    failures++;

                ct.ThrowIfCancellationRequested();

                if (snap is not null && !TryStep("service", () => { SuppressService(snap, ct); }))
                    failures++;

                ct.ThrowIfCancellationRequested();

                foreach (string process in ProcessNames)
                {
                    var (found, stopped) = TaskbarManager.KillProcesses(process);
                    killed += stopped;
                    if (found == 0)
                    {
                        Logger.Instance.Log($"{Tag} process '{process}': not found");
                    }
                    else
                    {
                        Logger.Instance.Log($"{Tag} process '{process}': killed {stopped}/{found}");
                        // Counting partial kills as failures makes the final log show processes
                        // that survived.
                        if (stopped < found)
                            failures++;
                    }
                }

                // This is reached only when no exception escaped, so cancellation leaves the flag
                // false even if some items were already changed; the snapshot still lets Restore
                // undo them.
                _suppressed = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                outcome = "CANCELLED";
                throw;
            }
            finally
            {
                Logger.Instance.Log(
                    $"{Tag} Apply {outcome} in {sw.ElapsedMilliseconds}ms (processes killed:{killed} failures:{failures})");
            }
        }

        private static MsiOemSnapshot EnsureSnapshot()
        {
            string? stored = DatabaseHelper.GetAppSettingText(SnapshotKey);
            bool hadSnapshot = !string.IsNullOrWhiteSpace(stored);
            MsiOemSnapshot snap;
            if (hadSnapshot)
            {
                // An unreadable snapshot throws here, and Apply then skips the tasks and the
                // service; the stored text stays for Restore to report.
                if (!MsiOemSnapshot.TryParse(stored!, out var recorded))
                    // Never record over a snapshot we cannot read: it may still
                    // hold the only record of the original state.
                    throw new InvalidDataException("stored snapshot is unreadable; refusing to record a new original over it");
                snap = recorded!;   // non-null: the parse just succeeded
            }
            else
            {
                snap = new MsiOemSnapshot { CapturedUtc = System.DateTime.UtcNow };
            }

            // Items can appear after the first suppression, so a later run
            // extends the record instead of leaving those new items outside
            // restore forever. Items already on record keep their ORIGINAL entry.
            bool added = false;
            // The scheduler is opened only when some task still lacks a record, so a complete
            // snapshot causes no task lookup.
            if (TaskNames.Any(n => snap.FindTask(n) is null))
            {
                // A failure to read tasks is only logged; the service can still be recorded, and
                // the snapshot returned just excludes those tasks, which SuppressTasks then leaves
                // alone.
                TryStep("snapshot tasks", () =>
                {
                    using var ts = MsiTaskScheduler.Connect();
                    foreach (string name in TaskNames)
                    {
                        if (snap.FindTask(name) is not null) continue;
                        var info = ts.Find(name);
                        if (info is null) continue;
                        // Tasks that do not exist now are not recorded, so they can be picked up
                        // by a later run once they appear.
                        added |= snap.TryAddTask(new MsiTaskOriginal
                        {
                            Name = name,
                            Path = info.Path,
                            Enabled = info.Enabled,
                        });
                    }
                });
            }
            if (snap.Service is null)
            {
                TryStep("snapshot service", () =>
                {
                    var state = ReadService();
                    if (state is null) return;
                    // WasRunning counts StartPending as running, so a service caught starting is
                    // started again on restore.
                    added |= snap.TryAddService(new MsiServiceOriginal
                    {
                        ServiceName = state.ServiceName,
                        DisplayName = state.DisplayName,
                        StartType = state.StartType.ToString(),
                        WasRunning = state.Status is ServiceControllerStatus.Running
                            or ServiceControllerStatus.StartPending,
                        ImagePath = state.ImagePath,
                    });
                });
            }

            // The database is written only when something new was recorded, so an unchanged
            // snapshot is never rewritten and its CapturedUtc stays the time of the first record.
            if (added)
            {
                // Stored before anything is changed.
                string json = snap.ToJson();
                DatabaseHelper.SetAppSettingText(SnapshotKey, json);
                Logger.Instance.Log($"{Tag} snapshot {(hadSnapshot ? "extended" : "stored")}: {json}");
            }
            else if (hadSnapshot)
            {
                Logger.Instance.Log($"{Tag} snapshot kept (captured {snap.CapturedUtc:u}), not overwritten");
            }
            else
            {
                Logger.Instance.Log($"{Tag} no MSI task or service found; nothing to snapshot");
            }

            return snap;
        }

        private static void SuppressTasks(MsiOemSnapshot snap)
        {
            using var ts = MsiTaskScheduler.Connect();
            foreach (string name in TaskNames)
            {
                TryStep($"task '{name}'", () =>
                {
                    var info = ts.Find(name);
                    if (info is null)
                    {
                        Logger.Instance.Log($"{Tag} task '{name}': not found");
                        return;
                    }
                    // Decided by snapshot presence: a task without a recorded
                    // original could never be restored, so it is not touched.
                    if (snap.FindTask(name) is null)
                    {
                        Logger.Instance.Log($"{Tag} task '{name}' ({info.Path}): found but not in snapshot, left untouched");
                        return;
                    }
                    // A task that is disabled but still running is still passed to Disable, which
                    // may stop the running instance as well.
                    if (!info.Enabled && !info.Running)
                    {
                        Logger.Instance.Log($"{Tag} task '{name}' ({info.Path}): found, already disabled");
                        return;
                    }
                    ts.Disable(info.Path);
                    Logger.Instance.Log($"{Tag} task '{name}' ({info.Path}): found, {DescribeTask(info)} -> {DescribeTask(ts.Find(name))}");
                });
            }
        }

        private static void SuppressService(MsiOemSnapshot snap, CancellationToken ct)
        {
            var state = ReadService();
            if (state is null)
            {
                Logger.Instance.Log($"{Tag} service '{ServiceDisplayName}': not found");
                return;
            }
            Logger.Instance.Log($"{Tag} service '{state.DisplayName}' resolved to name '{state.ServiceName}', ImagePath: {state.ImagePath ?? "(none)"}");

            // Decided by snapshot presence, not by the current ImagePath.
            if (snap.Service is null)
            {
                Logger.Instance.Log($"{Tag} service '{state.ServiceName}': not in snapshot, left untouched");
                return;
            }
            // Both conditions must already hold to skip the service; a Disabled service that is
            // still running is still stopped below.
            if (state.StartType == System.ServiceProcess.ServiceStartMode.Disabled
                && state.Status == ServiceControllerStatus.Stopped)
            {
                Logger.Instance.Log($"{Tag} service '{state.ServiceName}': already Disabled + Stopped");
                return;
            }
            // The start type is set to Disabled before stopping, so recovery actions or dependants
            // cannot bring the service straight back up.
            if (state.StartType != System.ServiceProcess.ServiceStartMode.Disabled)
                SetStartType(state.ServiceName, System.ServiceProcess.ServiceStartMode.Disabled);

            using (var sc = new ServiceController(state.ServiceName))
            {
                sc.Refresh();
                if (sc.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
                {
                    try
                    {
                        sc.Stop();
                    }
                    catch (InvalidOperationException e)
                    {
                        Logger.Instance.LogError($"{Tag} service '{state.ServiceName}': Stop() failed ({Describe(e)})");
                    }
                }
                // Stop() returns without waiting.
                WaitForStatus(sc, ServiceControllerStatus.Stopped, ServiceStopTimeout, ct);
            }

            var after = ReadService();
            Logger.Instance.Log(
                $"{Tag} service '{state.ServiceName}': {state.StartType}/{state.Status} -> {DescribeService(after)}");
        }


        // Restore (the ONLY place anything returns to its original state)

        /// <summary>
        /// Restores every tracked item to what the snapshot recorded.
        /// Returns true when nothing is left to restore - either because the
        /// restore succeeded or because there never was a snapshot - and
        /// false when the snapshot had to be KEPT so that the next start or
        /// the next exit tries again.
        /// </summary>
        /// <param name="configOnly">
        /// Apply the startup configuration but do NOT start the service /
        /// re-run the tasks.
        /// </param>
        public static bool Restore(bool configOnly = false)
        {
            var sw = Stopwatch.StartNew();
            // Cleared first, before anything is restored.
            _suppressed = false;
            bool done = false;
            string outcome = "done";

            Logger.Instance.Log($"{Tag} Restore - begin{(configOnly ? " (config-only)" : "")}");
            try
            {
                string? json = DatabaseHelper.GetAppSettingText(SnapshotKey);
                if (string.IsNullOrWhiteSpace(json))
                {
                    outcome = "no snapshot, nothing to restore";
                    done = true;
                    return done;
                }
                // An unparsable snapshot returns false without deleting it, so every later Restore
                // fails the same way until the record is removed.
                if (!MsiOemSnapshot.TryParse(json!, out var snap))
                {
                    // Keep the record so the next run can decide and try again.
                    outcome = "FAILED (snapshot unreadable, kept for inspection)";
                    Logger.Instance.LogError($"{Tag} snapshot unreadable: {json}");
                    return done;
                }
                Logger.Instance.Log($"{Tag} restoring from snapshot: " + json);

                done = true;
                // The service is restored before the tasks so the server task, when run, finds its
                // service already set to its original start mode.
                if (snap.Service is not null)
                    done &= TryStep("restore service", () => { RestoreService(snap.Service, configOnly); });

                if (snap.Tasks.Count > 0)
                    done &= TryStep("restore tasks", () =>
                    {
                        if (!RestoreTasks(snap, configOnly))
                            throw new InvalidOperationException("one or more tasks were not restored");
                    });

                if (done)
                {
                    DatabaseHelper.DeleteAppSetting(SnapshotKey);
                    Logger.Instance.Log($"{Tag} snapshot deleted");
                }
                else
                {
                    // Not deleted: the next start (or exit) retries.
                    outcome = "FAILED (snapshot kept for retry)";
                }
                return done;
            }
            catch (System.Exception e)
            {
                done = false;
                outcome = "FAILED";
                Logger.Instance.LogError($"{Tag} Restore failed: {Describe(e)}");
                return done;
            }
            finally
            {
                Logger.Instance.Log($"{Tag} Restore {outcome} in {sw.ElapsedMilliseconds}ms");
            }
        }

        private static void RestoreService(MsiServiceOriginal original, bool configOnly)
        {
            var state = ReadService();
            if (state is null)
            {
                Logger.Instance.Log($"{Tag} service '{original.ServiceName}': no longer installed, nothing to restore");
                return;
            }
            if (!System.Enum.TryParse<ServiceStartMode>(original.StartType, out var wantedMode))
                throw new InvalidDataException($"unknown original start type '{original.StartType}'");

            // Only the start type recorded as a ServiceStartMode name is reapplied; a string that
            // does not parse fails this step and keeps the snapshot.
            if (state.StartType != wantedMode)
                SetStartType(state.ServiceName, wantedMode);

            // With configOnly the start mode is restored but the service is left as it is.
            if (original.WasRunning && !configOnly)
                TryStartService(state.ServiceName);

            var after = ReadService();
            Logger.Instance.Log(
                $"{Tag} service '{state.ServiceName}': {state.StartType}/{state.Status} -> {DescribeService(after)} " +
                $"(original {original.StartType}, wasRunning:{original.WasRunning})");
        }

        private static bool RestoreTasks(MsiOemSnapshot snap, bool configOnly)
        {
            bool allDone = true;
            using var ts = MsiTaskScheduler.Connect();
            // Run after restoring, or the just-enabled tasks never fire until
            // the next logon when the user expects MSI Center M back right now.
            foreach (var original in snap.Tasks)
            {
                string? runPath = null;
                // Each task is restored in its own step, so one failure marks the result false but
                // the other tasks are still tried.
                allDone &= TryStep($"restore task '{original.Name}'", () =>
                {
                    var info = ts.Find(original.Name);
                    if (info is null)
                    {
                        Logger.Instance.Log($"{Tag} task '{original.Name}': no longer exists, nothing to restore");
                        return;
                    }
                    if (info.Enabled != original.Enabled)
                        ts.SetEnabled(info.Path, original.Enabled);
                    Logger.Instance.Log(
                        $"{Tag} task '{original.Name}' ({info.Path}): {DescribeTask(info)} -> {DescribeTask(ts.Find(original.Name))} " +
                        $"(original {(original.Enabled ? "enabled" : "disabled")})");

                    // Only the server task is run, and only when its original state was enabled;
                    // the updater just gets its enabled state back.
                    if (original.Enabled && !configOnly
                        && string.Equals(original.Name, ServerTaskName, System.StringComparison.OrdinalIgnoreCase))
                        runPath = info.Path;
                });
                // The run happens outside TryStep, and its failures are swallowed, so a failed run
                // never keeps the snapshot.
                if (runPath != null)
                    TryRunServerTask(ts, runPath);
            }
            return allDone;
        }

        private static void TryStartService(string serviceName)
        {
            // Wait out a pending stop first so Start() really is the call that
            // starts the service.
            try
            {
                using var sc = new ServiceController(serviceName);
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.StopPending)
                    WaitForStatus(sc, ServiceControllerStatus.Stopped, ServiceStartTimeout, CancellationToken.None);
                if (sc.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.Paused)
                    sc.Start();
                // A Paused service is started with Start(); a service already Running or
                // StartPending just gets the wait.
                if (!WaitForStatus(sc, ServiceControllerStatus.Running, ServiceStartTimeout, CancellationToken.None))
                    throw new System.ServiceProcess.TimeoutException(
                        $"did not reach Running within {ServiceStartTimeout.TotalSeconds}s");
            }
            catch (System.Exception e)
            {
                // Start failures are swallowed and logged, so they never make restore fail or keep
                // the snapshot.
                Logger.Instance.Log($"{Tag} service Start() failed, Windows will start it at next boot: {Describe(e)}");
            }
        }

        private static void TryRunServerTask(MsiTaskScheduler ts, string path)
        {
            try
            {
                ts.Run(path);
                Logger.Instance.Log($"{Tag} task '{ServerTaskName}' ({path}): Run() issued");
            }
            catch (System.Exception e)
            {
                Logger.Instance.Log($"{Tag} Run() failed, MSI Center M will start at next logon: {Describe(e)}");
            }
        }

        /// <summary>
        /// Counterpart of <see cref="Restore"/> for when there is no snapshot:
        /// if any MSI task or the service is disabled, the service is set to
        /// Automatic and started, every found task is enabled and the server
        /// task is run. Returns false when a step failed.
        /// </summary>
        public static bool FallbackRestoreDefaults()
        {
            var sw = Stopwatch.StartNew();
            bool done = true;
            try
            {
                using var ts = MsiTaskScheduler.Connect();
                // A task that is not found maps to null and is skipped below.
                var tasks = TaskNames.ToDictionary(n => n, n => ts.Find(n));
                var service = ReadService();

                bool anyTaskDisabled = tasks.Values.Any(t => t is not null && !t.Enabled);
                // The service counts as disabled only when its start type is Disabled; a null
                // service compares false.
                bool serviceDisabled = service?.StartType == System.ServiceProcess.ServiceStartMode.Disabled;
                // Nothing is changed unless something is actually disabled, so an untouched
                // install is left exactly as it is.
                if (!anyTaskDisabled && !serviceDisabled)
                {
                    Logger.Instance.Log($"{Tag} fallback: MSI tasks/service not disabled, nothing to restore");
                    return true;
                }

                Logger.Instance.Log($"{Tag} fallback restore (no snapshot)");
                if (service is not null)
                {
                    done &= TryStep("fallback service", () =>
                    {
                        // With no record of the original, Automatic is assumed as the default
                        // start mode.
                        if (service.StartType != System.ServiceProcess.ServiceStartMode.Automatic)
                            SetStartType(service.ServiceName, System.ServiceProcess.ServiceStartMode.Automatic);
                        TryStartService(service.ServiceName);
                        Logger.Instance.Log(
                            $"{Tag} service '{service.ServiceName}': {service.StartType}/{service.Status} -> {DescribeService(ReadService())}");
                    });
                }

                string? runPath = null;
                foreach (var (name, before) in tasks)
                {
                    if (before is null)
                    {
                        Logger.Instance.Log($"{Tag} task '{name}': not found");
                        continue;
                    }
                    done &= TryStep($"fallback task '{name}'", () =>
                    {
                        // Every found task ends up enabled, and the server task is run even if it
                        // had not been disabled.
                        if (!before.Enabled)
                            ts.SetEnabled(before.Path, true);
                        Logger.Instance.Log($"{Tag} task '{name}' ({before.Path}): {DescribeTask(before)} -> {DescribeTask(ts.Find(name))}");
                        if (string.Equals(name, ServerTaskName, System.StringComparison.OrdinalIgnoreCase))
                            runPath = before.Path;
                    });
                }
                if (runPath != null)
                    TryRunServerTask(ts, runPath);
                return done;
            }
            catch (System.Exception e)
            {
                done = false;
                Logger.Instance.LogError($"{Tag} fallback restore failed: {Describe(e)}");
                return done;
            }
            finally
            {
                Logger.Instance.Log($"{Tag} fallback {(done ? "done" : "FAILED")} in {sw.ElapsedMilliseconds}ms");
            }
        }


        // Service helpers

        internal static ServiceState? ReadService()
        {
            // The display name is handed to ServiceController, and ServiceName then yields the
            // resolved key name, which is what the registry lookup and SetStartType need.
            using var sc = new ServiceController(ServiceDisplayName);
            try
            {
                string serviceName = sc.ServiceName;
                return new ServiceState(serviceName, sc.DisplayName, sc.StartType, sc.Status, ReadImagePath(serviceName));
            }
            catch (InvalidOperationException e)
                when (e.InnerException is not Win32Exception w || w.NativeErrorCode == ERROR_SERVICE_DOES_NOT_EXIST)
            {
                return null;
            }
        }

        private static string? ReadImagePath(string serviceName)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
                // DoNotExpandEnvironmentNames keeps the raw ImagePath, so a value like
                // %SystemRoot%\x.exe is logged and stored exactly as it is in the registry.
                return key?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            }
            catch (System.Exception e)
            {
                // The path is only recorded and logged, so a read failure becomes a marker string
                // instead of failing the whole snapshot or suppression.
                return $"(unreadable: {e.GetType().Name})";
            }
        }

        private static bool WaitForStatus(ServiceController sc, ServiceControllerStatus status, TimeSpan timeout, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                sc.Refresh();
                if (sc.Status == status)
                    return true;
                // The status is checked before cancellation, so a service that has already reached
                // the target still counts as success even after cancellation.
                ct.ThrowIfCancellationRequested();
                TimeSpan remaining = timeout - sw.Elapsed;
                if (remaining <= TimeSpan.Zero)
                {
                    Logger.Instance.LogError(
                        $"{Tag} service '{sc.ServiceName}': TIMEOUT ({timeout.TotalSeconds}s) waiting for {status}, last state {sc.Status}");
                    return false;
                }
                try
                {
                    // Each native wait is capped at WaitSlice, so cancellation and the overall
                    // timeout are checked at least every 250 ms. With 5 s left the slice is 250
                    // ms; with 100 ms left it is 100 ms.
                    sc.WaitForStatus(status, remaining < WaitSlice ? remaining : WaitSlice);
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    // Slice elapsed; the loop checks again.
                }
            }
        }

        private static void SetStartType(string serviceName, System.ServiceProcess.ServiceStartMode startType)
        {
            nint scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (scm == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenSCManager");
            try
            {
                // Only query and change-config rights are requested, because the start type is the
                // one field this changes; SERVICE_NO_CHANGE keeps the type and error control, and
                // the null strings leave the other settings as they are.
                nint service = OpenService(scm, serviceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
                if (service == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"OpenService({serviceName})");
                try
                {
                    // The ServiceStartMode value is passed straight through as the SCM start type,
                    // so Automatic, Manual and Disabled map one to one.
                    if (!ChangeServiceConfig(service, SERVICE_NO_CHANGE, (uint)startType, SERVICE_NO_CHANGE,
                            null, null, IntPtr.Zero, null, null, null, null))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"ChangeServiceConfig({serviceName}, {startType})");
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Every step failure is logged and reported as false so the remaining steps still run.
        /// Cancellation is rethrown instead of being counted as a failure, so Apply can stop early.
        /// </summary>
        private static bool TryStep(string step, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                Logger.Instance.LogError($"{Tag} {step} failed: {Describe(e)}");
                return false;
            }
        }

        private static string DescribeTask(MsiTaskScheduler.TaskInfo? t) =>
            t is null ? "(gone)" : (t.Enabled ? "enabled" : "disabled") + (t.Running ? "+running" : "");

        private static string DescribeService(ServiceState? s) =>
            s is null ? "(gone)" : $"{s.StartType}/{s.Status}";

        private static string Describe(System.Exception ex)
        {
            var win32 = ex as Win32Exception ?? ex.InnerException as Win32Exception;
            if (win32 is null)
                return $"{ex.GetType().Name}: {ex.Message}";
            return $"{ex.GetType().Name}: {ex.Message} (Win32 {win32.NativeErrorCode})";
        }

        internal sealed record ServiceState(
            string ServiceName,
            string DisplayName,
            System.ServiceProcess.ServiceStartMode StartType,
            ServiceControllerStatus Status,
            string? ImagePath);
    }
}
