using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRITEZA.PlatformControl.AutoPilot;
using SybeTix.Util;
namespace SybeTix.Services.ConfigDiscovery
{
    /// <summary>
    /// The directories the watcher is allowed to look at: LocalAppData, RoamingAppData, LocalLow, Documents, SavedGames and ProgramData, in that order,
    /// plus the game's own directory and its package folder.
    /// <para>
    /// Order of precedence is LocalAppData first: when a root is nested under one already registered it is skipped, and a root above registered ones replaces them.
    /// </para>
    /// <para>
    /// Paths are rejected by whole directory segment (<see cref="ExcludedSegments"/>), and ObdaVel's own data directory is always rejected.
    /// Two exemptions exist: inside the game's package folder the <c>Packages</c> segment is not excluded, and a <c>Microsoft</c> segment directly under a root
    /// is not excluded when the directory below it carries the game's title (<c>Microsoft\&lt;Game title&gt;</c>).
    /// </para>
    /// </summary>
    public sealed class ConfigDiscoveryRoots
    {
        private readonly List<string> _roots = new List<string>();
        private readonly List<string> _packageRoots = new List<string>();

        private const string _tag = "ConfigDiscoveryRoots";

        /// <summary>
        /// The one segment the name-based exemption exists for.
        /// </summary>
        public const string TitleExemptSegment = "Microsoft";

        /// <summary>
        /// Title needles built with <see cref="BaselineSweeper.BuildNeedles(string, string)"/>; an empty title means the <c>Microsoft</c> exemption never applies.
        /// </summary>
        private BaselineSweeper.Needles _titleNeedles = new BaselineSweeper.Needles();

        /// <summary>
        /// Memo of whether a directory name carries the game's title, keyed by the bare name (case-insensitive). Non-matches are memoised too, as false.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _titleMatchCache = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Directory names that are never game content: vendor folders, caches, temp, driver stores, browser caches and ObdaVel's own folder.
        /// Matched against directory <i>segments</i> (whole names), never as substrings.
        /// </summary>
        private static readonly HashSet<string> ExcludedSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Microsoft",
            "Packages",
            "Temp",
            "CrashDumps",
            "D3DSCache",
            "NVIDIA",
            "AMD",
            "Google",
            "Mozilla",
            "CEF",
            "WebCache",
            "INetCache",
            "htmlcache",
            "ObdaVel",
            "USOPrivate",
            "USOShared"
        };

        /// <summary>
        /// ObdaVel's own data directory; anything at or under it is always excluded.
        /// </summary>
        private readonly string _obdaVelDataRoot;

        /// <summary>Directories to watch recursively, in precedence order.</summary>
        public IReadOnlyList<string> Roots => _roots;

        /// <summary>Game's own package directories that exist, whether or not they are watched as separate roots.</summary>
        public IReadOnlyList<string> PackageRoots => _packageRoots;

        /// <summary>
        /// Use Resolve; the constructor only fixes the data directory to exclude.
        /// </summary>
        private ConfigDiscoveryRoots(string obdaVelDataRoot)
        {
            _obdaVelDataRoot = obdaVelDataRoot;
        }

