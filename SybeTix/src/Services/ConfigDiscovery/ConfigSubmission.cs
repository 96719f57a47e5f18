using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using SybeTix.Util;

namespace SybeTix.Services.ConfigDiscovery
{
    /// <summary>
    /// The report side of the config wizard: the consent preview of a registry finding, its export,
    /// and the submission of a finding to the maker's service.
    /// </summary>
    public static class ConfigSubmission
    {
        private const string _tag = "ConfigSubmission";

        /// <summary>The only config file forms the server stores (ini, toml, cfg, json).</summary>
        private static readonly string[] AllowedExtensions = { ".ini", ".toml", ".cfg", ".json" };

        /// <summary>
        /// One client serves every post, reused rather than built per submission.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>Where the operator is shown what a registry submission would send.</summary>
        public static string PreviewPath => Path.Combine(AppPaths.UserDataRoot, "cfgwizard-preview.reg");

        /// <summary>
        /// Null or blank is refused. Only the last extension counts and case is ignored, so
        /// "Game.INI" passes and "game.ini.bak" fails as ".bak".
        /// </summary>
        public static bool IsExtensionAllowed(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var ext = Path.GetExtension(path);
            return Array.Exists(AllowedExtensions, e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The subkey (<c>HKCU\...</c>) and everything under it as .reg text; null when the key is
        /// missing or cannot be read.
        /// </summary>
        public static string ExportRegistrySubkey(string subkey)
        {
            if (string.IsNullOrWhiteSpace(subkey)) return null;
            // Only the five-character "HKCU\" form is stripped. "HKCU\Software\X" opens
            // "Software\X" under the current user.
            var path = subkey.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase) ? subkey.Substring(5) : subkey;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(path);
                if (key == null) return null;
                var sb = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
                ExportKey(key, @"HKEY_CURRENT_USER\" + path, sb);
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] export of '{subkey}' failed: {ex.Message}");
                return null;
            }
        }

        private static void ExportKey(RegistryKey key, string name, StringBuilder sb)
        {
            sb.Append("\r\n[").Append(name).Append("]\r\n");
            foreach (var valueName in key.GetValueNames())
            {
                var label = valueName.Length == 0 ? "@" : Quote(valueName);
                // Left unexpanded, so an ExpandString value keeps its %NAME% references as stored.
                var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // DWord goes through uint, so -1 prints as "ffffffff". The hex string forms are
                // UTF-16 with their closing NULs. Any other kind is raw hex, which is empty unless
                // the value is a byte array.
                sb.Append(label).Append('=').Append(key.GetValueKind(valueName) switch
                {
                    RegistryValueKind.String => Quote((string)value),
                    RegistryValueKind.DWord => "dword:" + unchecked((uint)(int)value).ToString("x8"),
                    RegistryValueKind.QWord => Hex("hex(b)", BitConverter.GetBytes((long)value)),
                    RegistryValueKind.ExpandString => Hex("hex(2)", Encoding.Unicode.GetBytes((string)value + "\0")),
                    RegistryValueKind.MultiString => Hex("hex(7)", Encoding.Unicode.GetBytes(string.Join("\0", (string[])value) + "\0\0")),
                    _ => Hex("hex", value as byte[] ?? Array.Empty<byte>()),
                }).Append("\r\n");
            }
            // Subkeys follow the values, depth first. One that cannot be opened is skipped rather
            // than failing the export.
            foreach (var child in key.GetSubKeyNames())
            {
                using var sub = key.OpenSubKey(child);
                if (sub != null) ExportKey(sub, name + "\\" + child, sb);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, otherwise the backslash added for
        /// each quote would be doubled too. a"b\c becomes "a\"b\\c".
        /// </summary>
        private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>
        /// "0A-FF" from BitConverter becomes "hex:0a,ff". An empty array gives "hex:".
        /// </summary>
        private static string Hex(string prefix, byte[] bytes) => prefix + ":" + BitConverter.ToString(bytes).Replace('-', ',').ToLowerInvariant();

        public static bool WritePreview(string export)
        {
            try
            {
                // UTF-16 with a byte order mark, the encoding the "Version 5.00" header goes with.
                File.WriteAllText(PreviewPath, export, Encoding.Unicode);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] preview could not be written: {ex.Message}");
                return false;
            }
        }

        public static void DeletePreview()
        {
            try { File.Delete(PreviewPath); }
            catch (Exception ex) { Logger.Instance.LogError($"[{_tag}] preview could not be deleted: {ex.Message}"); }
        }

        /// <summary>Sends a committed config file path; the answer says whether the server kept it.</summary>
        public static Task<SubmissionOutcome> SubmitPathAsync(int whId, string path, bool? deferred)
            => PostAsync(whId, new { config_path = path, deferred });

        /// <summary>Sends the registry export the operator consented to.</summary>
        public static Task<SubmissionOutcome> SubmitRegistryAsync(int whId, string subkey, string export, bool? deferred)
            => PostAsync(whId, new { registry_subkey = subkey, registry_export = export, deferred });

        /// <summary>
        /// Never throws to the caller. Every answered status maps through OutcomeOf, and anything
        /// thrown ends as NotDelivered.
        /// </summary>
        private static async Task<SubmissionOutcome> PostAsync(int whId, object body)
        {
            try
            {
                var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using var response = await _httpClient.PostAsync(SybeTixWebAPI.ApiUrl + $"games/{whId}/config", content);
                var outcome = WizardReportRules.OutcomeOf((int)response.StatusCode);
                Logger.Instance.Log($"[{_tag}] whId:{whId} submission answered {(int)response.StatusCode}: {outcome}");
                return outcome;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] whId:{whId} submission not delivered: {ex.Message}");
                return SubmissionOutcome.NotDelivered;
            }
        }
    }
}
