using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SybeTix.Util;
using static SybeTix.Controls.StoreStatsCard;

namespace SybeTix.Controls;

/// <summary>
/// Square achievement art with a vector-lock veil for masked cards. Cancels its
/// load on Reload/Unload: virtualised grids recycle one of these across many urls.
/// Decode is async so opening the page never blocks.
/// </summary>
public sealed class AchievementThumb : Border
{
    private const string LogTag = "[AchievementThumb]";
    private const string LockGlyph = "\uE72E"; // Segoe Fluent Icons 'lock'
    private const double DimmedOpacity = 0.35;

    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.Register(nameof(Url), typeof(string), typeof(AchievementThumb),
            new PropertyMetadata(null, (d, _) => ((AchievementThumb)d).Reload()));

    public static readonly DependencyProperty IsMaskedProperty =
        DependencyProperty.Register(nameof(IsMasked), typeof(bool), typeof(AchievementThumb),
            new PropertyMetadata(false, (d, _) => ((AchievementThumb)d).Reload()));

    /// <summary>
    /// De-emphasises a thumbnail without the veil: only the image opacity changes.
    /// </summary>
    public static readonly DependencyProperty IsDimmedProperty =
        DependencyProperty.Register(nameof(IsDimmed), typeof(bool), typeof(AchievementThumb),
            new PropertyMetadata(false, (d, e) =>
                ((AchievementThumb)d)._image.Opacity = (bool)e.NewValue ? DimmedOpacity : 1));

    private readonly Image _image;
    private readonly TextBlock _lock;
    private CancellationTokenSource _cts;

    public string Url { get => (string)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
    public bool IsMasked { get => (bool)GetValue(IsMaskedProperty); set => SetValue(IsMaskedProperty, value); }
    public bool IsDimmed { get => (bool)GetValue(IsDimmedProperty); set => SetValue(IsDimmedProperty, value); }
    /// <summary>Decode height in px. Read when a load starts, so set it before
    /// the control is loaded.</summary>
    public int DecodePixelHeight { get; set; } = 108;

    public AchievementThumb()
    {
        CornerRadius = new CornerRadius(6);
        ClipToBounds = true;
        // A resource reference follows theme changes at runtime, unlike a fixed brush.
        SetResourceReference(BackgroundProperty, "zd_DividerBrush");

        _image = new Image
        {
            Stretch = Stretch.Uniform,
        };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);

        _lock = new TextBlock
        {
            Text = LockGlyph,
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 26,
            Opacity = 0.6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        _lock.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextBrush");

        var panel = new Grid();
        panel.Children.Add(_image);
        // Added after the image so the lock glyph draws on top of it.
        panel.Children.Add(_lock);
        Child = panel;

        Loaded += (_, _) => Reload();
        // Unloading cancels the pending load; Loaded starts it again if the thumb returns.
        Unloaded += (_, _) => Cancel();
    }

    private void Cancel()
    {
        // Disposing after Cancel is fine because LoadAsync holds only the token, and
        // IsCancellationRequested still reads true afterwards.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private void Reload()
    {
        // Cancelling first means at most one load is live per thumb, so an older load cannot
        // overwrite a newer one.
        Cancel();
        // Clearing the source stops recycled thumbs from showing the previous item's art while the
        // new one loads.
        _image.Source = null;
        _lock.Visibility = IsMasked ? Visibility.Visible : Visibility.Collapsed;

        string url = Url;
        // Masked thumbs never load art, so the lock veil hides nothing. Before Loaded there is no
        // load; the Loaded handler calls Reload again.
        if (IsMasked || string.IsNullOrEmpty(url) || !IsLoaded)
            return;

        _cts = new CancellationTokenSource();
        _ = LoadAsync(url, _cts.Token); // fire-and-forget: result is guarded by token + url
    }

    private async Task LoadAsync(string url, CancellationToken ct)
    {
        try
        {
            // A cache hit skips the async fetch; a null path from either call means the art is
            // unavailable and the thumb stays blank.
            string path = IconCache.GetCachedPath(url) ?? await IconCache.EnsureCachedAsync(url, ct);
            if (path == null || ct.IsCancellationRequested)
                return;

            // Captured on the UI thread so the background decode never reads the dependency
            // object.
            int decodeHeight = DecodePixelHeight;
            // Freeze in Decode lets the bitmap built on a pool thread be assigned to the Image on
            // the UI thread.
            var bmp = await Task.Run(() => Decode(path, decodeHeight), ct);
            // Url is compared again because a recycled thumb may now show another url; without
            // this, stale art could land on the wrong card.
            if (bmp == null || ct.IsCancellationRequested || !string.Equals(Url, url, StringComparison.Ordinal))
                return; // recycled to another url while decoding

            _image.Source = bmp;
        }
        catch (OperationCanceledException) { /* recycled / unloaded - expected */ }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{LogTag} load failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Decode to the display size only (full-res frozen per item is the main
    /// memory cost in long lists).
    /// DecodePixelHeight only, NOT both dims: setting both distorts the
    /// aspect ratio of non-square art.
    /// CacheOption.OnLoad: the file is read fully during EndInit and the
    /// stream is closed, so no handle stays pinned per thumb.
    /// </summary>
    private static BitmapImage Decode(string path, int decodePixelHeight)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path, UriKind.Absolute);
            // With only the height set, width scales to keep the aspect ratio; 108 px tall art at
            // 2:1 decodes to 216 px wide.
            bmp.DecodePixelHeight = decodePixelHeight;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{LogTag} decode failed for '{path}': {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
