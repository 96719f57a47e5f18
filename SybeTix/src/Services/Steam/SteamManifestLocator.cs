using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SybeTix.Services.Steam;

/// <summary>The verdict of one manifest read: where the manifest is when one was found, and why.</summary>
public readonly record struct ManifestRead(ManifestReadKind Kind, string? Dir, string? Why);

/// <summary>
/// The set of library folders in view, and the resolution of where a game's
/// manifest is RIGHT NOW: the folder an event named (or the one remembered)
/// first, any other watched library after that. It also decides whether a
/// read that finds nothing is a gone manifest or no reading at all. Pure
/// apart from the injected existence checks, so every case is settled without
/// a file system.
/// </summary>
public sealed class SteamManifestLocator
{
    /// <summary>Every full directory path in view right now.</summary>
    public IReadOnlyCollection<string> Watched => _watched;

    /// <summary>Whether <paramref name="dir"/> is in view right now.</summary>
    public bool IsWatched(string dir)
        => dir is not null && _watched.Contains(Normalize(dir));

    /// <summary>the remembered location of <paramref name="appId"/> (null when it has none).</summary>
    public string? LocationOf(string appId)
        => _dirOf.TryGetValue(appId, out var dir) ? dir : null;

    /// <summary>Adds <paramref name="dir"/> to the set in view.</summary>
    public void Join(string dir) => _watched.Add(Normalize(dir));

    /// <summary>
    /// Drops <paramref name="dir"/> from the set in view and returns the apps
    /// whose remembered location was there; their locations are forgotten.
    /// </summary>
    public List<string> Leave(string dir)
    {
        // Normalizing first lets "C:/Steam/steamapps/" and "C:\Steam\steamapps" remove the same
        // entry.
        var key = Normalize(dir);
        _watched.Remove(key);
        var orphaned = new List<string>();
        foreach (var kv in _dirOf)
        {
            // Stored locations are already normalized, so a plain case-insensitive compare is
            // enough.
            if (string.Equals(kv.Value, key, System.StringComparison.OrdinalIgnoreCase))
            {
                orphaned.Add(kv.Key);
            }
        }
        // Removal happens in a second pass because a Dictionary cannot be changed while it is
        // enumerated.
        foreach (var appId in orphaned)
        {
            _dirOf.Remove(appId);
        }
        return orphaned;
    }

    /// <summary>Records where <paramref name="appId"/> was just read; false when that folder is not in view.</summary>
    public bool Note(string appId, string dir)
    {
        // A folder outside the watch set is never remembered, so every stored location is a
        // watched folder when written.
        if (!IsWatched(dir))
        {
            return false;
        }
        _dirOf[appId] = Normalize(dir);
        return true;
    }

    /// <summary>
    /// Which folders may be probed for <paramref name="appId"/> right now:
    /// see <see cref="ProbePlan"/>.
    /// </summary>
    public ProbePlan PlanFor(string appId, string? eventDir)
    {
        // A folder named by an event overrides the remembered one.
        var own = eventDir is not null ? Normalize(eventDir) : LocationOf(appId);
        var ownWatched = own is not null && IsWatched(own);
        // Others follow the HashSet's enumeration order, which is what "first" means in Probe.
        var others = new List<string>(System.Linq.Enumerable.Where(
            _watched, w => !string.Equals(w, own, System.StringComparison.OrdinalIgnoreCase)));
        return new ProbePlan(own, ownWatched, others);
    }

    /// <summary>
    /// Runs a <see cref="ProbePlan"/>: the own folder first, then the other
    /// libraries until one answers; returns each folder probed with its
    /// answer.
    /// </summary>
    public static Dictionary<string, bool> Probe(
        ProbePlan plan, System.Func<string, bool> ownExists, System.Func<string, bool> otherExists)
    {
        var answers = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
        if (plan.Own is not null)
        {
            // An own folder that is not in view also suppresses the other libraries, matching
            // Resolve's NoReading.
            if (!plan.OwnWatched)
            {
                // The own folder is not in view: nothing is probed.
                return answers;
            }
            // The assignment both records the answer and tests it.
            if (answers[plan.Own] = Safe(ownExists, plan.Own))
            {
                // The manifest is home; the other libraries are skipped.
                return answers;
            }
        }
        // With no own folder, every watched library is a candidate.
        foreach (var other in plan.Others)
        {
            if (answers[other] = Safe(otherExists, other))
            {
                // The FIRST library that answers wins.
                break;
            }
        }
        return answers;
    }

