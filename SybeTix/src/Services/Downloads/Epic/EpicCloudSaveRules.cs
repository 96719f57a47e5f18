/*
 * Works out how the local Epic saves and the cloud copy relate, and supplies the pieces for
 * syncing them. Resolve turns a save-path template with variables into an absolute folder,
 * ListLocal lists and SHA-1-hashes the files that pass the wildcard include and exclude patterns,
 * and ParseList and ParseWriteLinks read the cloud's JSON answers. Decide chooses whether to take
 * the cloud's state, and DecideUpload chooses whether to send the local one. Both compare the
 * newest cloud manifest key and the local hashes against a stored baseline that holds the last
 * agreed manifest and files. Every method is static, so callers pass in the listing, the hashes
 * and the baseline on each call.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The rules of Epic's cloud saves.
/// </summary>
public static class EpicCloudSaveRules
{
    /// <summary>
    /// The host on which ListUrl builds each save folder's URL.
    /// </summary>
    public const string SaveHost = "datastorage-public-service-liveegs.live.use1a.on.epicgames.com";

    /// <summary>
    /// The folder's URL puts the account and the app name in the path.
    /// </summary>
    public static Uri ListUrl(string accountId, string appName) =>
        new($"https://{SaveHost}/api/v1/access/egstore/savesync/" +
            $"{Uri.EscapeDataString(accountId)}/{Uri.EscapeDataString(appName)}/");

    /// <summary>Reads the folder listing: each file's size, date, read link and hash.</summary>
    public static Dictionary<string, EpicCloudObject> ParseList(byte[] body)
    {
        // A malformed body makes Parse throw JsonException; a body that is well-formed but has the
        // wrong shape only yields an empty result.
        using var doc = JsonDocument.Parse(body);
        var result = new Dictionary<string, EpicCloudObject>(StringComparer.Ordinal);
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("files", out var files) ||
            files.ValueKind != JsonValueKind.Object) return result;

        foreach (var f in files.EnumerateObject())
        {
            // Entries that are not objects, or whose key is empty, are skipped.
            if (f.Value.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(f.Name)) continue;
            // A missing size, or one that is not an integer, becomes 0.
            var size = f.Value.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number &&
                       s.TryGetInt64(out var n)
                ? n
                : 0L;
            // The date is read in the invariant culture, and a string without an offset is taken
            // as UTC; an unreadable date gives null, which NewestManifest sorts as the earliest.
            var mod = f.Value.TryGetProperty("lastModified", out var m) && m.ValueKind == JsonValueKind.String &&
                      DateTimeOffset.TryParse(m.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.AssumeUniversal, out var when)
                ? when
                : (DateTimeOffset?)null;
            var readLink = f.Value.TryGetProperty("readLink", out var l) && l.ValueKind == JsonValueKind.String
                ? l.GetString()
                : null;
            var hash = f.Value.TryGetProperty("hash", out var h) && h.ValueKind == JsonValueKind.String
                ? h.GetString()
                : null;
            // Keys compare ordinally, so they are case-sensitive; if a name repeats, the later
            // entry overwrites the earlier one.
            result[f.Name] = new EpicCloudObject(f.Name,
                size,
                mod,
                readLink,
                hash);
        }

        return result;
    }

    /// <summary>
    /// Epic's own answer shape: one write link per file asked, and <c>folderThrottled</c> at the
    /// folder.
    /// </summary>
    public static EpicWriteLinks ParseWriteLinks(byte[] body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A limit that is absent or not an integer comes back as -1.
        long Limit(string name) => root.TryGetProperty(name, out var v) &&
            v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n
            : -1;

        var links = new Dictionary<string, string>(StringComparer.Ordinal);
        // Unlike ParseList, a root that is not an object throws, so a wrong shape fails the same
        // way as malformed JSON.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("the write-link answer is not an object");
        }

        if (root.TryGetProperty("files", out var files) &&
            files.ValueKind == JsonValueKind.Object)
        {
            foreach (var f in files.EnumerateObject())
            {
                // Files without a non-empty string writeLink are dropped, so the dictionary can
                // hold fewer links than the files that were asked for.
                if (f.Value.ValueKind != JsonValueKind.Object) continue;
                if (!f.Value.TryGetProperty("writeLink", out var wl) ||
                    wl.ValueKind != JsonValueKind.String) continue;
                var link = wl.GetString();
                if (!string.IsNullOrEmpty(link)) links[f.Name] = link;
            }
        }

        // Only the JSON literal true counts; a string "true" or the number 1 reads as not
        // throttled.
        var throttled = root.TryGetProperty("folderThrottled", out var ft) &&
                        ft.ValueKind == JsonValueKind.True;
        return new EpicWriteLinks(links, throttled, Limit("maxFileSizeBytes"), Limit("maxFolderSizeBytes"));
    }

    /// <summary>
    /// The object with this name, matched whole or by its last path segment.
    /// </summary>
    public static EpicCloudObject? ObjectFor(IReadOnlyDictionary<string, EpicCloudObject> objects,
        string name) =>
        objects.Values.FirstOrDefault(o => o.Key == name || o.Key.EndsWith("/" + name, StringComparison.Ordinal));

    /// <summary>What the client writes next to an object it uploads.</summary>
    public static string Md5Hex(byte[] bytes) =>
        Convert.ToHexString(System.Security.Cryptography.MD5.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Whether the local saves should go up to the cloud.
    /// </summary>
    public static EpicUploadAction DecideUpload(string? cloudManifest, EpicSaveBaseline? baseline,
        IReadOnlyDictionary<string, string> local)
    {
        // With no local files there is nothing to send, whatever the cloud holds.
        if (local.Count == 0)
        {
            return EpicUploadAction.Nothing;
        }

        // Without a baseline, the two sides were never compared: a cloud that already has a
        // manifest needs a question, and an empty cloud simply takes the upload.
        if (baseline == null) return cloudManifest != null ? EpicUploadAction.Ask : EpicUploadAction.Upload;
        if (!LocalChanged(baseline, local)) return EpicUploadAction.Nothing;
        // The local files changed, so this upload asks only when the cloud's manifest also moved
        // past the baseline, compared ignoring case. Example: baseline manifest "a" with cloud
        // manifest "b" gives Ask; cloud "a" or no cloud manifest gives Upload.
        return cloudManifest != null && !string.Equals(cloudManifest, baseline.Manifest, StringComparison.OrdinalIgnoreCase)
            ? EpicUploadAction.Ask
            : EpicUploadAction.Upload;
    }

    /// <summary>Whether there is something here that the cloud has not got.</summary>
    public static bool LocalChanged(EpicSaveBaseline baseline, IReadOnlyDictionary<string, string> local) =>
        baseline.LocalPending || !SameFiles(local, baseline.Files);

    /// <summary>
    /// Replaces each {…} token, ignoring case, with its root or the account ID. Example:
    /// "{AppData}/Game/Saves" becomes the local application-data folder followed by \Game\Saves. A
    /// token that is unknown or maps to an empty value is returned in unknownVariable exactly as
    /// written, and the result is null.
    /// </summary>
    public static string? Resolve(string raw, string accountId, IEpicSaveFolderRoots roots,
        out string? unknownVariable)
    {
        unknownVariable = null;
        var path = raw;
        // The pattern also matches "{}", which falls to the unknown case.
        foreach (Match token in Regex.Matches(raw, @"\{[^}]*\}"))
        {
            var value = token.Value.ToLowerInvariant() switch
            {
                "{appdata}" => roots.LocalAppData,
                "{userprofile}" => roots.UserProfile,
                "{usersavedgames}" => roots.SavedGames,
                "{epicid}" => accountId,
                _ => null
            };
            if (string.IsNullOrEmpty(value))
            {
                unknownVariable = token.Value;
                return null;
            }

            // Replace swaps every occurrence of the token at once, so later matches of the same
            // token find nothing left to replace.
            path = path.Replace(token.Value, value, StringComparison.OrdinalIgnoreCase);
        }

        try
        {
            // Slashes become backslashes, a relative result is made absolute against the current
            // directory, and a trailing separator is removed.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Replace('/', '\\')));
            // Rejects any path that is not fully qualified, as well as a bare drive root. Example:
            // "C:\" trims to "C:", which equals its root "C:", so the result is null.
            if (!Path.IsPathFullyQualified(full) ||
                string.Equals(Path.GetPathRoot(full)?.TrimEnd('\\'), full.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a folder lies inside the user's profile. The profile's root itself does not count.
    /// </summary>
    public static bool IsInsideProfile(string? folder, string? userProfile)
    {
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(userProfile)) return false;
        try
        {
            // a folder whose name only shares the profile's spelling must not pass as inside it
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(userProfile)) + Path.DirectorySeparatorChar;
            var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            // The profile folder itself resolves to exactly the root string, so the length check
            // keeps it out.
            return target.Length > root.Length &&
                   target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    public static bool Included(string rel, IReadOnlyList<string> include, IReadOnlyList<string> exclude)
    {
        rel = rel.Replace('\\', '/');
        var name = rel[(rel.LastIndexOf('/') + 1)..];
        return (include.Count == 0 || include.Any(IsMatch)) && !exclude.Any(IsMatch);

        bool IsMatch(string pattern)
        {
            // Regex.Escape turns * and ? into \* and \?, which are then rewritten to .* and . so
            // they act as wildcards.
            var regex = "^" + Regex.Escape(pattern.Replace('\\', '/')).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(rel, regex, RegexOptions.IgnoreCase) ||
                   Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// The newest manifest: by its date, then by its file name.
    /// </summary>
    public static string? NewestManifest(IReadOnlyDictionary<string, EpicCloudObject> objects) =>
        objects.Values
            .Where(o => o.Key.EndsWith(".manifest", StringComparison.OrdinalIgnoreCase) &&
                        o.Key.Contains("/manifests/", StringComparison.OrdinalIgnoreCase))
            .OrderBy(o => o.LastModified ?? DateTimeOffset.MinValue)
            .ThenBy(o => FileName(o.Key), StringComparer.Ordinal)
            .LastOrDefault()?.Key;

    /// <summary>
    /// A key with no slash is returned whole, because LastIndexOf gives -1 and the slice starts at
    /// 0.
    /// </summary>
    public static string FileName(string key) => key[(key.LastIndexOf('/') + 1)..];

    /// <summary>
    /// Prefers the listing's date. Otherwise the file name without its extension must match the
    /// yyyy.MM.dd-HH.mm.ss form exactly and is read as UTC; if it does not, the result is null.
    /// </summary>
    public static DateTimeOffset? CloudDate(EpicCloudObject manifest)
    {
        if (manifest.LastModified is { } last) return last;
        return DateTimeOffset.TryParseExact(Path.GetFileNameWithoutExtension(FileName(manifest.Key)),
            "yyyy.MM.dd-HH.mm.ss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Needs equal counts, then every path in a must appear in b with the same hash. Both paths and
    /// hashes compare ignoring case.
    /// </summary>
    public static bool SameFiles(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b)
    {
        if (a.Count != b.Count) return false;
        var cloud = new Dictionary<string, string>(b, StringComparer.OrdinalIgnoreCase);
        foreach (var (rel, sha1) in a)
        {
            if (!cloud.TryGetValue(rel, out var other) ||
                !string.Equals(sha1, other, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static EpicCloudSaveAction Decide(string? cloudManifest,
        IReadOnlyDictionary<string, string>? cloudFiles, EpicSaveBaseline? baseline,
        IReadOnlyDictionary<string, string> local)
    {
        // With no cloud manifest, there is nothing to take from the cloud.
        if (cloudManifest is null) return EpicCloudSaveAction.Nothing;
        // No baseline: an empty folder downloads; a folder that has anything in it must agree
        // with the cloud's files, or the user is asked.
        if (baseline is null)
        {
            if (local.Count == 0) return EpicCloudSaveAction.Download;
            // A folder that is not empty can only be judged against the cloud's file hashes, so a
            // missing set throws.
            if (cloudFiles is null) throw new ArgumentNullException(nameof(cloudFiles), "no baseline: the cloud's files are compared");
            // Identical files need no copying; the agreement only has to be recorded as the
            // baseline.
            return SameFiles(local, cloudFiles) ? EpicCloudSaveAction.RecordBaseline : EpicCloudSaveAction.Ask;
        }

        var cloudChanged = !string.Equals(cloudManifest, baseline.Manifest, StringComparison.OrdinalIgnoreCase);
        var localChanged = baseline.LocalPending ||
                           !SameFiles(local, baseline.Files);
        // Example: only the cloud moved gives Download, only the local files moved gives
        // LocalChanged, and both moving gives Ask.
        return (cloudChanged, localChanged) switch
        {
            (false, false) => EpicCloudSaveAction.Nothing,
            (true, false) => EpicCloudSaveAction.Download,
            (false, true) => EpicCloudSaveAction.LocalChanged,
            (true, true) => EpicCloudSaveAction.Ask
        };
    }

    public static List<EpicLocalSaveFile> ListLocal(string folder,
        IReadOnlyList<string> include, IReadOnlyList<string> exclude)
    {
        var inside = new List<EpicLocalSaveFile>();
        // A missing folder gives an empty list rather than an error.
        if (!Directory.Exists(folder)) return inside;
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            // Paths use forward slashes, the form that Included expects and that Hashes stores as
            // keys.
            var rel = Path.GetRelativePath(folder, path).Replace('\\', '/');
            if (!Included(rel, include, exclude)) continue;
            var info = new FileInfo(path);
            string sha1;
            // Sharing ReadWrite and Delete lets the file be read even while another process holds
            // it open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                sha1 = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(stream)).ToLowerInvariant();
            }

            inside.Add(new EpicLocalSaveFile(rel, info.Length, info.LastWriteTimeUtc, sha1));
        }

        // The list is sorted ignoring case, so repeated listings come back in a stable order.
        return inside.OrderBy(f => f.Rel, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Keys compare ignoring case, matching how SameFiles looks up paths.
    /// </summary>
    public static Dictionary<string, string> Hashes(IEnumerable<EpicLocalSaveFile> files) =>
        files.ToDictionary(f => f.Rel, f => f.Sha1, StringComparer.OrdinalIgnoreCase);

    /// <summary>Bytes, kilobytes or megabytes, with one decimal above bytes.</summary>
    public static string FormatBytes(long bytes, System.Globalization.CultureInfo culture)
    {
        // Negative values show as "0 B". Example: 1536 gives "1.5 KB", and 1048576 gives "1.0 MB";
        // anything larger stays in MB. The culture chooses the decimal separator.
        if (bytes < 1024) return Math.Max(0L, bytes).ToString("0", culture) + " B";
        var k = bytes / 1024.0;
        if (k < 1024) return k.ToString("0.0", culture) + " KB";
        return (k / 1024).ToString("0.0", culture) + " MB";
    }

    /// <summary>
    /// Rejects blank names, "." and "..", and any character the platform forbids in file names.
    /// </summary>
    public static bool IsPlainName(string appName) =>
        !string.IsNullOrWhiteSpace(appName) &&
        appName != "." && appName != ".." &&
        appName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// The spellings that Resolve accepts; it matches them ignoring case.
    /// </summary>
    public static readonly IReadOnlyList<string> Variables =
        ["{AppData}", "{UserProfile}", "{UserSavedGames}", "{EpicID}"];
}
