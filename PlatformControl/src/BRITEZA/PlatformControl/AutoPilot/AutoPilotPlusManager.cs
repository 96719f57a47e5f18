using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using BRITEZA.PlatformControl.Hardware.Display;
using BRITEZA.PlatformControl.Hardware.GPU;
using BRITEZA.PlatformControl.Managers;
using BRITEZA.PlatformControl.Models;
using BRITEZA.PlatformControl.Settings.Profiles;
using BRITEZA.PlatformControl.Logging;
using BRITEZA.PlatformControl.Steam;

namespace BRITEZA.PlatformControl.AutoPilot
{
	public static class AutoPilotPlusManager
	{
		static string _tag = "AutoPilotPlusManager";

		static bool ConfApplied = false;

		private static void CheckDirectory()
		{
			var path = Path.Combine(AppStatusManager.AppBaseSavePath, "autopilotplus");
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
		}

		/// <summary>
		/// Writes indented JSON to autopilotplus\fileName under the save path, overwriting any
		/// earlier file. An empty save path is only logged, so the file then lands relative to the
		/// working directory.
		/// </summary>
		public static void SaveConfig(string fileName, ConfigSteps configs)
		{
			if (string.IsNullOrEmpty(AppStatusManager.AppBaseSavePath))
			{
				PlatformLog.Log($"[{_tag}] - SaveConfig - AppBaseSavePath is null or empty");
			}

			CheckDirectory();

			string filePath = Path.Combine(AppStatusManager.AppBaseSavePath, "autopilotplus", fileName);
			var jsonSerializerOptions = new JsonSerializerOptions { WriteIndented = true };
			string jsonString = JsonSerializer.Serialize(configs, jsonSerializerOptions);

			File.WriteAllText(filePath, jsonString);
		}

		/// <summary>
		/// Returns null when the file is absent; malformed JSON makes Deserialize throw.
		/// </summary>
		public static ConfigSteps? GetConfig(string fileName)
		{
			if (string.IsNullOrEmpty(AppStatusManager.AppBaseSavePath))
			{
				PlatformLog.Log($"[{_tag}] - GetConfig - AppBaseSavePath is null or empty");
			}

			CheckDirectory();

			string filePath = Path.Combine(AppStatusManager.AppBaseSavePath, "autopilotplus", fileName);
			if (File.Exists(filePath))
			{
				string json = File.ReadAllText(filePath);

				var jsonSerializerOptions = new JsonSerializerOptions { WriteIndented = true };
				return JsonSerializer.Deserialize<ConfigSteps>(json, jsonSerializerOptions);
			}
			PlatformLog.Log($"[{_tag}] - GetConfig - Config {filePath} not found");
			return null;
		}

		public static void BackupConf_File(string expandedPath)
		{
			// A backup is made only once, so the first copy keeps the settings from before any
			// apply and later applies never overwrite it.
			string backupPath = expandedPath + ".autopilot.bak";
			if (!File.Exists(backupPath))
			{
				PlatformLog.Log($"[{_tag}] Creating backup: {backupPath}");
				File.Copy(expandedPath, backupPath);
			}
		}

		public static void BackupConf_Registry(string regPath, string igdbid)
		{
			// 1. Export the Registry Key before modifying it
			string backupFile = Path.Combine(AppStatusManager.AppBaseSavePath, "autopilotplus", igdbid + ".autopilot.reg.bak");

			CheckDirectory();

			// ArgumentList quotes each argument, so key paths with spaces pass intact; /y lets
			// reg.exe overwrite an older export without prompting.
			ProcessStartInfo regInfo = new ProcessStartInfo
			{
				FileName = "reg.exe",
				ArgumentList = { "export", regPath, backupFile, "/y" },
				UseShellExecute = false,
				CreateNoWindow = true
			};
			// Waits for the export to finish so the backup exists before the key is changed.
			Process.Start(regInfo)?.WaitForExit();
		}

		public static void ApplyConf_Registry(string regPath, string igdbid, string regContent)
		{
			// Create the patch in a temporary file and merge it
			string tempFile = Path.Combine(AppStatusManager.AppBaseSavePath, "autopilotplus", igdbid + ".autopilot.temp.reg");

			CheckDirectory();

			File.WriteAllText(tempFile, regContent);
			ProcessStartInfo mergeInfo = new ProcessStartInfo
			{
				FileName = "reg.exe",
				ArgumentList = { "import", tempFile },
				UseShellExecute = false,
				CreateNoWindow = true
			};
			Process.Start(mergeInfo)?.WaitForExit();
		}

