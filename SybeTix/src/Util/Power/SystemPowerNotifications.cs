using System.Management;
using System.Runtime.InteropServices;
using BRITEZA.PlatformControl.Managers;
using SybeTix.Processes;

namespace SybeTix.Util.Power
{
    /// <summary>
    /// Suspend/resume notifications through PowerRegisterSuspendResumeNotification, and the
    /// Sleeping Games chain on them: before sleep the running game's audio is muted and the wake
    /// watcher armed; on resume the wake is confirmed, an automatic wake with nobody present is put
    /// back to sleep, otherwise the audio comes back and ResumeConfirmed is raised.
    /// </summary>
    public static class SystemPowerNotifications
    {
        private const string Tag = "[PowerNotifications]";
        private static readonly TimeSpan WakeConfirmTimeout = TimeSpan.FromSeconds(30);

        /// <summary>Every suspend/resume code, raised on the system's notification thread.</summary>
        public static event SystemPowerNotificationEventHandler PowerChanged;

        /// <summary>Raised once a resume is confirmed as the user's.</summary>
        public static event Action ResumeConfirmed;

        private static readonly object _gate = new object();
        // Kept referenced while registered; native code calls through it.
        private static PowrProf.DEVICE_NOTIFY_CALLBACK_ROUTINE _callback;
        private static IntPtr _registration;

        public static void Start()
        {
            lock (_gate)
            {
                if (_registration != IntPtr.Zero) return;
                _callback = OnNotification;
                var recipient = new PowrProf.DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS { Callback = _callback, Context = IntPtr.Zero };
                uint error = PowrProf.PowerRegisterSuspendResumeNotification(
                    PowrProf.RegisterSuspendResumeNotificationFlags.DEVICE_NOTIFY_CALLBACK, ref recipient, out _registration);
                Logger.Instance.Log($"{Tag} register: {(error == 0 ? "ok" : "error " + error)}");
                if (error != 0) _registration = IntPtr.Zero;
            }
        }

        public static void Stop()
        {
            lock (_gate)
            {
                if (_registration == IntPtr.Zero) return;
                PowrProf.PowerUnregisterSuspendResumeNotification(_registration);
                _registration = IntPtr.Zero;
            }
        }

        private static uint OnNotification(IntPtr context, uint type, IntPtr setting)
        {
            var kind = (PowerBroadcastType)type;
            Logger.Instance.Log($"{Tag} {kind}");
            try { PowerChanged?.Invoke(null, new PowerNotificationArgs(kind)); }
            catch (Exception ex) { Logger.Instance.LogError($"{Tag} PowerChanged handler: {ex.Message}"); }

            if (kind == PowerBroadcastType.PBT_APMSUSPEND) OnSuspend();
            else if (kind == PowerBroadcastType.PBT_APMRESUMEAUTOMATIC) Task.Run(OnResume);
            return 0;
        }

        private static void OnSuspend()
        {
            try
            {
                SleepOptimizer optimizer = SleepOptimizer.Instance;
                optimizer.ArmWakeReasonWatcher();
                int pid = GameMonitor.Instance.CurrentGamePid;
                if (GameMonitor.Instance.MonitoringStarted() && pid > 0)
                    optimizer.PrepareAudioForSleep(ProcessTree(pid));
                AppStatusManager.DeviceSleep();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} suspend: {ex.Message}");
            }
        }

        private static void OnResume()
        {
            try
            {
                SleepOptimizer optimizer = SleepOptimizer.Instance;
                optimizer.NoteWakeStart();
                SleepOptimizer.WakeConfirmation confirmation = optimizer.WaitForWakeConfirmation(WakeConfirmTimeout);
                Logger.Instance.Log($"{Tag} wake confirmation: {confirmation}");
                if (confirmation == SleepOptimizer.WakeConfirmation.Automatic && !optimizer.ReSleepCircuitOpen())
                {
                    optimizer.NoteAutomaticWake();
                    // Disarmed first, so the next suspend arms afresh and the next wake is not
                    // judged on this wake's events.
                    optimizer.DisarmWakeReasonWatcher();
                    optimizer.ReSleep();
                    return;
                }
                optimizer.DisarmWakeReasonWatcher();
                optimizer.OnUserResume();
                optimizer.RestoreGameAudio();
                AppStatusManager.DeviceAwake();
                ResumeConfirmed?.Invoke();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} resume: {ex.Message}");
            }
        }

        /// <summary>The process and all its descendants.</summary>
        internal static List<int> ProcessTree(int root)
        {
            var pids = new List<int> { root };
            try
            {
                var children = new List<(int Pid, int Parent)>();
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId FROM Win32_Process"))
                    foreach (ManagementBaseObject o in searcher.Get())
                        children.Add((Convert.ToInt32(o["ProcessId"]), Convert.ToInt32(o["ParentProcessId"])));
                for (int i = 0; i < pids.Count; i++)
                    foreach (var c in children)
                        if (c.Parent == pids[i] && c.Pid != pids[i] && !pids.Contains(c.Pid)) pids.Add(c.Pid);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"{Tag} process tree of {root}: {ex.Message}");
            }
            return pids;
        }
    }
}
