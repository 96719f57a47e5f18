using System.Text.RegularExpressions;

namespace BRITEZA.PlatformControl.AutoPilot;

public enum PathTokenizeStatus
{
    /// <summary>The token form expands back to the path: shareable.</summary>
    Success,
    /// <summary>Outside the known roots, or a segment looks like a per-user identifier: not shareable as it is.</summary>
    NeedsReview,
    /// <summary>The token form does not expand back to the path (a tokenizer defect): never committed.</summary>
    RoundTripFailed,
}

/// <summary>A path segment that looks per-user. Position is 1-based over the whole path.</summary>
public sealed record FlaggedPathSegment(int Position, string Segment, string ShapeClass);

public sealed class PathTokenizeResult
{
    public PathTokenizeStatus Status { get; init; }
    public bool IsSuccess => Status == PathTokenizeStatus.Success;
    /// <summary>The shareable token form; null unless Success or RoundTripFailed.</summary>
    public string? TokenPath { get; init; }
    /// <summary>The token form held back because of flagged segments (NeedsReview).</summary>
    public string? WithheldTokenPath { get; init; }
    /// <summary>The path as given, normalized (backslashes, no trailing separator).</summary>
    public string ResolvedPath { get; init; } = "";
    /// <summary>The token form expanded back on this machine.</summary>
    public string? ExpandedPath { get; init; }
    public string? Reason { get; init; }
    public int SegmentCount { get; init; }
    public IReadOnlyList<FlaggedPathSegment> FlaggedSegments { get; init; } = Array.Empty<FlaggedPathSegment>();
    public string? FlaggedSegment => FlaggedSegments.Count > 0 ? FlaggedSegments[0].Segment : null;
    public int FlaggedSegmentPosition => FlaggedSegments.Count > 0 ? FlaggedSegments[0].Position : 0;
}

/// <summary>
/// The folders a per-game config path is expressed against, each with the environment token that
/// expands to it on any machine. Null userProfile: this machine's known folders; otherwise the
/// Windows default layout under that profile.
/// </summary>
public sealed class MachinePathTokenRoots
{
    public MachinePathTokenRoots(string? userProfile)
    {
        if (userProfile == null)
        {
            UserProfile = Known(Environment.SpecialFolder.UserProfile);
            LocalAppData = Known(Environment.SpecialFolder.LocalApplicationData);
            AppData = Known(Environment.SpecialFolder.ApplicationData);
            Documents = Known(Environment.SpecialFolder.MyDocuments);
            ProgramData = Known(Environment.SpecialFolder.CommonApplicationData);
        }
        else
        {
            UserProfile = Norm(userProfile);
            LocalAppData = UserProfile + @"\AppData\Local";
            AppData = UserProfile + @"\AppData\Roaming";
            Documents = UserProfile + @"\Documents";
            ProgramData = @"C:\ProgramData";
        }
        LocalAppDataLow = UserProfile.Length == 0 ? "" : UserProfile + @"\AppData\LocalLow";
        SavedGames = UserProfile.Length == 0 ? "" : UserProfile + @"\Saved Games";
        PackagesRoot = LocalAppData.Length == 0 ? "" : LocalAppData + @"\Packages";
    }

    public string UserProfile { get; }
    public string LocalAppData { get; }
    public string AppData { get; }
    public string LocalAppDataLow { get; }
    public string Documents { get; }
    public string SavedGames { get; }
    public string ProgramData { get; }
    public string PackagesRoot { get; }

    /// <summary>Token → folder, longest folder first so the most specific root wins.</summary>
    public IReadOnlyList<(string Token, string Root)> Tokens => new[]
        {
            ("%LOCALAPPDATA%", LocalAppData),
            ("%APPDATA%", AppData),
            ("%PROGRAMDATA%", ProgramData),
            ("%USERPROFILE%", UserProfile),
        }
        .Where(t => t.Item2.Length > 0)
        .OrderByDescending(t => t.Item2.Length)
        .ToList();

    public string Expand(string tokenPath)
    {
        string result = tokenPath;
        foreach (var (token, root) in Tokens)
            result = result.Replace(token, root, StringComparison.OrdinalIgnoreCase);
        return result;
    }

    internal static string Norm(string path)
    {
        string p = (path ?? "").Trim().Replace('/', '\\');
        while (p.Contains(@"\\", StringComparison.Ordinal) && !p.StartsWith(@"\\", StringComparison.Ordinal)) p = p.Replace(@"\\", @"\");
        return p.TrimEnd('\\');
    }

    private static string Known(Environment.SpecialFolder folder) => Norm(Environment.GetFolderPath(folder));
}

/// <summary>
/// Turns a config path found on this machine into the token form stored for every machine, and
/// refuses what would not travel: paths outside the known roots, segments shaped like per-user
/// identifiers, and token forms that do not expand back to the same path.
/// </summary>
public static class PathTokenizer
{
    private const string RegistryPrefix = "WinReg:";
    private const string SteamGameDirToken = "%STEAMGAMEDIR%";