    /// <summary>
    /// A throwing check counts as "absent", so one unreachable folder does not abort the pass.
    /// </summary>
    private static bool Safe(System.Func<string, bool> exists, string dir)
    {
        try
        {
            return exists(dir);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Where <paramref name="appId"/>'s manifest is right now: the folder the
    /// event named (or the one already known) first, every other watched one
    /// after it. The answer is noted as the remembered location.
    /// </summary>
    /// <param name="manifestExists">Reports whether a manifest file exists in a folder: an injectable, I/O-free seam.</param>
    public ManifestRead Resolve(string appId, string? eventDir, System.Func<string, bool> manifestExists)
    {
        var own = eventDir is not null ? Normalize(eventDir) : LocationOf(appId);
        // An unwatched own folder stops the resolution here, before any other library is tried.
        if (own is not null && !IsWatched(own))
        {
            // The folder is no longer in view, so no reading is made.
            return new ManifestRead(ManifestReadKind.NoReading, null, "folder not in the watch set (" + own + ")");
        }
        // A check that throws reads as absent here too, so the search moves on to the other
        // libraries.
        if (own is not null && Exists(manifestExists, own))
        {
            _dirOf[appId] = own;
            return new ManifestRead(ManifestReadKind.Read, own, "manifest present");
        }
        foreach (var other in _watched)
        {
            if (!string.Equals(other, own, System.StringComparison.OrdinalIgnoreCase) && Exists(manifestExists, other))
            {
                _dirOf[appId] = other;
                return new ManifestRead(
                    ManifestReadKind.Read, other,
                    own is null ? "found in a watched library" : "moved from " + own);
            }
        }
        // Without a known or named folder there was never a location to lose, so finding nothing
        // is NoReading rather than Gone.
        if (own is null)
        {
            return new ManifestRead(ManifestReadKind.NoReading, null, "no watched library holds it");
        }
        // The location is forgotten so that later reads start without a stale home.
        _dirOf.Remove(appId);
        return new ManifestRead(ManifestReadKind.Gone, own, "manifest gone from a watched library");
    }

    private static bool Exists(System.Func<string, bool> manifestExists, string dir)
    {
        try
        {
            return manifestExists(dir);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// One folder spelled once: slashes become backslashes and trailing ones
    /// are dropped, so every path is keyed the same way.
    /// </summary>
    public static string Normalize(string dir) => dir.Replace('/', '\\').TrimEnd('\\');

    /// <summary>
    /// The numeric app ids out of a set of changed file paths, taken from the
    /// appmanifest file names.
    /// </summary>
    public static List<string> AppIdsIn(IEnumerable<string> filePaths) =>
        new(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(filePaths, f => ManifestName.Match(System.IO.Path.GetFileName(f))),
                m => m.Success),
            m => m.Groups[1].Value));

    /// <summary>
    /// Entries are normalized paths, compared ignoring case.
    /// </summary>
    private readonly HashSet<string> _watched = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This maps an app id to its normalized folder; Leave drops every entry pointing at a removed
    /// folder.
    /// </summary>
    private readonly Dictionary<string, string> _dirOf = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>appmanifest_&lt;id&gt;.acf inside a steamapps folder.</summary>
    private static readonly Regex ManifestName =
        new(@"^appmanifest_(\d+)\.acf$", RegexOptions.IgnoreCase);

    /// <summary>
    /// One probe pass's folders, decided WITHOUT touching a file system: the
    /// own folder and whether it is in view, then the other watched libraries
    /// that are probed only when the manifest is not at home.
    /// </summary>
    public sealed record ProbePlan(string? Own, bool OwnWatched, IReadOnlyList<string> Others);
}
