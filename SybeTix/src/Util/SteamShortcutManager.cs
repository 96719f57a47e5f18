/*
 * Loads, edits and writes Steam's shortcuts file, in which nested key/value blocks are marked by
 * control characters. The manager reads the file as UTF-8 text. The parser turns that text into
 * SteamShortcut objects with regular expressions, and the formatter writes the list back in the
 * same layout. Each shortcut carries six text fields, and only its first tag survives a load. Save
 * writes to the given path or, without one, to the file that was loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SybeTix.Util
{
    public class SteamShortcut
    {
        public string AppName { get; set; }
        public string Exe { get; set; }
        public string StartDir { get; set; }
        public string Icon { get; set; }
        public string Tag { get; set; }
        public string LaunchOptions { get; set; }

        public SteamShortcut(string appname, string exe, string startdir, string icon, string launchOptions, string tag)
        {
            AppName = appname;
            Exe = exe;
            StartDir = startdir;
            Icon = icon;
            Tag = tag;
            LaunchOptions = launchOptions;
        }

        /// <summary>
        /// Compares all six fields by ordinal string equality, so shortcuts that differ only in
        /// letter case are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is SteamShortcut other)) return false;
            return
                AppName == other.AppName &&
                Exe == other.Exe &&
                StartDir == other.StartDir &&
                Icon == other.Icon &&
                Tag == other.Tag &&
                LaunchOptions == other.LaunchOptions;
        }

        /// <summary>
        /// Mixes the same six fields as Equals, so equal shortcuts hash alike. The hash starts at
        /// 17 and is multiplied by 23 before each field is added, with overflow wrapping inside
        /// unchecked; a null field adds 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + (AppName != null ? AppName.GetHashCode() : 0);
                hash = hash * 23 + (Exe != null ? Exe.GetHashCode() : 0);
                hash = hash * 23 + (StartDir != null ? StartDir.GetHashCode() : 0);
                hash = hash * 23 + (Icon != null ? Icon.GetHashCode() : 0);
                hash = hash * 23 + (LaunchOptions != null ? LaunchOptions.GetHashCode() : 0);
                hash = hash * 23 + (Tag != null ? Tag.GetHashCode() : 0);
                return hash;
            }
        }

        public override string ToString()
        {
            return "Steam Shortcut: " + AppName;
        }
    }

    public class SteamShortcutFileFormatter
    {
        /// <summary>
        /// As used below, 0x01 opens a string entry, 0x00 ends a key or string or opens a nested
        /// block, and 0x08 closes a block.
        /// </summary>
        private const string x00 = "\x00";
        private const string x01 = "\x01";
        private const string x08 = "\x08";
        private const string x0a = "\x0a";
        public string GenerateString(List<SteamShortcut> shortcuts)
        {
            // TrimEnd strips the final newline, which counts as whitespace, but not 0x08, so the
            // text ends with two 0x08 characters.
            var str = x00 + "shortcuts" + x00 + GenerateArrayString(shortcuts) + x08 + x08 + x0a;
            return str.TrimEnd();
        }
        private string GenerateArrayString(List<SteamShortcut> shortcuts)
        {
            var str = new StringBuilder();
            for (int i = 0; i < shortcuts.Count; i++)
            {
                var shortcut = shortcuts[i];
                // Each entry is keyed by its position written as decimal text, e.g. the eleventh
                // shortcut as "10", which the parser accepts as [0-9]+.
                str.Append(x00 + i + x00 + GenerateShortcutString(shortcut));
            }
            return str.ToString();
        }
        private string GenerateShortcutString(SteamShortcut shortcut)
        {
            var str = new StringBuilder();
            // The fields are written in the order that MatchShortcutString requires.
            str.Append(GenerateKeyValuePair("AppName", shortcut.AppName));
            str.Append(GenerateKeyValuePair("Exe", shortcut.Exe));
            str.Append(GenerateKeyValuePair("StartDir", shortcut.StartDir));
            str.Append(GenerateKeyValuePair("icon", shortcut.Icon));
            str.Append(GenerateKeyValuePair("LaunchOptions", shortcut.LaunchOptions));
            str.Append(GenerateTagsString(shortcut.Tag));
            str.Append(x08);
            return str.ToString();
        }
        /// <summary>
        /// With more set to false the entry would end in 0x08 instead of 0x00; every call here uses
        /// the default.
        /// </summary>
        private string GenerateKeyValuePair(string key, string value, bool more = true)
        {
            return x01 + key + x00 + value + (more ? x00 : x08);
        }
        private string GenerateTagsString(string tag)
        {
            var str = new StringBuilder();
            str.Append(x00 + "tags" + x00);
            // A null or empty tag writes an empty tags block, which the parser reads back as "".
            if (string.IsNullOrEmpty(tag))
            {
                str.Append(x08);
            }
            else
            {
                str.Append(GenerateTagArrayString(new List<string> { tag }));
            }
            return str.ToString();
        }
        private string GenerateTagArrayString(List<string> tags)
        {
            var str = new StringBuilder();
            for (int i = 0; i < tags.Count; i++)
            {
                string tag = tags[i];
                // One tag entry is 0x01, its index, 0x00, the text, 0x00 and 0x08, e.g.
                // "\x010\x00Games\x00\x08".
                str.Append(x01 + i + x00 + tag + x00 + x08);
            }
            return str.ToString();
        }
    }
    public class SteamShortcutFileParser
    {
        private const string x00 = "\x00";
        private const string x01 = "\x01";
        private const string x08 = "\x08";

        public List<SteamShortcut> Parse(string data)
        {
            return MatchBase(data);
        }
        private List<SteamShortcut> MatchBase(string data)
        {
            // The greedy group runs to the last pair of 0x08 characters, so everything after the
            // header goes to the array matcher; text without the header gives null.
            var matchBase = Regex.Match(data, x00 + "shortcuts" + x00 + @"(.*)" + x08 + x08, RegexOptions.Singleline);
            // Logs at most the first 33 characters, so a shorter file is logged whole.
            Logger.Instance.Log("DATA:" + data.Substring(0, Math.Min(33, data.Length)));
            if (matchBase.Success)
            {
                string arrayString = matchBase.Groups[1].Value;
                return MatchArrayString(arrayString);
            }
            return null;
        }
        private List<SteamShortcut> MatchArrayString(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return new List<SteamShortcut>();
            }
            // The greedy first group takes everything before the last "0x00 digits 0x00" marker,
            // so each call peels off the final shortcut and recurses on the text before it. For
            // "\x000\x00A\x08\x001\x00B\x08" it captures B, then A on the next call, then the
            // empty rest. Adding each shortcut after the recursive call restores the order A, B.
            // The recursion goes one level deeper for each shortcut.
            var matchArrayString = Regex.Match(data, @"(.*)" + x00 + @"[0-9]+" + x00 + @"(.*)" + x08, RegexOptions.Singleline);
            if (matchArrayString.Success)
            {
                string arrayString = matchArrayString.Groups[1].Value;
                string firstShortcutString = matchArrayString.Groups[2].Value;
                var list = MatchArrayString(arrayString);
                var shortcut = MatchShortcutString(firstShortcutString);
                // A body that matches neither pattern adds null to the list instead of being
                // skipped.
                list.Add(shortcut);
                return list;
            }
            return new List<SteamShortcut>();
        }
        private SteamShortcut MatchShortcutString(string data)
        {
            // The fields must appear in exactly this order. Both patterns are tried, and the
            // capitalised key names win when both match.
            var matchShortcutString = Regex.Match(data,
                x01 + "AppName" + x00 + @"(.*?)" + x00 +
                x01 + "Exe" + x00 + @"(.*?)" + x00 +
                x01 + "StartDir" + x00 + @"(.*?)" + x00 +
                x01 + "icon" + x00 + @"(.*?)" + x00 +
                x01 + "LaunchOptions" + x00 + @"(.*?)" + x00 +
                x00 + "tags" + x00 + @"(.*?)" + x08, RegexOptions.Singleline);

            // The same layout, with lower-case "appname" and "exe" keys.
            var matchShortcutString2 = Regex.Match(data,
                x01 + "appname" + x00 + @"(.*?)" + x00 +
                x01 + "exe" + x00 + @"(.*?)" + x00 +
                x01 + "StartDir" + x00 + @"(.*?)" + x00 +
                x01 + "icon" + x00 + @"(.*?)" + x00 +
                x01 + "LaunchOptions" + x00 + @"(.*?)" + x00 +
                x00 + "tags" + x00 + @"(.*?)" + x08, RegexOptions.Singleline);

            if (matchShortcutString.Success)
            {
                string appname = matchShortcutString.Groups[1].Value;
                string exe = matchShortcutString.Groups[2].Value;
                string startdir = matchShortcutString.Groups[3].Value;
                string icon = matchShortcutString.Groups[4].Value;
                string launchOptions = matchShortcutString.Groups[5].Value;
                string tag = MatchTagsString(matchShortcutString.Groups[6].Value);
                var shortcut = new SteamShortcut(appname, exe, startdir, icon, launchOptions, tag);
                return shortcut;
            }
            if (matchShortcutString2.Success)
            {
                string appname = matchShortcutString2.Groups[1].Value;
                string exe = matchShortcutString2.Groups[2].Value;
                string startdir = matchShortcutString2.Groups[3].Value;
                string icon = matchShortcutString2.Groups[4].Value;
                string launchOptions = matchShortcutString2.Groups[5].Value;
                string tag = MatchTagsString(matchShortcutString2.Groups[6].Value);
                var shortcut = new SteamShortcut(appname, exe, startdir, icon, launchOptions, tag);
                return shortcut;
            }

            return null;
        }
        private string MatchTagsString(string data)
        {
            // Only the entry with index 0 is read, so further tags are dropped; no tag gives "".
            var matchTagsString = Regex.Match(data, x01 + "0" + x00 + @"(.*?)" + x00, RegexOptions.Singleline);
            if (matchTagsString.Success)
            {
                string tag = matchTagsString.Groups[1].Value;
                return tag;
            }
            return "";
        }
    }
    public class SteamShortcutManager
    {

        public List<SteamShortcut> Shortcuts
        {
            get;
            set;
        } = new List<SteamShortcut>();
        /// <summary>
        /// Set only by LoadShortcuts; Save falls back to it.
        /// </summary>
        private string shortcutsFile;
        public SteamShortcutManager(string? file = null)
        {
            // Without a file the list starts empty, and Save then needs an explicit path.
            if (!string.IsNullOrEmpty(file))
            {
                LoadShortcuts(file);
            }
        }
        private void LoadShortcuts(string file)
        {
            shortcutsFile = file;
            string data = File.ReadAllText(file, Encoding.UTF8);

            var parsedData = new SteamShortcutFileParser().Parse(data);
            // A parse failure is logged and leaves an empty list, so saving afterwards writes a
            // file with no shortcuts.
            if (parsedData == null)
            {
                Logger.Instance.Log("SteamShortcut - Parsing error on file: " + file);
            }
            Shortcuts = parsedData ?? new List<SteamShortcut>();
        }
        public void Save(string? file = null)
        {
            // Only null falls back to the loaded path; an empty string is reported and nothing is
            // written.
            if (file == null)
            {
                file = shortcutsFile;
            }
            if (string.IsNullOrEmpty(file))
            {
                Console.WriteLine("SteamShortcutManager Save Error: No file specified");
                return;
            }
            var formatter = new SteamShortcutFileFormatter();
            string data = formatter.GenerateString(Shortcuts);
            File.WriteAllText(file, data, Encoding.UTF8);
        }
        /// <summary>
        /// There is no duplicate check, so an equal shortcut is appended again.
        /// </summary>
        public void Add(SteamShortcut shortcut)
        {
            Shortcuts.Add(shortcut);
        }
        public void AddShortcut(string appname, string exe, string startdir, string icon = "", string launchOptions = "", string tag = "")
        {
            Add(new SteamShortcut(appname, exe, startdir, icon, launchOptions, tag));
        }
        /// <summary>
        /// Returns the same text Save would write, without touching the disk.
        /// </summary>
        public string ToShortcutsString()
        {
            var formatter = new SteamShortcutFileFormatter();
            string data = formatter.GenerateString(Shortcuts);
            return data;
        }
    }

}
