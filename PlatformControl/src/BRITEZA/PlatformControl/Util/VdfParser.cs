/*
 * Parses Steam-style VDF text into a tree of VdfNode objects, where each node holds either a
 * string Value or a case-insensitive map of named children. Parse drives a private Tokenizer that
 * yields brace tokens, quoted strings and bare words, skipping whitespace and // line comments. A
 * key followed by "{" recurses into ParseObject up to the matching "}"; otherwise the next token
 * becomes a leaf value. A repeated key at the same level keeps the last value read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BRITEZA.PlatformControl.Util;

/// <summary>
/// Minimverzió VDF-parser (Steam-féle kulcs-érték + blokk formátum).
/// </summary>
public sealed class VdfNode
{
    public string? Value { get; set; }
    public Dictionary<string, VdfNode> Children { get; } = new Dictionary<string, VdfNode>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing key gives a new empty node that is not added to the tree, so node["a"]["b"].Value
    /// is null instead of throwing, and writes to that node are lost.
    /// </summary>
    public VdfNode this[string key] => Children.TryGetValue(key, out var c) ? c : new VdfNode();

    public bool TryGetChild(string key, out VdfNode node) => Children.TryGetValue(key, out node!);

    public string? GetString(string key) => Children.TryGetValue(key, out var c) ? c.Value : null;

    public IEnumerable<KeyValuePair<string, VdfNode>> EnumerateChildren() => Children;
}

public static class VdfParser
{
    public static VdfNode ParseFile(string path) => Parse(File.ReadAllText(path, Encoding.UTF8));

    public static VdfNode Parse(string text)
    {
        var tokenizer = new Tokenizer(text);
        var root = new VdfNode();
        // At the top level a "{" or "}" where a key belongs throws a FormatException from
        // ReadStringTokenOrNull.
        while (tokenizer.Peek() != null)
        {
            var key = tokenizer.ReadStringTokenOrNull();
            if (key == null) break;
            if (tokenizer.Peek() == "{")
            {
                tokenizer.Read(); // '{'
                root.Children[key] = ParseObject(tokenizer);
            }
            else
            {
                var value = tokenizer.ReadStringToken();
                root.Children[key] = new VdfNode { Value = value };
            }
        }
        return root;
    }

    private static VdfNode ParseObject(Tokenizer tokenizer)
    {
        var node = new VdfNode();
        while (true)
        {
            var token = tokenizer.Peek();
            // If the input ends inside a block, the object stops quietly and returns what it has
            // read instead of throwing.
            if (token == null) break;
            if (token == "}")
            {
                tokenizer.Read();
                break;
            }

            var key = tokenizer.ReadStringToken();
            if (tokenizer.Peek() == "{")
            {
                tokenizer.Read();
                node.Children[key] = ParseObject(tokenizer);
            }
            else
            {
                var value = tokenizer.ReadStringToken();
                node.Children[key] = new VdfNode { Value = value };
            }
        }
        return node;
    }

    private sealed class Tokenizer
    {
        private readonly string _s;
        private int _i;

        public Tokenizer(string s) { _s = s; }

        /// <summary>
        /// Runs a full Read and then restores the position, so each peek scans the whitespace and
        /// the token again.
        /// </summary>
        public string? Peek()
        {
            var save = _i;
            var t = Read();
            _i = save;
            return t;
        }

        public string? Read()
        {
            SkipWhitespaceAndComments();
            if (_i >= _s.Length) return null;
            var c = _s[_i];
            if (c == '{' || c == '}')
            {
                _i++;
                return c.ToString();
            }
            if (c == '"')
                return ReadQuotedString();
            return ReadBareToken();
        }

        public string ReadStringToken()
        {
            var t = Read() ?? throw new FormatException("Unexpected end of VDF.");
            if (t == "{" || t == "}")
                throw new FormatException($"Unexpected token: {t}");
            return t;
        }

        public string? ReadStringTokenOrNull()
        {
            var t = Read();
            if (t == null) return null;
            if (t == "{" || t == "}")
                throw new FormatException($"Unexpected token: {t}");
            return t;
        }

        private void SkipWhitespaceAndComments()
        {
            while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
            // Loops so that several comment lines in a row are skipped. A single "/" not followed
            // by another "/" is left for ReadBareToken.
            while (_i < _s.Length && _s[_i] == '/' && _i + 1 < _s.Length && _s[_i + 1] == '/')
            {
                _i += 2;
                while (_i < _s.Length && _s[_i] != '\n') _i++;
                while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
            }
        }

        private string ReadQuotedString()
        {
            _i++; // opening "
            var sb = new StringBuilder();
            // A string with no closing quote stops at the end of the text and returns the
            // characters read so far, without an error.
            while (_i < _s.Length)
            {
                var c = _s[_i++];
                if (c == '"') break;
                // A backslash keeps the next character as it is, so \" gives a quote and \n gives
                // the letter n, not a newline. A backslash as the last character is appended
                // itself.
                if (c == '\\' && _i < _s.Length)
                {
                    var esc = _s[_i];
                    sb.Append(esc);
                    _i++;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private string ReadBareToken()
        {
            var start = _i;
            // A bare token ends only at whitespace or a brace, so quotes inside it are kept: ab"c{
            // yields ab"c.
            while (_i < _s.Length && !char.IsWhiteSpace(_s[_i]) && _s[_i] != '{' && _s[_i] != '}')
                _i++;
            return _s.Substring(start, _i - start);
        }
    }
}
