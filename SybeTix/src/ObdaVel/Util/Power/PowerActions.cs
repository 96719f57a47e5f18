using System.Diagnostics;
using System.Runtime.InteropServices;
using SybeTix.Util;

namespace ObdaVel.Util.Power
{
    /// <summary>
    /// The power menu's system actions.
    /// </summary>
    public static class PowerActions
    {
        [DllImport("powrprof.dll", SetLastError = true)]
        private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        /// <summary>Shuts the machine down now, through the system's shutdown command.</summary>
        public static void Shutdown()
        {
            try
            {
                Logger.Instance.Log("[PowerActions] Shutdown");
                Process.Start(new ProcessStartInfo("shutdown", "/s /t 0") { CreateNoWindow = true, UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[PowerActions] Shutdown: " + ex.Message);
            }
        }

        /// <summary>Puts the machine to sleep (not hibernate); wake events stay enabled.</summary>
        public static void Sleep()
        {
            Logger.Instance.Log("[PowerActions] Sleep");
            if (!SetSuspendState(false, false, false))
                Logger.Instance.LogError($"[PowerActions] Sleep: SetSuspendState failed (err {Marshal.GetLastWin32Error()})");
        }
    }
}
