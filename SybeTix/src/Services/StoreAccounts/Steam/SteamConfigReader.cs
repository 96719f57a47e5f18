using Microsoft.Win32;
using System.IO;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// The Steam client's own config, read the way <see cref="SteamLibraryPaths"/> reads the library
/// list: straight off disk, defensively.
/// </summary>
public static class SteamConfigReader
{
    /// <summary>
    /// Test seam — returns (config.vdf text, its last-write time) in place of the real file. Reset to
    /// null to restore the real path.
    /// </summary>
    public static Func<(string? Text, DateTime? WriteTime)>? ConfigReader { get; set; }

    /// <summary>Where the Steam client keeps its config.</summary>
    public static string? ConfigPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", writable: false);
            // SteamPath is the Steam root; the config lives under its config folder.
            if (key?.GetValue("SteamPath") is string root && root.Length > 0)
            {
                // The config path comes from SteamPath alone; a registry holding only SteamExe
                // yields null.
                return Path.Combine(root.Replace('/', '\\'), "config", "config.vdf");
            }
        }
        catch
        {
            // Best-effort, as documented — null is the answer when the registry is unreadable.
        }
        return null;
    }

    /// <summary>
    /// The update window the client last wrote down. <see cref="SteamUpdateWindow.Unknown"/> when the
    /// file is absent or unreadable.
    /// </summary>
    public static SteamUpdateWindow Read()
    {
        string? text;
        DateTime? writeTime;
        // Under the probe the text and time go straight to the parser, nulls included; the
        // file-existence check is skipped.
        if (ConfigReader is { } probe)
        {
            (text, writeTime) = probe();
        }
        else
        {
            string? path = ConfigPath();
            if (path is null || !File.Exists(path))
            {
                return SteamUpdateWindow.Unknown;
            }
            try
            {
                text = File.ReadAllText(path);
                // Local time, read just after the text; a write landing between the two reads
                // pairs the older text with the newer time.
                writeTime = File.GetLastWriteTime(path);
            }
            catch
            {
                return SteamUpdateWindow.Unknown;
            }
        }
        return SteamAutoUpdateWindow.Parse(text, writeTime);
    }
}
