using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using SybeTix.Devices;

namespace SybeTix.Util
{
    // Single-device diagnostic for decoded image memory: on any other machine
    // every method here returns immediately and costs nothing.
    internal static class DecodeAudit
    {
        private const string DevDeviceId = "40E6798401EADDE9";

        // Determined lazily; not cached until the device id is known.
        private static bool? _enabled;
        internal static bool Enabled
        {
            get
            {
                if (_enabled.HasValue) return _enabled.Value;
                string id = DeviceManager.Instance.GetDeviceUniqueId();
                // An empty id is not cached, so a later call can still enable auditing once the
                // device id becomes available.
                if (string.IsNullOrEmpty(id)) return false; // not determined yet, no caching
                _enabled = id == DevDeviceId;
                return _enabled.Value;
            }
        }

        // requestedWidth == null: no decode size was requested (logged as "full").
        internal static void Log(string site, string? source, int? requestedWidth, BitmapSource bmp)
        {
            if (!Enabled) return;
            string file = LastSegment(source);
            double mb = bmp.PixelWidth * (double)bmp.PixelHeight * 4 / 1048576.0;
            lock (_tracker)
            {
                // Weak references let ReportAlive count surviving bitmaps without keeping them
                // alive.
                _tracker.Add((new WeakReference(bmp), site));
            }
            Logger.Instance.Log($"[DecodeAudit] {site} src:{file} decodeW:{(requestedWidth?.ToString() ?? "full")} → {bmp.PixelWidth}x{bmp.PixelHeight} ≈ {mb:F1} MB");
        }

        internal static void Note(string message)
        {
            if (!Enabled) return;
            Logger.Instance.Log($"[DecodeAudit] {message}");
        }

        // Cache hits are aggregated per file and logged as one summary at most
        // once per HitSummaryEvery.
        internal static readonly TimeSpan HitSummaryEvery = TimeSpan.FromSeconds(60);

        private static readonly Dictionary<string, int> _hits = new(StringComparer.OrdinalIgnoreCase);
        private static DateTime _hitsFlushed = DateTime.MinValue;

        internal static void CacheHit(string? source)
        {
            if (!Enabled) return;
            string file = LastSegment(source);
            string? line = null;
            lock (_hits)
            {
                // The counts key on the file name only, so images with the same name in different
                // folders share one count.
                _hits[file] = _hits.TryGetValue(file, out int n) ? n + 1 : 1;
                DateTime now = DateTime.UtcNow;
                // The first hit only starts the window; the summary appears on the first hit after
                // 60 s or more have elapsed.
                if (_hitsFlushed == DateTime.MinValue) { _hitsFlushed = now; return; }
                if (now - _hitsFlushed >= HitSummaryEvery)
                {
                    line = HitSummary();
                    _hits.Clear();
                    _hitsFlushed = now;
                }
            }
            // Logging happens outside the lock to keep the critical section short.
            if (line != null) Logger.Instance.Log($"[DecodeAudit] {line}");
        }

        private static string HitSummary()
        {
            int total = _hits.Values.Sum();
            IEnumerable<string> top = _hits.OrderByDescending(p => p.Value).Take(5)
                .Select(p => $"{p.Key}:{p.Value}");
            return $"CacheHits {total} in the last {HitSummaryEvery.TotalSeconds:F0}s → {string.Join(" ", top)}";
        }

        // Forward and backward slashes both occur: the file name is everything after
        // the LAST separator, whichever kind it is.
        private static string LastSegment(string? source)
        {
            if (string.IsNullOrEmpty(source)) return string.Empty;
            int slash = Math.Max(source.LastIndexOf('/'), source.LastIndexOf('\\'));
            // A trailing separator would leave an empty name, so the whole source is returned
            // instead.
            return slash < 0 || slash + 1 >= source.Length ? source : source[(slash + 1)..];
        }

        private static readonly List<(WeakReference Ref, string Site)> _tracker = new();

        public static void ReportAlive()
        {
            if (!Enabled) return;
            // Pending hit counts are flushed before the ALIVE line.
            lock (_hits)
            {
                if (_hits.Count > 0)
                {
                    Logger.Instance.Log($"[DecodeAudit] {HitSummary()}");
                    _hits.Clear();
                    _hitsFlushed = DateTime.UtcNow;
                }
            }
            lock (_tracker)
            {
                _tracker.RemoveAll(t => !t.Ref.IsAlive);
                // Groups are sorted by their "site:count" text, not by their numeric count.
                IOrderedEnumerable<string> bySite = _tracker.GroupBy(t => t.Site).Select(g => $"{g.Key}:{g.Count()}").OrderByDescending(s => s);
                Logger.Instance.Log($"[DecodeAudit] ALIVE total:{_tracker.Count} → {string.Join(" ", bySite)}");
            }
        }

        // Narrow tracking for specific objects, so the ALIVE line shows whether
        // they survive.
        public static void Track(object obj, string tag)
        {
            if (!Enabled) return;
            lock (_tracker)
            {
                _tracker.Add((new WeakReference(obj), tag));
            }
        }
    }
}
