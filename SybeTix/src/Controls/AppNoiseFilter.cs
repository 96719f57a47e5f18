using System.IO;
using SybeTix.Services;

namespace SybeTix.Controls;

/// <summary>
/// Start-menu entries that are not games: uninstallers, setup and update tools, help and readme
/// links, redistributables, and Windows' own apps. AddGameOverlay leaves them out of its list.
/// </summary>
public static class AppNoiseFilter
{
    // Matched as substrings of the entry's name and its exe's file name, without regard to case.
    private static readonly string[] NoiseTokens =
    {
        "uninstall", "unins0", "setup", "installer", "updater", "update", "redist", "vcredist",
        "readme", "read me", "help", "manual", "documentation", "release notes", "license",
        "website", "support", "crash", "report", "config", "settings"
    };

    public static bool IsNoise(InstalledAppsService.InstalledAppInfo app)
    {
        if (app.IsUwp && app.Aumid != null && app.Aumid.StartsWith("Microsoft.Windows", StringComparison.OrdinalIgnoreCase))
            return true;
        string name = app.DisplayName ?? string.Empty;
        string file = string.IsNullOrEmpty(app.TargetPath) ? string.Empty : Path.GetFileNameWithoutExtension(app.TargetPath);
        return NoiseTokens.Any(t => name.Contains(t, StringComparison.OrdinalIgnoreCase)
                                 || file.Contains(t, StringComparison.OrdinalIgnoreCase));
    }
}
