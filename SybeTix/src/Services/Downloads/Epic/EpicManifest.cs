/*
 * Decodes a binary manifest into build metadata, a chunk list, a file list and optional custom
 * fields. Parse first checks the fixed header: magic, sizes, body SHA1, storage flags and version.
 * It then zlib-inflates the body if flagged and verifies the body's length and hash. One Reader
 * walks the body, its Pos shared across ReadMeta, ReadChunks, ReadFiles and ReadCustomFields,
 * which must run in that order. Each section must end exactly at its declared size, and reads past
 * the end are turned into EpicManifestException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SybeTix.Services.Downloads.Epic;

public readonly record struct EpicGuid(uint A, uint B, uint C, uint D)
{
    /// <summary>
    /// Four zero-padded uppercase 8-digit words, always 32 characters; A=1, B=C=D=0 gives
    /// "00000001" followed by 24 zeros.
    /// </summary>
    public string Hex => $"{A:X8}{B:X8}{C:X8}{D:X8}";
}

/// <summary>
/// <c>.chunk</c> entry of the manifest list; together with <c>Group</c> it forms the path
/// <c>ChunksV4/{Group:D2}/{RollingHash:X16}_{Guid.Hex}.chunk</c>.
/// </summary>
public sealed class EpicChunkInfo
{
    public int Index;
    public EpicGuid Guid;
    public ulong RollingHash;
    public byte Group;
    public uint WindowSize;
    public long FileSize;
    public byte[] Sha1 = Array.Empty<byte>();
}

/// <summary>
/// Describes Size bytes taken from chunk Guid starting at Offset, copied to FileOffset in the
/// owning file.
/// </summary>
public sealed class EpicChunkPart
{
    public EpicGuid Guid;
    public uint Offset;
    public uint Size;
    /// <summary>Where this part lands in the reconstructed file (always cumulative).</summary>
    public long FileOffset;
}

public sealed class EpicFileEntry
{
    public int Index;
    public string Name = "";
    public string SymlinkTarget = "";
    public byte[] Sha1 = Array.Empty<byte>();
    public byte Flags;
    public List<string> InstallTags = new();
    public List<EpicChunkPart> Parts = new();
    /// <summary>Total file size = sum of the part sizes.</summary>
    public long Size;
}

/// <summary>
/// Decoder for binary manifests. Chunk names are re-derived from the chunk records.
/// </summary>
public sealed class EpicManifest
{
    public const uint HeaderMagic = 0x44BEC00C;
    public static readonly IReadOnlyList<uint> SupportedVersions = new uint[] { 17, 21 };

    public uint Version;
    public byte StoredAs;
    public byte MetaDataVersion;
    public uint FeatureLevel;
    public string AppName = "";
    public string BuildVersion = "";
    public string LaunchExe = "";
    public string LaunchCommand = "";
    public string BuildId = "";
    public List<string> PrereqIds = new();
    public string PrereqName = "";
    public string PrereqPath = "";
    public string PrereqArgs = "";
    public List<EpicChunkInfo> Chunks = new();
    public List<EpicFileEntry> Files = new();
    public Dictionary<string, string> CustomFields = new();

    /// <summary>
    /// StoredAs is a bit set: bit 0 marks a zlib body, bit 1 an encrypted one.
    /// </summary>
    public bool Compressed => (StoredAs & 0x01) != 0;
    public bool Encrypted => (StoredAs & 0x02) != 0;
    public long DownloadSize => Chunks.Sum(c => c.FileSize);
    public long InstalledSize => Files.Sum(f => f.Size);
    /// <summary>
    /// Group 3 and RollingHash 0xAB give "ChunksV4/03/00000000000000AB_" plus the 32-character GUID
    /// hex and ".chunk".
    /// </summary>
    public string ChunkPath(EpicChunkInfo c) => $"ChunksV4/{c.Group:D2}/{c.RollingHash:X16}_{c.Guid.Hex}.chunk";

    public static EpicManifest Parse(byte[] raw)
    {
        // JSON manifests are not supported
        if (raw.Length != 0 && raw[0] == '{')
            throw new EpicManifestException(EpicDownloadReason.UnsupportedManifestVersion, "JSON manifest (not measured)");
        // 41 bytes is the fixed header read below: four u32 fields (16), the 20-byte SHA1, the
        // StoredAs byte and the version u32.
        if (raw.Length < 41)
            throw new EpicManifestException(EpicDownloadReason.ManifestUnreadable, $"manifest of {raw.Length} bytes");

        var m = new EpicManifest();
        var b = new Reader(raw);
        uint magic = b.U32();
        if (magic != HeaderMagic)
            throw new EpicManifestException(EpicDownloadReason.ManifestUnreadable, $"header magic 0x{magic:X8}");
        uint headerSize = b.U32();
        uint dataSizeUncompressed = b.U32();
        b.U32(); // dataSizeCompressed, unused
        var bodySha = b.Bytes(20);
        m.StoredAs = b.U8();
        m.Version = b.U32();
        // Encryption is tested before the version, so an encrypted manifest reports
        // EncryptedManifest whatever its version.
        if (m.Encrypted)
            throw new EpicManifestException(EpicDownloadReason.EncryptedManifest, $"encrypted manifest (version {m.Version})");
        if (!SupportedVersions.Contains(m.Version))
            throw new EpicManifestException(EpicDownloadReason.UnsupportedManifestVersion, $"manifest version {m.Version}");
        // Exactly 41 bytes have been read here, so only headerSize 41 passes. The length test also
        // keeps the AsSpan slice below in range.
        if (headerSize > raw.Length || b.Pos != headerSize)
            throw new EpicManifestException(EpicDownloadReason.ManifestUnreadable, $"header size {headerSize}, read {b.Pos}");

        byte[] body = raw.AsSpan((int)headerSize).ToArray();
        try
        {
            if (m.Compressed)
            {
                var block = new MemoryStream(body);
                using var zlib = new ZLibStream(block, CompressionMode.Decompress);
                // 512u << 20 is 536,870,912 bytes. This caps only the initial capacity; the stream
                // still grows if the data is larger.
                using var plain = new MemoryStream((int)Math.Min(dataSizeUncompressed, 512u << 20));
                zlib.CopyTo(plain);
                body = plain.ToArray();
            }
        }
        catch (InvalidDataException e)
        {
            throw new EpicManifestException(EpicDownloadReason.ManifestUnreadable, $"body does not decompress ({e.GetType().Name})");
        }
        // Applies to stored and inflated bodies alike: the length must equal dataSizeUncompressed
        // and the SHA1 must match the header's 20 bytes.
        if (body.Length != dataSizeUncompressed || !SHA1.HashData(body).AsSpan().SequenceEqual(bodySha))
            throw new EpicManifestException(EpicDownloadReason.ManifestUnreadable, "body size or SHA1 differs from the header");

        try
        {
            var r = new Reader(body);
            ReadMeta(m, r);
            // FeatureLevel comes from the meta section, so this check can only run after ReadMeta.
            if (m.FeatureLevel != m.Version)
                throw new EpicManifestException(EpicDownloadReason.UnsupportedManifestVersion,
                    $"feature level {m.FeatureLevel} with header version {m.Version} (always equal when measured)");
            ReadChunks(m, r);
            ReadFiles(m, r);
            ReadCustomFields(m, r);
            if (r.Pos != body.Length)
                throw new EpicManifestException(EpicDownloadReason.ManifestUnreadable, $"{body.Length - r.Pos} unread bytes");
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException or ArgumentException)
        {
            throw new EpicManifestException(EpicDownloadReason.ManifestUnreadable, $"body ends early ({e.GetType().Name})");
        }
        return m;
    }

    // Each section begins with its own u32 size; every section must land exactly on its declared end.
    private static void Section(Reader b, int start, uint size, string what)
    {
        // start is taken before the size field, so the size counts its own 4 bytes. A section at 0
        // with size 100 must leave Pos at 100.
        if (b.Pos - start != size)
            throw new EpicManifestException(EpicDownloadReason.ManifestUnreadable, $"{what}: read {b.Pos - start} of {size} bytes");
    }

    private static void ReadMeta(EpicManifest m, Reader b)
    {
        int start = b.Pos;
        uint size = b.U32();
        m.MetaDataVersion = b.U8();
        m.FeatureLevel = b.U32();
        // One unnamed byte is skipped to keep the reader aligned.
        b.U8();
        b.U32(); // app id
        m.AppName = b.FString();
        m.BuildVersion = b.FString();
        m.LaunchExe = b.FString();
        m.LaunchCommand = b.FString();
        uint prereqCount = b.U32();
        for (int i = 0; i < prereqCount; i++) m.PrereqIds.Add(b.FString());
        m.PrereqName = b.FString();
        m.PrereqPath = b.FString();
        m.PrereqArgs = b.FString();
        // Later metadata versions append fields: version 1 adds BuildId, and version 2 adds two
        // further strings that are read and discarded.
        if (m.MetaDataVersion >= 1) m.BuildId = b.FString();
        if (m.MetaDataVersion >= 2) { b.FString(); b.FString(); }
        Section(b, start, size, "meta");
    }

    private static void ReadChunks(EpicManifest m, Reader b)
    {
        int start = b.Pos;
        uint size = b.U32();
        b.U8(); // version
        uint count = b.U32();
        // Records are stored column by column: every GUID, then every hash, and so on. The loop
        // order must match that layout.
        var chunks = new EpicChunkInfo[count];
        // Index is the chunk's position in the list.
        for (int i = 0; i < count; i++) chunks[i] = new EpicChunkInfo { Index = i };
        foreach (var c in chunks) c.Guid = b.Guid();
        foreach (var c in chunks) c.RollingHash = b.U64();
        foreach (var c in chunks) c.Sha1 = b.Bytes(20);
        foreach (var c in chunks) c.Group = b.U8();
        foreach (var c in chunks) c.WindowSize = b.U32();
        // Read as a signed 64-bit value. DownloadSize sums these as stored.
        foreach (var c in chunks) c.FileSize = b.I64();         // signed
        m.Chunks = chunks.ToList();
        Section(b, start, size, "chunk list");
    }

    private static void ReadFiles(EpicManifest m, Reader b)
    {
        int start = b.Pos;
        uint size = b.U32();
        byte version = b.U8();
        uint count = b.U32();
        var files = new EpicFileEntry[count];
        for (int i = 0; i < count; i++) files[i] = new EpicFileEntry { Index = i };
        foreach (var f in files) f.Name = b.FString();
        foreach (var f in files) f.SymlinkTarget = b.FString();
        foreach (var f in files) f.Sha1 = b.Bytes(20);
        foreach (var f in files) f.Flags = b.U8();
        foreach (var f in files)
        {
            // Each file carries its own tag count followed by that many strings.
            uint n = b.U32();
            for (int j = 0; j < n; j++) f.InstallTags.Add(b.FString());
        }
        foreach (var f in files)
        {
            uint parts = b.U32();
            // pos is a running total. Parts of sizes 100 and 50 get FileOffset 0 and 100, and the
            // file's Size becomes 150.
            long pos = 0;
            for (int j = 0; j < parts; j++)
            {
                int ps = b.Pos;
                uint psize = b.U32();
                var p = new EpicChunkPart { Guid = b.Guid(), Offset = b.U32(), Size = b.U32(), FileOffset = pos };
                pos += p.Size;
                f.Parts.Add(p);
                // Each part record has its own size prefix, which counts the prefix too; the
                // fields read here span 28 bytes. A different value is rejected.
                if (b.Pos - ps != psize)
                    throw new EpicManifestException(EpicDownloadReason.ManifestUnreadable, "chunk part of an unmeasured size");
            }
            f.Size = pos;
        }
        if (version >= 1)
        {
            foreach (var f in files)
                if (b.U32() != 0) b.Bytes(16); // MD5, if present
            foreach (var f in files) b.FString();
        }
        // Each file's 32-byte hash is skipped.
        if (version >= 2) foreach (var f in files) b.Bytes(32);   // SHA-256
        m.Files = files.ToList();
        Section(b, start, size, "file list");
    }

    private static void ReadCustomFields(EpicManifest m, Reader b)
    {
        // If the file list consumed the whole body, there are no custom fields and the map stays
        // empty.
        if (b.Pos >= b.Length) return; // optional section
        int start = b.Pos;
        uint size = b.U32();
        b.U8(); // custom field version
        uint count = b.U32();
        var keys = new List<string>();
        // All keys come before all values, so keys[i] pairs with the i-th value. A repeated key
        // keeps its last value.
        for (int i = 0; i < count; i++) keys.Add(b.FString());
        for (int i = 0; i < count; i++) m.CustomFields[keys[i]] = b.FString();
        Section(b, start, size, "custom fields");
    }

    internal sealed class Reader
    {
        private readonly byte[] _buf;
        /// <summary>
        /// Pos is the shared cursor. Section compares it against each section's start, so every
        /// read must advance it by exactly the bytes consumed.
        /// </summary>
        public int Pos;
        public Reader(byte[] buf) { _buf = buf; }
        public int Length => _buf.Length;

        /// <summary>
        /// Each reader reads little-endian at Pos and advances by its width. Reading past the end
        /// throws instead of returning partial data.
        /// </summary>
        public byte U8() => _buf[Pos++];
        public uint U32() { uint v = BinaryPrimitives.ReadUInt32LittleEndian(_buf.AsSpan(Pos)); Pos += 4; return v; }
        public ulong U64() { ulong v = BinaryPrimitives.ReadUInt64LittleEndian(_buf.AsSpan(Pos)); Pos += 8; return v; }
        public long I64() { long v = BinaryPrimitives.ReadInt64LittleEndian(_buf.AsSpan(Pos)); Pos += 8; return v; }
        public byte[] Bytes(int n) { var v = _buf.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
        public EpicGuid Guid() => new(U32(), U32(), U32(), U32());

        // Signed length (bytes positive, UTF-16 chars NEGATIVE), terminator counted
        public string FString()
        {
            // A positive len means len-1 ASCII bytes plus a terminator: 6 reads 5 bytes and
            // advances 6. A negative len counts UTF-16 units: -6 reads 5 characters (10 bytes) and
            // advances 12. Zero gives "" and consumes only the prefix.
            int len = BinaryPrimitives.ReadInt32LittleEndian(_buf.AsSpan(Pos));
            Pos += 4;
            if (len == 0) return "";
            if (len > 0)
            {
                var s = Encoding.ASCII.GetString(_buf, Pos, len - 1);
                Pos += len;
                return s;
            }
            int n = -len;
            var w = Encoding.Unicode.GetString(_buf, Pos, (n - 1) * 2);
            Pos += n * 2;
            return w;
        }
    }
}
