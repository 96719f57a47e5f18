using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SybeTix.Interface;
using SybeTix.Input;
using SybeTix.Models;
using SybeTix.Services;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.Downloads;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Navigation;
using SybeTix.Localization;
using SybeTix.Util;

namespace SybeTix.Controls;

public partial class DownloadsControl : UserControl, INavigationZone
{
    private const string Tag = "[Downloads]";

    private int _currentIndex;
    private bool _subscribed;
    private static readonly RemoteImageCache ArtCache = new("[DownloadsArt]", () => AppPaths.OwnedArtCacheDir, false, 2097152);

    public IVistaNavegable Navegador { get; set; } = null!;
    public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();
    public ObdaVel.Navigation.NavigationLayer? OverlayNavLayer { get; set; }
    public Action? OnBack { get; set; }

    private readonly List<RowVisual> _rowVisuals = new();
    private List<DownloadQueueRow> _rows = new();

    // Poster art is wider than it is tall, and a game with no store art has
    // no picture to speak of — a square box cut the cover art at both edges.
    private const double ArtWidth = 142;
    private const double ArtHeight = 80;

    // Small enough to sit beside the title, decoded small enough to stay crisp at it.
    private const double BadgeSize = 40;
    private const int BadgeDecodeWidth = 80;

    // The gap between the columns. It has to be a margin rather than column
    // spacing: an empty column would not stretch to hold it.
    private const double ColumnGap = 18;

    public DownloadsControl()
    {
        InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after Unloaded when the control is re-parented, so the flag keeps
        // the handler attached exactly once and lets Unloaded detach it only when it was attached.
        if (!_subscribed)
        {
            DownloadQueueService.Changed += OnQueueChanged;
            _subscribed = true;
        }
        Rebuild();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed) return;
        DownloadQueueService.Changed -= OnQueueChanged;
        _subscribed = false;
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the rebuild is queued on the dispatcher rather
    /// than run inline; several queued rebuilds each read a fresh snapshot, so a late one never
    /// paints stale rows.
    /// </summary>
    private void OnQueueChanged() => Dispatcher.BeginInvoke(new Action(Rebuild));

    private void Rebuild()
    {
        // Which download the selection was on survives the swap, so a re-scan
        // progressing does not drift the highlight onto whatever slid up.
        var keptKey = _currentIndex >= 0 && _currentIndex < _rows.Count ? _rows[_currentIndex].Key : null;

        var fresh = DownloadQueueService.Snapshot().ToList();

        // Only a row that left the queue says anything about a cache entry;
        // one still here is kept by the pass's own keep-list, and forgetting
        // it anyway would only make its next frame logs repeat.
        foreach (var gone in _rows)
        {
            // Keys compare case-insensitively here, matching FetchArtAsync's check, while the
            // selection lookup below compares them exactly.
            if (!fresh.Any(r => string.Equals(r.Key, gone.Key, StringComparison.OrdinalIgnoreCase)))
                DownloadRowLookup.ForgetArtLog(gone.Key);
        }

        // A store scan re-emits the whole snapshot a few times a second, so
        // ordinarily the rebuild re-stamps the same rows from the same
        // text. Dozens of frames and text pieces a redraw never comes back
        // for — when the render layer is starved they are what it starves on
        // — while a shifted selection still rebuilds, because a repainted
        // border would not show a moved highlight.
        if (CanUpdateInPlace(fresh))
        {
            // The in-place path assumes _rowVisuals lines up one-to-one with the fresh rows;
            // CanUpdateInPlace has to hold that, or the loop indexes past the visuals.
            _rows = fresh;
            for (var i = 0; i < _rows.Count; i++)
                Repaint(_rowVisuals[i], _rows[i]);

            // The labels on the action bar depend on the row's state, which may have changed even
            // though no visual was rebuilt.
            NavigationManager.Instance.RefreshActions();
            return;
        }

        _rows = fresh;

        // Both lists are cleared together so a visual's index in _rowVisuals always equals its
        // row's index in _rows; the click handler and UpdateSelection rely on it.
        rowsPanel.Children.Clear();
        _rowVisuals.Clear();
        foreach (var row in _rows)
        {
            var visual = BuildRow(row);
            _rowVisuals.Add(visual);
            rowsPanel.Children.Add(visual.Root);
        }

        var empty = _rows.Count == 0;
        emptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The scroller is collapsed rather than just emptied so the centred empty-state text is
        // not covered by it.
        scroller.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;

        // When the kept download left the queue, FindIndex gives -1 and the old index is reused,
        // clamped into the new range; with no prior selection the old index stands as well.
        var kept = keptKey == null ? _currentIndex : _rows.FindIndex(r => r.Key == keptKey);
        // An empty list pins the index to 0 rather than -1, so Current's bounds check and
        // UpdateSelection stay the only guards against an empty list.
        _currentIndex = _rows.Count == 0 ? 0 : Math.Clamp(kept < 0 ? _currentIndex : kept, 0, _rows.Count - 1);
        UpdateSelection(_currentIndex);
    }

