using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SybeTix.Services;

public static class PawnIOInstaller
{
    /// <summary>
    /// Only the presence of the service key is checked here; a stopped or half-installed driver
    /// still returns true.
    /// </summary>
    public static bool IsInstalled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\PawnIO");
            return key != null;
        }
        catch { return false; }
    }
    
    /// <summary>True when the PawnIO SERVICE is RUNNING, not merely present in the registry.
    /// The service key can survive (failed/partial install) while the driver is not loaded,
    /// and opening the driver then fails.</summary>
    public static bool IsInstalledAndRunning()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\PawnIO");
            // Looking up the registry key first avoids the exception ServiceController throws for
            // a service that does not exist.
            if (key == null) return false;
            using var sc = new ServiceController("PawnIO");
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }
    }
    
    /// <summary>
    /// Tries to start an installed-but-stopped PawnIO service. A stopped driver reads exactly
    /// like a failed/partial install - the registry key exists, yet the driver cannot be opened.
    /// Returns true if the service is RUNNING afterwards.
    ///
    /// <c>Start</c> returns once the service control manager has begun starting the service, so
    /// the method then waits off the calling thread until the service is RUNNING (10s ceiling).
    /// A true return therefore means the driver is ready, not merely that the request was
    /// acknowledged.
    ///
    /// Callers must treat a false return as "unavailable THIS time" and leave their owner flag
    /// retryable.
    /// </summary>
    public static async Task<bool> TryStartServiceAsync()
    {
        try
        {
            using var sc = new ServiceController("PawnIO");
            sc.Refresh();
            // Only a Stopped service is started; a StartPending one is just re-read, so it may
            // return false while it is still starting.
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                sc.Start();
                // WaitForStatus throws after 10 seconds without reaching Running, and the catch
                // turns that into false.
                await Task.Run(() => sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10)));
            }
            sc.Refresh();
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex)
        {
            Util.Logger.Instance.LogError($"[PawnIOInstaller] TryStartServiceAsync failed: {ex.Message}");
            return false;
        }
    }
    
    public static async Task<bool> InstallAsync()
    {
        string setupPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                        "Assets", "Drivers", "PawnIO_Setup.exe");
    
        if (!File.Exists(setupPath))
        {
            Util.Logger.Instance.LogError("[PawnIOInstaller] Exe not found");
            return false;
        }
    
        var psi = new ProcessStartInfo
        {
            FileName              = setupPath,
            Arguments             = "-install -silent",
            UseShellExecute       = false,
            CreateNoWindow        = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true
        };
    
        try
        {
            var process = Process.Start(psi);
            if (process == null) return false;
    
            // Standard output is redirected but never read, so a large amount of installer output
            // could fill the pipe before the process exits.
            await process.WaitForExitAsync();   // waits until the installer finishes
            string err = await process.StandardError.ReadToEndAsync();
            Util.Logger.Instance.Log($"[PawnIO] ExitCode: {process.ExitCode} | Error: {err}");
            // Exit code 183 is also counted as success, alongside 0.
            return process.ExitCode == 0 || process.ExitCode == 183;
        }
        catch (Exception ex)
        {
            Util.Logger.Instance.LogError($"[PawnIOInstaller] Excepction {ex.Message}\nStack:{ex.StackTrace}");
            return false;
        }
    }
}
