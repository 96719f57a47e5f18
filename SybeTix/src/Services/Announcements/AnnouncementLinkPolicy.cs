using System;
using SybeTix.Controls;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Services.Announcements
{
    /// <summary>
    /// The allowlist for any URL a banner card may open or download: https only, one of the
    /// allowed hosts or their subdomains. Static, so the remote card source can gate
    /// action_url/image_url at validation time and the open path gates again at hop time —
    /// two layers, because the backend is not fully trusted.
    /// </summary>
    public static class AnnouncementLinkPolicy
    {
        private const string Tag = "[AnnouncementService]";

        private static readonly string[] AllowedHosts = { "appvendor.example" };

        /// <summary>True for an absolute https URL whose host is an allowed host or a subdomain of one.</summary>
        public static bool IsAllowed(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            // The scheme must be https; http, file and any other scheme are refused even on an
            // allowed host.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            string host = uri.Host;
            foreach (string allowed in AllowedHosts)
            {
                if (string.Equals(host, allowed, StringComparison.OrdinalIgnoreCase)) return true;
                // The leading dot is required, so "evilappvendor.example" does not match but
                // "cdn.appvendor.example" does.
                if (host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Opens an allowlisted announcement URL in a <see cref="WebAppHostOverlay"/> on the
        /// overlay stack. No-ops (with a log) for a URL that fails <see cref="IsAllowed"/>.
        /// </summary>
        public static void OpenInOverlay(string url, string title)
        {
            // Checked at open time as well as at fetch time, so a URL changed after validation
            // (for example by the appended fragment) is gated again.
            if (!IsAllowed(url))
            {
                Logger.Instance.LogError("[AnnouncementService] refused to open URL outside the allowlist: " + url);
                return;
            }
            try
            {
                // The overlay needs an App model; only the Title is filled in, from the card
                // title.
                var app = new Models.App { Title = title };
                var overlay = new WebAppHostOverlay(app, url);
                // The overlay is shown first and then pushed on the navigation stack; both are
                // inside the try, so a failure in either is only logged.
                MainWindow.Instance.ShowOverlay(overlay, false);
                NavigationManager.Instance.PushOverlay(overlay);
                Logger.Instance.Log("[AnnouncementService] opened announcement URL in WebAppHostOverlay: " + url);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError(Tag + " OpenInOverlay failed for " + url + ": " + ex.Message);
            }
        }
    }
}
