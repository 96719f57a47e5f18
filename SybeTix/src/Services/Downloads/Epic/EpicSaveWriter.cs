using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>One save file's bytes, pre-slicing: the manifest records a whole-file SHA-1 on top of the
/// per-chunk rolling hashes.</summary>
public sealed record EpicSaveFileInput(string Rel, byte[] Bytes);

/// <summary>
/// A built cloud save, ready to upload in dependency order: chunks first, the manifest last, so everything
/// the manifest references already exists when it is written.
/// </summary>
/// <param name="ManifestName">CDN-relative path of the manifest — "manifests/&lt;stamp&gt;.manifest".</param>
/// <param name="Manifest">The manifest bytes.</param>
/// <param name="Chunks">(CDN-relative path, encoded bytes), each content-addressed
/// "ChunksV4/&lt;group&gt;/&lt;rolling&gt;_&lt;guid&gt;.chunk".</param>
/// <param name="FileSha1">rel → lowercase SHA-1 hex of the file bytes.</param>
public sealed record EpicSaveBuilt(string ManifestName, byte[] Manifest,
    IReadOnlyList<(string Cdn, byte[] Bytes)> Chunks, IReadOnlyDictionary<string, string> FileSha1)
{
    /// <summary>Chunks before the manifest.</summary>
    public IEnumerable<(string Name, byte[] Bytes)> InUploadOrder => Chunks.Append((ManifestName, Manifest));
    /// <summary>
    /// Summed as long so many full windows cannot overflow int.
    /// </summary>
    public long TotalBytes => Manifest.Length + Chunks.Sum(c => (long)c.Bytes.Length);

    /// <summary>The manifest's file name without its folder.</summary>
    public string ManifestFileName => ManifestName[(ManifestName.LastIndexOf('/') + 1)..];
}

/// <summary>
/// Builds a cloud save in Epic's binary format: zlib-compressed, content-addressed 1 MiB chunks keyed by a
/// rolling hash, plus a manifest holding a SHA-1 per chunk and per file and the CloudSaveFolder custom fields.
/// The AppNameField keeps the "ns:catalogItemId:appName:accountId" shape.
/// </summary>
public static class EpicSaveWriter
{
    /// <summary>Chunk size; every chunk is padded to a full window.</summary>
    public const int Window = 1048576;
    /// <summary>Feature level the manifest declares.</summary>
    public const uint FeatureLevel = 17;
    /// <summary>Custom-field block version.</summary>
    public const byte CustomFieldsVersion = 3;

    /// <summary>The AppNameField: <c>ns:catalogItemId:appName:accountId</c>.</summary>
    public static string AppNameField(string ns, string catalogItemId, string appName, string accountId)
        => $"{ns}:{catalogItemId}:{appName}:{accountId}";

    /// <summary>The manifest name doubles as Epic's epoch sort key — lexicographic order is chronological —
    /// so it is "yyyy.MM.dd-HH.mm.ss" in UTC.</summary>
    public static string BuildName(DateTime utc) => utc.ToUniversalTime().ToString("yyyy.MM.dd-HH.mm.ss", CultureInfo.InvariantCulture);

    /// <summary>Builds the save. Pure: <paramref name="newGuid"/> is injectable so a test gets a reproducible
    /// build out of the same input.</summary>
    public static EpicSaveBuilt Build(IReadOnlyList<EpicSaveFileInput> files, string appNameField,
        DateTime buildUtc, string cloudSaveFolder, string cloudSaveFolderMac, Func<EpicGuid>? newGuid = null)
    {
        newGuid ??= RandomGuid;
        var stamp = BuildName(buildUtc);
        // Sorting makes the chunk layout independent of input order. Rel values that collide
        // ignoring case or slash direction make the final ToDictionary throw.
        var ordered = files.OrderBy(f => f.Rel, StringComparer.OrdinalIgnoreCase).ToList();

        var chunks = new List<Chunk>();
        var outFiles = new List<(string Rel, byte[] Sha1, List<(EpicGuid Guid, uint Offset, uint Size)> Parts)>();
        var buf = new MemoryStream();
        // A guid is drawn before any bytes arrive so the first part can reference the chunk it
        // lands in.
        var guid = newGuid();
        void Seal()
        {
            // The rolling hash, the SHA-1 and the stored size all cover the padded window, so
            // every chunk reports Window bytes.
            var window = buf.ToArray();
            if (window.Length < Window) Array.Resize(ref window, Window); // a tail chunk is zero-padded to a full window
            var rolling = RollingHash(window);
            // The group comes from the guid rather than the content, so it is 0..99 and picks the
            // ChunksV4 folder.
            var group = (byte)(Crc32(GuidBytes(guid)) % 100);
            chunks.Add(new Chunk(guid, rolling, group, window, EncodeChunk(guid, rolling, window)));
            buf = new MemoryStream();
            guid = newGuid();
        }
        foreach (var f in ordered)
        {
            var parts = new List<(EpicGuid Guid, uint Offset, uint Size)>();
            // An empty file gets no parts but is still hashed and listed.
            for (var at = 0; at < f.Bytes.Length;)
            {
                // A file can straddle chunks: take what remains of the file or of the current
                // window, whichever is less. A 1.5 MiB file after 0.75 MiB already buffered yields
                // parts of 262144, 1048576 and 262144 bytes.
                var take = Math.Min(f.Bytes.Length - at, Window - (int)buf.Length);
                // The part is recorded before writing, so its offset is the fill level before the
                // write and its guid is the chunk being filled, before Seal swaps in a new one.
                parts.Add((guid, (uint)buf.Length, (uint)take));
                buf.Write(f.Bytes, at, take);
                at += take;
                if (buf.Length >= Window) Seal();
            }
            outFiles.Add((f.Rel.Replace('\\', '/'), SHA1.HashData(f.Bytes), parts));
        }
        // This flushes the partly filled tail window. With no files, or only empty ones, no chunk
        // is produced.
        if (buf.Length > 0) Seal();

        var manifest = WriteManifest(appNameField, stamp, cloudSaveFolder, cloudSaveFolderMac, chunks, outFiles);
        return new EpicSaveBuilt(
            "manifests/" + stamp + ".manifest",
            manifest,
            chunks.Select(c => ($"ChunksV4/{c.Group:D2}/{c.Rolling:X16}_{c.Guid.Hex}.chunk", c.Encoded)).ToList(),
            outFiles.ToDictionary(f => f.Rel, f => Convert.ToHexString(f.Sha1).ToLowerInvariant(),
                StringComparer.OrdinalIgnoreCase));
    }