		/// <summary>
		/// Applies a shared profile's .reg content to this machine's key: the content names its keys
		/// under whatever root it was exported from, so every key header under that first root is
		/// moved under regPath (HKCU\... or the full hive name) before the merge. The key is
		/// exported first, as BackupConf_Registry does.
		/// </summary>
		public static void ApplyConf_NormalizedRegistry(string regPath, string igdbid, string regContent)
		{
			string target = regPath.Trim().TrimEnd('\\');
			if (target.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
				target = "HKEY_CURRENT_USER" + target.Substring(4);

			var lines = (regContent ?? "").Replace("\r\n", "\n").Split('\n');
			string? sourceRoot = null;
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i].Trim();
				if (!line.StartsWith("[") || !line.EndsWith("]")) continue;
				bool delete = line.StartsWith("[-");
				string key = line.Substring(delete ? 2 : 1, line.Length - (delete ? 3 : 2));
				sourceRoot ??= key;
				if (key.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase))
					lines[i] = "[" + (delete ? "-" : "") + target + key.Substring(sourceRoot.Length) + "]";
			}

			string normalized = string.Join("\r\n", lines);
			if (!normalized.TrimStart().StartsWith("Windows Registry Editor", StringComparison.OrdinalIgnoreCase))
				normalized = "Windows Registry Editor Version 5.00\r\n\r\n" + normalized;

