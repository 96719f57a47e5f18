/*
 * Holds the power broadcast event codes, a handler delegate for power notifications, and P/Invoke
 * bindings to powrprof.dll for suspend and resume callbacks. A caller registers with the callback
 * flag and a struct holding its callback and context. It keeps the returned handle to pass to the
 * unregister call.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace SybeTix.Util.Power
{
    public enum PowerBroadcastType
    {
        PBT_APMQUERYSUSPEND = 0x0000,
        PBT_APMQUERYSUSPENDFAILED = 0x0002,
        PBT_APMSUSPEND = 0x0004,
        PBT_APMRESUMESUSPEND = 0x0007,
        PBT_APMRESUMEAUTOMATIC = 0x0012
    }

    public delegate void SystemPowerNotificationEventHandler(object sender, PowerNotificationArgs e);

    public static class PowrProf
    {
        public enum RegisterSuspendResumeNotificationFlags
        {
            DEVICE_NOTIFY_CALLBACK = 2,
        }

        /// <summary>
        /// The managed delegate passed in the struct has to stay referenced while registered, since
        /// native code holds only its function pointer.
        /// </summary>
        public delegate uint DEVICE_NOTIFY_CALLBACK_ROUTINE(IntPtr context, uint type, IntPtr setting);

        [DllImport("powrprof.dll", SetLastError = true)]
        public static extern uint PowerRegisterSuspendResumeNotification(
            RegisterSuspendResumeNotificationFlags flags,
            ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient,
            out IntPtr registrationHandle);

        [DllImport("powrprof.dll", SetLastError = true)]
        public static extern uint PowerUnregisterSuspendResumeNotification(
            IntPtr registrationHandle);

        /// <summary>
        /// Sequential layout keeps the callback pointer and then the context in the order the
        /// native struct expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public DEVICE_NOTIFY_CALLBACK_ROUTINE Callback;
            public IntPtr Context;
        }
    }



}
