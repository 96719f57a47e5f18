// Stand-in for the processor power-limit driver (the SMU access a TDP tool goes through), which is
// a device driver not available here. Compiled into PlatformControl. It keeps the limits last
// written and logs them; it changes no hardware.
using BRITEZA.PlatformControl.Interface;
using BRITEZA.PlatformControl.Logging;

namespace BRITEZA.PlatformControl.Processor
{
    internal sealed class PowerLimitDriver : IProcessor
    {
        public int Stapm { get; private set; }
        public int Slow { get; private set; }
        public int Fast { get; private set; }

        public void SetTDP(int stapm, int slow, int fast)
        {
            Stapm = stapm;
            Slow = slow;
            Fast = fast;
            PlatformLog.Log($"[PowerLimitDriver] - SetTDP - stapm:{stapm} slow:{slow} fast:{fast}");
        }
    }
}
