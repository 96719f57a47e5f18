using System.Runtime.InteropServices;

namespace BRITEZA.PlatformControl.Managers
{
    /// <summary>
    /// Short rumble feedback on the XInput pads (the handheld's own pad included). A pulse is
    /// switched off by its own timer unless a newer pulse or a forced stop came after it.
    /// </summary>
    public sealed class HapticsManager
    {
        public static HapticsManager Instance { get; } = new HapticsManager();

        private const int MaxPads = 4;
        private const ushort NavigateStrength = 0x3000;
        private const int NavigateMs = 30;

        [StructLayout(LayoutKind.Sequential)]
        private struct XInputVibration
        {
            public ushort LeftMotorSpeed;
            public ushort RightMotorSpeed;
        }

        [DllImport("xinput1_4.dll")]
        private static extern int XInputSetState(int userIndex, ref XInputVibration vibration);

        private int _pulseSeq;
        private volatile bool _unavailable;

        private HapticsManager() { }

        /// <summary>The light tick played when focus moves.</summary>
        public void PulseNavigate() => Pulse(NavigateStrength, NavigateStrength, NavigateMs);

        /// <summary>Stops every motor now and cancels the pending pulse timers.</summary>
        public void StopAllForced(string reason)
        {
            Interlocked.Increment(ref _pulseSeq);
            SetAll(0, 0);
        }

        private void Pulse(ushort left, ushort right, int ms)
        {
            int seq = Interlocked.Increment(ref _pulseSeq);
            if (!SetAll(left, right)) return;
            _ = Task.Delay(ms).ContinueWith(_ =>
            {
                // A newer pulse owns the motors now; it switches them off itself.
                if (Volatile.Read(ref _pulseSeq) == seq) SetAll(0, 0);
            });
        }

        private bool SetAll(ushort left, ushort right)
        {
            if (_unavailable) return false;
            try
            {
                var v = new XInputVibration { LeftMotorSpeed = left, RightMotorSpeed = right };
                for (int i = 0; i < MaxPads; i++) XInputSetState(i, ref v);
                return true;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                // No XInput on this system: haptics stay off for the rest of the run.
                _unavailable = true;
                return false;
            }
        }
    }
}
