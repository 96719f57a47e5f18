using System.IO;
using System.Text.Json;
using SybeTix.Util;

namespace SybeTix.Services
{
    /// <summary>
    /// Folder sizes kept in a JSON file, so a scan does not walk every package folder each time. A
    /// folder is measured again when its last-write time changed since it was measured.
    /// </summary>
    public class DirectorySizeCache
    {
        private sealed class Entry
        {
            public long Size { get; set; }
            public long WriteTicks { get; set; }
        }

        private readonly string _file;
        private readonly Dictionary<string, Entry> _entries;

        public DirectorySizeCache(string file)
        {
            _file = file;
            try
            {
                _entries = File.Exists(file)
                    ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file))
                    : null;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[DirectorySizeCache] {file} unreadable, starting empty: {ex.Message}");
            }
            _entries = new Dictionary<string, Entry>(_entries ?? new(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Total bytes of the files under the folder; 0 when it cannot be read.</summary>
        public long GetDirectorySize(string path)
        {
            long ticks;
            try { ticks = Directory.GetLastWriteTimeUtc(path).Ticks; }
            catch { return 0; }
            lock (_entries)
            {
                if (_entries.TryGetValue(path, out var known) && known.WriteTicks == ticks) return known.Size;
            }

            long size = 0;
            try
            {
                foreach (string f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    size += new FileInfo(f).Length;
            }
            catch
            {
                // An unreadable folder is not cached, so it is measured again next time.
                return size;
            }

            lock (_entries)
            {
                _entries[path] = new Entry { Size = size, WriteTicks = ticks };
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_file));
                    File.WriteAllText(_file, JsonSerializer.Serialize(_entries));
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[DirectorySizeCache] {_file} not written: {ex.Message}");
                }
            }
            return size;
        }
    }
}
