namespace SybeTix.Services.Downloads.Epic;

using System.IO;
using System.Text.Json;

// What an Epic install leaves in its folder, under one folder of its own. Every replaced file is written
// beside its destination and moved over it: half a manifest can never be read.
public static class EpicInstallFiles
{
    public const string Folder = ".obdavel";
    public const string Manifest = "epic-manifest.bin";
    public const string State = "epic-download.json";
    public const string Record = "epic-install.json";
    public const string TempSuffix = ".tmp";
    public const string Update = "update";
    public const string Staging = "files";
    public const string Journal = "commit.json";

    public static string FolderOf(string target) => Path.Combine(target, Folder);
    public static string ManifestOf(string target) => Path.Combine(target, Folder, Manifest);
    public static string StateOf(string target) => Path.Combine(target, Folder, State);
    public static string RecordOf(string target) => Path.Combine(target, Folder, Record);

    // The staging tree of a pending update: purely the update's, so dropping it can never take a file of
    // the installed version with it.
    public static string UpdateFolderOf(string target) => Path.Combine(target, Folder, Update);
    public static string UpdateStateOf(string target) => Path.Combine(target, Folder, Update, State);
    public static string UpdateManifestOf(string target) => Path.Combine(target, Folder, Update, Manifest);
    public static string StagingOf(string target) => Path.Combine(target, Folder, Update, Staging);
    public static string JournalOf(string target) => Path.Combine(target, Folder, Update, Journal);

    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Six paths: each of the three files and its .tmp partner, all directly under the folder. The
    /// update tree is not among them.
    /// </summary>
    public static IEnumerable<string> All(string target) =>
        new[] { Manifest, State, Record }.SelectMany(n => new[] { n, n + TempSuffix }).Select(n => Path.Combine(target, Folder, n));

    /// <summary>Replaces the file at <paramref name="path"/> in one step a reader never sees half done.</summary>
    public static void WriteAtomic(string path, ReadOnlySpan<byte> bytes)
    {
        // Beside the destination, so the move below never crosses a volume: a move across volumes is a
        // copy and can be half done.
        var temp = path + TempSuffix;
        // FileMode.Create truncates a temp file left behind by an earlier write that was cut
        // short.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // Flushed to disk before the move, so after a power loss the renamed file does not
            // point at data that was never written.
            stream.Flush(flushToDisk: true);
        }
        // Five attempts with waits of 50, 100, 150 and 200 ms between them. A fifth failure
        // throws, leaving the temp file in place. The sleeps block the calling thread.
        for (var attempt = 1; ; attempt++)
        {
            try { File.Move(temp, path, overwrite: true); return; }
            // A scanner or the search index holding the file for an instant must not turn into a lost
            // record; the retries ride out the moment the instant is over.
            catch (IOException) when (attempt < MoveAttempts) { Thread.Sleep(50 * attempt); }
        }
    }

    private const int MoveAttempts = 5;
}

// What a paused transfer knows about itself, kept across restarts: which chunks are on disk and which files
// are complete. ChunkCount and FileCount stand for the manifest's shape; a file that cannot be read is
// treated as absent.
public sealed class EpicDownloadStateFile
{
    /// <summary>
    /// System.Text.Json keeps this initializer when the field is absent, so a file without it reads
    /// as version 1.
    /// </summary>
    public int FormatVersion { get; set; } = 1;
    public string AppName { get; set; } = "";
    public string ManifestHash { get; set; } = "";
    public string BuildVersion { get; set; } = "";

    public string ChunksDone { get; set; } = "";
    public string FilesVerified { get; set; } = "";
    public int ChunkCount { get; set; }
    public int FileCount { get; set; }
    public bool CreatedTarget { get; set; }
    public DateTimeOffset SavedAt { get; set; }

    /// <summary>Packs the flags one bit each, low bit first.</summary>
    public static byte[] PackBits(bool[] bits)
    {
        // Example: 10 flags take 2 bytes, and flag 9 is bit 1 of byte 1.
        var bytes = new byte[(bits.Length + 7) / 8];
        for (var i = 0; i < bits.Length; i++)
            if (bits[i]) bytes[i >> 3] |= (byte)(1 << (i & 7));
        return bytes;
    }

    /// <summary>
    /// Flags beyond the end of the bytes read as false rather than throwing.
    /// </summary>
    public static bool[] UnpackBits(byte[] b, int count) =>
        Enumerable.Range(0, count).Select(i => i >> 3 < b.Length && ((b[i >> 3] >> (i & 7)) & 1) != 0).ToArray();

    // Eight bytes a value, in the machine's byte order.
    public static byte[] PackTicks(long[] ticks)
    {
        var bytes = new byte[ticks.Length * 8];
        // Each slot starts at i * 8 in an array of exactly ticks.Length * 8 bytes, so there is
        // always room for 8 bytes.
        for (var i = 0; i < ticks.Length; i++) BitConverter.TryWriteBytes(bytes.AsSpan(i * 8), ticks[i]);
        return bytes;
    }

    public static long[] UnpackTicks(byte[] b, int count)
    {
        var ticks = new long[count];
        // Values the bytes do not fully cover stay 0. Byte order must match the machine that
        // packed them.
        for (var i = 0; i < count && (i + 1) * 8 <= b.Length; i++) ticks[i] = BitConverter.ToInt64(b, i * 8);
        return ticks;
    }

    /// <summary>Null when there is nothing there, or what is there cannot be read.</summary>
    public static EpicDownloadStateFile? TryRead(string path)
    {
        // A file that vanishes between the check and the read throws IOException and so also gives
        // null. A JSON literal null deserializes to null too.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<EpicDownloadStateFile>(File.ReadAllBytes(path)) : null; }
        // A state file that will not parse is thrown away.
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The write goes through WriteAtomic, so a crash mid-save leaves the previous state readable.
    /// </summary>
    public void Write(string path) => EpicInstallFiles.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(this, EpicInstallFiles.Json));
}