    private static readonly Regex SteamId64 = new(@"^7656119\d{10}$", RegexOptions.Compiled);
    private static readonly Regex LongHex = new(@"^[0-9a-fA-F]{16,}$", RegexOptions.Compiled);
    private static readonly Regex LongNumber = new(@"^\d{6,}$", RegexOptions.Compiled);
    private static readonly Regex Email = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    public static PathTokenizeResult Tokenize(string path, long appId, IReadOnlyList<string>? knownUserIds,
        MachinePathTokenRoots roots, string? steamGameDir)
    {
        string resolved = MachinePathTokenRoots.Norm(path);
        string[] segments = resolved.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var tokens = new List<(string Token, string Root)>();
        if (!string.IsNullOrEmpty(steamGameDir) && appId > 0) tokens.Add((SteamGameDirToken, MachinePathTokenRoots.Norm(steamGameDir)));
        tokens.AddRange(roots.Tokens);

        string? token = null, root = null;
        if (resolved.StartsWith(RegistryPrefix, StringComparison.OrdinalIgnoreCase))
        {
            int hive = resolved.IndexOf('\\');
            token = root = hive < 0 ? resolved : resolved.Substring(0, hive);
        }
        else
        {
            foreach (var t in tokens.OrderByDescending(t => t.Root.Length))
                if (resolved.Equals(t.Root, StringComparison.OrdinalIgnoreCase)
                    || resolved.StartsWith(t.Root + @"\", StringComparison.OrdinalIgnoreCase)) { (token, root) = t; break; }
        }
        if (token == null)
            return new PathTokenizeResult { Status = PathTokenizeStatus.NeedsReview, ResolvedPath = resolved, SegmentCount = segments.Length, Reason = "the path is outside the known roots" };

        string tail = resolved.Substring(root!.Length);
        string tokenPath = token + tail;
        int rootSegments = root.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length;
        string userName = roots.UserProfile.Split('\\').LastOrDefault() ?? "";

        var flagged = new List<FlaggedPathSegment>();
        for (int i = rootSegments; i < segments.Length; i++)
        {
            string shape = Shape(segments[i], appId, knownUserIds, userName);
            if (shape != null) flagged.Add(new FlaggedPathSegment(i + 1, segments[i], shape));
        }
        if (flagged.Count > 0)
            return new PathTokenizeResult
            {
                Status = PathTokenizeStatus.NeedsReview, ResolvedPath = resolved, WithheldTokenPath = tokenPath,
                SegmentCount = segments.Length, FlaggedSegments = flagged,
                Reason = $"{flagged.Count} segment(s) look like per-user identifiers",
            };

        return RoundTrip(tokenPath, resolved, segments.Length, roots, tokens);
    }

    /// <summary>
    /// Replaces the flagged segments of a NeedsReview result with '*', except one that is the
    /// game's own AppID, and checks the wildcard form still matches the path it came from.
    /// </summary>
    public static PathTokenizeResult PlaceWildcards(PathTokenizeResult result, long appId, MachinePathTokenRoots roots, string? steamGameDir)
    {
        if (result.Status != PathTokenizeStatus.NeedsReview || result.WithheldTokenPath == null || result.FlaggedSegments.Count == 0)
            return result;
        string[] segments = result.ResolvedPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        int offset = segments.Length - result.WithheldTokenPath.Split('\\', StringSplitOptions.RemoveEmptyEntries).Length;
        string[] tokenSegments = result.WithheldTokenPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        foreach (var f in result.FlaggedSegments)
        {
            if (appId > 0 && f.Segment == appId.ToString()) continue;
            tokenSegments[f.Position - 1 - offset] = "*";
        }
        string tokenPath = string.Join('\\', tokenSegments);
        var tokens = new List<(string, string)>();
        if (!string.IsNullOrEmpty(steamGameDir) && appId > 0) tokens.Add((SteamGameDirToken, MachinePathTokenRoots.Norm(steamGameDir)));
        tokens.AddRange(roots.Tokens);
        return RoundTrip(tokenPath, result.ResolvedPath, result.SegmentCount, roots, tokens);
    }

    private static PathTokenizeResult RoundTrip(string tokenPath, string resolved, int segmentCount, MachinePathTokenRoots roots, List<(string Token, string Root)> tokens)
    {
        string expanded = tokenPath;
        foreach (var (t, r) in tokens) expanded = expanded.Replace(t, r, StringComparison.OrdinalIgnoreCase);
        bool same = WildcardMatch(expanded, resolved);
        return new PathTokenizeResult
        {
            Status = same ? PathTokenizeStatus.Success : PathTokenizeStatus.RoundTripFailed,
            TokenPath = tokenPath, ExpandedPath = expanded, ResolvedPath = resolved, SegmentCount = segmentCount,
            Reason = same ? null : "the token form does not expand back to the path",
        };
    }

    /// <summary>Segment-wise, case-insensitive; a '*' segment matches any one segment.</summary>
    public static bool WildcardMatch(string pattern, string path)
    {
        string[] a = MachinePathTokenRoots.Norm(pattern).Split('\\');
        string[] b = MachinePathTokenRoots.Norm(path).Split('\\');
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != "*" && !a[i].Equals(b[i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private static string? Shape(string segment, long appId, IReadOnlyList<string>? knownUserIds, string userName)
    {
        if (appId > 0 && segment == appId.ToString()) return null;
        if (knownUserIds != null && knownUserIds.Any(k => !string.IsNullOrEmpty(k) && segment.Equals(k, StringComparison.OrdinalIgnoreCase))) return "known";
        if (SteamId64.IsMatch(segment)) return "steamid64";
        if (Guid.TryParse(segment, out _)) return "guid";
        if (LongHex.IsMatch(segment)) return "hex";
        if (LongNumber.IsMatch(segment)) return "numeric";
        if (Email.IsMatch(segment)) return "email";
        if (userName.Length > 0 && segment.Equals(userName, StringComparison.OrdinalIgnoreCase)) return "username";
        return null;
    }
}