    // The same downloads in the same order, each with the same title and a bar only where one
    // was built: then only the moving parts change, and Repaint covers them.
    private bool CanUpdateInPlace(List<DownloadQueueRow> fresh) =>
        fresh.Count > 0 && fresh.Count == _rows.Count && fresh.Count == _rowVisuals.Count
        && fresh.Select((r, i) => r.Key == _rows[i].Key && r.Title == _rows[i].Title
                                  && (r.Percent is null) == (_rowVisuals[i].Bar is null)).All(same => same);

    // What a scan actually moves between emissions: the operation line, the
    // size, and the bar's value. The art and the rest are fixed for as long
    // as the row is in the queue.
    private static void Repaint(RowVisual visual, DownloadQueueRow row)
    {
        visual.Operation.Text = OperationLine(row);

        // A size that drops to zero or disappears leaves the last shown figure in place, and a row
        // built without a size block never gains one here; only a rebuild adds or removes the
        // block.
        if (visual.Size is { } size && row.TotalBytes is > 0 and var bytes)
            size.Text = DiskSpaceRules.FormatSize(bytes, Culture);

        // Clamped because the bar's range is 0 to 100; a percent of 104, say, would otherwise be
        // coerced silently and -3 would render as empty anyway, so the clamp keeps Value equal to
        // what is drawn.
        if (visual.Bar is { } bar && row.Percent is { } percent)
            bar.Value = Math.Clamp(percent, 0, 100);
    }

    private static CultureInfo Culture =>
        LocalizationManager.CurrentCulture ?? CultureInfo.CurrentUICulture;

    private static string OperationLine(DownloadQueueRow row)
    {
        // An untranslated state key falls back to the key itself so the line is never blank.
        var state = LocalizationManager.GetString(DownloadActions.StateWordKey(row.State))
                    ?? DownloadActions.StateWordKey(row.State);
        // One source of truth for the line; see LibraryControl.OperationTextFor.
        return LibraryControl.OperationTextFor(row, state);
    }

    private DownloadQueueRow? Current =>
        _currentIndex >= 0 && _currentIndex < _rows.Count ? _rows[_currentIndex] : null;

    // ---- Rows -------------------------------------------------------------

    private sealed record RowVisual(Border Root, TextBlock Operation, TextBlock? Size, ProgressBar? Bar);

