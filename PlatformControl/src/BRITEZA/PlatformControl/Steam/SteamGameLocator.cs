/*
 * Finds where Steam installed an app. libraryfolders.vdf under the Steam root (steamExePath is
 * used as that folder) lists the libraries, and the first library whose apps include the id is
 * chosen. That library's appmanifest then gives installdir, and each missing file, node or folder
 * along the way returns null. TryGetSettingsIni looks for settings.ini in that game folder, then
 * searches a bounded depth below it.
 */
using System.Collections.Concurrent;
using System.IO;
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Util;

namespace BRITEZA.PlatformControl.Steam;

public static class SteamGameLocator
{
	private static string _tag = "SteamGameLocator";

	public static string? TryGetGameDir(string steamExePath, long appId)
	{
		var vdfPath = Path.Combine(steamExePath, "steamapps", "libraryfolders.vdf");
		if (!File.Exists(vdfPath))
		{
			return null;
		}

		var libraryVdf = VdfParser.ParseFile(vdfPath);
		if (!libraryVdf.TryGetChild("libraryfolders", out var libraryFolders))
		{
			return null;
		}

		string? libraryPath = null;

		foreach (var kv in libraryFolders.EnumerateChildren())
		{
			// kv.Value is a folder node that contains "path" and "apps"
			var folder = kv.Value;

			var path = folder.GetString("path");
			// Library entries without a path are skipped, not treated as the end of the search.
			if (string.IsNullOrWhiteSpace(path))
			{
				continue;
			}

			// Check if "apps" contains appId.
			if (folder.TryGetChild("apps", out var apps))
			{
				// App ids are keys under apps, matched as the decimal string of appId.
				if (apps.Children.ContainsKey(appId.ToString()))
				{
					libraryPath = path;
					break;
				}
			}
		}

		if (libraryPath == null)
		{
			return null;
		}

		// Read appmanifest_<appid>.acf for installdir
		var acfPath = Path.Combine(libraryPath, "steamapps", $"appmanifest_{appId}.acf");
		if (!File.Exists(acfPath))
		{
			return null;
		}

		var acfVdf = VdfParser.ParseFile(acfPath);
		if (!acfVdf.TryGetChild("AppState", out var appState))
		{
			return null;
		}

		var installDir = appState.Value == null ? appState.GetString("installdir") : null;

		if (string.IsNullOrWhiteSpace(installDir))
		{
			installDir = appState.GetString("installdir");
		}

		if (string.IsNullOrWhiteSpace(installDir))
		{
			return null;
		}

		// The result is <library>\steamapps\common\<installdir>, returned only when that folder
		// exists.
		var gameDir = Path.Combine(libraryPath, "steamapps", "common", installDir!);
		if (!Directory.Exists(gameDir))
		{
			return null;
		}

		return gameDir;
	}

	public static string? TryGetSettingsIni(string steamExePath, int appId)
	{
		var gameDir = TryGetGameDir(steamExePath, appId);
		if (gameDir == null)
		{
			return null;
		}

		// Typical case:
		// <SteamRoot>\steamapps\common\<installdir>\settings.ini
		var direct = Path.Combine(gameDir, "settings.ini");
		if (File.Exists(direct))
		{
			return direct;
		}

		// Fallback: sometimes the ini is nested
		// Search up to 2 levels deep to keep it fast.
		return FindFileLimitedDepth(gameDir, "settings.ini", maxDepth: 2);
	}

	/// <summary>
	/// Files in root are checked before any subfolder, and each level down lowers maxDepth by one.
	/// With 2, root, its children and its grandchildren are searched, the grandchildren for files
	/// only. A failure inside a subfolder's call is caught there and returns null, so its sibling
	/// folders are still tried.
	/// </summary>
	private static string? FindFileLimitedDepth(string root, string fileName, int maxDepth) {
		try
		{
			foreach (var f in Directory.EnumerateFiles(root, fileName, SearchOption.TopDirectoryOnly))
			{
				return f;
			}

			if (maxDepth <= 0)
			{
				return null;
			}

			foreach (var dir in Directory.EnumerateDirectories(root))
			{
				var found = FindFileLimitedDepth(dir, fileName, maxDepth - 1);
				if (found != null)
				{
					return found;
				}
			}
		}
		catch
		{
			// ignore and return null
		}

		return null;
	}
}
