using System.IO;
using System.Text.Json;
using SybeTix.Util;

namespace SybeTix.Settings;

/// <summary>
/// Holds the loaded settings and writes them back to %APPDATA%\ObdaVel\settings.json.
/// Settings is null until Load runs; Load never writes the file.
/// </summary>
public static class SettingsManager
{
    private static readonly object _lock = new();
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObdaVel", "settings.json");

    public static AppSettings Settings { get; set; }

    /// <summary>
    /// Reads the file; a missing or unreadable file gives the defaults, and keys missing from the
    /// file keep their default values.
    /// </summary>
    public static void Load()
    {
        lock (_lock)
        {
            AppSettings loaded = null;
            try
            {
                if (File.Exists(FilePath))
                    loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), _json);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[SettingsManager] Load failed, using defaults: {ex.Message}");
            }
            Settings = loaded ?? new AppSettings();
        }
    }

    public static void Save()
    {
        lock (_lock)
        {
            if (Settings == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Settings, _json));
        }
    }
}
