/*
 * Produces a frosted backdrop for overlays by capturing the main window at reduced size, baking a
 * Gaussian blur into a frozen bitmap, and pointing an ImageBrush's viewbox at the region behind a
 * given element. Callers use CaptureFor first, then pass its result to ApplyTo. When capture is
 * unavailable or fails, the blur element is collapsed and the layer gets one shared translucent
 * dark brush. SetGameRunning(true) switches capture off, and the volatile flag lets it be set from
 * any thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SybeTix.Util;

namespace SybeTix.Interface
{
    public static class OverlayBackdrop
    {
        private static readonly SolidColorBrush _fallbackBrush = CreateFallbackBrush();

        private static volatile bool _gameRunning;

        public static bool IsBlurAvailable => !_gameRunning;

        public static void SetGameRunning(bool running)
        {
            _gameRunning = running;
            Logger.Instance.Log($"[OverlayBackdrop] SetGameRunning - running:{running}");
        }

        /// <summary>
        /// Returns null while a game is flagged running, for a null source, or before layout
        /// (ActualWidth under 1). Example: a 1920x1080 window at scale 0.12 gives 230x129, with
        /// each side truncated and clamped to at least 1.
        /// </summary>
        public static RenderTargetBitmap? CaptureSnapshot(FrameworkElement source, double scale = 0.12)
        {
            if (_gameRunning || source == null || source.ActualWidth < 1)
                return null;

            try
            {
                int w = Math.Max(1, (int)(source.ActualWidth * scale));
                int h = Math.Max(1, (int)(source.ActualHeight * scale));

                var drawingVisual = new DrawingVisual();
                using (var context = drawingVisual.RenderOpen())
                {
                    // Stretch.Fill squeezes the whole visual into the small rectangle, which is
                    // what performs the downscale.
                    var brush = new VisualBrush(source) { Stretch = Stretch.Fill };
                    context.DrawRectangle(brush, null, new Rect(0, 0, w, h));
                }

                var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(drawingVisual);
                // Frozen bitmaps are immutable and can be shared across threads and brushes.
                bitmap.Freeze();

                var baked = BakeBlur(bitmap, w, h);
                // blurBaked is false when BakeBlur fell back to returning its unblurred input.
                Logger.Instance.Log($"[OverlayBackdrop] CaptureSnapshot - {w}x{h} scale:{scale} blurBaked:{!ReferenceEquals(baked, bitmap)}");
                return baked;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[OverlayBackdrop] CaptureSnapshot failed - {ex.Message} Stack:{ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Renders the bitmap through an Image carrying a radius-5 BlurEffect into a new bitmap of
        /// the same size. Measure and Arrange give the Image a size, because it is never placed in
        /// a visual tree. On any failure the sharp input is returned instead of null.
        /// </summary>
        private static RenderTargetBitmap BakeBlur(RenderTargetBitmap bitmap, int width, int height)
        {
            try
            {
                var blurImage = new Image
                {
                    Source = bitmap,
                    Effect = new System.Windows.Media.Effects.BlurEffect
                    {
                        Radius = 5,
                        KernelType = System.Windows.Media.Effects.KernelType.Gaussian
                    }
                };
                blurImage.Measure(new Size(width, height));
                blurImage.Arrange(new Rect(0, 0, width, height));

                var blurred = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                blurred.Render(blurImage);
                blurred.Freeze();
                return blurred;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[OverlayBackdrop] BakeBlur failed - {ex.Message} Stack:{ex.StackTrace}");
                return bitmap;
            }
        }

        /// <summary>
        /// Expresses the element's bounds as fractions of the host's size, the form a relative
        /// viewbox takes. Example: a 400x300 element at (100,50) in a 1000x500 host gives (0.1,
        /// 0.1, 0.4, 0.6). element must be a descendant of host, or TransformToAncestor throws.
        /// </summary>
        public static Rect GetRelativeViewbox(FrameworkElement element, FrameworkElement host)
        {
            var abs = element.TransformToAncestor(host).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            var r = new Rect(abs.X / host.ActualWidth, abs.Y / host.ActualHeight, abs.Width / host.ActualWidth, abs.Height / host.ActualHeight);
            Logger.Instance.LogDebug($"[OverlayBackdrop] GetRelativeViewbox - ({r.X:F3},{r.Y:F3},{r.Width:F3},{r.Height:F3})");
            return r;
        }

        public static RenderTargetBitmap? CaptureFor(FrameworkElement blurRect, Grid backdropLayer)
        {
            // The whole main window is captured, not just the blur element's area; ApplyTo crops
            // it through the viewbox.
            var snapshot = CaptureSnapshot(MainWindow.Instance);
            if (snapshot == null)
            {
                blurRect.Visibility = Visibility.Collapsed;
                backdropLayer.Background = GetFallbackBrush();
            }
            return snapshot;
        }

        /// <summary>
        /// A null snapshot is ignored, leaving the fallback that CaptureFor already set. tag only
        /// prefixes the error log line.
        /// </summary>
        public static void ApplyTo(RenderTargetBitmap? snapshot, FrameworkElement blurRect, ImageBrush brush, Grid backdropLayer, string tag)
        {
            if (snapshot == null)
                return;
            try
            {
                brush.Viewbox = GetRelativeViewbox(blurRect, MainWindow.Instance);
                brush.ImageSource = snapshot;
                blurRect.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[{tag}] ApplyBackdrop - {ex.Message} Stack:{ex.StackTrace}");
                blurRect.Visibility = Visibility.Collapsed;
                backdropLayer.Background = GetFallbackBrush();
            }
        }

        public static SolidColorBrush GetFallbackBrush() => _fallbackBrush;

        private static SolidColorBrush CreateFallbackBrush()
        {
            // About 85% opaque (217 of 255) near-black, frozen so the one static instance can be
            // shared by every caller.
            var brush = new SolidColorBrush(Color.FromArgb(217, 13, 13, 18));
            brush.Freeze();
            return brush;
        }
    }
}
