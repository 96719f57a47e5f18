using System;
using System.IO;
using System.Linq;
using BRITEZA.PlatformControl.GameBar;
using BRITEZA.PlatformControl.Logging;
using SybeTix.Settings;

namespace SybeTix.Util;

/// <summary>
/// <c>ObdaVel --restore-oem-widget</c>: headless restore of the OEM Game Bar widget.
/// This does NOT start the tray app -- it runs, routes the result through the real
/// service (one code path), and exits. Exit 0 = success, 1 = failure, with the result
/// already in the logs. Also clears the widget setting when a settings file exists.
/// </summary>
internal static class OemGameBarWidgetRestoreCommand
{
  private const string Switch = "--restore-oem-widget";
  private const string Tag = "[OemGameBarWidget]";

  public static bool TryRun(string[] args)
  {
    // Switch matching ignores case; without it, returns false so normal startup continues.
    if (args == null || !args.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase)))
      return false;

    var ok = false;
    try
    {
      // No App.InitializeLogger ran on this path, so hand PlatformLog our logger.
      PlatformLog.SetLogger(Logger.Instance);
      Logger.Instance.Log($"{Tag} === headless restore (--restore-oem-widget) ===");
      ok = Run();
    }
    catch (Exception exception)
    {
      Logger.Instance.LogError($"{Tag} headless restore failed: {exception.GetType().Name}: {exception.Message}");
    }
    finally
    {
      Logger.Instance.Log($"{Tag} === headless restore end (ok:{ok}) ===");
      // Flushed before returning, since the process exits right after and buffered lines would be
      // lost.
      Logger.Instance.Flush();
    }

    // The exit code is set here and true is returned even on failure, so the caller does not start
    // the app.
    Environment.ExitCode = ok ? 0 : 1;
    return true;
  }

  private static bool Run()
  {
    var result = OemGameBarWidgetService.Disable();
    Logger.Instance.Log($"{Tag} Disable: success:{result.Success} failure:{result.Failure} reason:{result.Reason ?? "none"}");

    // Clear our own setting, but only when there IS a settings file -- running the restore
    // must not create settings.json.
    var settingsFile = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
      "ObdaVel", "settings.json");
    if (!File.Exists(settingsFile))
    {
      Logger.Instance.Log($"{Tag} no settings.json, setting left alone");
      // The result of Disable alone decides the exit code; the setting step never turns success
      // into failure.
      return result.Success;
    }

    // Settings must be configured before Load; the value is saved only when it changes.
    App.ConfigureSettingsJson();
    SettingsManager.Load();
    if (SettingsManager.Settings.PulseIsOemGameBarWidget)
    {
      SettingsManager.Settings.PulseIsOemGameBarWidget = false;
      SettingsManager.Save();
      Logger.Instance.Log($"{Tag} PulseIsOemGameBarWidget set to false");
    }
    else
      Logger.Instance.Log($"{Tag} PulseIsOemGameBarWidget already false");

    return result.Success;
  }
}
