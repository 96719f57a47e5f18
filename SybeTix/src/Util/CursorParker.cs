/*
 * Moves the mouse cursor to one pixel inside the top-left corner of the monitor nearest a given
 * window, then sends a synthetic left-button press and release there. The time of each attempt is
 * kept in LastSyntheticClickAt. Every failure is logged and swallowed, so callers never see an
 * exception.
 */
using System;
using System.Runtime.InteropServices;

namespace SybeTix.Util
{
    public static class CursorParker
    {
        private const string _tag = "CursorParker";

        public static void ParkAndClick(IntPtr hwnd)
        {
            try
            {
                // A zero handle is rejected up front, because the monitor lookup below needs a
                // real window.
                if (hwnd == IntPtr.Zero) { Logger.Instance.LogError($"[CursorParker] ParkAndClick - hwnd is null, skipping"); return; }

                // MONITOR_DEFAULTTONEAREST returns the closest monitor even when the window is
                // off-screen or spans several monitors.
                var monitor = NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);

                // Win32 requires cbSize to be set before the call, or GetMonitorInfo fails.
                var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
                if (!NativeMethods.GetMonitorInfo(monitor, ref info))
                {
                    Logger.Instance.LogError($"[{_tag}] ParkAndClick - GetMonitorInfo failed (err {Marshal.GetLastWin32Error()})");
                    return;
                }

                // rcMonitor is the full monitor rectangle, so with a monitor at (0,0) the cursor
                // lands at (1,1).
                int x = info.rcMonitor.Left + 1;
                int y = info.rcMonitor.Top + 1;

                bool posMoved = NativeMethods.SetCursorPos(x, y);

                // The timestamp is taken before SendInput runs, so it changes even when the click
                // is never delivered.
                LastSyntheticClickAt = DateTime.Now;

                var inputs = new NativeMethods.INPUT[]
                {
                    new NativeMethods.INPUT
                    {
                        type = NativeMethods.INPUT_MOUSE,
                        mi = new NativeMethods.MOUSEINPUT { dwFlags = NativeMethods.MOUSEEVENTF_LEFTDOWN }
                    },
                    new NativeMethods.INPUT
                    {
                        type = NativeMethods.INPUT_MOUSE,
                        mi = new NativeMethods.MOUSEINPUT { dwFlags = NativeMethods.MOUSEEVENTF_LEFTUP }
                    }
                };

                uint sent = NativeMethods.SendInput(
                    (uint)inputs.Length,
                    inputs,
                    Marshal.SizeOf<NativeMethods.INPUT>());

                // SendInput returns how many events it inserted. Success needs the cursor move and
                // both the down and up events, so 2 of 2.
                bool inputSent = posMoved && sent == inputs.Length;

                Logger.Instance.Log($"[{_tag}] ParkAndClick - monitor:({x},{y}) success:{inputSent}");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[CursorParker] ParkAndClick: {ex.Message}");
            }
        }

        // Time of the last synthetic click.
        public static DateTime LastSyntheticClickAt { get; private set; } = DateTime.MinValue;
    }
}
