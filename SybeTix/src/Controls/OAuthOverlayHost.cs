/*
 * Carries the inputs and outcome of an OAuth sign-in shown in an overlay. Options give the start
 * URL, a predicate that recognises the redirect URI and optional extras; the result reports
 * success with that URI, cancellation, or the callback page's text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SybeTix.Localization;
using SybeTix.Sound;
using SybeTix.Util;

namespace SybeTix.Controls
{
    public sealed class OAuthOverlayOptions
    {
        public OAuthOverlayOptions(string startUrl, Func<Uri, bool> isRedirect)
        {
            // Both required values throw ArgumentNullException when null, so consumers can use
            // them unchecked.
            StartUrl = startUrl ?? throw new ArgumentNullException(nameof(startUrl));
            IsRedirect = isRedirect ?? throw new ArgumentNullException(nameof(isRedirect));
        }

        public string StartUrl { get; }
        public Func<Uri, bool> IsRedirect { get; }
        /// <summary>
        /// Defaults to the enum's zero value unless set in an initializer.
        /// </summary>
        public OAuthRedirectMode RedirectMode { get; init; }

        /// <summary>Clave de localización opcional para el texto de estado.</summary>
        public string? StatusLabelKey { get; init; }

        /// <summary>Acción a ejecutar si el usuario cancela.</summary>
        public Action? OnCancelled { get; init; }
    }

    public sealed class OAuthOverlayResult
    {
        public bool Succeeded { get; init; }
        public bool WasCancelled { get; init; }
        public Uri? RedirectUri { get; init; }
        /// <summary>The callback page's text, read in ReadPageOnCompletion mode.</summary>
        public string? PageText { get; init; }

        /// <summary>
        /// Cancelled leaves Succeeded false and RedirectUri null; a default instance, with both
        /// flags false, is neither success nor cancellation.
        /// </summary>
        public static OAuthOverlayResult Cancelled() => new() { WasCancelled = true };
        public static OAuthOverlayResult Success(Uri redirectUri) => new() { Succeeded = true, RedirectUri = redirectUri };
    }
}
