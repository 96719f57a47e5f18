using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// The backed store the save sync reads from and writes to: the baseline that records what cloud save is on this PC,
/// the staging tree an artifact is unpacked into, and the backups kept from what this PC overwrote.
/// </summary>
/// <remarks>
/// Everything lives under <c>{dataRoot}\epic</c>.
/// </remarks>
public sealed class EpicSaveStore
{
    /// <summary>Compressed snapshots kept per game. The oldest is removed when a new one is taken.</summary>
    public const int BackupsKept = 5;

    /// <summary>
    /// Resolved to a full path once, so a relative dataRoot is fixed against the working directory
    /// at construction, not at each use.
    /// </summary>
    readonly string _root;

    public EpicSaveStore(string dataRoot)
        => _root = Path.Combine(Path.GetFullPath(dataRoot), "epic");

    /// <summary>{root}\saves-baseline\{appName}.json: what cloud save this PC has on disk.</summary>
    public string BaselineOf(string appName) => Path.Combine(_root, "saves-baseline", appName + ".json");

    /// <summary>{root}\saves-staging\{appName}: where an artifact is unpacked before it replaces the save.</summary>
    public string StagingOf(string appName) => Path.Combine(_root, "saves-staging", appName);

    /// <summary>{root}\saves-backup\{appName}: <see cref="BackupsKept"/> timestamped copies, oldest removed first.</summary>
    public string BackupsOf(string appName) => Path.Combine(_root, "saves-backup", appName);

    /// <summary>
    /// What the sync recorded last. Null when no baseline exists, when it has no manifest, or when it cannot be read.
    /// </summary>
    public EpicSaveBaseline ReadBaseline(string appName)
    {
        var path = BaselineOf(appName);
        if (!File.Exists(path)) return null;
        try
        {
            var b = JsonSerializer.Deserialize<EpicSaveBaseline>(File.ReadAllBytes(path), Json);
            // A baseline with no manifest counts as none. The caller then sees the same result as
            // for a missing file.
            if (b == null || string.IsNullOrEmpty(b.Manifest)) return null;
            // The dictionary must tolerate a null where the file lost it, and compares names case-insensitively.
            return new EpicSaveBaseline
            {
                Manifest = b.Manifest,
                SyncedAt = b.SyncedAt,
                Files    = new Dictionary<string, string>(b.Files ?? [], StringComparer.OrdinalIgnoreCase),
                LocalPending = b.LocalPending,
                Folder       = b.Folder,
                Include      = b.Include,
                Exclude      = b.Exclude,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// <summary>Writes the baseline atomically, then forgets the manifests noted as sent.</summary>
    public void WriteBaseline(string appName, EpicSaveBaseline baseline)
    {
        var path = BaselineOf(appName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The baseline is written before the sent list is cleared. If the delete fails, the old
        // entries stay, and a cloud manifest among them still resolves to this baseline's
        // manifest.
        EpicInstallFiles.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(baseline, Json));
        try
        {
            File.Delete(SentOf(appName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    /// <summary>{root}\saves-baseline\{appName}.sent.json: the manifests this PC has uploaded, successfully or not.</summary>
    public string SentOf(string appName) => Path.Combine(_root, "saves-baseline", appName + ".sent.json");

    /// <summary>
    /// What this PC has uploaded. Empty when there is none; a file that cannot be read is treated the same way.
    /// </summary>
    public HashSet<string> ReadSent(string appName)
    {
        try
        {
            var path = SentOf(appName);
            if (!File.Exists(path)) return new(StringComparer.OrdinalIgnoreCase);
            // A file holding JSON null gives an empty set rather than failing.
            var names = JsonSerializer.Deserialize<List<string>>(File.ReadAllBytes(path)) ?? [];
            return new(names, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Notes an upload before a baseline is written for it, so a crash or a failed write between the request and the
    /// baseline cannot strand the game behind a conflict on its own save. The file holds a sorted JSON list of names.
    /// </summary>
    public void AddSent(string appName, string manifestFileName)
    {
        var sent = ReadSent(appName);
        // Names already present, in any letter case, leave the file untouched.
        if (!sent.Add(manifestFileName)) return;
        var path = SentOf(appName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Entries are sorted ordinally so the same set always writes the same bytes.
        EpicInstallFiles.WriteAtomic(
            path,
            JsonSerializer.SerializeToUtf8Bytes(sent.OrderBy(x => x, StringComparer.Ordinal).ToList(), Json));
    }

    /// <summary>What to compare against: the listing's manifest, unless that manifest is one this PC sent — then
    /// whatever it synced before, which is nothing on a first sync.</summary>
    public string EffectiveCloud(string appName, string cloudManifest, EpicSaveBaseline baseline)
        => cloudManifest != null && ReadSent(appName).Contains(cloudManifest) ? baseline?.Manifest : cloudManifest;

    /// <summary>
    /// Copies the save folder under a timestamped name and removes the oldest beyond <see cref="BackupsKept"/>.
    /// UTC to the second: a backup taken in the same second takes the next free name, never overwriting one kept.
    /// </summary>
    /// <returns>Files copied, backups removed and the backup's name, so the log can say what happened.</returns>
    public (int Copied, int Removed, string Name) Backup(string appName, string saveFolder, DateTimeOffset now)
    {
        // A missing or empty save folder takes no backup, prunes nothing and returns a null name.
        if (!Directory.Exists(saveFolder) || !Directory.EnumerateFiles(saveFolder, "*", SearchOption.AllDirectories).Any())
            return (0, 0, null);

        var root = BackupsOf(appName);
        // Fixed-width UTC stamps sort ordinally in time order. Collisions within a second get -2,
        // -3 and so on appended.
        var name = now.UtcDateTime.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var dir  = Path.Combine(root, name);
        for (var n = 2; Directory.Exists(dir); n++) dir = Path.Combine(root, $"{name}-{n}");
        name = Path.GetFileName(dir);

        int copied = 0;
        foreach (var file in Directory.EnumerateFiles(saveFolder, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(dir, Path.GetRelativePath(saveFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // The target folder is always new, so nothing kept can be overwritten.
            File.Copy(file, to, overwrite: false);
            copied++;
        }

        int removed = 0;
        // Every folder under the root counts toward the limit, including the one just made. With 7
        // present, the 2 first by name are deleted.
        var kept = Directory.GetDirectories(root).OrderBy(d => Path.GetFileName(d), StringComparer.Ordinal).ToList();
        // Math.Max keeps the count at zero while fewer than BackupsKept exist.
        foreach (var old in kept.Take(Math.Max(0, kept.Count - BackupsKept)))
        {
            Directory.Delete(old, recursive: true);
            removed++;
        }
        return (copied, removed, name);
    }

    /// <summary>
    /// Null properties are written out as null rather than omitted.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never };
}
