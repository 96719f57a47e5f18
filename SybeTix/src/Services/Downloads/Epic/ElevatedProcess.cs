using System.ComponentModel;
using System.Diagnostics;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// Starts the installer elevated through the shell ("runas"), which raises the system's consent prompt; refusing it comes back as
/// Win32 error 1223. The held handle is released once the start has been attempted, and the process is awaited until it exits.
/// </summary>
public sealed class ElevatedProcess : IElevatedProcess
{
    public async Task<EpicPrerequisiteStart> RunAsync(string file, string arguments, string? workingDirectory, IDisposable held, CancellationToken ct)
    {
        Process? p;
        // The "runas" verb only works through the shell, so UseShellExecute must stay true.
        try { p = Process.Start(new ProcessStartInfo { FileName = file, Arguments = arguments, WorkingDirectory = workingDirectory, UseShellExecute = true, Verb = "runas" }); }
        catch (Win32Exception ex) { return new EpicPrerequisiteStart(null, ex.NativeErrorCode); }
        finally { held.Dispose(); }
        // Start can return null without an exception. The -1 exit code then maps to Failed.
        if (p is null) return new EpicPrerequisiteStart(null, -1);
        using (p)
        {
            // Cancelling ends only this wait. The installer process is not killed here.
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            return new EpicPrerequisiteStart(p.ExitCode, null);
        }
    }
}
