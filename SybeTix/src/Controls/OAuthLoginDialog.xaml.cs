using System;
using System.Text.Json;

namespace SybeTix.Controls
{
    /// <summary>
    /// Outcome of a start with one tracked navigation.
    /// </summary>
    public enum OAuthPageStartDecision
    {
        Ignore,
        Track,
        Untrack
    }

    /// <summary>
    /// Outcome of a completion against the tracked navigation id.
    /// </summary>
    public enum OAuthPageReadDecision
    {
        Ignore,
        ReadPage,
        StayOpen
    }

    /// <summary>
    /// Pure navigation decisions for the OAuth login dialog.
    /// </summary>
    public static class OAuthPageRead
    {
        /// <summary>
        /// Script that returns the page's body text, or null when there is no body.
        /// </summary>
        public const string ReadScript = "document.body ? document.body.innerText : null";

        /// <summary>
        /// A redirect page is tracked when it starts. A start of the tracked navigation that is
        /// not a redirect page untracks it; any other start is ignored.
        /// </summary>
        public static OAuthPageStartDecision OnStarting(
            ulong? trackedNavigationId, ulong navigationId, bool isRedirectPage)
        {
            // Redirect is checked first, so a redirect start replaces whatever is tracked.
            if (isRedirectPage) return OAuthPageStartDecision.Track;
            // A null tracked id never equals a navigation id, so with nothing tracked,
            // non-redirect starts are ignored.
            if (trackedNavigationId != navigationId) return OAuthPageStartDecision.Ignore;
            return OAuthPageStartDecision.Untrack;
        }

        /// <summary>
        /// The source as a URL when it parses as absolute and is a redirect page; otherwise null.
        /// </summary>
        public static Uri LoadedRedirectPage(string source, Func<Uri, bool> isRedirect)
        {
            if (isRedirect is null) throw new ArgumentNullException(nameof(isRedirect));
            // A null or relative source returns null without calling isRedirect.
            if (!Uri.TryCreate(source, UriKind.Absolute, out Uri url)) return null;
            return isRedirect(url) ? url : null;
        }

        /// <summary>
        /// URL for diagnostics: scheme, host and path, no query. The query carries codes and parameters.
        /// </summary>
        public static string AddressForLog(string source)
        {
            if (!Uri.TryCreate(source, UriKind.Absolute, out Uri url))
                return "<unparseable url, not logged>";
            return url.GetLeftPart(UriPartial.Path);
        }

        /// <summary>
        /// Reads the page only for the tracked navigation when it succeeded with a usable status;
        /// otherwise the dialog stays open.
        /// </summary>
        public static OAuthPageReadDecision OnCompleted(
            ulong? trackedNavigationId, ulong navigationId, bool isSuccess, int httpStatusCode)
        {
            // The id is checked first, so completions of untracked navigations never keep the
            // dialog open.
            if (trackedNavigationId != navigationId) return OAuthPageReadDecision.Ignore;
            if (!isSuccess || !IsUsableStatus(httpStatusCode)) return OAuthPageReadDecision.StayOpen;
            return OAuthPageReadDecision.ReadPage;
        }

        /// <summary>
        /// True for 200-299, and for 0, where no status was reported.
        /// </summary>
        public static bool IsUsableStatus(int httpStatusCode)
            => httpStatusCode == 0 || (httpStatusCode >= 200 && httpStatusCode <= 299);

        /// <summary>
        /// Decodes a page's ExecuteScriptAsync result into the page text; null when there is nothing usable. The result is a JSON string literal.
        /// </summary>
        public static string DecodeScriptResult(string scriptResultJson)
        {
            // A null page result arrives as the JSON literal "null", whose kind is Null, so it
            // also yields null.
            if (string.IsNullOrWhiteSpace(scriptResultJson)) return null;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(scriptResultJson);
                // An escaped literal such as "a\nb" decodes to a, newline, b. Whitespace-only text
                // gives null.
                if (doc.RootElement.ValueKind != JsonValueKind.String) return null;
                string text = doc.RootElement.GetString();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// A completed read is used only when its navigation is still the latest started one
        /// and the overlay has not completed.
        /// </summary>
        public static bool StillCurrent(
            ulong readNavigationId, ulong? latestStartedNavigationId, bool overlayCompleted)
            => !overlayCompleted && latestStartedNavigationId == readNavigationId;
    }
}
