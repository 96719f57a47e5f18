using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SybeTix.ZDCard
{
    // Reads and writes a card's manifest as UTF-8 JSON without a byte order mark.
    public static class ZDCardManifestFile
    {
        private static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true };

        // Returns null and names the reason in 'corrupt' when the manifest is empty, all zero bytes,
        // not valid JSON or has no cardId.
        public static ZDCardManifest Parse(byte[] bytes, out string corrupt)
        {
            corrupt = null;
            // An empty array would also pass the all-zero test below, so it is checked first to
            // get its own reason.
            if (bytes.Length == 0)
            {
                corrupt = "empty";
                return null;
            }
            // A file of only zero bytes is reported as its own case, with its length, rather than
            // as invalid JSON.
            if (Array.TrueForAll(bytes, b => b == 0))
            {
                corrupt = $"{bytes.Length} zero bytes";
                return null;
            }

            try
            {
                string json;
                // Any byte order mark is detected and skipped, so files written with or without
                // one both parse.
                using (var sr = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                    json = sr.ReadToEnd();
                var manifest = JsonSerializer.Deserialize<ZDCardManifest>(json);
                // A JSON literal null deserializes to a null manifest and is reported the same as
                // a missing cardId.
                if (manifest == null || string.IsNullOrEmpty(manifest.CardId))
                {
                    corrupt = "no cardId";
                    return null;
                }
                return manifest;
            }
            catch (JsonException e)
            {
                corrupt = "invalid JSON: " + e.Message;
                return null;
            }
        }

        // Writes through to disk and marks the file hidden afterwards. Returns the exception on failure.
        public static async Task<Exception> WriteAsync(ZDCardManifest manifest, string manifestPath)
        {
            try
            {
                // A hidden file cannot be opened with FileMode.Create, so the attribute is reset
                // before writing.
                if (File.Exists(manifestPath))
                    File.SetAttributes(manifestPath, FileAttributes.Normal);

                var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
                    .GetBytes(JsonSerializer.Serialize(manifest, Indented));
                await using (var fs = new FileStream(manifestPath, FileMode.Create, FileAccess.Write, FileShare.None,
                    bufferSize: 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    await fs.WriteAsync(bytes);
                    // WriteThrough alone does not force the OS cache out, so the stream is also
                    // flushed to disk before closing.
                    fs.Flush(flushToDisk: true);
                }

                // This runs only after the stream is disposed; a failure here still returns the
                // exception although the data is written.
                File.SetAttributes(manifestPath, FileAttributes.Hidden);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }
    }
}
