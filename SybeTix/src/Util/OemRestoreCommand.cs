using System;
using System.IO;
using System.Linq;
using SybeTix.Devices;

namespace SybeTix.Util;

/// <summary>
/// <c>ObdaVel --restore-oem-suppression</c>: headless restore of the MSI Claw OEM stack.
/// Runs, logs the result and exits. Exit 0 = success, 1 = failure.
/// </summary>
internal static class OemRestoreCommand
{
  private const string Switch = "--restore-oem-suppression";
  private const string LogTag = "[OemSuppression]";

  public static bool TryRun(string[] args)
  {
    if (args == null || !args.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase)))
      return false;

    bool ok = false;
    try
    {
      Logger.Instance.Log("[OemSuppression] === headless restore (--restore-oem-suppression) ===");
      // Run is moved to a pool thread and waited on, so the caller's thread context takes no part
      // in it.
      ok = System.Threading.Tasks.Task.Run<bool>(Run).GetAwaiter().GetResult();
    }
    catch (Exception exception)
    {
      Logger.Instance.LogError($"{LogTag} headless restore failed: {exception.GetType().Name}: {exception.Message}");
    }
    finally
    {
      Logger.Instance.Log($"{LogTag} === headless restore end (ok:{ok}) ===");
      Logger.Instance.Flush();
    }

    Environment.ExitCode = ok ? 0 : 1;
    return true;
  }

  /// <summary>
  /// Restores from the snapshot when the database and a snapshot exist; otherwise an
  /// MSI Claw gets the standard defaults.
  /// </summary>
  private static bool Run()
  {
    var session = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "ObdaVel", "whdbv1.sqlite");

    // A snapshot is used only when the database file also exists; otherwise the code takes the
    // fallback path.
    if (File.Exists(session) && MsiOemSuppressor.HasSnapshot())
      return MsiOemSuppressor.Restore(false);

    Logger.Instance.Log($"{LogTag} no snapshot" + (File.Exists(session) ? "" : " (no database file)"));

    // Forcing defaults on a non-MSI device would be wrong; an MSI Claw without a
    // snapshot falls through to the standard values.
    if (!IsMsiClaw())
    {
      Logger.Instance.Log($"{LogTag} not an MSI Claw, nothing to restore");
      // Nothing to restore on other hardware counts as success, so the exit code is 0.
      return true;
    }

    return MsiOemSuppressor.FallbackRestoreDefaults();
  }

  /// <summary>
  /// Detection without a DeviceWatcher: looks for a connected MSI Claw HID interface
  /// with 64-byte input reports.
  /// </summary>
  private static bool IsMsiClaw()
  {
    try
    {
      foreach (var (vid, pid) in Devices.Config.DeviceConstants.SupportedDevices["MSIClaw"])
      {
        foreach (var device in HidLibrary.HidDevices.Enumerate(vid, pid))
        {
          // Only the interface with 64-byte input reports counts, which filters out the device's
          // other HID interfaces.
          if (device.IsConnected && device.Capabilities.InputReportByteLength == 64)
            return true;
        }
      }
    }
    catch (Exception exception)
    {
      Logger.Instance.LogError($"{LogTag} MSI Claw detection failed: {exception.GetType().Name}: {exception.Message}");
    }
    // Any enumeration error counts as "not a Claw", so detection failure never forces defaults.
    return false;
  }
}
