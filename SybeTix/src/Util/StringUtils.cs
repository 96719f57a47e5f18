using System.Security.Cryptography;
using System.Text;

namespace SybeTix.Util;

/// <summary>Small string helpers of the scanners and identities.</summary>
public static class StringUtils
{
    /// <summary>Lower-case hex SHA-256 of the UTF-8 text; a null text hashes as empty.</summary>
    public static string Sha256Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();

    /// <summary>Drops the ©, ® and ™ marks store titles carry, and the spaces left around them.</summary>
    public static string RemoveCopyrightCharacters(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
            if (c != '\u00A9' && c != '\u00AE' && c != '\u2122') sb.Append(c);
        return sb.ToString().Trim();
    }

    /// <summary>Windows separators for a path a manifest wrote with forward slashes.</summary>
    public static string FixSeparators(string path) => path?.Replace('/', '\\');
}
