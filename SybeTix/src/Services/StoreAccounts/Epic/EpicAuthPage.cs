using System;
using System.Text.Json;

namespace SybeTix.Services.StoreAccounts.Epic;

/// <summary>What the sign-in's final page held.</summary>
public enum EpicPageOutcome
{
    Code,
    NoCode,
    Unreadable
}

/// <summary>The final page's reading. ToString names the outcome only, never the code.</summary>
public sealed record EpicFinalPage(EpicPageOutcome Outcome, string? Code)
{
    public override string ToString() => Outcome.ToString();
}

/// <summary>
/// The Epic sign-in page in the overlay: where it starts, which page ends it, and the
/// authorization code that final page shows as JSON.
/// </summary>
public static class EpicAuthPage
{
    private const string Host = "www.epicgames.com";
    private const string RedirectPath = "/id/api/redirect";

    public static readonly string LoginUrl = $"https://{Host}/id/login?redirectUrl="
        + Uri.EscapeDataString($"https://{Host}{RedirectPath}?clientId={EpicAuthClient.ClientId}&responseType=code");

    /// <summary>The page that carries the code once the sign-in is done.</summary>
    public static bool IsRedirectPage(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps
           && string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)
           && string.Equals(uri.AbsolutePath.TrimEnd('/'), RedirectPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>A cookie domain of Epic's sign-in, with or without its leading dot.</summary>
    public static bool IsEpicCookieDomain(string domain)
    {
        var d = (domain ?? "").TrimStart('.');
        return d.Equals("epicgames.com", StringComparison.OrdinalIgnoreCase)
               || d.EndsWith(".epicgames.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the final page's text: a JSON object whose <c>authorizationCode</c> is the code. The
    /// browser may show the JSON inside other text, so the outermost braces are taken.
    /// </summary>
    public static EpicFinalPage ParseFinalPage(string pageText)
    {
        var start = pageText.IndexOf('{');
        var end = pageText.LastIndexOf('}');
        if (start < 0 || end < start)
            return new(EpicPageOutcome.Unreadable, null);
        try
        {
            using var doc = JsonDocument.Parse(pageText.AsMemory(start, end - start + 1));
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("authorizationCode", out var code)
                && code.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(code.GetString()))
                return new(EpicPageOutcome.Code, code.GetString());
            return new(EpicPageOutcome.NoCode, null);
        }
        catch (JsonException)
        {
            return new(EpicPageOutcome.Unreadable, null);
        }
    }
}
