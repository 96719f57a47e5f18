/*
 * Copies an image into a folder, choosing the method by the destination name's extension. Targets
 * ending in .png, .jpg or .jpeg are decoded and re-encoded in that format, and anything else is
 * copied byte for byte. Both paths first write to destPath plus ".tmp", then delete any existing
 * destination and move the temp file into place, so an existing file is replaced.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace SybeTix.Util;

public static class ImageCopyHelper
{
    public static async Task CopyImageToFolderAsync(
        string sourceImagePath,
        string destFolder,
        string destFileName,
        int jpegQuality = 90)
    {
        if (string.IsNullOrWhiteSpace(sourceImagePath))
            throw new ArgumentException("sourceImagePath es nulo o vacío.", nameof(sourceImagePath));
        if (!File.Exists(sourceImagePath))
            throw new FileNotFoundException("No se encontró el archivo de origen.", sourceImagePath);
        if (string.IsNullOrWhiteSpace(destFolder))
            throw new ArgumentException("destFolder es nulo o vacío.", nameof(destFolder));
        if (string.IsNullOrWhiteSpace(destFileName))
            throw new ArgumentException("destFileName es nulo o vacío.", nameof(destFileName));

        // Does nothing when the folder already exists.
        Directory.CreateDirectory(destFolder);

        var destPath = Path.Combine(destFolder, destFileName);
        // The extension is lowercased so that "X.PNG" also gets re-encoded. The source's own
        // extension is never consulted, so a BMP source saved as "x.png" becomes a real PNG.
        var originalExt = Path.GetExtension(destPath).ToLowerInvariant();

        switch (originalExt)
        {
            case ".png":
                {
                    var pngEncoder = new PngBitmapEncoder();
                    await ReencodeAsync(sourceImagePath, destPath, pngEncoder);
                    break;
                }

            case ".jpg":
            case ".jpeg":
                {
                    // For example, a quality of 90 stays 90, 150 becomes 100 and 0 becomes 1.
                    var jpegEncoder = new JpegBitmapEncoder
                    {
                        // Clamp se usa para asegurarnos de que jpegQuality está en [1..100]
                        QualityLevel = Math.Clamp(jpegQuality, 1, 100)
                    };
                    await ReencodeAsync(sourceImagePath, destPath, jpegEncoder);
                    break;
                }

            default:
                {
                    // Si la extensión no es PNG / JPG, se copia tal cual (async)
                    await CopyBinaryAsync(sourceImagePath, destPath);
                    break;
                }
        }
    }

    private static async Task ReencodeAsync(string sourceImagePath, string destPath, BitmapEncoder encoder)
    {
        // Cargar el primer fotograma completo en memoria
        BitmapFrame frame;
        using (var stream = File.OpenRead(sourceImagePath))
        {
            // OnLoad reads all pixels before the using block closes the stream, so the frame stays
            // usable afterwards. Only frame 0 is kept, and any further frames in the source are
            // dropped.
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            frame = decoder.Frames[0];
        }

        encoder.Frames.Add(frame);

        // Guardado en un temporal para evitar conflictos
        var tmpPath = destPath + ".tmp";
        using (var tmp = File.Create(tmpPath))
        {
            // Save runs synchronously; only the flush is awaited.
            encoder.Save(tmp);
            await tmp.FlushAsync();
        }

        // Reemplazar el destino
        if (File.Exists(destPath)) File.Delete(destPath);
        File.Move(tmpPath, destPath);
    }

    private static async Task CopyBinaryAsync(string sourcePath, string destPath)
    {
        var tmpPath = destPath + ".tmp";

        // FileShare.Read lets other readers keep the source open during the copy.
        await using (var src = File.Open(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        await using (var dst = File.Create(tmpPath))
        {
            await src.CopyToAsync(dst);
            await dst.FlushAsync();
        }

        if (File.Exists(destPath)) File.Delete(destPath);
        // The file is replaced in the same temp-then-move order as in ReencodeAsync.
        File.Move(tmpPath, destPath);
    }
}
