/*
 * Turns single lines of Steam's content log into typed records and offers text tests for
 * classifying state-change wording. Parse first checks a fixed bracketed timestamp prefix. It then
 * reads either a download-rate line or an "AppID <digits>" line, sorting the remainder by its
 * leading phrase; for update-started lines a private helper pulls out the done/total pair. The
 * Says* predicates and IsUnclassifiedStateLine work on the Text of parsed records. A line that
 * fails any check yields null.
 */
using System;
using System.Globalization;
using System.Linq;

namespace SybeTix.Services.Steam
{
    /// <summary>
    /// Done, Total and Mbps default to zero. AppId stays null for download-rate lines, which belong
    /// to no app.
    /// </summary>
    public readonly record struct SteamLogLine(
        DateTime At,
        string AppId,
        SteamLogKind Kind,
        string Text,
        long Done = 0,
        long Total = 0,
        double Mbps = 0);

    public static class SteamContentLog
    {
        public const string LogFileName = "content_log.txt";
        public const string PreviousLogFileName = "content_log.previous.txt";

        public static SteamLogLine? Parse(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            // A '[', the 19-character timestamp and a ']' take 21 characters, so a length of 22
            // guarantees at least one body character.
            if (line.Length < 22 || line[0] != '[') return null;
            int close = line.IndexOf(']');
            // The first ']' must sit at index 20, right after the timestamp, as in "[yyyy-MM-dd
            // HH:mm:ss] ...".
            if (close != 20) return null;

            if (!DateTime.TryParseExact(line.Substring(1, 19), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
                return null;

            string body = line.Substring(close + 1).Trim();

            // The rate check runs before the AppID check, so the phrase is recognised anywhere in
            // the body, in any case.
            int rateAt = body.IndexOf("download rate:", StringComparison.OrdinalIgnoreCase);
            if (rateAt >= 0)
            {
                string tail = body.Substring(rateAt + "download rate:".Length).Trim();
                // Only the first token after the phrase is kept: "download rate: 12.5 Mbps" gives
                // "12.5". If parsing fails, mbps stays 0.
                int stop = tail.IndexOf(' ');
                if (stop > 0) tail = tail.Substring(0, stop);
                double.TryParse(tail, NumberStyles.Float, CultureInfo.InvariantCulture, out var mbps);
                return new SteamLogLine(at, null, SteamLogKind.DownloadRate, body, 0, 0, mbps);
            }

            if (!body.StartsWith("AppID ", StringComparison.Ordinal)) return null;
            // The ID must be followed by a space, so a body of just "AppID 123" is rejected.
            int idEnd = body.IndexOf(' ', "AppID ".Length);
            if (idEnd < 0) return null;

            string appId = body.Substring("AppID ".Length, idEnd - "AppID ".Length);
            if (appId.Length == 0 || !appId.All(char.IsDigit)) return null;

            string rest = body.Substring(idEnd + 1).Trim();

            // Prefixes are tested in order and the first match wins; AppID lines matching none
            // become Other.
            if (rest.StartsWith("update started", StringComparison.OrdinalIgnoreCase))
            {
                var (done, total) = ParseDownloadPair(rest);
                return new SteamLogLine(at, appId, SteamLogKind.UpdateStarted, rest, done, total);
            }

            if (rest.StartsWith("App update changed", StringComparison.OrdinalIgnoreCase))
                return new SteamLogLine(at, appId, SteamLogKind.AppUpdate, rest);

            if (rest.StartsWith("update canceled", StringComparison.OrdinalIgnoreCase))
                return new SteamLogLine(at, appId, SteamLogKind.UpdateCanceled, rest);

            if (rest.StartsWith("scheduler finished", StringComparison.OrdinalIgnoreCase))
                return new SteamLogLine(at, appId, SteamLogKind.SchedulerFinished, rest);

            if (rest.StartsWith("state changed", StringComparison.OrdinalIgnoreCase))
                return new SteamLogLine(at, appId, SteamLogKind.StateChanged, rest);

            return new SteamLogLine(at, appId, SteamLogKind.Other, rest);
        }

        /// <summary>
        /// Example: "update started : download 100/5000, store 0/0" leaves "100/5000" after the
        /// comma cut, giving (100, 5000). A missing "download ", a missing slash or a slash at
        /// index 0 gives (0, 0), and an unparsable side becomes 0.
        /// </summary>
        private static (long Done, long Total) ParseDownloadPair(string body)
        {
            int at = body.IndexOf("download ", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return (0, 0);

            string tail = body.Substring(at + "download ".Length);
            int comma = tail.IndexOf(',');
            if (comma > 0) tail = tail.Substring(0, comma);

            int slash = tail.IndexOf('/');
            if (slash <= 0) return (0, 0);

            long.TryParse(tail.Substring(0, slash).Trim(), out var done);
            long.TryParse(tail.Substring(slash + 1).Trim(), out var total);
            return (done, total);
        }

        /// <summary>
        /// Text that also says Stopping does not count as downloading.
        /// </summary>
        public static bool SaysDownloading(string text)
            => text.Contains("Downloading", StringComparison.OrdinalIgnoreCase)
               && !SaysStopping(text);

        public static bool SaysStopping(string text)
            => text.Contains("Stopping", StringComparison.OrdinalIgnoreCase);

        public static bool SaysInstalling(string text)
            => text.Contains("Committing", StringComparison.OrdinalIgnoreCase)
               || text.Contains("Verifying", StringComparison.OrdinalIgnoreCase);

        public static bool SaysFullyInstalled(string text)
            => text.Contains("Fully Installed", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True only for AppUpdate or StateChanged lines whose text contains none of the known
        /// state words, all matched case-insensitively as substrings.
        /// </summary>
        public static bool IsUnclassifiedStateLine(SteamLogLine line)
            => line.Kind is SteamLogKind.AppUpdate or SteamLogKind.StateChanged &&
               !SaysDownloading(line.Text) &&
               !SaysStopping(line.Text) &&
               !SaysInstalling(line.Text) &&
               !SaysFullyInstalled(line.Text) &&
               !line.Text.Contains("None", StringComparison.OrdinalIgnoreCase) &&
               !line.Text.Contains("Running Update", StringComparison.OrdinalIgnoreCase) &&
               !line.Text.Contains("Update Required", StringComparison.OrdinalIgnoreCase) &&
               !line.Text.Contains("Update Queued", StringComparison.OrdinalIgnoreCase) &&
               !line.Text.Contains("Preallocating", StringComparison.OrdinalIgnoreCase) &&
               !line.Text.Contains("Staging", StringComparison.OrdinalIgnoreCase);
    }
}
