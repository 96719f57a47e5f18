/*
 * Scrubs Store log text in three passes. Brace groups holding a recurrenceId, localTicketReference
 * or itemId key are replaced outright. Remaining recurrenceId values are masked with the key kept.
 * Then mdr: identifiers are masked. Entitlement builds a short summary line.
 */
using System.Text.RegularExpressions;

namespace SybeTix.Util;

// Pure scrubbing for Store diagnostics, so an entitlement record or a
// recurrenceId is not written verbatim.
public static class StoreLogRedaction
{
    /// <summary>
    /// Matches only brace groups with no inner braces, so in nested JSON only the innermost object
    /// holding the key is removed.
    /// </summary>
    private static readonly Regex Record = new Regex(
        @"\{[^{}]*""(?:recurrenceId|localTicketReference|itemId)""[^{}]*\}",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Group 1 keeps the key and separator: recurrenceId=abc123 becomes
    /// recurrenceId=&lt;redacted&gt;; the value ends at a quote, comma, brace or whitespace.
    /// </summary>
    private static readonly Regex Recurrence = new Regex(
        @"(""?recurrenceId""?\s*[:=]\s*""?)[^"",}\s]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex PlanId = new Regex(
        @"\bmdr:[0-9A-Za-z:_-]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static string Scrub(string text)
    {
        // Null and empty input both return an empty string.
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var scrubbed = Record.Replace(text, "<entitlement record, not logged>");
        scrubbed = Recurrence.Replace(scrubbed, "$1<redacted>");
        scrubbed = PlanId.Replace(scrubbed, "<redacted>");
        return scrubbed;
    }

    public static string Entitlement(string productId, bool entitled, string kind) =>
        $"productId={productId} entitled={(entitled ? "true" : "false")} kind={kind}";
}
