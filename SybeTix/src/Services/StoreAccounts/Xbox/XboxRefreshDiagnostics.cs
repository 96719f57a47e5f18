/*
 * Builds a one-line log message about a rejected Xbox token refresh without echoing sensitive
 * values. DescribeRejectedRefresh parses the JSON error body and runs each field through Field and
 * the description through RedactDescription; both collapse line breaks, replace runs containing an
 * at sign and cap the length. It then adds the server and device times and the skew between them.
 * Fingerprint gives a short hash, so tokens can be told apart in logs without printing them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SybeTix.Services.StoreAccounts.Xbox;

/// <summary>
/// Shared, sensitive-free decoders for Xbox refresh responses.
/// </summary>
internal static class XboxRefreshDiagnostics
{
    public const string Redacted = "<redacted>";
    public const int MaxDescriptionLength = 300;
    public const int MaxFieldLength = 64;

    public static string Fingerprint(string token)
    {
        // Only the first 4 of the 32 SHA-256 bytes are kept, giving 8 lowercase hex characters; a
        // null token hashes like an empty one.
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(token ?? string.Empty), hash);
        return Convert.ToHexString(hash[..4]).ToLowerInvariant();
    }

    public static string RedactDescription(string description)
    {
        if (string.IsNullOrEmpty(description))
        {
            return string.Empty;
        }

        // Quoted spans are removed first, so a quoted value containing spaces goes whole: Account
        // 'a b' missing becomes Account <redacted> missing. The apostrophe in user's neither
        // starts nor ends a match, because it touches word characters.
        var redacted = QuotedValue.Replace(description, Redacted);
        redacted = AtToken.Replace(redacted, Redacted);
        redacted = LineBreaks.Replace(redacted, " ");

        if (redacted.Length > MaxDescriptionLength)
        {
            var keep = MaxDescriptionLength;
            // If the last kept character is a high surrogate, it is dropped too, leaving 299, so a
            // surrogate pair is never split.
            if (char.IsHighSurrogate(redacted[keep - 1]))
            {
                keep--;
            }

            redacted = redacted[..keep];
        }

        return redacted;
    }

    public static string DescribeRejectedRefresh(
        int httpStatus,
        ReadOnlySpan<byte> body,
        DateTimeOffset? serverDate,
        DateTimeOffset deviceUtc)
    {
        var error = "none";
        var errorCodes = "none";
        var correlation = "none";
        var trace = "none";
        var description = "none";
        string serverDateText;

        try
        {
            // Only JsonException is caught; a valid body whose root is not an object leaves every
            // field as none.
            using var doc = JsonDocument.Parse(body.ToArray());
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                var root = doc.RootElement;
                error = Field(root, "error") ?? "none";
                correlation = Field(root, "correlation_id") ?? "none";
                trace = Field(root, "trace_id") ?? "none";

                var rawDescription = Field(root, "error_description");
                if (rawDescription is not null)
                {
                    description = "\"" + RedactDescription(rawDescription) + "\"";
                }

                if (root.TryGetProperty("error_codes", out var codes))
                {
                    // An array such as [70000,"x"] prints as [70000,?], and anything other than an
                    // array prints as ?.
                    errorCodes = codes.ValueKind == JsonValueKind.Array
                        ? "[" + string.Join(",", codes.EnumerateArray().Select(e =>
                            e.ValueKind == JsonValueKind.Number ? e.GetRawText() : "?")) + "]"
                        : "?";
                }
            }
        }
        catch (JsonException)
        {
            error = "unparseable body";
        }

        serverDateText = serverDate is { } serverDateValue
            ? serverDateValue.UtcDateTime.ToString(
                "u",
                CultureInfo.InvariantCulture)
            : "none";

        var deviceUtcText = deviceUtc.UtcDateTime.ToString(
            "u",
            CultureInfo.InvariantCulture);
        // Device minus server, rounded to whole seconds with Math.Round's default to-even rule:
        // 2.6 gives +3s, -4.4 gives -4s, 2.5 gives +2s, and zero gives 0s.
        var skew = serverDate is { } givenServerDate
            ? ((int)Math.Round((deviceUtc - givenServerDate).TotalSeconds))
                .ToString("+0;-0;0", CultureInfo.InvariantCulture) + "s"
            : "unknown";

        return $"refresh rejected - HTTP {httpStatus} error={error} error_codes={errorCodes} correlation_id={correlation} " +
               $"trace_id={trace} description={description} server_date={serverDateText} device_utc={deviceUtcText} device_minus_server={skew}";
    }

    static string? Field(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element))
        {
            return null;
        }

        // JSON null becomes the text null; numbers, booleans, arrays and objects keep their raw
        // JSON text.
        var raw = element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonValueKind.Null => "null",
            _ => element.GetRawText(),
        };

        var value = LineBreaks.Replace(raw, " ");
        value = AtToken.Replace(value, Redacted);

        // Capped at 64 characters, with the same surrogate rule as RedactDescription.
        if (value.Length > MaxFieldLength)
        {
            var keep = MaxFieldLength;
            if (char.IsHighSurrogate(value[keep - 1]))
            {
                keep--;
            }

            value = value[..keep];
        }

        return value;
    }

    static readonly System.Text.RegularExpressions.Regex QuotedValue = new(
        @"(?<!\w)'[\s\S]*?'(?!\w)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the whole whitespace-free run around an at sign, so name@host, is replaced together
    /// with its trailing comma.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex AtToken = new(
        @"\S*@\S*",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex LineBreaks = new(
        @"\r\n|\r|\n|\u2028|\u2029",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
