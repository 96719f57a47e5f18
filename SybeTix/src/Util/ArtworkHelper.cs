/*
 * Names and writes a blurred copy of a hero image: one method derives the blurred file's path from
 * the original's name, the other loads, blurs and saves it with ImageSharp.
 */
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace SybeTix.Util
{
    public static class ArtworkHelper
    {
        public static string GetBlurredImagePath(string originalPath)
        {
            string dir = Path.GetDirectoryName(originalPath);
            string fileWithoutExt = Path.GetFileNameWithoutExtension(originalPath);
            string extension = Path.GetExtension(originalPath);
            // Every "_hero" in the base name is replaced, so "C:\art\123_hero.jpg" becomes
            // "C:\art\123_hero_blur.jpg"; a name without "_hero" comes back unchanged.
            string newFileWithoutExt = fileWithoutExt.Replace("_hero", "_hero_blur");
            return Path.Combine(dir, newFileWithoutExt + extension);
        }

        public static bool ApplyGaussianBlur(string inputPath, string outputPath)
        {
            using (var image = Image.Load(inputPath))
            {
                image.Mutate(x => x.GaussianBlur(75));
                // Only the save is guarded: load or blur errors reach the caller, while an
                // IOException while writing is logged and reported as false.
                try
                {
                    image.Save(outputPath);
                    return true;
                }
                catch(IOException)
                {
                    Logger.Instance.Log("ApplyGaussianBlur - " + outputPath + " Blur image used by another process");
                    return false;
                }
                
            }
        }
    }
}
