using System;
using System.IO;
using System.IO.Compression;

namespace SybeTix.Services.Downloads.Epic;

/// <summary>
/// One downloadable chunk file: a header, then the body compressed with zlib or left raw.
/// </summary>
public static class EpicChunk
{
    /// <summary>The header's leading magic.</summary>
    public const uint Magic = 0xB1FE3AA2;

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
