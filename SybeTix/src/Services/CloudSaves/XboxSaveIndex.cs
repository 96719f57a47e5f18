using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SybeTix.Services.CloudSaves;

/// <summary>
/// One game's Xbox save index (containers.index), read as the version 14 layout.
/// </summary>
public sealed record XboxSaveIndex(int Version, int HeaderFlag, DateTime LastSaveUtc, IReadOnlyList<XboxSaveEntry> Entries)
{
    public const string FileName = "containers.index";

    /// <summary>The only index layout this build reads.</summary>
    public const int SupportedVersion = 14;

    /// <summary>Header flag values: 2 while save data is queued for upload, 3 once it is on
    /// the account.</summary>
    public const int FlagPending = 2;
    public const int FlagSynced = 3;

    // Sanity ceilings, so a short or future layout fails cleanly instead of reading past it.
    private const int MaxStringUnits = 4096;
    private const int MaxEntries = 4096;

    /// <summary>Returns null with the reason when the bytes are not a layout this build knows.</summary>
    public static XboxSaveIndex TryParse(byte[] bytes, out string? error)
    {
        error = null;
        try
        {
            // Sixteen bytes is a floor for the header only; shorter reads past it are caught by
            // Need.
            if (bytes is null || bytes.Length < 16)
            {
                error = "too short";
                return null;
            }
            int p = 0;
            // All integers are read in the machine's byte order through BitConverter.
            int version = ReadInt32(bytes, ref p);
            // Known versions only.
            if (version != SupportedVersion)
            {
                error = $"version {version}, only {SupportedVersion} is known";
                return null;
            }
            int entryCount = ReadInt32(bytes, ref p);
            // A negative count would make the List capacity throw, and a huge one would allocate
            // before any entry is checked.
            if (entryCount < 0 || entryCount > MaxEntries)
            {
                error = $"entry count {entryCount}";
                return null;
            }
            // The header fields read here and left unnamed are skipped only to keep the position
            // in step with the layout.
            ReadInt32(bytes, ref p);
            ReadString(bytes, ref p);
            DateTime lastSave = ReadFileTime(bytes, ref p);
            int headerFlag = ReadInt32(bytes, ref p);
            ReadString(bytes, ref p);
            ReadInt64(bytes, ref p);

            var entries = new List<XboxSaveEntry>(entryCount);
            for (int i = 0; i < entryCount; i++)
            {
                string name = ReadString(bytes, ref p);
                ReadString(bytes, ref p);
                string etag = ReadString(bytes, ref p);
                // Each Need call before a manual skip keeps the position from moving past the end
                // without an exception.
                Need(bytes, p, 1); p++;
                int state = ReadInt32(bytes, ref p);
                // Sixteen bytes are skipped between the state and the file time in every entry.
                Need(bytes, p, 16); p += 16;
                DateTime fileTime = ReadFileTime(bytes, ref p);
                ReadInt64(bytes, ref p);
                ReadInt64(bytes, ref p);
                // The server write time is taken from the etag, not from the index's own
                // timestamps.
                entries.Add(new XboxSaveEntry(name, state, fileTime, etag, ETagTime(etag)));
            }
            return new XboxSaveIndex(version, headerFlag, lastSave, entries);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or FormatException)
        {
            // Any read past the end or an out-of-range string length lands here, so callers never
            // see a partial index.
            error = "truncated or malformed";
            return null;
        }
    }

    // An etag holds the entry's server write time as hex ticks. Outside 2000..2100 it is not
    // taken for a time.
    public static DateTime? ETagTime(string etag)
    {
        // Quotes around the etag are dropped first; "0x" plus at most sixteen hex digits fits a
        // long.
        string digits = (etag ?? string.Empty).Trim('"');
        if (!digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || digits.Length < 3 || digits.Length > 18)
            return null;
        if (!long.TryParse(digits.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long ticks))
            return null;
        // The bounds reject small counters and other non-time etags that would still parse as hex.
        if (ticks < new DateTime(2000, 1, 1).Ticks || ticks > new DateTime(2100, 1, 1).Ticks)
            return null;
        return new DateTime(ticks, DateTimeKind.Utc);
    }

    private static void Need(byte[] b, int p, int n)
    {
        // Checking before BitConverter turns every short read into the one exception type the
        // parser catches.
        if (p < 0 || p + n > b.Length) throw new IndexOutOfRangeException();
    }

    private static int ReadInt32(byte[] b, ref int p)
    {
        Need(b, p, 4);
        int v = BitConverter.ToInt32(b, p);
        p += 4;
        return v;
    }

    private static long ReadInt64(byte[] b, ref int p)
    {
        Need(b, p, 8);
        long v = BitConverter.ToInt64(b, p);
        p += 8;
        return v;
    }

    // A FILETIME; zero or negative reads as DateTime.MinValue.
    private static DateTime ReadFileTime(byte[] b, ref int p)
    {
        long raw = ReadInt64(b, ref p);
        // A zero FILETIME marks an unset time; MinValue is returned instead of the 1601 epoch.
        return raw > 0 ? DateTime.FromFileTimeUtc(raw) : DateTime.MinValue;
    }

    private static string ReadString(byte[] b, ref int p)
    {
        int n = ReadInt32(b, ref p);
        // The length counts UTF-16 code units, two bytes each, so the byte check uses n * 2.
        if (n < 0 || n > MaxStringUnits) throw new FormatException();
        Need(b, p, n * 2);
        string s = Encoding.Unicode.GetString(b, p, n * 2);
        p += n * 2;
        return s;
    }
}