        /// <summary>
        /// Resolves the roots. Any root that does not exist right now is skipped, not watched speculatively.
        /// </summary>
        /// <param name="installDirectory">The game's install directory, or null/empty if unknown.</param>
        /// <param name="packageFamilyName">The game's MSIX package family name, or null/empty for a plain Win32 game.</param>
        /// <param name="title">The game's title — the name the directory under <c>Microsoft</c> is allowed to carry; null or empty disables that exemption.</param>
        public static ConfigDiscoveryRoots Resolve(string installDirectory, string packageFamilyName, string title = null)
        {
            string obdaVelDataRoot;

            try
            {
                obdaVelDataRoot = AppPaths.UserDataRoot;
            }
            catch (Exception ex)
            {
                // Fallback to the conventional location so the tool's own data is still excluded
                // when the configured path cannot be resolved.
                obdaVelDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObdaVel");
                Logger.Instance.LogError($"[{_tag}] AppPaths.UserDataRoot failed, using '{obdaVelDataRoot}': {ex.Message}");
            }

            ConfigDiscoveryRoots roots = new ConfigDiscoveryRoots(obdaVelDataRoot);
            // Passed null, as at this call site; the roots then come from the machine's own known
            // folders.
            MachinePathTokenRoots tokens = new MachinePathTokenRoots(null);

            // BuildNeedles also runs on a null or empty title; the result's Title is then empty
            // and disables both MatchesGameTitle and TitleExemptParents.
            roots._titleNeedles = BaselineSweeper.BuildNeedles(title, null);

            Logger.Instance.Log(roots._titleNeedles.Title.Length > 0
                ? $"[{_tag}] '{TitleExemptSegment}' stays excluded except a directory directly under it matching title '{roots._titleNeedles.Title}'"
                : $"[ConfigDiscoveryRoots] no usable title, 'Microsoft' is excluded without exception");

            // The standard user-content roots, in precedence order.
            roots.AddRoot(tokens.LocalAppData, "LocalAppData");
            roots.AddRoot(tokens.AppData, "RoamingAppData");
            roots.AddRoot(tokens.LocalAppDataLow, "LocalLow");
            roots.AddRoot(tokens.Documents, "Documents");
            roots.AddRoot(tokens.SavedGames, "SavedGames");
            roots.AddRoot(tokens.ProgramData, "ProgramData");

            // The game's own directory.
            if (!string.IsNullOrWhiteSpace(installDirectory))
            {
                roots.AddRoot(installDirectory, "InstallDirectory");
            }

            // The package folder sits under the packages root, which is usually already covered by LocalAppData, so its existence is also checked
            // directly; it is recorded so that IsExcluded lets the Packages segment through inside it.
            if (!string.IsNullOrWhiteSpace(packageFamilyName))
            {
                string packagesRoot = tokens.PackagesRoot;
                if (string.IsNullOrWhiteSpace(packagesRoot))
                {
                    Logger.Instance.Log($"[{_tag}] package root unavailable, skipping PFN '{packageFamilyName}'");
                }
                else
                {
                    // Trimmed because the family name comes from outside and stray whitespace
                    // would make a different folder name.
                    string packageRoot = Path.Combine(packagesRoot, packageFamilyName.Trim());
                    bool added = roots.AddRoot(packageRoot, "PackageLocal");

                    // Added is false when LocalAppData already covers the package folder, yet it
                    // must still be recorded for the Packages exemption; Directory.Exists picks up
                    // that case. A missing folder is never recorded.
                    if (added || Directory.Exists(packageRoot))
                    {
                        roots._packageRoots.Add(Normalise(packageRoot));
                        Logger.Instance.Log($"[{_tag}] package root '{Normalise(packageRoot)}' exempt from the Packages exclusion");
                    }
                }
            }

            Logger.Instance.Log($"[{_tag}] watching {roots._roots.Count} roots");
            return roots;
        }

