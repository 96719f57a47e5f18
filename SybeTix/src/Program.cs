/*
 * Gives three command-line handlers the chance to run and exit, then starts the WPF application
 * only if no other instance holds the named mutex.
 */
using WpfApplication = System.Windows.Application;

namespace SybeTix;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (SybeTix.Util.TdpProbeCommand.TryRun(args))
            return;

        if (SybeTix.Util.OemRestoreCommand.TryRun(args))
            return;

        if (SybeTix.Util.OemGameBarWidgetRestoreCommand.TryRun(args))
            return;

        // The mutex is held until Main returns.
        using var mutex = new Mutex(true, "ObdaVelSingleInstance", out bool createdNew);
        if (!createdNew) return;

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