    private RowVisual BuildRow(DownloadQueueRow row)
    {
        var culture = Culture;

        // Three columns: the store badge, the artwork, then the words one
        // square apart — the same shape the home page's recent tile draws
        // (LibraryControl.RecentTileBorder), so a download reads alongside the
        // library rather than as a differently drawn object. Text is four
        // blocks down the spine, not a line: the picture sits between badge
        // and words, so one long line would spend its width on empty space
        // and run off the end besides.
        var stack = new Grid { Margin = new Thickness(ColumnGap, 14, ColumnGap, 14) };
        // Fixed widths for badge and art keep every row's text column starting at the same x, so
        // titles line up down the list.
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(BadgeSize) });
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ArtWidth) });
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var badge = StoreBadge(row.Provider);
        if (badge != null)
            stack.Children.Add(badge);

        // UniformToFill with the frame's ClipToBounds crops overflowing art to the 142 by 80 box
        // instead of letterboxing it.
        var artImage = new Image { Stretch = Stretch.UniformToFill };
        var artFrame = new Border
        {
            Width = ArtWidth,
            Height = ArtHeight,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(ColumnGap, 0, 0, 0)
        };
        artFrame.SetResourceReference(Border.BackgroundProperty, "zd_DividerBrush");
        artFrame.Child = artImage;
        Grid.SetColumn(artFrame, 1);
        ShowArt(row, artImage);
        stack.Children.Add(artFrame);

        var details = new StackPanel
        {
            Margin = new Thickness(ColumnGap, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 2);

        var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
        var title = new TextBlock
        {
            Text = row.Title,
            FontSize = 22,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextBrush");
        titleLine.Children.Add(title);
        details.Children.Add(titleLine);

        var operation = new TextBlock
        {
            Text = OperationLine(row),
            FontSize = 17,
            Margin = new Thickness(0, 6, 0, 0)
        };
        operation.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextMutedBrush");
        details.Children.Add(operation);

        TextBlock? size = null;
        if (row.TotalBytes is > 0 and var bytes)
        {
            size = new TextBlock
            {
                // Of what is being fetched, which is not what is on disk yet —
                // that is a separate number, and the bar's is its fraction.
                Text = DiskSpaceRules.FormatSize(bytes, culture),
                FontSize = 16,
                Margin = new Thickness(0, 2, 0, 0)
            };
            size.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextMutedBrush");
            details.Children.Add(size);
        }

        ProgressBar? bar = null;
        if (row.Percent is { } percent)
        {
            bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = Math.Clamp(percent, 0, 100),
                Height = 6,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Focusable = false
            };
            bar.SetResourceReference(Control.ForegroundProperty, "zd_SelectionBrush");
            bar.SetResourceReference(Control.BackgroundProperty, "zd_DividerBrush");
            bar.SetResourceReference(Control.BorderBrushProperty, "zd_DividerBrush");
            details.Children.Add(bar);
        }

        stack.Children.Add(details);

        var root = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(3),
            BorderBrush = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 12),
            Child = stack
        };
        root.SetResourceReference(Border.BackgroundProperty, "zd_ItemBackgroundBrush");

        // Click-to-run, as the other lists do (EntitlementsControl,
        // AccountsSettingsControl): select the tapped row, then carry out its
        // primary action.
        root.MouseLeftButtonUp += (_, _) =>
        {
            // The index is looked up at click time, not captured when the row is built, because
            // rows can be rebuilt or reordered after this handler is attached.
            var index = _rowVisuals.FindIndex(v => ReferenceEquals(v.Root, root));
            if (index < 0) return;

            // Making this the active zone first means the action bar refreshed by UpdateSelection
            // belongs to this screen before the primary action runs.
            NavigationManager.Instance.SetActiveZone(this);
            UpdateSelection(index);
            RunPrimary();
        };

        return new RowVisual(root, operation, size, bar);
    }

    // The store's badge for where the download came from — the credential's
    // mark, which is truer than the executable's for a row from any store at
    // all. Built only when there is one to show: a column with nothing in it
    // would still take its width and indent the artwork by that much.
    private static Image? StoreBadge(string? provider)
    {
        // A throwaway Game is used only to reach the badge path resolution for a provider name; it
        // is never stored.
        var probe = new Game { LibrarySource = provider };
        var path = probe.LibraryBadgePath;
        if (string.IsNullOrWhiteSpace(path)) return null;

        var source = LoadLocal(path, BadgeDecodeWidth);
        if (source == null) return null;

        var image = new Image
        {
            Source = source,
            Width = BadgeSize,
            Height = BadgeSize,
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(image, 0);
        return image;
    }

    // ---- Art --------------------------------------------------------------

    private void ShowArt(DownloadQueueRow row, Image target)
    {
        DownloadRowArtSet set;
        try
        {
            set = DownloadRowLookup.ArtFor(row, key => ArtCache.GetCachedPath(key));
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} art for {row.Provider} row failed: {ex.GetType().Name}");
            return;
        }

        if (set.LocalPath is { } local)
        {
            // Decoded at 1.5 times the frame width, 142 × 1.5 = 213, rounded up to 213 pixels, so
            // the art stays sharp at modest display scaling without decoding the full file.
            var source = LoadLocal(local, (int)Math.Ceiling(ArtWidth * 1.5));
            if (source != null)
            {
                target.Source = source;
                return;
            }
        }

        // With no cached file the frame shows its divider background until the fetch completes; a
        // failed fetch leaves it that way.
        if (set.Url != null)
            _ = FetchArtAsync(row.Key, set.Url, target);
    }

    private async Task FetchArtAsync(string key, string url, Image target)
    {
        string? path;
        try
        {
            // ConfigureAwait(false) lets the download and caching run off the UI thread;
            // everything touching the Image is marshalled back below.
            path = await ArtCache.EnsureCachedAsync(url).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{Tag} art fetch failed for {key}: {ex.GetType().Name}");
            return;
        }

        if (path == null) return;

        await Dispatcher.InvokeAsync(() =>
        {
            // The row may have left the queue, or the list been rebuilt, while the fetch ran; a
            // target no longer on screen is skipped only when its key is gone entirely.
            if (!_rows.Any(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase))) return;
            var source = LoadLocal(path, (int)Math.Ceiling(ArtWidth * 1.5));
            if (source != null) target.Source = source;
        }, DispatcherPriority.Background);
    }

    private static ImageSource? LoadLocal(string path, int decodeWidth)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully during EndInit so the cache file is not kept open, and
            // Freeze lets the bitmap be shared across rows and threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = decodeWidth;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    // ---- Selection --------------------------------------------------------

    public void FocusFirst() => UpdateSelection(0);
    public void RestoreFocus() => UpdateSelection(_currentIndex);

    public void ClearSelection()
    {
        foreach (var row in _rowVisuals) Deselect(row.Root);
    }

    public bool MoveFocus(Direction direction)
    {
        if (_rows.Count == 0) return false;

        var next = direction switch
        {
            Direction.Up => _currentIndex - 1,
            Direction.Down => _currentIndex + 1,
            _ => _currentIndex
        };

        // Left and Right map to the current index and so report false, letting navigation pass to
        // a linked zone; the ends of the list do the same.
        if (next == _currentIndex || next < 0 || next >= _rows.Count) return false;

        UpdateSelection(next);
        return true;
    }

    private void UpdateSelection(int index)
    {
        // Also reached from FocusFirst and RestoreFocus when the list is empty, where there is
        // nothing to highlight.
        if (_rowVisuals.Count == 0)
        {
            _currentIndex = 0;
            return;
        }

        _currentIndex = Math.Clamp(index, 0, _rowVisuals.Count - 1);

        for (var i = 0; i < _rowVisuals.Count; i++)
        {
            if (i == _currentIndex)
                Select(_rowVisuals[i].Root);
            else
                Deselect(_rowVisuals[i].Root);
        }

        // Keeps the controller's selection visible inside the scroller as it moves past the
        // viewport.
        _rowVisuals[_currentIndex].Root.BringIntoView();
        NavigationManager.Instance.RefreshActions();
    }

    // Same resource keys LibraryControl.SelectTile uses, so a selected
    // download reads as the selected game does rather than inventing a second
    // rendering.
    private static void Select(Border visual)
    {
        visual.SetResourceReference(Border.BackgroundProperty, "zd_ItemBackgroundSelectedBrush");
        visual.SetResourceReference(Border.BorderBrushProperty, "zd_SelectionBrush");
        visual.Effect = SharedEffects.XboxGlow;
    }

    private static void Deselect(Border visual)
    {
        visual.SetResourceReference(Border.BackgroundProperty, "zd_ItemBackgroundBrush");
        visual.BorderBrush = Brushes.Transparent;
        visual.Effect = null;
    }

    // ---- Contextual actions -----------------------------------------------

    public List<ContextualAction> GetAvailableActions()
    {
        // Back is always offered, even with no row selected, so the screen can always be left.
        var actions = new List<ContextualAction>
        {
            new()
            {
                InputButton = UIAction.B,
                Label = LocalizationManager.GetString("back") ?? "Back",
                Callback = () => OnBack?.Invoke()
            }
        };

        var row = Current;
        if (row == null) return actions;

        var primary = DownloadActions.Primary(row);
        if (primary != DownloadAction.None)
        {
            actions.Add(new ContextualAction
            {
                InputButton = UIAction.A,
                Label = Label(primary, row.Provider),
                Callback = RunPrimary
            });
        }

        // Always on an unfinished row, whether it is running or merely held:
        // a paused row that could not be stopped would be the worst case.
        if (DownloadActions.OffersCancel(row))
        {
            actions.Add(new ContextualAction
            {
                InputButton = UIAction.X,
                Label = Label(DownloadAction.Cancel, row.Provider),
                Callback = () => Run(DownloadAction.Cancel)
            });
        }

        var game = DownloadRowLookup.GameFor(row);
        if (game != null)
        {
            // The same menu the game's own page uses, on the game itself: a
            // finished row's only route to it, and a kept game's too.
            actions.Add(new ContextualAction
            {
                InputButton = UIAction.Y,
                Label = LocalizationManager.GetString("game_details") ?? "Details",
                Callback = () => GameDetailNavigator.Open(game)
            });
        }

        if (DownloadActions.Menu(row).Count > 0)
        {
            actions.Add(new ContextualAction
            {
                InputButton = UIAction.Start,
                Label = LocalizationManager.GetString("context_menu") ?? "Options",
                Callback = OpenMenu
            });
        }

        return actions;
    }

    public void HandleAction(UIAction inputButton)
    {
        // Dispatch goes through the same list the action bar shows, so a button does nothing
        // unless its label is on screen.
        var callback = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback;
        callback?.Invoke();
    }

    private static string Label(DownloadAction action, string? provider)
        => LocalizationManager.GetString(DownloadActions.LabelKey(action, provider))
           ?? DownloadActions.LabelKey(action, provider);

    private void RunPrimary()
    {
        var row = Current;
        if (row != null) Run(DownloadActions.Primary(row));
    }

    // ---- Actions ----------------------------------------------------------

    private void Run(DownloadAction action)
    {
        var row = Current;
        if (row == null) return;

        // A notice belongs to the last action only; it is cleared before each new one so a stale
        // message never sits under a later result.
        ClearNotice();
        Logger.Instance.Log($"{Tag} {action} on {row.Provider} '{row.Title}' state={row.State} controls={row.Controls}");

        // Each store's own module runs the verb (DownloadCommands); a dismiss only drops the row.
        DownloadCommands.Run(action, row, this, ShowNotice, DownloadQueueService.Dismiss);
    }

    private void ShowNotice(string key)
    {
        noticeText.Text = LocalizationManager.GetString(key) ?? key;
        noticeBox.Visibility = Visibility.Visible;
    }

    private void ClearNotice()
    {
        noticeText.Text = string.Empty;
        noticeBox.Visibility = Visibility.Collapsed;
    }

    // ---- Menu -------------------------------------------------------------

    private void OpenMenu()
    {
        var row = Current;
        if (row == null) return;

        var actions = DownloadActions.Menu(row);
        if (actions.Count == 0) return;

        var options = new System.Collections.ObjectModel.ObservableCollection<ComboOption>();
        foreach (var action in actions)
            options.Add(new ComboOption { Id = action.ToString(), Texto = Label(action, row.Provider) });
        // The trailing None entry closes the menu without acting; the handler below ignores it.
        options.Add(new ComboOption { Id = nameof(DownloadAction.None), Texto = LocalizationManager.GetString("cancel") ?? "Cancel" });

        var overlay = new MessageBoxOverlay(
            options,
            options[0],
            title: row.Title,
            body: OperationLine(row))
        {
            OnSelected = chosen =>
            {
                if (chosen is not ComboBoxItemX item) return;
                // Ids are enum names written above, so parsing recovers the action; anything
                // unparsable is ignored.
                if (!Enum.TryParse<DownloadAction>(item.id, out var action) || action == DownloadAction.None) return;

                // Overlays are closed before the action runs, so a confirmation the action opens,
                // such as the cancel prompt, is not hidden with the menu.
                MainWindow.Instance.HideOverlaysToAnchor(this);
                Run(action);
            }
        };

        MainWindow.Instance.ShowOverlay(overlay, playSound: false);
        NavigationManager.Instance.PushOverlay(overlay);
    }
}
