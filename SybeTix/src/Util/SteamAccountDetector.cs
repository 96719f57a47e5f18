/*
 * Finds the Steam account ID by reading loginusers.vdf from the Steam install folder. It prefers
 * the entry marked MostRecent, falls back to the first ID in the file, and returns null when the
 * file or any ID is missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SybeTix.Util
{
    public static class SteamAccountDetector
    {
        public static string GetActiveSteamID()
        {
            var steamPath = "C:\\Program Files (x86)\\Steam";
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam"))
            {
                // The stored path may use forward slashes, so they become backslashes; a missing
                // value keeps the default folder.
                if (key != null && key.GetValueNames().Contains("SteamPath"))
                    steamPath = key.GetValue("SteamPath")?.ToString()?.Replace('/','\\') ?? steamPath;
            }

            string loginUsers = Path.Combine(steamPath, "config", "loginusers.vdf");
            if (!File.Exists(loginUsers)){
                Logger.Instance.LogError("SteamAccountDetector - Could not fin loginusers.vdf file");
                return null;
            }

            var content = File.ReadAllText(loginUsers);
            // Captures a quoted 17-digit ID and the text inside its braces; the body stops at the
            // first closing brace.
            var matches = Regex.Matches(content, "\"(\\d{17})\"\\s*\\{([^}]*)\\}", RegexOptions.Singleline);

            string firstSteamId = null;

            foreach (Match match in matches)
            {
                string steamId = match.Groups[1].Value;
                string body = match.Groups[2].Value;

                if (firstSteamId == null) firstSteamId = steamId;

                // The first block with "MostRecent" "1" wins, even if a later block has it too.
                if (Regex.IsMatch(body, "\"MostRecent\"\\s*\"1\""))
                    return steamId;
            }

            //if MostRecent doesn't exists or is 0
            if (firstSteamId != null)
            {
                Logger.Instance.Log("SteamAccountDetector - Could not find 'MostRecent' account. Using first one found.");
                return firstSteamId;
            }
                

            Logger.Instance.Log("SteamAccountDetector - Could not find accounts on loginusers.vdf");
            return null;
        }
    }
}
