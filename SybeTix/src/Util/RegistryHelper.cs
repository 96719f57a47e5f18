/*
 * Reads and writes values under HKEY_LOCAL_MACHINE, and decides which controller entry under the
 * joystick OEM key gets UserIndex 0. The generic readers build a full key name and go through
 * Registry.GetValue. The controller methods work on the open keys returned by
 * OpenControllerSubKeys. Change priority in this order: BackupCurrentUserIndexes copies each
 * UserIndex into a backup value, SetPrimaryController writes 0 to the matching entries, and
 * RestoreBackedUpIndexes copies the backups back and deletes them.
 */
using Microsoft.Win32;
using System.Collections.Generic;

namespace SybeTix.Util
{
    public static class RegistryHelper
    {
        private const string BaseRegistryPath = @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM";
        private const string RegistryRoot = @"HKEY_LOCAL_MACHINE";
        private const string BackupValueName = "UserIndex_Backup";

        /// <summary>
        /// Registry.GetValue and SetValue take a full key name that starts with the hive, so a
        /// relative "Software\X" becomes "HKEY_LOCAL_MACHINE\Software\X".
        /// </summary>
        private static string GetFullPath(string relativePath) => RegistryRoot + "\\" + relativePath;

        /// <summary>
        /// The default here is null, so a missing key and a missing value both read as null.
        /// </summary>
        public static object ReadValue(string path, string name) =>
            Registry.GetValue(GetFullPath(path), name, null);

        public static void WriteValue(string path, string name, object value) =>
            Registry.SetValue(GetFullPath(path), name, value);

        public static bool Exists(string path, string name) =>
            ReadValue(path, name) is not null;

        /// <summary>
        /// Convert.ToString turns a null result into an empty string, so a missing value reads as
        /// "".
        /// </summary>
        public static string ReadString(string path, string name) =>
            Convert.ToString(ReadValue(path, name));

        /// <summary>
        /// Falls back to 0 when the value is missing or its text is not an integer; a DWORD 5
        /// becomes "5", then 5.
        /// </summary>
        public static int ReadInt(string path, string name) =>
            int.TryParse(Convert.ToString(ReadValue(path, name)), out var result) ? result : 0;

        /// <summary>
        /// True only when the value's text parses as "True" in any case; a DWORD 1 gives "1", which
        /// bool.TryParse rejects, so it reads as false.
        /// </summary>
        public static bool ReadBool(string path, string name) =>
            bool.TryParse(Convert.ToString(ReadValue(path, name)), out var result) && result;

        /// <summary>
        /// Opens the parent relative to HKEY_LOCAL_MACHINE as read-only and returns true at the
        /// first subkey whose value contains expectedValue, ignoring case. A missing parent or no
        /// match gives false.
        /// </summary>
        public static bool ContainsValueInSubkeys(string parentKeyPath, string valueName, string expectedValue)
        {
            using var parentKey = Registry.LocalMachine.OpenSubKey(parentKeyPath);
            if (parentKey is null) return false;

            foreach (var subKeyName in parentKey.GetSubKeyNames())
            {
                using var subKey = parentKey.OpenSubKey(subKeyName);
                var value = subKey?.GetValue(valueName)?.ToString();

                if (!string.IsNullOrEmpty(value) && value.Contains(expectedValue, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A second call before a restore overwrites each earlier backup with the current
        /// UserIndex, so this must run before SetPrimaryController to keep the original indexes.
        /// </summary>
        public static void BackupCurrentUserIndexes()
        {
            foreach (var subKey in OpenControllerSubKeys(writable: true))
            {
                var oemName = subKey.GetValue("OEMName") as string;
                var userIndex = subKey.GetValue("UserIndex");

                if (!string.IsNullOrEmpty(oemName) && userIndex is not null)
                {
                    Logger.Instance.Log($"Backing up: {oemName} (UserIndex: {userIndex})");
                    subKey.SetValue(BackupValueName, userIndex, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Every entry whose OEMName contains targetName, ignoring case, gets UserIndex 0, so
        /// several controllers can match at once; the other entries are left as they are.
        /// </summary>
        public static void SetPrimaryController(string targetName)
        {
            foreach (var subKey in OpenControllerSubKeys(writable: true))
            {
                var oemName = subKey.GetValue("OEMName") as string;

                if (!string.IsNullOrEmpty(oemName) && oemName.Contains(targetName, StringComparison.InvariantCultureIgnoreCase))
                {
                    Logger.Instance.Log("Setting priority to: " + oemName);
                    subKey.SetValue("UserIndex", 0, RegistryValueKind.DWord);
                }
            }
        }

        public static void RestoreBackedUpIndexes()
        {
            foreach (var subKey in OpenControllerSubKeys(writable: true))
            {
                var oemName = subKey.GetValue("OEMName") as string;
                var backupIndex = subKey.GetValue(BackupValueName);

                if (!string.IsNullOrEmpty(oemName) && backupIndex is not null)
                {
                    Logger.Instance.Log($"Restoring priority: {oemName} (UserIndex: {backupIndex})");
                    subKey.SetValue("UserIndex", backupIndex, RegistryValueKind.DWord);
                    // Deleting the backup makes a second restore do nothing for this entry until a
                    // new backup is taken.
                    subKey.DeleteValue(BackupValueName);
                }
            }
        }

        /// <summary>
        /// Opens writable subkeys when asked, which SetValue and DeleteValue need. The parent is
        /// disposed on return, but the subkeys stay open in the array. A missing base key yields an
        /// empty array, and the callers then do nothing.
        /// </summary>
        private static RegistryKey[] OpenControllerSubKeys(bool writable)
        {
            var result = new List<RegistryKey>();

            using var parentKey = Registry.LocalMachine.OpenSubKey(BaseRegistryPath, writable);
            if (parentKey is null) return result.ToArray();

            foreach (var subKeyName in parentKey.GetSubKeyNames())
            {
                var subKey = parentKey.OpenSubKey(subKeyName, writable);
                if (subKey is not null)
                    result.Add(subKey);
            }

            return result.ToArray();
        }
    }
}
