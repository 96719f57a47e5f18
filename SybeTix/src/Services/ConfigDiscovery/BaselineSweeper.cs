using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SybeTix.Util;

namespace SybeTix.Services.ConfigDiscovery
{
    /// <summary>
    /// Sweeps are run once before a session and only record candidate paths; no file content is
    /// read here, so the cost is directory enumeration bounded by MatchDepth and MaxBaselinedFiles.
    /// </summary>
    public static class BaselineSweeper
    {
        private const string _tag = "BaselineSweeper";

        // Matching roots: any first or second level subdirectory whose name contains the game/publisher
        // tokens, plus an explicit DirectoryHint, plus the exact package/installation directories.
        // Enumerating the FULL unknown tree is forbidden by the specification.
        private const int MatchDepth = 2;

        /// <summary>
        /// Below this length a title only matches by equality, so a short normalised name such as
        /// "ab" cannot match every folder that happens to contain it.
        /// </summary>
        private const int MinContainmentLength = 4;
        /// <summary>
        /// Shared across all swept directories in one call: once the list holds this many files
        /// every remaining Walk returns at once and Truncated is set.
        /// </summary>
        private const int MaxBaselinedFiles = 4000;

        /// <summary>
        /// Candidate paths recorded before classification. Empty if the sweep could not run; the
        /// caller treats that as "no baseline" rather than an error.
        /// </summary>
        public static SweepResult Sweep(
            ConfigDiscoveryRoots roots, string title, string publisher, string installDirectory, string packageRoot, long maxBytes)
        {
            var result = new SweepResult();
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                Needles needles = BuildNeedles(title, publisher);
                if (!needles.Any)
                {
                    Logger.Instance.Log("[BaselineSweeper] no usable title or publisher, only explicit directories will be swept");
                }
                else
                {
                    Logger.Instance.Log("[BaselineSweeper] matching on: " + needles.Describe());
                }

                var matchedRoots = new List<string>();
                foreach (string r in roots.Roots)
                {
                    // Roots are searched only two levels down for a matching name; a matching
                    // directory is added whole and its subtree is not searched for further
                    // matches.
                    CollectMatchingSubtrees(r, needles, depth: 1, into: matchedRoots, roots);
                }
                // Directories named for the game directly beneath a parent that is otherwise excluded
                // are swept by exemption.
                foreach (string r in roots.TitleExemptParents())
                {
                    string[] loose;
                    // An unreadable exempt parent is skipped rather than failing the whole sweep.
                    try { loose = Directory.GetDirectories(r); }
                    catch { continue; }
                    foreach (string d2 in loose)
                    {
                        // Reparse points are never followed, so a junction back into an ancestor
                        // cannot make the sweep loop or double-count files.
                        if (!IsReparsePoint(d2) && roots.MatchesGameTitle(Path.GetFileName(d2)))
                        {
                            matchedRoots.Add(d2);
                            Logger.Instance.Log("[BaselineSweeper] title match under an excluded segment, swept by exemption: " + d2);
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(packageRoot) && Directory.Exists(packageRoot))
                {
                    matchedRoots.Add(packageRoot);
                }
                if (!string.IsNullOrWhiteSpace(installDirectory) && Directory.Exists(installDirectory))
                {
                    matchedRoots.Add(installDirectory);
                }

                // Drop duplicates and any directory already covered by an ancestor in the set.
                List<string> deduped = matchedRoots.Select(p => p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // The ancestor test appends a separator, so "C:\Game" covers "C:\Game\Saves" but
                // not the sibling "C:\GameData". Walk descends the whole subtree, so dropping the
                // covered child avoids baselining the same file twice.
                List<string> covered = deduped.Where(p => !deduped.Any(
                    o => !ReferenceEquals(o, p) && p.StartsWith(o + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToList();

                result.MatchedDirectories.AddRange(covered);
                // In the install directory only files with an extension that can be committed are baselined.
                string install = string.IsNullOrWhiteSpace(installDirectory)
                    ? null
                    : installDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                foreach (string dir in covered)
                {
                    // Only an exact match with the install directory is restricted; a matched
                    // directory under it was already dropped as covered, so its files are filtered
                    // the same way.
                    bool installOnly = install != null && string.Equals(dir, install, StringComparison.OrdinalIgnoreCase);
                    Walk(dir, roots, maxBytes, result, committableOnly: installOnly);
                }
                if (result.Truncated)
                {
                    Logger.Instance.Log($"[{_tag}] baseline capped at {MaxBaselinedFiles} files, the rest of the swept directories " +
                        "have no baseline; their files are still candidates once they are written to");
                }
            }
            catch (Exception e)
            {
                // Any failure leaves whatever was gathered so far in the result; the session
                // continues, and an empty result is read as "no baseline".
                Logger.Instance.LogError("[BaselineSweeper] sweep failed, continuing without a baseline: " + e.Message);
            }

            sw.Stop();
            result.ElapsedMs = sw.ElapsedMilliseconds;
            if (result.FoundAnything)
            {
                Logger.Instance.Log($"[{_tag}] swept {result.MatchedDirectories.Count} directories in {result.ElapsedMs} ms: " +
                    $"{result.Enumerated} files seen, {result.Files.Count} baselined, {result.SkippedTooBig} over the size limit" +
                    (result.SkippedNotCommittable > 0
                        ? $", {result.SkippedNotCommittable} in the install directory left out for an extension that cannot be committed"
                        : string.Empty));
                foreach (string m in result.MatchedDirectories)
                {
                    Logger.Instance.Log("[BaselineSweeper]   swept: " + m);
                }
            }
            else
            {
                Logger.Instance.Log($"[{_tag}] NO BASELINE: nothing matched '{title ?? "?"}' / '{publisher ?? "?"}' in {result.ElapsedMs} ms. " +
                    "Deferred write detection is unavailable for this session; classification is unaffected otherwise.");
            }
            return result;
        }

        private static bool IsReparsePoint(string dir)
        {
            // An unreadable attribute is treated as an ordinary directory; the later enumeration
            // then fails and is skipped on its own.
            try { return (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0; }
            catch { return false; }
        }

        // A directory whose name matches the title, or at the first level the publisher, is taken
        // whole; any other directory that is neither excluded nor a reparse point is descended into,
        // down to MatchDepth.
        private static void CollectMatchingSubtrees(string dir, Needles needles, int depth, List<string> into, ConfigDiscoveryRoots roots)
        {
            // With no title or publisher nothing can match, so the tree under the roots is not
            // read at all.
            if (depth > MatchDepth || !needles.Any)
            {
                return;
            }
            string[] entries;
            try { entries = Directory.GetDirectories(dir); }
            catch { return; }
            foreach (string sub in entries)
            {
                // IsExcluded takes a file path, so a dummy child name is appended to test whether
                // the directory itself lies in an excluded area.
                if (roots.IsExcluded(Path.Combine(sub, "probe"), out _) || IsReparsePoint(sub))
                {
                    continue;
                }
                string name = Path.GetFileName(sub);
                // The publisher is only tried at the first level; at the second level only the
                // title matches, which keeps publisher-named folders deep in unrelated trees out.
                if (MatchesTitle(name, needles) || (depth == 1 && MatchesPublisher(name, needles)))
                {
                    into.Add(sub);
                }
                else
                {
                    CollectMatchingSubtrees(sub, needles, depth + 1, into, roots);
                }
            }
        }

        private static void Walk(
            string dir, ConfigDiscoveryRoots roots, long maxBytes, SweepResult result, bool committableOnly = false)
        {
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                // Checked before each directory as well as each file, so a full list stops the
                // walk without enumerating further directories.
                if (result.Files.Count >= MaxBaselinedFiles)
                {
                    result.Truncated = true;
                    return;
                }
                string current = stack.Pop();
                try
                {
                    foreach (string file in Directory.EnumerateFiles(current))
                    {
                        if (result.Files.Count >= MaxBaselinedFiles)
                        {
                            result.Truncated = true;
                            return;
                        }
                        // Counts every file seen, including excluded and skipped ones, for the
                        // summary log.
                        result.Enumerated++;
                        if (roots.IsExcluded(file, out _))
                        {
                            continue;
                        }
                        if (committableOnly && !ConfigSubmission.IsExtensionAllowed(file))
                        {
                            result.SkippedNotCommittable++;
                            continue;
                        }
                        // Only the directory entry is read here; the file itself is not opened.
                        try
                        {
                            var fi = new FileInfo(file);
                            if (!fi.Exists)
                            {
                                continue;
                            }
                            // A file larger than maxBytes would never have a copy kept, so it is
                            // left out of the baseline and only counted.
                            if (fi.Length > maxBytes)
                            {
                                result.SkippedTooBig++;
                                continue;
                            }
                            // Stored as a full path so later comparisons against watcher paths do
                            // not depend on how the root was spelled.
                            result.Files.Add(Path.GetFullPath(file));
                        }
                        catch
                        {
                            // unreadable metadata; skip
                        }
                    }
                }
                catch
                {
                    // ACL-denied directory; skip and keep walking
                }
                try
                {
                    foreach (string sub in Directory.EnumerateDirectories(current))
                    {
                        // The same exclusion and reparse rules as CollectMatchingSubtrees apply
                        // while walking, so an excluded subdirectory inside a matched tree is not
                        // descended into.
                        if (!roots.IsExcluded(Path.Combine(sub, "probe"), out _) && !IsReparsePoint(sub))
                        {
                            stack.Push(sub);
                        }
                    }
                }
                catch
                {
                    // skip
                }
            }
        }

        /// <summary>
        /// The title and publisher folded for matching. The publisher's stripped form is only used
        /// when enough of the name is left to identify a publisher.
        /// </summary>
        internal static Needles BuildNeedles(string title, string publisher)
        {
            var needles = new Needles();
            string normalisedTitle = Normalise(title);
            // A title of one character after normalisation is discarded as too short to match
            // anything meaningfully.
            if (normalisedTitle.Length >= 2)
            {
                needles.Title = normalisedTitle;
            }
            string flatPublisher = Flatten(publisher);
            if (flatPublisher.Length >= 2)
            {
                needles.PublisherFull = flatPublisher;
                string stripped = Normalise(publisher);
                // The stripped form must keep at least 4 characters and half the flattened length.
                // Example: "Acme Games" flattens to "acmegames" (9) and strips to "acme" (4); 4*2
                // = 8 < 9, so "acme" is rejected and only the whole name is used.
                if (stripped.Length >= 4 && stripped.Length * 2 >= flatPublisher.Length)
                {
                    needles.PublisherStripped = stripped;
                }
                else if (stripped != flatPublisher)
                {
                    needles.PublisherRejected = stripped;
                }
            }
            return needles;
        }

        /// <summary>Letters and digits only, in lower case.</summary>
        private static string Flatten(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Capitalisation and punctuation removed and trailing edition or company words stripped,
        /// for comparing a game's name against a directory name.
        /// </summary>
        internal static string Normalise(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            string flat = Flatten(value);

            // strip known suffixes until none is left, never the whole value
            bool stripped;
            do
            {
                stripped = false;
                foreach (string suffix in StrippedSuffixes)
                {
                    // The strict length test keeps the value from being stripped to nothing, so
                    // "games" alone stays "games".
                    if (flat.Length > suffix.Length && flat.EndsWith(suffix, StringComparison.Ordinal))
                    {
                        flat = flat.Substring(0, flat.Length - suffix.Length);
                        stripped = true;
                        // After each strip the suffix list is searched again from the start, so
                        // stacked suffixes such as "studiosinc" are both removed.
                        break;
                    }
                }
            }
            while (stripped);
            return flat;
        }

        /// <summary>
        /// Longer suffixes are listed before their shorter tails ("gameoftheyearedition" before
        /// "edition", "studios" before "studio") because the first match in order wins.
        /// </summary>
        private static readonly string[] StrippedSuffixes =
        {
            "gameoftheyearedition", "definitiveedition", "completeedition", "deluxeedition",
            "ultimateedition", "specialedition", "remastered", "gotyedition", "edition",
            "interactive", "entertainment", "studios", "studio", "games", "game",
            "inc", "llc", "ltd"
        };

        /// <summary>
        /// The title and the publisher fields, kept apart because the two are matched differently:
        /// the title by containment, the publisher only as a whole name.
        /// </summary>
        internal sealed class Needles
        {
            public string Title = string.Empty;
            public string PublisherFull = string.Empty;
            public string PublisherStripped = string.Empty;

            // The stripped publisher, rejected because too little of the name was left to
            // identify a publisher
            public string PublisherRejected = string.Empty;

            /// <summary>
            /// Only PublisherFull is checked: PublisherStripped is never set without it, so it
            /// needs no separate test.
            /// </summary>
            public bool Any => Title.Length > 0 || PublisherFull.Length > 0;

            public string Describe()
            {
                var parts = new List<string>();
                if (Title.Length > 0)
                {
                    parts.Add($"title '{Title}' (two levels, containment from {MinContainmentLength} chars)");
                }
                if (PublisherFull.Length > 0)
                {
                    string caps = PublisherStripped.Length > 0 && PublisherStripped != PublisherFull
                        ? $"'{PublisherFull}' or '{PublisherStripped}'"
                        : $"'{PublisherFull}'";
                    string rejected = PublisherRejected.Length > 0
                        ? $"; '{PublisherRejected}' not used, too little of the name to identify a publisher"
                        : string.Empty;
                    parts.Add($"publisher {caps} (whole name, first level only{rejected})");
                }
                return string.Join(", ", parts);
            }
        }

        /// <summary>
        /// The title is matched when the names are equal after normalisation, or when one contains
        /// the other and both are at least <see cref="MinContainmentLength"/> characters long, so a
        /// short name cannot match by coincidence.
        /// </summary>
        internal static bool MatchesTitle(string folderName, Needles needles, bool folderMayBeFragment = true)
        {
            string a = needles.Title;
            // The folder name is normalised the same way as the title, so edition and company
            // suffixes on either side do not block a match.
            string b = Normalise(folderName);
            if (b.Length == 0 || a.Length == 0)
            {
                return false;
            }
            if (b == a)
            {
                return true;
            }
            return b.Length >= MinContainmentLength && a.Length >= MinContainmentLength
                && (b.Contains(a, StringComparison.Ordinal)
                    // the folder name may be a fragment of the title
                    || (folderMayBeFragment && a.Contains(b, StringComparison.Ordinal)));
        }

        /// <summary>
        /// The publisher is matched as a whole, because a publisher name contained in an unrelated
        /// folder name is usually a short common word.
        /// </summary>
        internal static bool MatchesPublisher(string folderName, Needles needles)
        {
            if (needles.PublisherFull.Length == 0)
            {
                return false;
            }
            string flat = Flatten(folderName);
            if (flat.Length == 0)
            {
                return false;
            }
            if (flat == needles.PublisherFull)
            {
                return true;
            }
            // edition words stripped; still required to be the whole name, never a prefix or substring
            return needles.PublisherStripped.Length > 0 && Normalise(folderName) == needles.PublisherStripped;
        }

        public sealed class SweepResult
        {
            public List<string> Files { get; } = new List<string>();
            public List<string> MatchedDirectories { get; } = new List<string>();
            public long ElapsedMs { get; set; }
            public int Enumerated { get; set; }
            public int SkippedTooBig { get; set; }
            public int SkippedNotCommittable { get; set; }
            public bool Truncated { get; set; }
            /// <summary>
            /// Based on files only: directories that matched but held no eligible file still count
            /// as no baseline.
            /// </summary>
            public bool FoundAnything => Files.Count > 0;
        }
    }
}
