using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts.Steam;

/// <summary>
/// The two <c>libraryfolders.vdf</c> files Steam keeps — a byte-level edit.
/// </summary>
public static class SteamLibraryFolders
{
    public const string FileName = "libraryfolders.vdf";

    /// <summary>
    /// Both paths come from the install that was inspected, not a hard-coded
    /// Windows layout.
    /// </summary>
    public static IReadOnlyList<string> FilesUnder(string steamRoot) =>
    [
        Path.Combine(steamRoot, "steamapps", FileName),
        Path.Combine(steamRoot, "config", FileName),
    ];

    public readonly record struct Entry(string Key, string Path);

    /// <summary>
    /// <c>0</c>, <c>1</c>, ... plus the legacy fields. Unnumbered keys, such as
    /// <c>apps</c> and <c>BaseFolderFlags</c>, are not libraries.
    /// </summary>
    public static List<Entry> Entries(string text)
    {
        var result = new List<Entry>();
        // The first top-level node is the root. With none there are no entries.
        var root = Vdf.Parse(text).Children.Values.FirstOrDefault();
        if (root is null)
        {
            return result;
        }

        foreach (var (key, node) in root.Children)
        {
            if (int.TryParse(key, out _))
            {
                // An entry that is a bare string is its own path. Otherwise its path child is
                // read.
                result.Add(new Entry(key, node.Value ?? node.String("path")));
            }
        }

        return result;
    }

    /// <summary>
    /// Whether any entry points at <paramref name="libraryRoot" />.
    /// </summary>
    public static bool HasEntry(IEnumerable<Entry> entries, string libraryRoot) =>
        entries.Any(e => SamePath(e.Path, libraryRoot));

    /// <summary>
    /// Forward slashes are read as backslashes; case and trailing backslashes
    /// are ignored.
    /// </summary>
    public static bool SamePath(string? a, string? b)
    {
        // "D:/Games/" and "d:\games" both normalise to the same text and compare equal.
        static string Norm(string p) => p.Replace('/', '\\').TrimEnd('\\');
        return a is not null && b is not null &&
               string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The key of a new <c>libraryfolders.vdf</c> entry: one past the highest
    /// numbered key, or <c>0</c> when there is none.
    /// </summary>
    public static int NextIndex(IEnumerable<Entry> entries) =>
        entries.Select(e => int.Parse(e.Key)).DefaultIfEmpty(-1).Max() + 1;

    public sealed record Splice(byte[] Updated, int At, int BlockLength, int Index, string Block);

    /// <summary>
    /// Formats as an existing entry does, and the whole document is the original
    /// with one block inserted.
    /// </summary>
    public static Splice? BuildSplice(byte[] original, string libraryRoot, out string failure)
    {
        failure = null;
        var text = Encoding.UTF8.GetString(original);
        var entries = Entries(text);

        // One CRLF anywhere makes the new block use CRLF.
        var nl = text.Contains("\r\n") ? "\r\n" : "\n";

        // The layout of the new block is copied from the first existing entry.
        var indents = Regex.Matches(text, "(?m)^([ \\t]*)\"(\\d+)\"[ \\t]*\\r?$");
        // The first path line supplies the field indent and the whitespace between key and value.
        var paths = Regex.Match(text, "(?m)^([ \\t]*)\"path\"([ \\t]+)\"");
        if (indents.Count == 0 || !paths.Success)
        {
            failure = "no existing entry to copy the layout from";
            return null;
        }

        var entryIndent = indents[0].Groups[1].Value;
        var fieldIndent = paths.Groups[1].Value;
        var gap = paths.Groups[2].Value;

        var index = NextIndex(entries);
        var block = new StringBuilder();
        // Braces are doubled because of interpolation. With a tab indent and index 2 this yields
        // the lines \t"2" and \t{.
        block.Append($"{entryIndent}\"{index}\"{nl}{entryIndent}{{{nl}");
        block.Append($"{fieldIndent}\"path\"{gap}\"{SteamManifest.VdfPath(libraryRoot)}\"{nl}");
        block.Append($"{entryIndent}}}{nl}");
        var blockText = block.ToString();
        var blockBytes = Encoding.UTF8.GetBytes(blockText);

        // The root object's closing brace is the last `}` in the file.
        var close = Array.LastIndexOf(original, (byte)'}');
        if (close < 0)
        {
            failure = "no root closing brace";
            return null;
        }

        var insertAt = close;
        // Back up to the start of the brace's line, so the block lands before that line and the
        // brace keeps its own indent.
        while (insertAt > 0 && original[insertAt - 1] != '\n')
        {
            insertAt--;
        }

        // Only spaces or tabs may precede the brace. Otherwise the block would be inserted ahead
        // of other content on that line.
        for (var i = insertAt; i < close; i++)
        {
            if (original[i] is not ((byte)' ' or (byte)'\t'))
            {
                failure = "root closing brace is not on its own line";
                return null;
            }
        }

        // Prefix, block, remainder. The original bytes are never re-encoded, so a BOM or unusual
        // bytes outside the block survive.
        var updated = new byte[original.Length + blockBytes.Length];
        Buffer.BlockCopy(original, 0, updated, 0, insertAt);
        Buffer.BlockCopy(blockBytes, 0, updated, insertAt, blockBytes.Length);
        Buffer.BlockCopy(original, insertAt, updated, insertAt + blockBytes.Length, original.Length - insertAt);
        return new Splice(updated, insertAt, blockBytes.Length, index, blockText);
    }

    /// <summary>
    /// Byte-exact minus exactly the inserted bytes, a fresh parse sees one more
    /// entry ending at <paramref name="libraryRoot" />, and every original entry
    /// survived unchanged. A rewrite or truncation fails some criterion.
    /// </summary>
    public static (bool ByteExact, bool ParsesWithOneMore, bool EveryOriginalSurvived) Check(
        byte[] original, byte[] onDisk, Splice splice, string libraryRoot)
    {
        var libraryEntries = Entries(Encoding.UTF8.GetString(original));
        // Cutting the inserted range out of the disk copy must give back the original. The length
        // check also catches bytes appended after it.
        var withoutInserted = onDisk.Take(splice.At).Concat(onDisk.Skip(splice.At + splice.BlockLength)).ToArray();
        var byteExact = onDisk.Length == splice.Updated.Length && withoutInserted.SequenceEqual(original);

        var after = Entries(Encoding.UTF8.GetString(onDisk));
        var parsesWithOneMore = Vdf.Parse(Encoding.UTF8.GetString(onDisk)).Children.Count == 1 &&
                                after.Count == libraryEntries.Count + 1;
        // Originals must keep key and path exactly, and the new entry must sit at the spliced
        // index.
        var everyOriginalSurvived = libraryEntries.All(o => after.Any(n => n.Key == o.Key && n.Path == o.Path)) &&
                                         after.Any(n => n.Key == splice.Index.ToString() && SamePath(n.Path, libraryRoot));

        return (byteExact, parsesWithOneMore, everyOriginalSurvived);
    }
}
