using System.IO;

namespace BRITEZA.PlatformControl.Steam;

public static class SteamPathTemplate
{
	/// <summary>
	/// Replaces the Steam placeholders case-insensitively and returns null when the game folder
	/// cannot be found, even if the template uses no Steam placeholder.
	/// </summary>
	public static string? Expand(string template, string steamExePath, long appId)
	{
		// Steam root (where steam.exe lives)
		var steamRoot = Path.GetDirectoryName(steamExePath)!;

		// Actual discovered game install directory (where the .exe is)
		var gameDir = SteamGameLocator.TryGetGameDir(steamExePath, appId);
		if (gameDir == null)
		{
			return null;
		}

		// From gameDir, walk up to find the steamapps folder that contains it
		// gameDir = <SteamLibrary>\steamapps\common\<installdir>
		// => steamapps folder = gameDir\..\.. = <SteamLibrary>\steamapps
		var steamapps = Path.Combine(gameDir, "..", "..");
		// GetFullPath collapses the two ".." steps, e.g. D:\Lib\steamapps\common\Game becomes
		// D:\Lib\steamapps.
		steamapps = Path.GetFullPath(steamapps);

		// SteamLibrary root = steamapps\..
		var steamLibrary = Path.GetFullPath(Path.Combine(steamapps, ".."));

		// common folder = steamapps\common
		var steamCommon = Path.Combine(steamapps, "common");

		// Build replacement dictionary
		var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{"%STEAMROOT%", steamRoot},
			{"%STEAMLIBRARY%", steamLibrary},
			{"%STEAMAPPS%", steamapps},
			{"%STEAMCOMMON%", steamCommon},
			{"%STEAMGAMEDIR%", gameDir},
			{"%APPID%", appId.ToString()}
		};

		var result = template;
		foreach (var kv in map)
		{
			result = result.Replace(kv.Key, kv.Value, StringComparison.OrdinalIgnoreCase);
		}

		// Normalize to Windows separators (keeps .NET happy)
		result = result.Replace('/', Path.DirectorySeparatorChar);

		return result;
	}
}
