using System.IO;
using System.Text.RegularExpressions;

namespace SybeTix.Controls;

/// <summary>
/// A first guess at a game's title from its exe path, for the Add Game title field: the exe's name
/// without build suffixes, or, when that name says nothing (game.exe, launcher.exe, or an exe in a
/// Binaries\Win64 folder), the nearest folder above that is not a build folder.
/// </summary>
public static class GameTitleGuess
{
    private static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase)
    {
        "game", "launcher", "start", "play", "main", "app", "client", "bin", "binaries",
        "win64", "win32", "x64", "x86", "windows", "windowsnoeditor", "retail", "release", "shipping"
    };

    public static string FromExePath(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return string.Empty;
        // "MyGame-Win64-Shipping" → "MyGame"; "my_game_x64" → "my game"
        string name = Regex.Replace(Path.GetFileNameWithoutExtension(exePath),
            @"([-_ .](win64|win32|x64|x86|shipping|dx11|dx12|vulkan|steam|epic|retail|release))+$", "",
            RegexOptions.IgnoreCase);
        string dir = Path.GetDirectoryName(exePath);
        bool inBuildFolder = dir != null && Generic.Contains(Path.GetFileName(dir));
        if (name.Length > 0 && !Generic.Contains(name) && !inBuildFolder)
            return Tidy(name);
        for (; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            string folder = Path.GetFileName(dir);
            if (folder.Length > 0 && !Generic.Contains(folder))
                return Tidy(folder);
        }
        return name.Length > 0 ? Tidy(name) : Path.GetFileNameWithoutExtension(exePath);
    }

    private static string Tidy(string s) => Regex.Replace(s.Replace('_', ' '), @"\s+", " ").Trim();
}
