using System.IO;
using Microsoft.Win32;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The registry, read: <c>SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64</c> in the 64-bit view, with the 32-bit view as
/// the fallback. Null when the key or one of its required values is missing or unreadable.
/// </summary>
public sealed class WindowsVcRuntimeRegistry : IVcRuntimeRegistry
{
    public const string KeyPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64";

    /// <summary>
    /// The 32-bit view is consulted only when the 64-bit view gives null.
    /// </summary>
    public VcRuntimeVersion? ReadX64()
        => Read(RegistryView.Registry64) ?? Read(RegistryView.Registry32);

    private static VcRuntimeVersion? Read(RegistryView view)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var k = root.OpenSubKey(KeyPath);
            if (k is null) return null;
            // Each value must be a DWORD (int). Any other type gives null, which means not
            // covered, so the installer runs.
            if (k.GetValue("Installed") is not int installed || k.GetValue("Major") is not int major
                || k.GetValue("Minor") is not int minor || k.GetValue("Bld") is not int bld) return null;
            // Rbld is optional and counts as 0 when absent.
            var rbld = k.GetValue("Rbld") is int r ? r : 0;
            // Only exactly 1 counts as installed. Any other number is read as not installed.
            return new VcRuntimeVersion(installed == 1, major, minor, bld, rbld);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }
}
