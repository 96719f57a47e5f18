using System.Diagnostics;
using SybeTix.Util;

namespace SybeTix.Devices
{
    /// <summary>
    /// Ends the desktop processes that sit beside the launcher (OEM tray and overlay apps).
    /// </summary>
    internal static class TaskbarManager
    {
        /// <summary>
        /// Kills every process with this name (no ".exe"). Returns how many were found and how
        /// many of those were stopped.
        /// </summary>
        public static (int Found, int Stopped) KillProcesses(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            int stopped = 0;
            foreach (Process process in processes)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(2000);
                    stopped++;
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[TaskbarManager] kill '{processName}' pid={process.Id}: {ex.Message}");
                }
                finally
                {
                    process.Dispose();
                }
            }
            return (processes.Length, stopped);
        }
    }
}
