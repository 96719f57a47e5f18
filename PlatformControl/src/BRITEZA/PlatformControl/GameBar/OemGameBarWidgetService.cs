using Microsoft.Win32;

namespace BRITEZA.PlatformControl.GameBar;

public enum OemGameBarWidgetFailure
{
    None,
    RegistryUnreadable,
    RestoreFailed,
}

public sealed record OemGameBarWidgetResult(bool Success, OemGameBarWidgetFailure Failure, string? Reason);

/// <summary>
/// Pulse standing in for the OEM's Game Bar widget. Taking the widget's place records, under
/// HKCU\Software\ObdaVel\OemGameBarWidget, each registry value it changed (Key, Name, and the
/// original Data/Kind, or Absent); <see cref="Disable"/> puts every recorded value back and
/// drops the record, so the OEM widget answers again.
/// </summary>
public static class OemGameBarWidgetService
{
    private const string RecordPath = @"Software\ObdaVel\OemGameBarWidget";

    public static OemGameBarWidgetResult Disable()
    {
        RegistryKey? record;
        try { record = Registry.CurrentUser.OpenSubKey(RecordPath); }
        catch (Exception e) { return new(false, OemGameBarWidgetFailure.RegistryUnreadable, e.GetType().Name); }
        if (record == null) return new(true, OemGameBarWidgetFailure.None, "nothing recorded, OEM widget untouched");

        int restored = 0;
        using (record)
        {
            foreach (string entry in record.GetSubKeyNames())
            {
                try
                {
                    using RegistryKey e = record.OpenSubKey(entry)!;
                    string key = (string)e.GetValue("Key")!;
                    string name = (string)e.GetValue("Name") ?? "";
                    using RegistryKey target = Registry.CurrentUser.CreateSubKey(key);
                    if (e.GetValue("Absent") is int absent && absent != 0)
                        target.DeleteValue(name, throwOnMissingValue: false);
                    else
                        target.SetValue(name, e.GetValue("Data")!, (RegistryValueKind)(int)e.GetValue("Kind", (int)RegistryValueKind.String)!);
                    restored++;
                }
                catch (Exception ex)
                {
                    return new(false, OemGameBarWidgetFailure.RestoreFailed, $"{entry}: {ex.GetType().Name}");
                }
            }
        }

        try { Registry.CurrentUser.DeleteSubKeyTree(RecordPath, throwOnMissingSubKey: false); }
        catch (Exception e) { return new(false, OemGameBarWidgetFailure.RestoreFailed, "record not removed: " + e.GetType().Name); }
        return new(true, OemGameBarWidgetFailure.None, $"{restored} value(s) restored");
    }
}
