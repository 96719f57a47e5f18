using Microsoft.Win32;
using System;
using System.Collections.Generic;

using BRITEZA.PlatformControl.Logging;

namespace BRITEZA.PlatformControl.Util;

public static class ZDRegistryHelper
{
    /// <summary>
    /// Each subkey under this OEM branch describes one controller, with OEMName and UserIndex
    /// values.
    /// </summary>
    private const string BaseRegistryPath = @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM";
    private const string RegistryRoot = "HKEY_LOCAL_MACHINE";
    private const string BackupValueName = "UserIndex_Backup";

    /// <summary>
    /// Builds the full registry path under HKEY_LOCAL_MACHINE.
    /// </summary>
    /// <param name="relativePath">The relative path.</param>
    static string GetFullPath(string relativePath)
        => $@"{RegistryRoot}\{relativePath}";

    /// <summary>
    /// Reads a value by path relative to HKEY_LOCAL_MACHINE (e.g. r"Software\Valve\Steam")
    /// </summary>
    public static object ReadValue(string path, string name)
        => Registry.GetValue(GetFullPath(path), name, null);

    /// <summary>
    /// Writes a value by path relative to HKEY_LOCAL_MACHINE
    /// </summary>
    public static void WriteValue(string path, string name, object value)
        => Registry.SetValue(GetFullPath(path), name, value);

    /// <summary>
    /// Returns true if the value exists.
    /// </summary>
    public static bool Exists(string path, string name)
        => ReadValue(path, name) is not null;

    /// <summary>
    /// Reads the value as a string.
    /// </summary>
    public static string ReadString(string path, string name)
        => Convert.ToString(ReadValue(path, name));

    /// <summary>
    /// Reads the value as an int, or 0 if it cannot be parsed.
    /// </summary>
    public static int ReadInt(string path, string name)
        => int.TryParse(Convert.ToString(ReadValue(path, name)), out var v) ? v : 0;

    /// <summary>
    /// Reads the value as a bool, or false if it cannot be parsed.
    /// </summary>
    public static bool ReadBool(string path, string name)
        => bool.TryParse(Convert.ToString(ReadValue(path, name)), out var v) && v;

    /// <summary>
    /// Returns true if any subkey has a value containing the expected text.
    /// </summary>
    public static bool ContainsValueInSubkeys(string parentKeyPath, string valueName, string expectedValue)
    {
        // Unlike ReadValue and WriteValue, this takes a path already relative to
        // HKEY_LOCAL_MACHINE and opens it read-only.
        using var parent = Registry.LocalMachine.OpenSubKey(parentKeyPath);
        if (parent is null) return false;

        foreach (var sub in parent.GetSubKeyNames())
        {
            using var k = parent.OpenSubKey(sub);
            var val = k?.GetValue(valueName)?.ToString();
            // The match is a case-insensitive substring test, not equality. For example, "pad"
            // matches a value of "Wireless Gamepad".
            if (!string.IsNullOrEmpty(val) && val.Contains(expectedValue, StringComparison.InvariantCultureIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Backs up current user indexes.
    /// </summary>
    public static void BackupCurrentUserIndexes()
    {
        foreach (var subKey in OpenControllerSubKeys(writable: true))
        {
            var name = subKey.GetValue("OEMName") as string;
            var currentIndex = subKey.GetValue("UserIndex");
            if (!string.IsNullOrEmpty(name) && currentIndex != null)
            {
                PlatformLog.Log($"Backing up: {name} (UserIndex: {currentIndex})");
                // Stored as DWord beside UserIndex in the same subkey. Running backup twice
                // overwrites the first backup with whatever UserIndex holds at that moment.
                subKey.SetValue(BackupValueName, currentIndex, RegistryValueKind.DWord);
            }
        }
    }

    /// <summary>
    /// Sets the matching controller as the primary one.
    /// </summary>
    public static void SetPrimaryController(string targetName)
    {
        foreach (var subKey in OpenControllerSubKeys(writable: true))
        {
            var name = subKey.GetValue("OEMName") as string;
            // An empty targetName matches every named controller, because Contains with an empty
            // string is always true.
            if (!string.IsNullOrEmpty(name) && name.Contains(targetName, StringComparison.InvariantCultureIgnoreCase))
            {
                PlatformLog.Log($"Setting priority to: {name}");
                // Every controller whose OEMName contains the target text gets index 0, so a broad
                // target can give several controllers index 0. Other controllers keep their
                // indexes.
                subKey.SetValue("UserIndex", 0, RegistryValueKind.DWord);
            }
        }
    }

    /// <summary>
    /// Restores the backed up indexes.
    /// </summary>
    public static void RestoreBackedUpIndexes()
    {
        foreach (var subKey in OpenControllerSubKeys(writable: true))
        {
            var name = subKey.GetValue("OEMName") as string;
            var backup = subKey.GetValue(BackupValueName);
            if (!string.IsNullOrEmpty(name) && backup != null)
            {
                PlatformLog.Log($"Restoring priority: {name} (UserIndex: {backup})");
                // Restore only touches subkeys that still hold a backup. Deleting the backup
                // afterwards means a second restore does nothing instead of reapplying stale
                // values.
                subKey.SetValue("UserIndex", backup, RegistryValueKind.DWord);
                subKey.DeleteValue(BackupValueName);
            }
        }
    }

    /// <summary>
    /// Opens controller sub keys.
    /// </summary>
    /// <param name="writable">The writable.</param>
    /// <returns>The registry key.</returns>
    private static RegistryKey[] OpenControllerSubKeys(bool writable)
    {
        // Each returned key is open and owned by the caller. The foreach loops in this class never
        // dispose them, so those handles stay open until finalized.
        List<RegistryKey> result = [];
        using var baseKey = Registry.LocalMachine.OpenSubKey(BaseRegistryPath, writable);
        // A missing OEM branch yields an empty array, so backup, set-primary and restore all do
        // nothing rather than throw.
        if (baseKey is null) return [.. result];

        foreach (var name in baseKey.GetSubKeyNames())
        {
            // Subkeys that fail to open are skipped silently, so a caller never gets a null entry.
            var k = baseKey.OpenSubKey(name, writable);
            if (k != null)
                result.Add(k); // caller must dispose
        }
        return [.. result];
    }
}
