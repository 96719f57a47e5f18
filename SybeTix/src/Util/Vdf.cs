using System;
using System.Collections.Generic;
using System.Globalization;

namespace SybeTix.Util;

// ---------------------------------------------------------------------------
//  VDF — Valve Data Format, a.k.a. KeyValues
// ---------------------------------------------------------------------------
//  A small, forgiving reader for the brace-delimited text format Steam uses for
//  files such as shortcuts.vdf and sharedconfig.vdf. Reading only.
//
//  The parser is deliberately tolerant rather than strict: a malformed file
//  degrades to a partial or empty tree instead of throwing.
// ---------------------------------------------------------------------------

public sealed class VdfNode
{
    /// <summary>
    /// Created only on the first Set, so a leaf allocates no dictionary. A leaf's Children hands
    /// back a fresh empty dictionary on every call.
    /// </summary>
    private Dictionary<string, VdfNode>? _children;

    public VdfNode() { }
    public VdfNode(string value) => Value = value;

    /// <summary>The node's raw text value, or null for a container node "{...}".</summary>
    public string? Value { get; }

    /// <summary>All child nodes (empty for a leaf). Case-insensitive keys.</summary>
    public IReadOnlyDictionary<string, VdfNode> Children => _children ?? new Dictionary<string, VdfNode>();

    /// <summary>
    /// A repeated key overwrites the earlier one, so the last occurrence in the file wins. Keys
    /// match case-insensitively, so "AppName" and "appname" collide.
    /// </summary>
    internal void Set(string key, VdfNode node) => (_children ??= new Dictionary<string, VdfNode>(StringComparer.OrdinalIgnoreCase))[key] = node;

    /// <summary>Child node by key, or null. Case-insensitive.</summary>
    public VdfNode? Node(string key) =>
        _children != null && _children.TryGetValue(key, out var n) ? n : null;

    /// <summary>Child's value as a string, or null when absent or a container.</summary>
    public string? String(string key) => Node(key)?.Value;

    /// <summary>Child's value parsed as a 64-bit integer (invariant culture), or null.</summary>
    public long? Long(string key) =>
        long.TryParse(String(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Convenience <c>Long</c> → int (out-of-range returns null).</summary>
    public int? Int(string key) => Long(key) is { } v && v is >= int.MinValue and <= int.MaxValue ? (int?)v : null;
}

public static class Vdf
{
    /// <summary>
    /// Parse VDF text into a tree whose root's children are the file's own top-level
    /// keys (the unnamed top-level container). Never throws on bad input — returns an
    /// empty tree.
    /// </summary>
    public static VdfNode Parse(string text)
    {
        var root = new VdfNode();
        if (string.IsNullOrEmpty(text)) return root;
        int i = 0;
        ReadInto(root, text, ref i, depth: 0);
        return root;
    }

    // Reads key/value pairs into `parent` until EOF or (when depth > 0) a closing brace.
    private static void ReadInto(VdfNode parent, string s, ref int i, int depth)
    {
        // Past 64 levels the nested content is not consumed. The caller then reads the rest of
        // that block as sibling keys at the shallower level.
        if (depth > 64) return; // pathological recursion guard
        while (true)
        {
            SkipTrivia(s, ref i);
            if (i >= s.Length) return;

            // At depth 0 a stray closing brace also ends the whole parse, because the same return
            // unwinds to Parse.
            if (s[i] == '}')
            {
                i++;
                return;
            }

            string? key = ReadToken(s, ref i);
            // A null key means EOF or a brace where a key should be. Parsing stops and keeps the
            // pairs read so far.
            if (key == null) return;

            SkipTrivia(s, ref i);
            if (i >= s.Length) return;

            // A key followed directly by an opening brace becomes a container. Anything else is
            // taken as a value token.
            if (s[i] == '{')
            {
                i++;
                var child = new VdfNode();
                ReadInto(child, s, ref i, depth + 1);
                parent.Set(key, child);
            }
            else
            {
                string? val = ReadToken(s, ref i);
                // A key with no value at EOF is dropped rather than stored with an empty value.
                if (val == null) return;
                parent.Set(key, new VdfNode(val));
            }
        }
    }

    // Skips whitespace and //-to-end-of-line comments.
    private static void SkipTrivia(string s, ref int i)
    {
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            break;
        }
    }

    // Reads one token: a "quoted string" (with \" \n \t \r \\ escapes) or a bare
    // word. Returns null at EOF or on a stray '}'.
    private static string? ReadToken(string s, ref int i)
    {
        SkipTrivia(s, ref i);
        if (i >= s.Length) return null;

        if (s[i] == '"')
        {
            i++; // opening quote
            var sb = new System.Text.StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c == '\\' && i < s.Length)
                {
                    char esc = s[i++];
                    // Any other escaped character is kept literally, without its backslash. For
                    // example \\ yields \ and \x yields x.
                    sb.Append(esc switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => esc });
                    continue;
                }
                sb.Append(c);
            }
            // An unterminated string swallows everything through the end of the file, including
            // braces.
            return sb.ToString(); // unterminated string at EOF — return what we have
        }

        int start = i;
        while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '{' && s[i] != '}') i++;
        return i > start ? s[start..i] : null;
    }
}
