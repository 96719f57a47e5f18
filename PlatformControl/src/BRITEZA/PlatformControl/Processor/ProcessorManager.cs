using BRITEZA.PlatformControl.Interface;

namespace BRITEZA.PlatformControl.Processor
{
    /// <summary>
    /// Hands out the one processor whose power limits the TDP code writes: Lenovo's firmware
    /// where it offers its WMI TDP interface, else the power-limit driver.
    /// </summary>
    public static class ProcessorManager
    {
        private static readonly object _gate = new object();
        private static IProcessor _processor;

        public static IProcessor GetProcessor()
        {
            lock (_gate)
            {
                return _processor ??= LenovoWmiTdpProvider.HasFirmwareInterface()
                    ? new LenovoWmiTdpProvider()
                    : new PowerLimitDriver();
            }
        }
    }
}
