using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SybeTix.Util
{
    public static partial class TouchKeyboardHelper
    {
        // ITipInvocation::Toggle has no Show/Hide form, so this flag tracks
        // what this process last did; IsOpen resyncs it whenever the input
        // pane can be queried.
        private static bool _trackedOpen;
        /// <summary>
        /// Makes the pane failure log once per process, since IsOpen is queried on every Show and
        /// Hide and would otherwise repeat it.
        /// </summary>
        private static bool _paneFailureLogged;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        /// <summary>Toggle the TouchKeyboardAndHandwritingPanel via ITipInvocation COM.</summary>
        public static bool Toggle()
        {
            if (TryTipToggle())
            {
                return true;
            }

            // Fallback: launch TabTip.exe directly.
            try
            {
                // Falls back to the usual path only when the environment variable is missing.
                var commonFilesPath = Environment.GetEnvironmentVariable("CommonProgramFiles")
                                      ?? @"C:\Program Files\Common Files";
                var tabTipPath = Path.Combine(commonFilesPath, "microsoft shared", "ink", "TabTip.exe");
                if (File.Exists(tabTipPath))
                {
                    // Launching TabTip only starts the keyboard process; the call counts as
                    // success as soon as the process starts, without checking that the panel
                    // appears.
                    Process.Start(new ProcessStartInfo(tabTipPath) { UseShellExecute = true });
                    return true;
                }

                // Reached only when both the COM toggle and the file lookup fail; the method then
                // reports false.
                Logger.Instance.LogError($"[TouchKeyboardHelper] TabTip.exe not found at '{tabTipPath}'");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[TouchKeyboardHelper] TabTip.exe fallback failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// The OS's own keyboard state: IFrameworkInputPane::Location reports
        /// an on-screen rect only while the panel is visible. When the
        /// interface is unavailable, the tracked flag is used instead.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                var paneReport = QueryPane();
                if (paneReport.HasValue)
                {
                    // Self-healing: the tracked state resynchronizes with the
                    // OS every time this is asked.
                    _trackedOpen = paneReport.Value;
                    // Logged on every read, so each Show and Hide leaves a line naming which
                    // source decided the state.
                    Logger.Instance.Log($"[TouchKeyboardHelper] keyboard open={paneReport.Value} source=inputpane");
                    return paneReport.Value;
                }

                Logger.Instance.Log($"[TouchKeyboardHelper] keyboard open={_trackedOpen} source=tracked");
                return _trackedOpen;
            }
        }

        private static bool? QueryPane()
        {
            object managerObj = null;
            try
            {
                managerObj = new FrameworkInputPane();
                // PreserveSig makes a failing HRESULT come back as a value here instead of an
                // exception, so both paths are handled.
                var hr = ((IFrameworkInputPane)managerObj).Location(out var rect);
                if (hr != 0)
                {
                    LogPaneFailure($"Location hr=0x{hr:X8}");
                    return null;
                }

                // An empty or zero-size rect means hidden; both width and height must be positive
                // to count as open.
                return (rect.Right - rect.Left) > 0 && (rect.Bottom - rect.Top) > 0;
            }
            catch (Exception ex)
            {
                LogPaneFailure(ex.Message);
                return null;
            }
            finally
            {
                // Released in the finally so the COM object is freed on the failure path too.
                if (managerObj != null && Marshal.IsComObject(managerObj))
                {
                    Marshal.ReleaseComObject(managerObj);
                }
            }
        }

        private static void LogPaneFailure(string reason)
        {
            if (_paneFailureLogged)
            {
                return;
            }

            _paneFailureLogged = true;
            Logger.Instance.LogError("[TouchKeyboardHelper] IFrameworkInputPane unavailable, falling back to the tracked state: " + reason);
        }

        /// <summary>
        /// Brings the keyboard up. A failed toggle is not tracked as open, so
        /// the next attempt retries instead of concluding the job is done.
        /// </summary>
        public static void Show()
        {
            // The state is checked first because Toggle flips the keyboard; toggling while it is
            // open would close it.
            if (IsOpen)
            {
                return;
            }

            if (Toggle())
            {
                // The flag is set only on success so a failed toggle is retried on the next call.
                _trackedOpen = true;
            }
        }

        /// <summary>Takes the keyboard back down when it is open.</summary>
        public static void Hide()
        {
            if (!IsOpen)
            {
                return;
            }

            // Hiding uses only the COM toggle: the TabTip fallback can only start the keyboard,
            // never close it.
            if (TryTipToggle())
            {
                _trackedOpen = false;
            }
        }

        private static bool TryTipToggle()
        {
            object tipInvocation = null;
            try
            {
                tipInvocation = new UIHostNoLaunch();
                ((ITipInvocation)tipInvocation).Toggle(GetDesktopWindow());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[TouchKeyboardHelper] ITipInvocation failed: " + ex.Message);
                return false;
            }
            finally
            {
                if (tipInvocation != null && Marshal.IsComObject(tipInvocation))
                {
                    Marshal.ReleaseComObject(tipInvocation);
                }
            }
        }

        // IFrameworkInputPane
        [ComImport]
        [Guid("5752238B-24F0-495A-82F1-2FD593056796")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFrameworkInputPane
        {
            /// <summary>
            /// Members are declared in vtable order; Location must stay fourth even though only it
            /// is called.
            /// </summary>
            [PreserveSig]
            int Advise([MarshalAs(UnmanagedType.IUnknown)] object pWindow, IntPtr pHandler, out int pdwCookie);

            [PreserveSig]
            int AdviseWithHWND(IntPtr hwnd, IntPtr pHandler, out int pdwCookie);

            [PreserveSig]
            int Unadvise(int dwCookie);

            [PreserveSig]
            int Location(out RECT prcInputPaneScreenLocation);
        }

        // ITipInvocation (undocumented but stable since Windows 8)
        [ComImport]
        [Guid("37c994e7-432b-4834-a2f7-dce1f13b834b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITipInvocation
        {
            /// <summary>
            /// Without PreserveSig a failing HRESULT surfaces as an exception, which TryTipToggle
            /// catches and reports as false.
            /// </summary>
            void Toggle(IntPtr hwnd);
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
