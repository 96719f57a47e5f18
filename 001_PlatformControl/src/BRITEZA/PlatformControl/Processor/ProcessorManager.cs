using BRITEZA.PlatformControl.Interface;

namespace BRITEZA.PlatformControl.Processor
{
    /// <summary>
    /// Hands out the one processor whose power limits the TDP code writes.
    /// </summary>
    public static class ProcessorManager
    {
        private static readonly object _gate = new object();
        private static IProcessor _processor;

        public static IProcessor GetProcessor()
        {
            lock (_gate)
            {
                return _processor ??= new PowerLimitDriver();
            }
        }
    }
}
