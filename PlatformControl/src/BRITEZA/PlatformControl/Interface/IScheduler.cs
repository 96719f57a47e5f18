namespace BRITEZA.PlatformControl.Interface
{
    /// <summary>
    /// A periodic timer the host hands in, so ticks run on the host's own thread.
    /// </summary>
    public interface IScheduler
    {
        TimeSpan Interval { get; set; }
        bool IsEnabled { get; }
        event EventHandler Tick;
        void Start();
        void Stop();
    }
}
