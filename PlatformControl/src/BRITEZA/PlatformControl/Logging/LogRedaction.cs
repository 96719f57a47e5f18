using System.Text;

namespace BRITEZA.PlatformControl.Logging;

/// <summary>
/// Known-shape redaction of our own API's URLs for the log: scheme, host and the path's word
/// segments stay; id- or token-like path segments and every query value are replaced. Fragments
/// and user info are never written.
/// </summary>
public static class LogRedaction
{
    private const string Hidden = "<redacted>";

    public static string Url(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            return "<unparseable url, not logged>";

        var sb = new StringBuilder();
        sb.Append(uri.Scheme).Append("://").Append(uri.Host);
        foreach (var segment in uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            sb.Append('/').Append(IsWord(segment) ? segment : Hidden);
        if (uri.AbsolutePath.Length <= 1) sb.Append('/');

        // Query keys tell the flow step apart; their values (codes, states, tokens) are not logged.
        var query = uri.Query.TrimStart('?');
        if (query.Length > 0)
        {
            var keys = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=')[0] + "=" + Hidden);
            sb.Append('?').Append(string.Join("&", keys));
        }
        return sb.ToString();
    }

    /// <summary>Route words (letters, '-', '_', '.') up to 32 characters; anything with digits or longer is treated as an id.</summary>
    private static bool IsWord(string segment)
        => segment.Length <= 32 && segment.All(c => char.IsAsciiLetter(c) || c == '-' || c == '_' || c == '.');
}
