namespace SybeTix.Services.StoreAccounts.Steam
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    // Where Steam keeps shortcuts.vdf — "{steam root}\userdata\{accountId}\config\".
    //
    // Account folders are enumerated rather than guessed: a machine can have
    // several Steam accounts.
    public static class SteamUserData
    {
        // The folder Steam installs into when nothing says otherwise.
        public const string DefaultRoot = @"C:\Program Files (x86)\Steam";

        // The given root, trimmed, with '/' turned into '\\' and no trailing
        // back-slash; the fallback when it is blank.
        public static string ResolveRoot(string registryValue, string fallback = DefaultRoot)
        {
            // Example: " D:/Games/Steam/ " becomes "D:\\Games\\Steam".
            var value = (registryValue ?? string.Empty).Trim().Replace('/', '\\').TrimEnd('\\');
            return value.Length == 0 ? fallback : value;
        }

        /// <summary>
        /// Every account's shortcuts.vdf that exists, in listing order. Empty when the root is
        /// blank or userdata cannot be listed; the seams default to the real file system.
        /// </summary>
        public static IReadOnlyList<string> ShortcutFiles(
            string steamRoot,
            Func<string, IEnumerable<string>>? listDirectories = null,
            Func<string, bool>? fileExists = null)
        {
            var found = new List<string>();
            if (string.IsNullOrWhiteSpace(steamRoot))
                return found;

            // A missing userdata folder lists as empty instead of throwing.
            listDirectories ??= path => Directory.Exists(path) ? Directory.EnumerateDirectories(path) : Enumerable.Empty<string>();
            fileExists      ??= File.Exists;

            var userdata = Path.Combine(steamRoot.Replace('/', '\\').TrimEnd('\\'), "userdata");

            IEnumerable<string> accounts;
            // A listing failure returns nothing rather than a partial list.
            try   { accounts = listDirectories(userdata); }
            catch { return found; }

            foreach (var account in accounts)
            {
                if (string.IsNullOrWhiteSpace(account))
                    continue;

                // Each account folder keeps its shortcuts at config\shortcuts.vdf.
                var file = Path.Combine(account, "config", "shortcuts.vdf");
                try
                {
                    if (!fileExists(file))
                        continue;
                }
                catch { continue; }

                found.Add(file);
            }

            return found;
        }

        // {steam root}\userdata\NNN\config\shortcuts.vdf → the folder name NNN.
        public static string AccountIdOf(string shortcutsPath)
        {
            // Two directory steps up from the file reach the account folder; too shallow a path
            // returns an empty string.
            var config  = Path.GetDirectoryName((shortcutsPath ?? string.Empty).Replace('/', '\\'));
            var account = config == null ? null : Path.GetDirectoryName(config);

            return account == null ? string.Empty : Path.GetFileName(account);
        }
    }
}
