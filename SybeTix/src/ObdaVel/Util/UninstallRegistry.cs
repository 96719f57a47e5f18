/*
 * Lazily walks the machine-wide uninstall keys in the 64-bit view and then the 32-bit view. For
 * each subkey it yields the subkey name with its non-blank values as strings.
 */
using System;
using System.Collections.Generic;

namespace ObdaVel.Util
{
    using Microsoft.Win32;
    using System.Collections.Generic;

    public static class UninstallRegistry
    {
        public static IEnumerable<(string DisplayName, Dictionary<string, string> Values)> EnumerateUninstallEntries()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                // A view without the key is skipped, and the walk moves on to the next view.
                if (uninstall == null) continue;

                foreach (var sub in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(sub);
                    if (key == null) continue;

                    // Case-insensitive, so value names can be looked up in any casing; null or
                    // blank values are left out.
                    var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var valueName in key.GetValueNames())
                    {
                        var val = key.GetValue(valueName)?.ToString();
                        if (!string.IsNullOrWhiteSpace(val))
                            dict[valueName] = val;
                    }

                    // Each yield sits inside the using scopes, so the registry keys stay open
                    // until the caller moves on. A subkey present in both views is yielded twice.
                    yield return (sub, dict);
                }
            }
        }
    }
}
