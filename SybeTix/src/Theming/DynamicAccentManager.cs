/*
 * Picks an accent color and a matching glow color, then publishes them by replacing
 * application-wide brush resources and raising AccentChanged. ResolveAndApply chooses the source
 * in a fixed order: the stored per-game color if dynamic mode is on, then CustomAccentHex, then
 * the theme's own colors. On game start, a background task takes the dominant hue of the cover art
 * and maps it to fixed saturation and lightness. The result is cached per game id, applied on the
 * UI dispatcher and saved as DynamicAccentHex. The static _currentAccent and _currentGlow hold the
 * applied override, and null means the theme palette is in effect. Initialize must run first,
 * because it is what hooks game and theme events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SybeTix.Processes;
using SybeTix.Settings;
using SybeTix.Util;

namespace SybeTix.Theming
{
    /// <summary>
    /// Resolves and applies the accent color. Called on game detection, theme switch,
    /// settings changes, and hue preview drags.
    /// </summary>
    public static class DynamicAccentManager
    {
        private static readonly string
            _tag = nameof(DynamicAccentManager);

        // Off state = shipped defaults exactly. Per-game extraction must never blend with the app palette.
        private static readonly Color DefaultAccent = Color.FromArgb(255, 68, 155, 70);   // #449B46
        private static readonly Color DefaultGlow   = Color.FromArgb(255, 90, 204, 92);   // #5ACC5C

        /// <summary>
        /// Keyed by the game's whId, so a cover is decoded at most once per id as long as the cache
        /// keeps its entry. Entries are only ever added here. It is read and written from Task.Run
        /// threads, which is why every access goes through _cacheLock.
        /// </summary>
        private static readonly Dictionary<int, Color> _accentCache = new();
        private static readonly object _cacheLock = new();

        /// <summary>
        /// Raised by ApplyCurrent and ApplyThemeDefault after the brushes are replaced, on whatever
        /// thread those ran.
        /// </summary>
        public static event Action AccentChanged;

        // Fixed saturation/lightness for every extracted accent, so dynamic accents, the slider preview,
        // and a hand-picked CustomAccentHex all look identical at the same hue.
        private const double CanonicalS = 0.38;
        /// <summary>
        /// Worked example: hue 120 gives q = 0.44 × 1.38 = 0.6072 and p = 0.2728 in HslToRgb, which
        /// yields R=70, G=155, B=70.
        /// </summary>
        private const double CanonicalL = 0.44;

        // Pixel rejection thresholds for hue extraction.
        private const double MinSaturation = 0.35;
        /// <summary>
        /// A pixel must have saturation of at least 0.35 and lightness from 0.3 to 0.72 to vote, so
        /// greys, near-blacks and near-whites are ignored.
        /// </summary>
        private const double MinLightness  = 0.3;
        private const double MaxLightness  = 0.72;

        /// <summary>
        /// Each bucket spans 360/24 = 15 degrees; a pixel with hue 200 falls in bucket 13.
        /// </summary>
        private const int HueBuckets = 24;

        /// <summary>
        /// Null means no override is active, and OnThemeChanged, ApplyCurrent and the getters then
        /// defer to the theme resources.
        /// </summary>
        private static Color? _currentAccent;
        private static Color? _currentGlow;

        /// <summary>
        /// This plain flag makes repeat calls no-ops but does not guard against concurrent first
        /// calls.
        /// </summary>
        private static bool _initialized;
        public static void Initialize ()
        {
            if (_initialized) return;
            _initialized = true;

            GameMonitor.Instance.GameStarted += OnGameStarted;
            ThemeManager.ThemeChanged        += OnThemeChanged;

            // Apply the active source right away (dynamic last game -> CustomAccentHex -> theme palette).
            ResolveAndApply();
        }

        /// <summary>
        /// Single source of truth. Uses the dynamic last-game color unless it's empty, then a manually
        /// picked CustomAccentHex, then the theme palette default.
        /// </summary>
        public static void ResolveAndApply()
        {
            // Resource dictionaries and brushes are touched below, so a call from another thread
            // re-queues itself on the UI thread and returns at once. When there is no Application,
            // it runs on the caller's thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.InvokeAsync(ResolveAndApply);
                return;
            }

            var settings = SettingsManager.Settings;
            if (settings == null)
            {
                Logger.Instance.LogError($"[{_tag}] ResolveAndApply: Settings null, cannot resolve");
                return;
            }

            // A dynamic hex that is empty or fails to parse falls through to the manual color
            // instead of stopping resolution.
            if (settings.DynamicAccentEnabled &&
                !string.IsNullOrEmpty(settings.DynamicAccentHex) &&
                TryApplyHex(settings.DynamicAccentHex, "dynamic (last game)")) return;

            if (!string.IsNullOrEmpty(settings.CustomAccentHex) &&
                TryApplyHex(settings.CustomAccentHex, "manual (CustomAccentHex)")) return;

            ApplyThemeDefault();
        }

        private static bool TryApplyHex ( string hex, string source )
        {
            try
            {
                var c = (Color)ColorConverter.ConvertFromString(hex);
                (double existingHue, _, _) = RgbToHsl(c.R, c.G, c.B);
                _currentAccent             = c;
                // The shipped default accent keeps its shipped glow instead of one derived through HSL.
                _currentGlow = c == DefaultAccent ? DefaultGlow : BuildGlow(existingHue);
                ApplyCurrent();
                Logger.Instance.Log($"[{_tag}] ResolveAndApply: {source} -> {c}");
                return true;
            }
            catch (Exception e)
            {
                // Returning false lets ResolveAndApply fall through to the next source.
                Logger.Instance.LogError($"[{_tag}] ResolveAndApply - invalid hex '{hex}' ({source}): {e.Message}");
                return false;
            }
        }

        public static void ApplyThemeDefault ()
        {
            // Clearing the override keeps OnThemeChanged from re-imposing an old accent and makes
            // the getters read the theme resources.
            _currentAccent = null;
            _currentGlow   = null;

            // Uses the theme's own colors when present as Color values, otherwise the shipped
            // defaults. Unlike ResolveAndApply, this method does not marshal to the UI thread.
            Color accent = Application.Current?.Resources["zd_SelectionColor"] is Color a
                ? a
                : DefaultAccent;
            Color glow = Application.Current?.Resources["zd_GlowSelectionColor"] is Color g
                ? g
                : DefaultGlow;

            ReplaceBrush("zd_SelectionBrush", accent);
            ReplaceBrush("zd_GlowSelectionBrush", glow);
            ReplaceBrush("zd_AccentBrush", accent);
            // With no settings loaded, the glow counts as enabled.
            ThemeManager.ApplyAccentGlow(accent, SettingsManager.Settings?.EnableAccentGlow ?? true);
            AccentChanged?.Invoke();
            Logger.Instance.Log($"[{_tag}] ResolveAndApply: theme default -> {accent}");
        }

        public static void SetDynamicEnabled ( bool enabled )
        {
            if (SettingsManager.Settings == null)
            {
                Logger.Instance.LogError($"[{_tag}] SetDynamicEnabled skipped: Settings is null");
                return;
            }

            // The glow flag and the enabled flag are only read during application, so re-resolving
            // is what makes the change visible.
            SettingsManager.Settings.DynamicAccentEnabled = enabled;
            PersistSettings("SetDynamicEnabled");
            Logger.Instance.Log($"[{_tag}] SetDynamicEnabled: {enabled}");
            ResolveAndApply();
        }
        public static void SetGlowEnabled ( bool enabled )
        {
            if (SettingsManager.Settings == null)
            {
                Logger.Instance.LogError($"[{_tag}] SetGlowEnabled skipped: Settings is null");
                return;
            }

            SettingsManager.Settings.EnableAccentGlow = enabled;
            PersistSettings("SetGlowEnabled");
            Logger.Instance.Log($"[{_tag}] SetGlowEnabled: {enabled}");
            ResolveAndApply();
        }

        /// <summary>Sets the accent the way extraction colors a game: a hue with the canonical saturation
        /// and lightness.</summary>
        public static void SetManualAccentHue ( double hue )
        {
            if (SettingsManager.Settings == null)
            {
                Logger.Instance.LogError($"[{_tag}] SetManualAccentHue skipped: Settings is null");
                return;
            }

            // Color.ToString produces an #AARRGGBB string, which TryApplyHex parses back. This
            // color takes effect only when dynamic mode is off or its stored hex is empty or
            // invalid.
            Color c = HslToRgb(hue, CanonicalS, CanonicalL);
            SettingsManager.Settings.CustomAccentHex = c.ToString();
            PersistSettings("SetManualAccentHue");
            Logger.Instance.Log($"[{_tag}] SetManualAccentHue: hue {hue:F1} -> {c}");
            ResolveAndApply();
        }

        /// <summary>Live-updates the accent while dragging the slider, without persisting.</summary>
        public static void PreviewHue ( double hue )
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.InvokeAsync(() => PreviewHue(hue));
                return;
            }

            // Nothing is saved, so the preview stays on screen until the next ResolveAndApply
            // replaces it.
            _currentAccent = HslToRgb(hue, CanonicalS, CanonicalL);
            _currentGlow   = BuildGlow(hue);
            ApplyCurrent();
        }

        /// <summary>Reads the hue of the current accent, else of zd_SelectionColor.</summary>
        public static double GetEffectiveHue ()
        {
            // A grey accent, where max equals min, reports hue 0.
            Color c = _currentAccent
                ?? (Application.Current?.Resources["zd_SelectionColor"] is Color r ? r : DefaultAccent);
            (double h, _, _) = RgbToHsl(c.R, c.G, c.B);
            return h;
        }

        /// <summary>The exact canonical color a hue maps to under extraction — same math as ComputeAndApply's
        /// render step, so the appearance slider's swatches can't drift from what extraction produces.</summary>
        public static Color AccentColorForHue ( double hue )
            => HslToRgb(hue, CanonicalS, CanonicalL);

        /// <summary>Read lazily at render time — never cached, so dynamic extraction can change it
        /// without restarting ObdaVel. Falls back to the shipped default.</summary>
        public static Color GetEffectiveAccentColor ()
            => _currentAccent ?? (Application.Current?.Resources["zd_SelectionColor"] is Color r ? r : DefaultAccent);

        /// <summary>
        /// Only the manual color is cleared, so an enabled dynamic accent with a stored hex still
        /// wins in ResolveAndApply.
        /// </summary>
        public static void ResetToThemeDefault ()
        {
            if (SettingsManager.Settings != null)
            {
                SettingsManager.Settings.CustomAccentHex = string.Empty;
                PersistSettings("ResetToThemeDefault");
            }

            Logger.Instance.Log($"[{_tag}] ResetToThemeDefault: cleared CustomAccentHex");
            ResolveAndApply();
        }

        /// <summary>
        /// Save failures are only logged, so the in-memory setting stays changed even when the file
        /// was not written.
        /// </summary>
        private static void PersistSettings ( string context )
        {
            try
            {
                SettingsManager.Save();
            }
            catch (Exception e)
            {
                Logger.Instance.LogError($"[{_tag}] {context} - persist: {e.Message}");
            }
        }

        // ─── Event handlers ───────────────────────────────────────────────

        private static void OnGameStarted ( object sender, EventArgs e )
        {
            // Comparing with true also covers settings being null.
            if (SettingsManager.Settings?.DynamicAccentEnabled != true)
            {
                Logger.Instance.Log($"[{_tag}] OnGameStarted: dynamic accent disabled, ignoring game");
                return;
            }

            var game = GameMonitor.Instance.CurrentGame;
            if (game == null) return;

            // Values are copied here so the background task does not read CurrentGame later, after
            // it may have changed.
            int whId      = game.whId;
            string title  = game.Title;
            // Prefer the portrait grid art; the hero is the fallback for games with no grid.
            string coverPath = !string.IsNullOrEmpty(game.DisplayGridPath)
                ? game.DisplayGridPath
                : game.DisplayHeroPath;

            // Fire and forget: ComputeAndApply catches and logs its own failures.
            System.Threading.Tasks.Task.Run(() => ComputeAndApply(whId, coverPath, title));
        }

        private static void OnThemeChanged ()
        {
            // A theme switch reloads the resources. If an accent is in effect, re-apply it afterwards.
            if (_currentAccent == null) return;

            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            // On the UI thread the override is applied synchronously; otherwise it is queued.
            if (dispatcher.CheckAccess())
                ApplyCurrent();
            else
                dispatcher.InvokeAsync(ApplyCurrent);
        }

        // ─── Computation ──────────────────────────────────────────────────

        private static void ComputeAndApply ( int whId, string coverPath, string title )
        {
            try
            {
                Color accent;
                bool cached;
                lock (_cacheLock)
                {
                    // The lock covers only the lookup, so two concurrent starts of one id may both
                    // extract. Each then writes the same accent for the same cover.
                    cached = _accentCache.TryGetValue(whId, out accent);
                }

                if (!cached)
                {
                    // Decode errors throw out of here to the outer catch, so no cache entry is
                    // stored for that attempt.
                    double? hue = ExtractAccentHue(coverPath);
                    accent      = hue.HasValue
                        ? HslToRgb(hue.Value, CanonicalS, CanonicalL)
                        : DefaultAccent; // No usable hue: shipped defaults rather than garbage.
                    lock (_cacheLock)
                    {
                        _accentCache[whId] = accent;
                    }

                    Logger.Instance.Log($"[{_tag}] ComputeAndApply - '{title}' whId:{whId} hue:{(hue.HasValue ? hue.Value.ToString("F1") : "none")} accent:{accent}");
                }

                // Glow is recomputed from the accent hue each dynamic resolve.
                (double glowHue, _, _) = RgbToHsl(accent.R, accent.G, accent.B);
                // A cover with no usable hue caches DefaultAccent, and so it also gets the shipped
                // glow.
                Color glow = accent == DefaultAccent ? DefaultGlow : BuildGlow(glowHue);

                // State changes and brush replacement happen on the UI thread. Persist then saves
                // the color as DynamicAccentHex, which ResolveAndApply prefers on later resolves.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    _currentAccent = accent;
                    _currentGlow   = glow;
                    ApplyCurrent();
                    Persist(accent);
                });
            }
            catch (Exception e)
            {
                Logger.Instance.LogError($"[{_tag}] ComputeAndApply - '{title}': {e.Message}");
            }
        }

        private static void ApplyCurrent ()
        {
            // With no override there is nothing to apply, and the theme's resources are left
            // untouched.
            if (_currentAccent == null || _currentGlow == null) return;

            ReplaceBrush("zd_SelectionBrush", _currentAccent.Value);
            ReplaceBrush("zd_GlowSelectionBrush", _currentGlow.Value);
            ReplaceBrush("zd_AccentBrush", _currentAccent.Value);
            ThemeManager.ApplyAccentGlow(_currentAccent.Value, SettingsManager.Settings?.EnableAccentGlow ?? true);
            // Broadcast so listeners that don't use DynamicResource can follow.
            AccentChanged?.Invoke();
        }

        private static void ReplaceBrush(string key, Color color)
        {
            var app = Application.Current;
            if (app == null) return;

            // Replace the Application-level entry with a fresh frozen brush instead of mutating the
            // shared SolidColorBrush.
            var frozen = new SolidColorBrush(color);
            frozen.Freeze();
            // Assigning a new object to the key, rather than changing the old brush, is what makes
            // DynamicResource references refresh.
            app.Resources[key] = frozen;

            Logger.Instance.Log($"[{_tag}] replace '{key}' -> {color}");
        }

        private static void Persist ( Color accent )
        {
            try
            {
                if (SettingsManager.Settings == null)
                {
                    Logger.Instance.LogError($"[{_tag}] Persist skipped: Settings is null");
                    return;
                }
                SettingsManager.Settings.DynamicAccentHex = accent.ToString();
                SettingsManager.Save();
                Logger.Instance.Log($"[{_tag}] persisted DynamicAccentHex={accent}");
            }
            catch (Exception e)
            {
                Logger.Instance.LogError($"[{_tag}] Persist: {e.Message}");
            }
        }

        /// <summary>Returns the dominant hue (0-360) of the cover art, or null if unusable.</summary>
        private static double? ExtractAccentHue ( string coverPath )
        {
            // A missing or unset cover path yields null, which ComputeAndApply turns into the
            // shipped default accent.
            if (string.IsNullOrEmpty(coverPath) || !File.Exists(coverPath))
            {
                Logger.Instance.Log($"[{_tag}] ExtractAccentHue - cover not found: '{coverPath}'");
                return null;
            }

            var src = new BitmapImage();
            src.BeginInit();
            src.CacheOption    = BitmapCacheOption.OnLoad;
            src.CreateOptions  = BitmapCreateOptions.IgnoreColorProfile;
            src.UriSource      = new Uri(coverPath, UriKind.Absolute);
            // Decoding at 32×32 caps the sample at 1024 pixels. A distorted aspect ratio does not
            // matter for a hue histogram.
            src.DecodePixelWidth  = 32;
            src.DecodePixelHeight = 32;
            src.EndInit();
            src.Freeze();
            DecodeAudit.Log("AccentSample", coverPath, 32, src);

            // In Bgra32, each pixel is laid out as B, G, R, A, which matches the indices read in
            // the loop.
            var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            bgra.Freeze();

            int w      = bgra.PixelWidth;
            int h      = bgra.PixelHeight;
            byte[] buf = new byte[w * h * 4];
            bgra.CopyPixels(buf, w * 4, 0);

            int[] bucketCount    = new int[HueBuckets];
            double[] bucketHue   = new double[HueBuckets];
            double[] bucketSat   = new double[HueBuckets];

            for (int i = 0; i < buf.Length; i += 4)
            {
                byte alpha = buf[i + 3];
                // Mostly transparent pixels are skipped so empty regions of the image do not vote.
                if (alpha < 128) continue;

                byte b = buf[i], g = buf[i + 1], r = buf[i + 2];
                (double pixH, double pixS, double pixL) = RgbToHsl(r, g, b);

                if (pixS < MinSaturation ||
                    pixL < MinLightness ||
                    pixL > MaxLightness) continue;

                // The Math.Min clamp keeps a hue at or just under 360 inside the last bucket
                // instead of indexing past the array.
                int bucket = Math.Min((int)(pixH / (360.0 / HueBuckets)), HueBuckets - 1);
                bucketCount[bucket]++;
                bucketHue[bucket] += pixH;
                bucketSat[bucket] += pixS;
            }

            // Score = freq × avgSat — dominant color that also happens to be vivid.
            int best  = -1;
            // Because score must beat 0, a bucket whose pixels all sum to zero saturation cannot
            // win, and ties keep the lower bucket.
            double bestScore = 0;
            for (int i = 0; i < HueBuckets; i++)
            {
                if (bucketCount[i] == 0) continue;
                // This simplifies to the bucket's total saturation. For example, 10 pixels
                // averaging 0.5 score 5 and beat 12 pixels averaging 0.4, which score 4.8.
                double score = bucketCount[i] * (bucketSat[i] / bucketCount[i]);
                if (score > bestScore) { bestScore = score; best = i; }
            }

            // Every pixel was transparent or rejected.
            if (best < 0) return null;
            // The mean hue of the winning bucket's pixels, which always lies inside that bucket's
            // 15-degree span.
            return bucketHue[best] / bucketCount[best];
        }

        /// <summary>Glow brighter and more saturated than the fill, computed from the same hue so the
        /// pair always stays coherent.</summary>
        private static Color BuildGlow ( double hue )
            => HslToRgb(hue,
                Math.Min(1.0, 0.52),
                 Math.Min(0.85, 0.58));

        /// <summary>
        /// Returns hue in degrees from 0 to under 360, with saturation and lightness from 0 to 1.
        /// </summary>
        private static (double h, double s, double l) RgbToHsl ( byte r, byte g, byte b )
        {
            double rf = r / 255.0, gf = g / 255.0, bf = b / 255.0;
            double max = Math.Max(rf, Math.Max(gf, bf));
            double min = Math.Min(rf, Math.Min(gf, bf));
            double l   = (max + min) / 2;

            // Equal channels mean an achromatic color; returning early avoids dividing by a zero
            // delta.
            if (max == min) return (0, 0, l);

            double delta = max - min;
            double s     = l > 0.5 ? delta / (2 - max - min) : delta / (max + min);
            double hue;
            // For pure red (255,0,0): max=1, min=0, l=0.5, s=1, and hue=(0−0)/1+0=0. Adding 6 when
            // G is below B maps negative sectors into 300–360.
            if (max == rf)      hue = (gf - bf) / delta + (gf < bf ? 6 : 0);
            else if (max == gf) hue = (bf - rf) / delta + 2;
            else                hue = (rf - gf) / delta + 4;

            return (hue * 60, s, l);
        }

        private static Color HslToRgb ( double h, double s, double l )
        {
            // Normalizes any hue, including negative or over-360 values, into [0,1). For example,
            // −30 becomes 330 and then 0.9167.
            h = ((h % 360) + 360) % 360 / 360.0;
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            double p = 2 * l - q;
            // The red and blue channels sample the same curve a third of a turn ahead of and
            // behind green.
            double r = HueToRgb(p, q, h + 1.0 / 3);
            double g = HueToRgb(p, q, h);
            double b = HueToRgb(p, q, h - 1.0 / 3);
            return Color.FromArgb(255,
                (byte)Math.Round(r * 255),
                (byte)Math.Round(g * 255),
                (byte)Math.Round(b * 255));
        }

        private static double HueToRgb ( double p, double q, double t )
        {
            // Shifted inputs lie within one unit of [0,1], so a single wrap step suffices.
            if (t < 0) t++;
            if (t > 1) t--;
            if (t < 1.0 / 6)     return p + (q - p) * 6 * t;
            if (t < 1.0 / 2)     return q;
            if (t < 2.0 / 3)     return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }
    }
}
