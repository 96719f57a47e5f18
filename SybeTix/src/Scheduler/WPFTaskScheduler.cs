// wpf_taskscheduler.cs
using System;
using System.Windows.Threading;
using BRITEZA.PlatformControl.Interface;

namespace SybeTix.Scheduler;

/// <summary>
/// Adapts a WPF DispatcherTimer to IScheduler; ticks are queued at Normal priority on the given
/// dispatcher, so Tick handlers run on that dispatcher's thread.
/// </summary>
public sealed class WPFTaskScheduler : IScheduler
{
    public WPFTaskScheduler(Dispatcher dispatcher)
    {
        _timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher);
        // Re-raises each timer tick as this object's Tick with empty args, so subscribers see the
        // scheduler as sender; with no subscribers a tick does nothing.
        _timer.Tick += (_, __) => Tick?.Invoke(this, EventArgs.Empty);
    }

    public TimeSpan Interval
    {
        get => _timer.Interval;
        set => _timer.Interval = value;
    }

    public bool IsEnabled => _timer.IsEnabled;

    public event EventHandler Tick;

    public void Start() { _timer.Start(); }
    public void Stop() { _timer.Stop(); }

    private readonly DispatcherTimer _timer;
}
