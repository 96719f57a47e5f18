using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;

namespace SybeTix.Util
{
    /// <summary>
    /// User-chosen background pictures - the single background on every screen. Still images only.
    /// </summary>
    public static class BackgroundLibrary
    {
        /// <summary>Long-edge ceiling for imported pictures. For a full-screen backdrop higher
        /// resolutions are imperceptible, so imports above this are downscaled at copy time.</summary>
        public const int MaxLongEdge = 2160;

        /// <summary>Quality for downscaled JPEG imports - the source file is already lossy, so
        /// generation loss at 90 is invisible while staying well under the source size.</summary>
        private const int JpegQuality = 90;

        /// <summary>Still-image formats accepted as backgrounds (see
        /// <see cref="CopyIntoManagedAsync"/>).</summary>
        public static readonly string[] AllowedExtensions = { ".jpg", ".jpeg", ".png" };

        /// <summary>%LOCALAPPDATA%\ObdaVel\Backgrounds - your own picture collection, kept in user data
        /// rather than beside the exe. <see cref="CopyIntoManagedAsync"/> adds to it when you import.</summary>
        public static string ManagedFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObdaVel", "Backgrounds");

        /// <summary>True for the reserved id that means "show each game's own cover art".</summary>
        public static bool IsGameArt(string selection) =>
            string.IsNullOrEmpty(selection) || selection == "dynamic";

        /// <summary>True when <paramref name="selection"/> is a path rather than a managed file name. Those are
        /// honoured in place so an upgrade never strands a chosen background.</summary>
        public static bool IsExternalPath(string selection) =>
            !IsGameArt(selection)
            && (selection.IndexOf(Path.DirectorySeparatorChar) >= 0
                || selection.IndexOf(Path.AltDirectorySeparatorChar) >= 0
                || Path.IsPathRooted(selection));

        /// <summary>The managed library's contents - thin wrapper binding the managed folder.</summary>
        public static List<string> EnumerateManagedImages() => BootVideoLibrary.EnumerateFolder(
            ManagedFolder, AllowedExtensions, "[BackgroundLibrary]");

        /// <summary>Resolve a stored selection to the picture to show, or null when the game's own art
        /// should be used instead. Never throws - an unreadable path means "show game art".</summary>
        public static string Resolve(string selection)
        {
            if (IsGameArt(selection))
                return null;
            try
            {
                // Plain file names resolve inside the managed folder; anything containing a
                // separator or rooted is used where it is.
                string candidate = IsExternalPath(selection)
                    ? selection
                    : Path.Combine(ManagedFolder, selection);
                // The extension is checked before the file, so a missing file with a disallowed
                // extension is reported as not allowed.
                if (!Array.Exists(AllowedExtensions,
                    e => Path.GetExtension(candidate).ToLowerInvariant() == e))
                {
                    Logger.Instance.Log($"[BackgroundLibrary] '{selection}' is not an allowed image; showing game art");
                    return null;
                }
                if (File.Exists(candidate))
                    return candidate;
                Logger.Instance.Log($"[BackgroundLibrary] '{selection}' not found; showing game art");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[BackgroundLibrary] resolve failed for '{selection}': {ex.Message}; showing game art");
                return null;
            }
        }

        /// <summary>
        /// True when <paramref name="sourcePath"/> already lives in <see cref="ManagedFolder"/> - so an
        /// import can reuse it in place instead of copying it into a collection it already is part of.
        /// </summary>
        public static bool IsInManagedFolder(string sourcePath) => BootVideoLibrary.IsInFolder(sourcePath, ManagedFolder);

        /// <summary>
        /// Copies the imported picture into <see cref="ManagedFolder"/> and resolves to the managed
        /// absolute path. Imports above 2160px on the long edge are downscaled (see <see cref="MaxLongEdge"/>).
        /// </summary>
        public static Task<string> CopyIntoManagedAsync(string sourcePath) =>
            BootVideoLibrary.CopyIntoFolderAsync(sourcePath, ManagedFolder, WriteDownscaled);

        /// <summary>The imaging step behind <see cref="CopyIntoManagedAsync"/>: small sources byte-copy
        /// as-is (no re-encode generation loss); larger stills are resized to the
        /// <see cref="MaxLongEdge"/> ceiling and re-saved in a format matching the destination extension.</summary>
        private static void WriteDownscaled(string sourcePath, string destPath)
        {
            string name = Path.GetFileName(sourcePath);
            var info = Image.Identify(sourcePath);
            // Exactly 2160 on the long edge still byte-copies; only larger images are decoded and
            // re-encoded.
            if (Math.Max(info.Width, info.Height) <= MaxLongEdge)
            {
                // A name collision throws here instead of overwriting an existing background.
                File.Copy(sourcePath, destPath, overwrite: false);
                Logger.Instance.Log($"[BackgroundLibrary] imported '{name}' {info.Width}x{info.Height} as is (within {MaxLongEdge})");
                return;
            }

            using (Image image = Image.Load(sourcePath))
            {
                // Max mode fits within 2160x2160 keeping aspect, e.g. 3840x2160 becomes 2160x1215.
                image.Mutate(ctx => ctx.Resize(new ResizeOptions
                {
                    Size = new Size(MaxLongEdge, MaxLongEdge),
                    Mode = ResizeMode.Max // keeps aspect ratio; only ever shrinks
                }));
                // Keep the destination's own format: png stays png, everything else is written as JPEG.
                IImageEncoder encoder = string.Equals(Path.GetExtension(destPath), ".png", StringComparison.OrdinalIgnoreCase)
                    ? (IImageEncoder)new PngEncoder()
                    : new JpegEncoder { Quality = JpegQuality };
                image.Save(destPath, encoder);
                Logger.Instance.Log($"[BackgroundLibrary] imported '{name}' {info.Width}x{info.Height} -> {image.Width}x{image.Height}");
            }
        }
    }
}