			PlatformLog.Log($"[{_tag}] - ApplyConf_NormalizedRegistry - '{sourceRoot ?? "(no key)"}' -> '{target}'");
			BackupConf_Registry(target, igdbid);
			ApplyConf_Registry(target, igdbid, normalized);
		}

		/// <summary>Token form of a config path found on this machine (see PathTokenizer).</summary>
		public static PathTokenizeResult TokenizePath(string path, long appId, IReadOnlyList<string>? knownUserIds = null)
			=> PathTokenizer.Tokenize(path, appId, knownUserIds, new MachinePathTokenRoots(null), SteamGameDir(appId));

		public static PathTokenizeResult PlaceWildcards(PathTokenizeResult result, long appId)
			=> PathTokenizer.PlaceWildcards(result, appId, new MachinePathTokenRoots(null), SteamGameDir(appId));

		private static string? SteamGameDir(long appId)
			=> appId > 0 ? SteamGameLocator.TryGetGameDir(GetSteamPath(), appId) : null;

		public sealed record ConfigFileResolution(string Path, int Matches);

		/// <summary>
		/// The stored config path expanded for this machine; '*' segments (placed over per-user
		/// identifiers) are matched on disk, the most recently written match first. With no match
		/// the expanded pattern itself comes back, which callers find missing.
		/// </summary>
		public static ConfigFileResolution ResolveConfigFile(string displayPath, long gameId, string source)
		{
			string expanded = ExpandVariables(displayPath ?? "", gameId);
			if (!expanded.Contains('*') || expanded.Contains("WinReg:"))
				return new ConfigFileResolution(expanded, File.Exists(expanded) ? 1 : 0);

			var segments = expanded.Split('\\', StringSplitOptions.RemoveEmptyEntries);
			var current = new List<string> { segments[0] + "\\" };
			for (int i = 1; i < segments.Length && current.Count > 0; i++)
			{
				bool last = i == segments.Length - 1;
				var next = new List<string>();
				foreach (var dir in current)
				{
					if (!Directory.Exists(dir)) continue;
					if (segments[i] != "*")
						next.Add(Path.Combine(dir, segments[i]));
					else
						next.AddRange(last ? Directory.GetFiles(dir) : Directory.GetDirectories(dir));
				}
				current = next;
			}

			var matches = current.Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).ToList();
			PlatformLog.Log($"[{_tag}] - ResolveConfigFile ({source}) - '{expanded}' matched {matches.Count}");
			return new ConfigFileResolution(matches.FirstOrDefault() ?? expanded, matches.Count);
		}

		public static void ApplyConfSettings(ConfigSteps conf)
		{
			PlatformLog.Log($"[{_tag}] - ApplyConfSettings - Applying conf {conf.title} [{conf.id}]...");

			// Apply internal GPU options
			ProfileRuntime.ApplyGPUOptionsByAPPConf(conf);

			// conf is dereferenced for logging above, so a null conf throws before this check is
			// reached.
			if (conf != null)
			{
				var currentResolution = GPUManager.GetCurrentResolutionObj();
				if (currentResolution == null)
				{
					return;
				}

				var available = GPUManager.GetAvailableResolutions();
				VideoMode? best = PickDisplayResolutionForGame(available, currentResolution!.Value, conf.res_width, conf.res_height);

				if (best != null)
				{
					PlatformLog.Log($"[{_tag}] - ApplyConfSettings - Applying resolution ({best.Width}x{best.Height}) to match in-game res ({conf.res_width}x{conf.res_height})");

					GPUManager.ChangeResolution($"{best.Width}x{best.Height}");
				}
			}
		}

		/// <summary>
		/// Switches back to the resolution the active profile selects, whatever the mode was before
		/// ApplyConfSettings.
		/// </summary>
		public static void RestoreConfSettings()
		{
			PlatformLog.Log($"[{_tag}] - RestoreConfSettings - Restoring resolution to {ProfileRuntime.Effective.SelectedResolution}");
			GPUManager.ChangeResolution(ProfileRuntime.Effective.SelectedResolution);
		}

		/// <summary>
		/// Returns null when the game fits in the current display mode; otherwise returns a mode
		/// with the native aspect ratio. First throws if available is empty.
		/// </summary>
		public static VideoMode? PickDisplayResolutionForGame(IReadOnlyList<VideoMode> available, NativeDisplayMode currentDisplay, int gameW, int gameH, double aspectTolerance = 0.01)
		{
			// Simple trigger: apply only if in-game res is bigger than current display
			if (gameW > currentDisplay.Width || gameH > currentDisplay.Height)
			{
				// Proceed to search in available resolutions
			}
			else
			{
				// In-game res is <= display res, so no need to change (or let Windows handle it)
				return null;
			}
			// The largest available mode (by area) stands for the display's native mode
			var largestMode = available.OrderByDescending(r => (long)r.Width * r.Height).First();

			// 1. Get the Display's Native Aspect Ratio.
			// We need results that match this ratio, otherwise GamePad resize mode can't work.
			double nativeAspect = (double)largestMode.Width / largestMode.Height;

			// 2. Filter the list: Keep only modes that match the NATIVE aspect ratio.
			// We ignore the Game's aspect ratio here.
			var validModes = available.Where(r => Math.Abs((double)r.Width / r.Height - nativeAspect) <= aspectTolerance).ToList();

			// 3. Find the smallest mode that is still LARGER or EQUAL to the game resolution
			// Example: Game is 3840x2160. Native is 16:9.
			// If we have 4K (3840x2160) and Ultra-wide 4K (3840x1620), we pick the 16:9 one.
			var bestMatch = validModes.Where(r => r.Width >= gameW && r.Height >= gameH).OrderBy(r => r.Width * r.Height).FirstOrDefault();

			// 4. Fallback: If for some weird reason the game res is huge (higher than your display), 
			// just pick the highest native resolution available.
			if (bestMatch != null && bestMatch.Width > 0)
			{
				return bestMatch;
			}

			return validModes.OrderByDescending(r => r.Width * r.Height).FirstOrDefault();
		}

		private static string GetSteamPath()
		{
			string steamPath = "C:\\Program Files (x86)\\Steam\\";

			// Falls back to the default install folder when the key or value is missing.
			using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
			{
				if (key == null)
				{
					PlatformLog.Log($"[{_tag}] - Steam registry path could not be found.");
				}

				// Read the value
				if (key?.GetValue("SteamPath") is string registryPath)
				{
					steamPath = registryPath.Replace('/', '\\');

					PlatformLog.Log($"[{_tag}] - Steam registry path: {registryPath}");

					if (steamPath.EndsWith("steamapps", StringComparison.OrdinalIgnoreCase))
					{
						return steamPath.Replace("steamapps", "");
					}

					return steamPath;
				}
			}

			return steamPath;
		}

		public static string ExpandVariables(string orgPath, long gameId)
		{
			// Environment variables are expanded first; the Steam lookup runs only when
			// %STEAMGAMEDIR% is present, and is case-sensitive here, and a positive id is given.
			string orgPathExp = Environment.ExpandEnvironmentVariables(orgPath.Trim());

			if (orgPathExp.Contains("%STEAMGAMEDIR%") && gameId > 0)
			{
				var steamPath = GetSteamPath();
				orgPathExp = SteamPathTemplate.Expand(orgPathExp, steamPath, gameId)!;

				if (orgPathExp == null)
				{
					PlatformLog.Log($"[{_tag}] - ExpandVariables - Expanded Steam path null");
					orgPathExp = "";
				}
			}

			return orgPathExp;
		}

		/// <summary>
		/// A registry config counts as launched if its HKCU key exists; other hives never match. A
		/// file config counts if the expanded path exists.
		/// </summary>
		public static bool CheckGameLaunched(string displayPath, long gameId = 0)
		{
			bool isLaunched = false;

			var conf_path = ExpandVariables(displayPath.Trim(), gameId);

			PlatformLog.Log($"[{_tag}] - CheckGameLaunched - Checking if game launched... '{conf_path}'");

			if (displayPath.Contains("WinReg:"))
			{
				PlatformLog.Log($"[{_tag}] - CheckGameLaunched - Config in registry...");

				string regPath = displayPath.Replace("WinReg:", "");

				RegistryKey? key = null;

				if (regPath.StartsWith("HKCU\\"))
				{
					key = Registry.CurrentUser.OpenSubKey(regPath.Replace("HKCU\\", ""));
				}

				if (key != null)
				{
					isLaunched = true;
				}
			}
			else
			{
				PlatformLog.Log($"[{_tag}] - CheckGameLaunched - File config detected");

				if (File.Exists(conf_path))
				{
					isLaunched = true;
				}
			}

			return isLaunched;
		}
	}
}
