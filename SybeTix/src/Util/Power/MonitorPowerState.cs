using System.Windows.Interop;
using static SybeTix.Util.Power.DebugHookListener;

namespace SybeTix.Util.Power
{
    /// <summary>
    /// Unknown is -1, outside the 0–2 range of real states.
    /// </summary>
    public enum MonitorPowerState
    {
        Off = 0,
        On = 1,
        Dimmed = 2,
        Unknown = -1,
    }

    /// <summary>
    /// Holder for the debug hooks MonitorPowerState's file imports with <c>using static</c>; it
    /// declares none of its own.
    /// </summary>
    public static class DebugHookListener
    {
    }



}
