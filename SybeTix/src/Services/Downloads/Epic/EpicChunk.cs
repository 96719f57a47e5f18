using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// One downloadable chunk file: a header, then the body compressed with zlib or left raw.
/// </summary>
public static class EpicChunk
{
    /// <summary>The header's leading magic.</summary>
    public const uint Magic = 0xB1FE3AA2;

    /// <summary>
    /// Decodes the first <paramref name="length"/> bytes of a chunk file for <paramref name="chunk"/>
    /// into <paramref name="window"/> and returns the number of bytes written. The header must carry
    /// the magic and the chunk's GUID; an encrypted body is refused, and the decoded data must have
    /// the SHA1 the manifest lists for the chunk.
    /// </summary>
    public static int Decode(byte[] raw, int length, EpicChunkInfo chunk, byte[] window)
    {
        // magic, version, header size, stored size (4 bytes each), GUID (16), rolling hash (8), stored-as (1)
        if (length < 41 || length > raw.Length)
            throw new EpicChunkException($"chunk of {length} bytes");
        if (BinaryPrimitives.ReadUInt32LittleEndian(raw) != Magic)
            throw new EpicChunkException("header magic differs");
        uint headerSize = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(8));
        uint stored = BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(12));
        var guid = new EpicGuid(BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(16)), BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(20)),
                                BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(24)), BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(28)));
        byte storedAs = raw[40];
        if (guid != chunk.Guid)
            throw new EpicChunkException($"chunk {guid.Hex} where {chunk.Guid.Hex} was asked for");
        if (headerSize < 41 || (long)headerSize + stored > length)
            throw new EpicChunkException($"header of {headerSize} and body of {stored} bytes in {length}");
        if ((storedAs & 0x02) != 0)
            throw new EpicChunkException("encrypted chunk");
        int n;
        if ((storedAs & 0x01) != 0)
            n = Inflate(raw, (int)headerSize, (int)stored, window);
        else
        {
            if (stored > window.Length)
                throw new EpicChunkException("window larger than the manifest says");
            Buffer.BlockCopy(raw, (int)headerSize, window, 0, (int)stored);
            n = (int)stored;
        }
        if (chunk.Sha1.Length == 20 && chunk.Sha1.Any(b => b != 0) && !SHA1.HashData(window.AsSpan(0, n)).AsSpan().SequenceEqual(chunk.Sha1))
            throw new EpicChunkException("SHA1 differs from the manifest");
        return n;
    }

    /// <summary>
    /// Inflates one zlib run of <paramref name="raw"/> into <paramref name="window"/> and returns the
    /// number of bytes written; a stream that holds more than the window is refused.
    /// </summary>
    static int Inflate(byte[] raw, int offset, int count, byte[] window)
    {
        // A read-only view over the given slice of raw, so the input cannot be changed through it.
        using var source = new MemoryStream(raw, offset, count, false);
        using var zlib = new ZLibStream(source, CompressionMode.Decompress);
        int filled = 0;
        try
        {
            // Read may return fewer bytes than asked for, so reading repeats until the window is
            // full or the stream ends.
            while (filled < window.Length)
            {
                int read = zlib.Read(window, filled, window.Length - filled);
                if (read == 0)
                    break;
                filled += read;
            }
            // A full window is probed for one more byte. A stream ending exactly at the window's
            // length passes; one more byte is refused.
            if (filled == window.Length && zlib.ReadByte() != -1)
                throw new EpicChunkException("window larger than the manifest says");
        }
        catch (InvalidDataException)
        {
            // Corrupt zlib data becomes a chunk error. Other exceptions pass through unchanged.
            throw new EpicChunkException("payload does not decompress");
        }
        // Can be less than window.Length, so the caller must use this count rather than the window
        // size.
        return filled;
    }
}

/// <summary>Thrown for a chunk that cannot be decoded.</summary>
public sealed class EpicChunkException : Exception
{
    /// <param name="detail">What is wrong with the chunk.</param>
    public EpicChunkException(string detail) : base(detail)
    {
    }
}
