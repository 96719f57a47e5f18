using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace SybeTix.Util
{
    internal static class BitmapCacheService
    {
        private sealed class Entry
        {
            public string Key = string.Empty;
            public BitmapImage? Bitmap;
            public long Bytes;
        }

        // 48 MB budget for decoded bitmaps, estimated at 4 bytes per pixel.
        private const long DefaultBudgetBytes = 48L * 1024 * 1024;
        private static long _budgetBytes = DefaultBudgetBytes;

        private static readonly Dictionary<string, LinkedListNode<Entry>> _map = new(System.StringComparer.OrdinalIgnoreCase);
        private static readonly LinkedList<Entry> _lru = new();
        private static long _usedBytes;

        // Read-only accessors for diagnostics.
        public static long UsageBytes { get { return _usedBytes; } }
        public static long BudgetBytes { get { return _budgetBytes; } }
        public static int Count { get { return _map.Count; } }

        private static string KeyFor(string path, int decodeWidth)
        {
            return $"{path}|{decodeWidth}";
        }

        // UI-thread guard for the single-threaded LinkedList/Dictionary. Debug-only.
        [System.Diagnostics.Conditional("DEBUG")]
        private static void AssertUiThread()
        {
#if DEBUG
            var app = System.Windows.Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
                System.Diagnostics.Debug.Fail("BitmapCacheService: off-UI-thread cache access");
#endif
        }

        public static BitmapImage? Get(string path, int decodeWidth)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return null;
                string key = KeyFor(path, decodeWidth);
                if (!_map.TryGetValue(key, out LinkedListNode<Entry>? node)) return null;
                _lru.Remove(node);
                _lru.AddFirst(node);
                return node.Value.Bitmap;
            }
            catch
            {
                return null;
            }
        }

        public static void Put(string path, int decodeWidth, BitmapImage bmp)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || bmp == null) return;
                string key = KeyFor(path, decodeWidth);
                long bytes = (long)bmp.PixelWidth * bmp.PixelHeight * 4L;
                if (bytes <= 0) return;
                if (bytes > _budgetBytes) return;

                if (_map.TryGetValue(key, out LinkedListNode<Entry>? existing))
                {
                    // Refresh: if bytes changed we still reflect the new size (e.g. DecodePixelWidth changed)
                    _usedBytes -= existing.Value.Bytes;
                    existing.Value.Bitmap = bmp;
                    existing.Value.Bytes = bytes;
                    _usedBytes += bytes;
                    _lru.Remove(existing);
                    _lru.AddFirst(existing);
                    EvictToBudget();
                    return;
                }

                var node = _lru.AddFirst(new Entry { Key = key, Bitmap = bmp, Bytes = bytes });
                _map[key] = node;
                _usedBytes += bytes;
                EvictToBudget();
            }
            catch
            {
                // Never let the cache wedge the caller — drop everything on any error.
                try { Clear(); } catch { }
            }
        }

        private static void EvictToBudget()
        {
            while (_usedBytes > _budgetBytes)
            {
                var last = _lru.Last;
                if (last == null) break;
                _lru.RemoveLast();
                _map.Remove(last.Value.Key);
                _usedBytes -= last.Value.Bytes;
            }

            if (_usedBytes < 0) _usedBytes = 0;
        }

        public static void Clear()
        {
            int entries = _map.Count;
            long bytes = _usedBytes;
            // Entries are left to the GC, not disposed here — bitmaps may still be
            // bound in the UI.
            _map.Clear();
            _lru.Clear();
            _usedBytes = 0;
            Logger.Instance.Log($"[BitmapCache] Clear - released {entries} entries, {(bytes / 1048576.0):F1} MB");
            DecodeAudit.Note($"BitmapCache Clear: {entries} entries, {bytes / 1048576.0:F1} MB released");
        }
    }
}