    public static EpicGuid RandomGuid()
    {
        var bytes = RandomNumberGenerator.GetBytes(16);
        return new EpicGuid(BitConverter.ToUInt32(bytes, 0), BitConverter.ToUInt32(bytes, 4),
            BitConverter.ToUInt32(bytes, 8), BitConverter.ToUInt32(bytes, 12));
    }

    private static byte[] GuidBytes(EpicGuid g)
    {
        var b = new byte[16];
        // BitConverter writes in machine byte order, so the group depends on that layout.
        BitConverter.TryWriteBytes(b.AsSpan(0, 4), g.A);
        BitConverter.TryWriteBytes(b.AsSpan(4, 4), g.B);
        BitConverter.TryWriteBytes(b.AsSpan(8, 4), g.C);
        BitConverter.TryWriteBytes(b.AsSpan(12, 4), g.D);
        return b;
    }

    /// <summary>The group index is crc32(guid bytes) mod 100 — it spreads chunks over ChunksV4/00..99.</summary>
    public static uint Crc32(byte[] data)
    {
        // This is standard reflected CRC-32, e.g. "123456789" gives 0xCBF43926.
        uint crc = uint.MaxValue;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>The rolling hash that keys a chunk's file name: a byte-driven rotate over a 256-entry table of
    /// reflected-CRC64/ECMA values.</summary>
    public static ulong RollingHash(byte[] data)
    {
        var table = RollTable.Value;
        ulong hash = 0;
        // Rotate left by one bit, then mix in the table entry for the byte.
        foreach (var b in data) hash = ((hash << 1) | (hash >> 63)) ^ table[b];
        return hash;
    }

    /// <summary>
    /// Lazy builds the table once and thread-safely on first use.
    /// </summary>
    private static readonly Lazy<ulong[]> RollTable = new(() =>
    {
        const ulong Poly = 0xC96C5795D7870F42;
        var table = new ulong[256];
        for (var i = 0; i < 256; i++)
        {
            ulong crc = (ulong)i;
            for (var j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ Poly : crc >> 1;
            table[i] = crc;
        }
        return table;
    });

    private static byte[] Zlib(byte[] data)
    {
        using var o = new MemoryStream();
        // leaveOpen keeps o usable. The inner using must end before ToArray so the final deflate
        // block and checksum are written.
        using (var z = new System.IO.Compression.ZLibStream(o, System.IO.Compression.CompressionLevel.Optimal, true))
            z.Write(data);   // DEFLATE + zlib header + Adler32
        return o.ToArray();
    }

    /// <summary>One ChunksV4 file: the chunk header, then the zlib-compressed window.</summary>
    private static byte[] EncodeChunk(EpicGuid guid, ulong rolling, byte[] window)
    {
        var z = Zlib(window);
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write((uint)0xB1FE3AA2);                  // header magic
        w.Write((uint)3); w.Write((uint)66);        // versions
        w.Write((uint)z.Length);
        w.Write(guid.A); w.Write(guid.B); w.Write(guid.C); w.Write(guid.D);
        w.Write(rolling);
        w.Write((byte)1);                           // hash type
        w.Write(SHA1.HashData(window));
        w.Write((byte)3);
        w.Write((uint)window.Length);               // uncompressed size
        w.Write(z);
        return o.ToArray();
    }

    /// <summary>An FString: Epic writes the negative form with a UTF-16 body whenever the string is non-ASCII.</summary>
    private static void FStr(BinaryWriter w, string s)
    {
        // An empty string is a bare zero length with no terminator.
        if (s.Length == 0) { w.Write((int)0); return; }
        if (s.Any(c => c > 127))
        {
            // The length counts characters plus the terminator: "é" writes -2, two UTF-16 bytes
            // and a 2-byte zero. "ab" writes 3, 'a', 'b' and 0.
            w.Write(-(s.Length + 1));
            w.Write(Encoding.Unicode.GetBytes(s));
            w.Write((short)0);
            return;
        }
        w.Write(s.Length + 1);
        w.Write(Encoding.ASCII.GetBytes(s));
        w.Write((byte)0);
    }

    private static byte[] Section(Action<BinaryWriter> body)
    {
        using var o = new MemoryStream();
        using var w = new BinaryWriter(o);
        w.Write((uint)0);            // size placeholder
        body(w);
        // Flush so every written byte is in the stream before it is copied.
        w.Flush();
        var b = o.ToArray();
        // The size counts the 4-byte field itself, so a 10-byte body gives 14.
        BitConverter.TryWriteBytes(b.AsSpan(0, 4), (uint)b.Length);
        return b;
    }

    private static byte[] WriteManifest(string appName, string build, string folder, string folderMac,
        List<Chunk> chunks, List<(string Rel, byte[] Sha1, List<(EpicGuid Guid, uint Offset, uint Size)> Parts)> files)
    {
        var header = Section(w =>
        {
            w.Write((byte)0);
            w.Write(FeatureLevel);
            w.Write((byte)0);
            w.Write((uint)0);
            FStr(w, appName); FStr(w, build); FStr(w, ""); FStr(w, ""); w.Write((uint)0); FStr(w, ""); FStr(w, ""); FStr(w, "");
        });
        var meta = Section(w =>
        {
            w.Write((byte)0);
            w.Write((uint)chunks.Count);
            // The layout is column by column: each field for every chunk in turn. Every loop must
            // walk the chunks in the same order.
            foreach (var c in chunks) { w.Write(c.Guid.A); w.Write(c.Guid.B); w.Write(c.Guid.C); w.Write(c.Guid.D); }
            foreach (var c in chunks) w.Write(c.Rolling);
            foreach (var c in chunks) w.Write(SHA1.HashData(c.Window));
            foreach (var c in chunks) w.Write(c.Group);
            foreach (var c in chunks) w.Write((uint)c.Window.Length);
            foreach (var c in chunks) w.Write((long)c.Encoded.Length);
        });
        var filesSection = Section(w =>
        {
            w.Write((byte)0);
            w.Write((uint)files.Count);
            foreach (var f in files) FStr(w, f.Rel);
            foreach (var f in files) FStr(w, "");
            foreach (var f in files) w.Write(f.Sha1);
            foreach (var _ in files) w.Write((byte)0);
            foreach (var _ in files) w.Write((uint)0);
            foreach (var f in files)
            {
                w.Write((uint)f.Parts.Count);
                // 28 is the byte size of each part record: this 4-byte field, the 16-byte guid,
                // then 4-byte offset and 4-byte size.
                foreach (var (g, o, s) in f.Parts) { w.Write((uint)28); w.Write(g.A); w.Write(g.B); w.Write(g.C); w.Write(g.D); w.Write(o); w.Write(s); }
            }
        });
        var fields = new List<(string K, string V)> { ("CloudSaveFolder", folder) };
        // The Mac folder field is written only when it is non-empty.
        if (!string.IsNullOrEmpty(folderMac)) fields.Add(("CloudSaveFolder_MAC", folderMac));
        var custom = Section(w =>
        {
            w.Write((byte)CustomFieldsVersion);
            w.Write((uint)fields.Count);
            foreach (var (k, _) in fields) FStr(w, k);
            foreach (var (_, v) in fields) FStr(w, v);
        });
        var data = header.Concat(meta).Concat(filesSection).Concat(custom).ToArray();
        var body = Zlib(data);
        using var o = new MemoryStream();
        using var w2 = new BinaryWriter(o);
        w2.Write((uint)0x44BEC00C);
        w2.Write((uint)41);
        // The uncompressed length and the SHA-1 describe data. The next length is that of the
        // compressed body.
        w2.Write((uint)data.Length);
        w2.Write((uint)body.Length);
        w2.Write(SHA1.HashData(data));
        w2.Write((byte)1);
        w2.Write(FeatureLevel);
        w2.Write(body);
        return o.ToArray();
    }

    private sealed record Chunk(EpicGuid Guid, ulong Rolling, byte Group, byte[] Window, byte[] Encoded);
}
