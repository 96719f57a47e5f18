using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Services.StoreAccounts;

/// <summary>
/// Hero artwork cache for detail-page backdrops, with the blurred twin made once alongside the
/// downloaded file.
/// </summary>
public static class OwnedHeroCache
{
   private const string Tag = "[OwnedHero]";

   /// <summary>The width hero art is requested at.</summary>
   private const int HeroDecodeWidth = 1920;

   /// <summary>Downloaded heroes.</summary>
   private static readonly RemoteImageCache Heroes =
      new("[OwnedHeroCache]", () => AppPaths.OwnedArtCacheDir, false, 8L * 1024 * 1024);

   private static readonly object Gate = new();
   private static readonly Dictionary<string, string> Blurred = new(StringComparer.OrdinalIgnoreCase);

   /// <summary>
   /// The blurred file for the owned game's hero, or <c>null</c> when it has none or the download or
   /// blur failed. Already-blurred files are reused across visits.
   /// </summary>
   public static async Task<string?> EnsureBlurredAsync(OwnedGame? owned)
   {
      // A null game or hero gives a null address, so such visits return before any work.
      var url = OwnedArtUrl.ForTile(owned?.HeroUrl, HeroDecodeWidth);
      if (url is null) return null;

      // Only the map access is locked; the download and blur run outside the lock, so two visits
      // may do them at once.
      lock (Gate)
         if (Blurred.TryGetValue(url, out var existing) && File.Exists(existing))
            return existing;

      try
      {
         var path = await Heroes.EnsureCachedAsync(url).ConfigureAwait(false);
         if (path is null || !File.Exists(path)) return null;

         var blurPath = XboxDownloadArt.BlurredPathOf(path);
         // An existing blurred file on disk is reused even when the map is empty, for example
         // after a restart.
         if (!File.Exists(blurPath) && !ArtworkHelper.ApplyGaussianBlur(path, blurPath))
            return null;

         // The path is remembered only after a successful blur, so a failure is retried on the
         // next visit.
         lock (Gate) Blurred[url] = blurPath;
         return blurPath;
      }
      catch (Exception ex)
      {
         Logger.Instance.LogError($"{Tag} could not prepare the backdrop for '{owned?.Title}': {ex.Message}");
         return null;
      }
   }

}