        private bool AddRoot(string path, string label)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                Logger.Instance.Log($"[{_tag}] root '{label}' did not resolve, skipped");
                return false;
            }

            string full;

            try
            {
                full = Normalise(path);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{_tag}] root '{label}' ('{path}') could not be normalised: {ex.Message}");
                return false;
            }

            if (!Directory.Exists(full))
            {
                Logger.Instance.Log($"[{_tag}] root '{label}' ('{full}') does not exist, skipped");
                return false;
            }

            // A root nested under another registered root is only watched once — IncludeSubdirectories already covers it.
            if (_roots.Any(r => IsInside(full, r)))
            {
                Logger.Instance.Log($"[{_tag}] root '{label}' ('{full}') already covered, skipped");
                return false;
            }

            // And conversely: registered roots beneath this one are now covered by it and are dropped.
            _roots.RemoveAll(r => IsInside(r, full));

            _roots.Add(full);
            Logger.Instance.Log($"[{_tag}] root '{label}': {full}");

            return true;
        }

        /// <summary>
        /// Whether <paramref name="fullPath"/> must be ignored: empty or unnormalisable paths, ObdaVel's own data directory, paths outside every watched root,
        /// and paths containing an excluded segment below their root (subject to the package and title exemptions). <paramref name="reason"/> says why.
        /// </summary>
        public bool IsExcluded(string fullPath, out string reason)
        {
            reason = string.Empty;

            if (string.IsNullOrWhiteSpace(fullPath))
            {
                reason = "empty path";
                return true;
            }

            string path;

            try
            {
                path = Normalise(fullPath);
            }
            catch
            {
                reason = "unnormalisable";
                return true;
            }

            // Must win over everything: the data directory may lie inside a watched root.
            if (IsInside(path, _obdaVelDataRoot) || string.Equals(path, _obdaVelDataRoot, StringComparison.OrdinalIgnoreCase))
            {
                reason = "ObdaVel data directory";
                return true;
            }

            // Roots never nest (AddRoot keeps them disjoint), so at most one root can contain the
            // path and FirstOrDefault is unambiguous.
            string containingRoot = _roots.FirstOrDefault(r => IsInside(path, r));

            if (containingRoot == null)
            {
                reason = "outside every watched root";
                return true;
            }

            bool insidePackageRoot = _packageRoots.Any(p => IsInside(path, p));
            // Roots are stored normalised and the path is normalised too, so the containing root's
            // length is an exact prefix; segments of the root itself are never tested against the
            // exclusions.
            string relative = path.Substring(containingRoot.Length)
                                  .Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // The root itself is never excluded.
            if (relative.Length == 0)
            {
                return false;
            }

            string[] segments = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                                               StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];

                // Inside the game's own package folder the Packages segment is not an exclusion.
                if (insidePackageRoot && segment.Equals("Packages", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Microsoft directly under the root is let through only when the next directory carries the game's title and the path goes deeper than that directory.
                if (i == 0 && segments.Length > 2 && segment.Equals(TitleExemptSegment, StringComparison.OrdinalIgnoreCase) && MatchesGameTitle(segments[1]))
                {
                    continue;
                }

                if (ExcludedSegments.Contains(segment))
                {
                    reason = "excluded segment '" + segment + "'";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether <paramref name="directoryName"/> carries the game's title, using <see cref="BaselineSweeper.MatchesTitle"/> with the title needles, memoised per name.
        /// </summary>
        public bool MatchesGameTitle(string directoryName)
        {
            // An empty title never matches, and nothing is memoised in that case.
            if (_titleNeedles.Title.Length == 0 || string.IsNullOrEmpty(directoryName))
            {
                return false;
            }

            // GetOrAdd may run the factory more than once under concurrent calls for the same
            // name, but the result is the same, so the memo stays consistent.
            return _titleMatchCache.GetOrAdd(directoryName, name => BaselineSweeper.MatchesTitle(name, _titleNeedles, false));
        }

        /// <summary>
        /// The existing <c>Microsoft</c> directory directly under each watched root. Yields nothing when the title gave no usable needles.
        /// </summary>
        public IEnumerable<string> TitleExemptParents()
        {
            if (_titleNeedles.Title.Length == 0)
            {
                yield break;
            }

            // Only the roots that survived registration are scanned, so a Microsoft folder under a
            // dropped nested root is found through its covering root only if it sits directly
            // under that root.
            foreach (string root in _roots)
            {
                string candidate = Path.Combine(root, TitleExemptSegment);

                if (Directory.Exists(candidate))
                {
                    yield return candidate;
                }
            }
        }

        private static string Normalise(string path)
        {
            // Trailing separators are trimmed so roots and paths compare by prefix alike.
            // Path.GetFullPath throws on invalid input, which callers catch. A drive root such as
            // "C:\" becomes "C:", which IsInside still handles because the next character is a
            // separator.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static bool IsInside(string path, string root)
        {
            // A path no longer than the root cannot be strictly inside it; this also guards the
            // index read below.
            if (string.IsNullOrEmpty(root) || path.Length <= root.Length)
            {
                return false;
            }

            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The character right after the root prefix must be a separator, so "C:\Games2" is not
            // inside "C:\Games". Equal paths return false; callers that want equality test it
            // separately.
            char boundary = path[root.Length];
            return boundary == Path.DirectorySeparatorChar || boundary == Path.AltDirectorySeparatorChar;
        }
    }
}
