using System;

namespace SybeTix.Util;

/// <summary>
/// Stable identity for a game shortcut created by hand, as opposed to one a
/// launcher scanner indexed. The key is a hash of the lower-cased, trimmed exe
/// path; the optional per-game args suffix distinguishes two entries pointing at
/// the same exe.
/// </summary>
public static class ManualGameIdentity
{
  public const string Prefix = "zd_manual::";

  /// <summary>
  /// A NUL cannot appear in a Windows path, so the path and args boundary cannot be mimicked by
  /// another path.
  /// </summary>
  private const char ArgsSeparator = '\0';

  public static string Build(string exePath, string? args = null)
  {
    // Case and surrounding spaces of the path do not change the id; the args are trimmed but keep
    // their case.
    var canonical = (exePath ?? string.Empty).Trim().ToLowerInvariant();
    // Blank or null args hash the path alone, so such an entry gets the same id as one with no
    // args.
    if (!string.IsNullOrWhiteSpace(args))
      canonical += ArgsSeparator + args!.Trim();
    return Prefix + StringUtils.Sha256Hash(canonical);
  }

  /// <summary>
  /// Ordinal, case-sensitive prefix test; ids built here always carry the exact prefix.
  /// </summary>
  public static bool IsManual(string? gameId) =>
    gameId != null && gameId.StartsWith(Prefix, StringComparison.Ordinal);
}

/// <summary>
/// Pure redaction for the account-flow WebView2 instrumentation. Query strings are
/// dropped; scheme, host and path are preserved for flow tracing. Our own API host
/// goes through the known-shape <see cref="ZD.PlatformControl.Logging.LogRedaction.Url"/>.
/// Non-web schemes are reduced to the scheme alone.
/// </summary>
public static class OAuthLogRedaction
{
  /// <summary>Our own API's host, whose path shape the account client knows and logs selectively.</summary>
  private const string OwnApiHost = "api.service.example";

  /// <summary>Navigation URL for the account-flow WebView2 breadcrumbs.</summary>
  public static string NavigationUrl(string? raw)
  {
    // Relative or empty input is never logged, even partly.
    if (string.IsNullOrEmpty(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out var uri))
      return "<unparseable url, not logged>";
    // Anything that is not a web scheme is reduced to its scheme.
    if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
        && !uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
      return $"{uri.Scheme}:";
    // Our own API's paths carry tokens, so that host alone goes through the known-shape redaction.
    if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
        && uri.Host.Equals(OwnApiHost, StringComparison.OrdinalIgnoreCase))
    {
      return BRITEZA.PlatformControl.Logging.LogRedaction.Url(raw);
    }
    // Host and path only: query, fragment, port and user info are all dropped.
    var path = string.IsNullOrEmpty(uri.AbsolutePath) ? "/" : uri.AbsolutePath;
    if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
      return "https://" + uri.Host + path;
    return "http://" + uri.Host + path;
  }
}
