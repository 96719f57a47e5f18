/*
 * Presents online artwork candidates for one artwork type ("hero" or any other type, laid out as
 * box art) in a controller-navigable grid, with a local-image import row below it. The game-driven
 * constructor writes the chosen image into the image cache and records its relative path on the
 * game and in the database. The query-driven constructor hands the image bytes to a caller
 * delegate instead. Loading starts from the Loaded event: skeleton cells are replaced by
 * candidates, and thumbnails then download at most four at a time, with failed ones removed from
 * the grid. The _loading and _applying flags gate navigation and input, and Unloaded clears the
 * cells and tells pending thumbnail work to stop.
 */
using System.Windows;
using System.Windows.Controls;
using SybeTix.Data;
using SybeTix.Interface;
using SybeTix.Input;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Util;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace SybeTix.Controls;

public partial class ArtworkPickerOverlay : UserControl, INavigationZone, INotifyPropertyChanged
{
    /// <summary>
    /// Null in the query-driven flow; only the game-mode paths (ApplyArtworkAsync and the game
    /// branches of the log lines) dereference it.
    /// </summary>
    private readonly SybeTix.Models.Game? _game;
    private readonly string _artworkType;
    private readonly Action? _onApplied;
    private readonly INavigationZone? _anchor;

    /// <summary>
    /// Index into Cells of the highlighted cell. UpdateSelection and RemoveCell clamp it into
    /// range, and it is kept while the local row has focus so that Up can return to the same cell.
    /// </summary>
    private int _currentIndex = 0;
    /// <summary>
    /// Distinguishes the first Loaded event, which always fetches, from later re-entries after an
    /// unload.
    /// </summary>
    private bool _initialized = false;
    /// <summary>
    /// True while an apply is running; it blocks navigation, actions, clicks and a second apply. It
    /// is reset only on failure, because success closes the overlay.
    /// </summary>
    private bool _applying = false;
    /// <summary>
    /// True when focus sits on the local-import button rather than the grid; LocalRowSelected
    /// mirrors it for the view.
    /// </summary>
    private bool _localRowFocused = false;

    // Set only through the name-driven constructor: candidates are searched by _query and
    // the selected image is handed to _applyAsync (which owns the save) instead of being
    // persisted here. Decided by which constructor is used, never toggled afterwards.
    private readonly string _query;
    /// <summary>
    /// Receives the image bytes and their extension (with leading dot, possibly empty) and returns
    /// whether the save succeeded; its being non-null is what defines NameMode.
    /// </summary>
    private readonly Func<byte[], string, Task<bool>>? _applyAsync;
    private bool NameMode => _applyAsync != null;

    // Set once in the constructor, depending on _artworkType.
    public int Columns { get; }
    /// <summary>
    /// Hero cells are 330x110 (3:1) and other types are 196x294 (2:3); both constructors apply the
    /// same pair.
    /// </summary>
    public double CellWidth { get; }
    public double CellHeight { get; }

    public string UseLocalLabel { get; }

    /// <summary>
    /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
    /// </summary>
    private bool _localRowSelected;
    public bool LocalRowSelected
    {
        get => _localRowSelected;
        set { _localRowSelected = value; Notify(); }
    }

    /// <summary>
    /// Holds skeleton placeholders first, then one cell per candidate. Removing a cell whose
    /// thumbnail failed shifts the later indices, which RemoveCell compensates for.
    /// </summary>
    public ObservableCollection<ArtworkCell> Cells { get; } = new();

    public IVistaNavegable? Navegador { get; set; }
    public ObdaVel.Navigation.NavigationLayer? OverlayNavLayer { get; set; }
    public Dictionary<Interface.Direction, INavigationZone> LinkedZones { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName makes a call from the LocalRowSelected setter raise the event with that
    /// property's name.
    /// </summary>
    private void Notify([CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// True from construction until the candidate request returns; meanwhile MoveFocus and cell
    /// clicks are ignored, and FocusFirst does not treat the empty grid as final.
    /// </summary>
    private bool _loading = true;

    // Game-driven flow: artwork for a library game, keyed by its whId.
    public ArtworkPickerOverlay(SybeTix.Models.Game game, string artworkType, Action? onApplied = null,
        INavigationZone? anchor = null)
    {
        _game = game;
        _artworkType = artworkType;
        _onApplied = onApplied;
        _anchor = anchor;

        // Column count and cell size are fixed per instance; for example, hero gives 3 columns of
        // 330x110, while box art gives 5 columns of 196x294.
        if (artworkType == "hero")
        {
            Columns = 3;
            CellWidth = 330;
            CellHeight = 110;
        }
        else
        {
            Columns = 5;
            CellWidth = 196;
            CellHeight = 294;
        }

        // Each localized lookup falls back to an English literal when the key yields null.
        UseLocalLabel = LocalizationManager.GetString("options_use_local") ?? "Use local image";

        InitializeComponent();
        // Bindings in the XAML resolve against this control's own properties.
        DataContext = this;
        DecodeAudit.Track(this, "PickerInstance");

        overlayTitle.Text = LocalizationManager.GetString(artworkType == "hero"
            ? "options_pick_hero_title" : "options_pick_grid_title")
            ?? (artworkType == "hero" ? "Choose hero image" : "Choose box art");
        // The subtitle names the game the artwork is for.
        overlaySubtitle.Text = _game.DisplayTitle;

        // Placeholders are visible before Loaded starts the network fetch.
        ShowSkeletons();
    }

    // Name-driven flow: there is no library game, candidates are searched with _query and
    // the picked image is passed to applyAsync instead of being saved against a game.
    public ArtworkPickerOverlay(string query, string artworkType, Func<byte[], string, Task<bool>> applyAsync,
        Action? onApplied = null, INavigationZone? anchor = null)
    {
        _game = null;
        // A null query is normalized to empty so the subtitle and log lines never see null.
        _query = query ?? string.Empty;
        _artworkType = artworkType;
        _applyAsync = applyAsync;
        _onApplied = onApplied;
        _anchor = anchor;

        if (artworkType == "hero")
        {
            Columns = 3;
            CellWidth = 330;
            CellHeight = 110;
        }
        else
        {
            Columns = 5;
            CellWidth = 196;
            CellHeight = 294;
        }

        UseLocalLabel = LocalizationManager.GetString("options_use_local") ?? "Use local image";

        InitializeComponent();
        DataContext = this;
        DecodeAudit.Track(this, "PickerInstance");

        overlayTitle.Text = LocalizationManager.GetString(artworkType == "hero"
            ? "options_pick_hero_title" : "options_pick_grid_title")
            ?? (artworkType == "hero" ? "Choose hero image" : "Choose box art");
        // In this flow the subtitle shows the search text.
        overlaySubtitle.Text = _query;

        ShowSkeletons();
    }

    // Decoded at a fixed small size purely to verify the file is a readable image
    // (caller discards it). Returns a Frozen BitmapImage.
    private static BitmapImage LoadBitmap(string path)
    {
        // CacheOption.OnLoad forces the full read and decode inside EndInit, so a file that is not
        // a decodable image throws here, within ApplyArtworkAsync's try. The 64-pixel decode width
        // keeps that check cheap.
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.DecodePixelWidth = 64;
        bmp.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread.
        bmp.Freeze();
        DecodeAudit.Log("PickerValidate", path, 64, bmp);
        return bmp;
    }

    // Decodes thumbnail bytes at a target pixel width rather than their native resolution.
    private static BitmapImage DecodeBitmap(byte[] bytes, int decodeWidth)
    {
        // Disposing the stream at the end of the method is fine because OnLoad has copied all
        // image data before EndInit returns.
        using var ms = new MemoryStream(bytes);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.StreamSource = ms;
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        // A width of zero or less keeps the image's native size.
        if (decodeWidth > 0)
            bmp.DecodePixelWidth = decodeWidth; // aspect ratio preserved from the stream
        bmp.EndInit();
        bmp.Freeze(); // thread-agnostic
        return bmp;
    }

    // Placeholder cells (two rows' worth) shown until the real candidates arrive.
    private void ShowSkeletons()
    {
        Cells.Clear();
        // For box art this gives 5 × 2 = 10 placeholders; for hero it gives 3 × 2 = 6.
        int skeletonCount = Columns * 2;
        for (int i = 0; i < skeletonCount; i++)
            Cells.Add(new ArtworkCell { IsSkeleton = true });
    }

    /// <summary>
    /// Fetches candidates by search text in name mode or by the game's whId otherwise, replaces the
    /// skeletons with real cells, selects the first one, and starts the thumbnail batch without
    /// awaiting it.
    /// </summary>
    private async Task LoadCandidatesAsync()
    {
        List<ArtworkCandidate> candidates;
        if (NameMode)
            candidates = await SybeTixWebAPI.SearchArtworkCandidates(_query, _artworkType);
        else
            candidates = await SybeTixWebAPI.GetArtworkCandidates(_game.whId, _artworkType);
        Logger.Instance.Log($"[ArtworkPickerOverlay] LoadCandidatesAsync - {(NameMode ? $"query:'{_query}'" : $"whId:{_game.whId}")} type:{_artworkType} candidates:{candidates.Count}");

        // The skeletons are cleared before _loading drops, so navigation never becomes active over
        // placeholders.
        Cells.Clear();
        _loading = false;

        // An empty result goes straight to the empty state, which also moves focus to the local
        // row.
        if (candidates.Count == 0)
        {
            ShowEmptyState();
            return;
        }

        string officialText = LocalizationManager.GetString("options_source_official") ?? "Official";
        foreach (var c in candidates)
        {
            var cell = new ArtworkCell { Candidate = c, OfficialBadgeText = officialText };
            DecodeAudit.Track(cell, "CellInstance");
            Cells.Add(cell);
        }

        // Selection is set directly here; scrolling into view waits for the first UpdateSelection.
        _currentIndex = 0;
        Cells[0].IsSelected = true;

        // Fire-and-forget batch: cells fill in as their own downloads land.
        _ = RunThumbnailBatchAsync(Cells.ToList());
    }

    // Bounded concurrency for the thumbnail downloads.
    private const int MaxConcurrentThumbDecodes = 4;

    private async Task RunThumbnailBatchAsync(System.Collections.Generic.List<ArtworkCell> cells)
    {
        // With twelve candidates, four downloads and decodes run while the other eight wait at
        // WaitAsync. Disposal happens only after Task.WhenAll, so every release has completed
        // first.
        using var gate = new SemaphoreSlim(MaxConcurrentThumbDecodes);
        int loaded = 0, skipped = 0;
        await Task.WhenAll(cells.Select(async cell =>
        {
            await gate.WaitAsync();
            try
            {
                // The flag is checked after the slot is acquired, so cells still queued when the
                // overlay unloads make no network call and are counted as skipped.
                if (_unloaded) { skipped++; return; }
                if (await LoadThumbnailAsync(cell)) loaded++;
            }
            finally { gate.Release(); }
        }));
        Logger.Instance.Log($"[ArtworkPickerOverlay] Thumb batch complete - loaded:{loaded} skipped(unload):{skipped} total:{cells.Count}");
    }

    private async Task<bool> LoadThumbnailAsync(ArtworkCell cell)
    {
        // A null result counts as failure: the cell is dropped rather than left blank.
        byte[]? bytes = await SybeTixWebAPI.DownloadBytesAsync(cell.Candidate?.ThumbUrl);
        if (bytes == null)
        {
            RemoveCell(cell);
            return false;
        }

        try
        {
            // Decode widths are about twice the cell width (660 for a 330 hero cell, 400 for a 196
            // box cell), so images stay sharp while using far less memory than the full source.
            int decodeWidth = _artworkType == "hero" ? 660 : 400;
            var img = DecodeBitmap(bytes, decodeWidth);
            cell.Thumbnail = img;
            DecodeAudit.Log("PickerThumb", cell.Candidate?.ThumbUrl ?? string.Empty, decodeWidth, img);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Instance.Log($"[ArtworkPickerOverlay] Thumb decode failed ({cell.Candidate?.ThumbUrl}): {ex.Message}");
            RemoveCell(cell);
            return false;
        }
    }

    /// <summary>
    /// Removes a failed cell while keeping the selection on the same item, or on the nearest one if
    /// the removed cell was the selected one.
    /// </summary>
    private void RemoveCell(ArtworkCell cell)
    {
        int idx = Cells.IndexOf(cell);
        if (idx < 0) return;

        bool wasSelected = cell.IsSelected;
        Cells.RemoveAt(idx);

        // When the last candidate disappears, the empty state replaces the grid.
        if (Cells.Count == 0)
        {
            ShowEmptyState();
            return;
        }

        // Example: with 6 cells, _currentIndex 3 and cell 1 removed, the index becomes 2 and still
        // points at the same cell. If the selected last cell at index 5 is removed, the clamp
        // moves it to 4 and that cell is selected.
        if (idx < _currentIndex) _currentIndex--;
        _currentIndex = Math.Max(0, Math.Min(_currentIndex, Cells.Count - 1));
        // The selection flag is restored only when the removed cell carried it; otherwise the
        // still-selected cell keeps its flag.
        if (wasSelected)
            Cells[_currentIndex].IsSelected = true;
    }

    private void ShowEmptyState()
    {
        Cells.Clear();
        // Name mode and game mode use different text keys, with different fallback advice.
        emptyTitle.Text = LocalizationManager.GetString(NameMode ? "appart_no_results_title" : "options_no_artwork_title")
            ?? "No artwork found";
        emptyBody.Text = LocalizationManager.GetString(NameMode ? "appart_no_results_body" : "options_no_artwork_body")
            ?? (NameMode
                ? "No online artwork was found for this app. Try a local image instead."
                : "Try renaming the game closer to its official title and retry.");
        emptyState.Visibility = Visibility.Visible;
        // The grid is collapsed rather than cleared visually; Cells was already emptied above.
        gridScrollViewer.Visibility = Visibility.Collapsed;

        // Nothing to pick - local-import is the only meaningful action left.
        SelectLocalRow();
    }

    /// <summary>
    /// Goes to the local row if it last had focus or if loading finished with no cells; otherwise
    /// it re-highlights _currentIndex, which is skeleton 0 while loading.
    /// </summary>
    public void FocusFirst()
    {
        if (_localRowFocused || (Cells.Count == 0 && !_loading))
        {
            SelectLocalRow();
            return;
        }

        UpdateSelection(_currentIndex);
    }

    /// <summary>
    /// Returns true when the move was handled inside the overlay, and false when it hits an edge or
    /// is blocked by loading or applying.
    /// </summary>
    public bool MoveFocus(Direction direction)
    {
        if (_applying || _loading) return false;

        // Local-import control -> up re-enters the grid.
        if (_localRowFocused)
        {
            // Up from the local row is allowed only once real candidates exist, and returns to the
            // previously highlighted cell, clamped to the current count.
            if (direction == Direction.Up && Cells.Count > 0 && !Cells[0].IsSkeleton)
            {
                UpdateSelection(Math.Min(_currentIndex, Cells.Count - 1));
                return true;
            }
            return false;
        }

        if (Cells.Count == 0) return false;
        // Guards against navigating over placeholders.
        if (Cells[_currentIndex].IsSkeleton) return false;

        // Example: with 5 columns, index 7 is column 2 of row 1.
        int col = _currentIndex % Columns;
        int newIndex = _currentIndex;

        switch (direction)
        {
            case Direction.Left:
                if (col == 0) return false;
                newIndex--;
                break;

            case Direction.Right:
                if (col == Columns - 1) return false;
                // On a partial last row, Right stops at the last cell even if the column is not
                // the rightmost.
                if (_currentIndex + 1 >= Cells.Count) return false;
                newIndex++;
                break;

            case Direction.Up:
                // Up from the first row is refused and does not wrap.
                if (_currentIndex - Columns < 0) return false;
                newIndex -= Columns;
                break;

            case Direction.Down:
                // Example with 5 columns and 8 cells: from index 3, 3 + 5 = 8 is not below 8, but
                // row 0 is above the last row (7 / 5 = 1), so focus goes to 7. From index 6, which
                // is on the last row, focus moves to the local row.
                if (_currentIndex + Columns < Cells.Count)
                {
                    newIndex += Columns;
                }
                else if ((_currentIndex / Columns) < ((Cells.Count - 1) / Columns))
                {
                    // Last column or partial row: the rightmost occupied cell is still below.
                    newIndex = Cells.Count - 1;
                }
                else
                {
                    SelectLocalRow();
                    return true;
                }
                break;

            default:
                return false;
        }

        UpdateSelection(newIndex);
        return true;
    }

    /// <summary>
    /// Only the visual flags are cleared; _currentIndex and _localRowFocused stay, so FocusFirst
    /// can restore the same spot.
    /// </summary>
    public void ClearSelection()
    {
        foreach (var cell in Cells)
            cell.IsSelected = false;
        LocalRowSelected = false;
    }

    public List<SybeTix.Input.ContextualAction> GetAvailableActions()
    {
        // An empty list while applying hides every button prompt and makes HandleAction do
        // nothing.
        if (_applying) return new List<SybeTix.Input.ContextualAction>();

        return new List<SybeTix.Input.ContextualAction>
        {
            new() { InputButton = UIAction.B, Label = LocalizationManager.GetString("done") ?? "Done", Callback = Done },
            new() { InputButton = UIAction.A, Label = LocalizationManager.GetString("select") ?? "Select", Callback = ActivateCurrent },
        };
    }

    /// <summary>
    /// Dispatches through the same list that drives the prompts, so an input works only if its
    /// prompt is shown.
    /// </summary>
    public void HandleAction(UIAction inputButton)
    {
        if (_applying) return;
        var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
        action?.Callback?.Invoke();
    }

    /// <summary>
    /// Leaves the local row, unhighlights the old cell, then clamps and highlights the new one; an
    /// empty grid is ignored.
    /// </summary>
    private void UpdateSelection(int index)
    {
        if (Cells.Count == 0) return;
        _localRowFocused = false;
        LocalRowSelected = false;

        if (_currentIndex >= 0 && _currentIndex < Cells.Count)
            Cells[_currentIndex].IsSelected = false;

        _currentIndex = Math.Max(0, Math.Min(index, Cells.Count - 1));
        Cells[_currentIndex].IsSelected = true;
        ScrollCurrentCellIntoView();
    }

    /// <summary>
    /// _currentIndex is deliberately kept so a later Up lands on the cell that was left.
    /// </summary>
    private void SelectLocalRow()
    {
        if (_currentIndex >= 0 && _currentIndex < Cells.Count)
            Cells[_currentIndex].IsSelected = false;

        _localRowFocused = true;
        LocalRowSelected = true;
        useLocalButton.BringIntoView();
    }

    /// <summary>
    /// ContainerFromIndex yields null when no container has been generated for that index, in which
    /// case nothing scrolls.
    /// </summary>
    private void ScrollCurrentCellIntoView()
    {
        var container = cellListControl.ItemContainerGenerator.ContainerFromIndex(_currentIndex) as FrameworkElement;
        container?.BringIntoView();
    }

    /// <summary>
    /// Closes without saving anything.
    /// </summary>
    private void Done()
    {
        MainWindow.Instance.HideOverlay();
    }

    /// <summary>
    /// The local row is honoured even while loading, because it is checked before _loading; grid
    /// activation requires loaded, real candidates.
    /// </summary>
    private void ActivateCurrent()
    {
        if (_applying) return;

        if (_localRowFocused)
        {
            OpenFileBrowser();
            return;
        }

        if (_loading) return;
        if (Cells.Count == 0 || _currentIndex >= Cells.Count) return;

        var cell = Cells[_currentIndex];
        if (cell.IsSkeleton || cell.Candidate == null) return;

        _ = ApplyCandidateAsync(cell);
    }

    // Name-mode apply: download the full image and hand the bytes to the delegate.
    private async Task<bool> DownloadAndApplyViaDelegateAsync(string fullUrl, string ext)
    {
        // A failed download returns false, so the caller restores the UI; otherwise the delegate's
        // own result decides success.
        var bytes = await SybeTixWebAPI.DownloadBytesAsync(fullUrl);
        if (bytes == null)
        {
            Logger.Instance.LogError($"[ArtworkPickerOverlay] name-mode apply: download failed ({fullUrl})");
            return false;
        }

        return await _applyAsync!(bytes, ext);
    }

    /// <summary>
    /// Order matters: the flag and the busy layer go up and the prompts refresh before any await,
    /// so no second activation can start during the download.
    /// </summary>
    private async Task ApplyCandidateAsync(ArtworkCell cell)
    {
        if (_applying) return;
        var candidate = cell.Candidate!;
        Logger.Instance.Log($"[ArtworkPickerOverlay] ApplyCandidateAsync - {(NameMode ? $"query:'{_query}'" : $"whId:{_game.whId}")} type:{_artworkType} url:{candidate.FullUrl}");

        _applying = true;
        applyingOverlay.Visibility = Visibility.Visible;
        NavigationManager.Instance.RefreshActions();

        // The ext comes from the URL's own path segment (".jpg", ".webp", ...) so the saved
        // file keeps the image's real format.
        string ext = Path.GetExtension(new Uri(candidate.FullUrl).AbsolutePath);
        // Game mode passes the download as a thunk so that ApplyArtworkAsync runs it inside its
        // own try and reports failures with a toast. The extension is taken from the URL path,
        // which excludes any query string.
        bool success = NameMode
            ? await DownloadAndApplyViaDelegateAsync(candidate.FullUrl, ext)
            : await ApplyArtworkAsync(() => SybeTixWebAPI.DownloadBytesAsync(candidate.FullUrl), ext, candidate.FullUrl);

        // Success unwinds all overlays down to the anchor, so _applying is never reset on that
        // path.
        if (success)
        {
            // Unwind back to the anchor the overlay was opened from.
            MainWindow.Instance.HideOverlaysToAnchor(_anchor);
        }
        else
        {
            _applying = false;
            applyingOverlay.Visibility = Visibility.Collapsed;
            NavigationManager.Instance.RefreshActions();
        }
    }

    /// <summary>
    /// Mirrors ApplyCandidateAsync for a file chosen in the browser, and also marks the browser
    /// busy. On failure the browser stays open so another file can be picked.
    /// </summary>
    private async Task ApplyLocalFileAsync(string filePath, FileBrowserOverlay browser)
    {
        if (_applying) return;
        Logger.Instance.Log($"[ArtworkPickerOverlay] ApplyLocalFileAsync - {(NameMode ? $"query:'{_query}'" : $"whId:{_game.whId}")} type:{_artworkType} file:'{filePath}'");

        _applying = true;
        browser.SetBusy(true);
        applyingOverlay.Visibility = Visibility.Visible;

        bool success;
        if (NameMode)
        {
            // Read errors become null and a logged message, so they surface as success = false
            // rather than as an exception.
            async Task<byte[]?> ReadFile()
            {
                try { return await File.ReadAllBytesAsync(filePath); }
                catch (Exception ex) { Logger.Instance.LogError($"[ArtworkPickerOverlay] Could not read '{filePath}': {ex.Message}"); return null; }
            }

            var bytes = await ReadFile();
            // Short-circuit evaluation means the delegate is never called when the read failed.
            success = bytes != null && await _applyAsync!(bytes, Path.GetExtension(filePath));
        }
        else
        {
            // A null from this reader makes ApplyArtworkAsync throw and show the failure toast.
            success = await ApplyArtworkAsync(
                async () =>
                {
                    try { return await File.ReadAllBytesAsync(filePath); }
                    catch (Exception ex) { Logger.Instance.LogError($"[ArtworkPickerOverlay] Could not read '{filePath}': {ex.Message}"); return null; }
                },
                Path.GetExtension(filePath),
                filePath);
        }

        if (success)
        {
            MainWindow.Instance.HideOverlaysToAnchor(_anchor);
        }
        else
        {
            _applying = false;
            applyingOverlay.Visibility = Visibility.Collapsed;
            browser.SetBusy(false);
        }
    }

    /// <summary>
    /// Reads the bytes, writes a .tmp file, checks that it decodes, deletes earlier custom files
    /// for the same whId and type, renames the temp file to its final name, creates the blurred
    /// copy for hero, and records the relative path. Any exception removes a leftover temp file,
    /// shows a failure toast and returns false.
    /// </summary>
    private async Task<bool> ApplyArtworkAsync(Func<Task<byte[]?>> readSource, string ext, string sourceDescription)
    {
        string? tempPath = null;
        try
        {
            var bytes = await readSource();
            if (bytes == null) // readSource logs its own cause.
                throw new IOException($"source read failed: {sourceDescription}");

            string imagesDirectory = AppPaths.ImageCacheDir;

            // An empty extension (for example, a URL path without one) falls back to ".jpg".
            if (string.IsNullOrEmpty(ext))
                ext = ".jpg";

            // A timestamp with second resolution gives each apply a new file name, shaped like
            // custom_<whId>_hero_<timestamp>.png.
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            tempPath = Path.Combine(imagesDirectory, $"custom_{_game.whId}_{_artworkType}_{timestamp}.tmp");

            await File.WriteAllBytesAsync(tempPath, bytes);
            // Validation runs before old files are deleted, so an undecodable download throws here
            // and the previous artwork files survive.
            LoadBitmap(tempPath);

            string finalPath = Path.Combine(imagesDirectory, $"custom_{_game.whId}_{_artworkType}_{timestamp}{ext}");
            // The wildcard catches earlier files of any extension for this game and type; the
            // fresh temp file is skipped, and a failed delete is only logged.
            foreach (var old in Directory.GetFiles(imagesDirectory, $"custom_{_game.whId}_{_artworkType}_*"))
            {
                if (string.Equals(old, tempPath, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(old); }
                catch (Exception ex) { Logger.Instance.LogError($"[ArtworkPickerOverlay] Could not delete old artwork '{old}': {ex.Message}"); }
            }
            // Once the move succeeds, tempPath is nulled so the catch block no longer tries to
            // delete it.
            File.Move(tempPath, finalPath);
            tempPath = null;

            // Hero only: generate the blurred companion image.
            if (_artworkType == "hero")
            {
                string blurPath = ArtworkHelper.GetBlurredImagePath(finalPath);
                string blurInput = finalPath;
                // The blur runs on the thread pool to keep the UI responsive. Its failure throws
                // into the catch, which skips the database update and the callback.
                bool blurred = await Task.Run(() => ArtworkHelper.ApplyGaussianBlur(blurInput, blurPath));
                if (!blurred || !File.Exists(blurPath))
                    throw new IOException($"blur generation failed: {blurPath}");
            }

            // The database and the game model both receive the same relative path.
            string relativePath = AppPaths.ToRelativeImagePath(finalPath);
            if (_artworkType == "hero")
            {
                DatabaseHelper.SetCustomHeroPath(_game.whId, relativePath);
                _game.CustomHeroPath = relativePath;
            }
            else
            {
                DatabaseHelper.SetCustomGridPath(_game.whId, relativePath);
                _game.CustomGridPath = relativePath;
            }

            // The callback runs only after the path is stored, so it sees the updated game.
            _onApplied?.Invoke();
            ObdaVel.Notifications.ToastManager.Show(
                LocalizationManager.GetString("options_artwork_done_title") ?? "Artwork updated",
                LocalizationManager.GetString("options_artwork_done_body") ?? "The new artwork is now shown across your library.",
                durationMs: 3500);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[ArtworkPickerOverlay] ApplyArtworkAsync failed ({sourceDescription}): {ex.Message}");
            // tempPath is non-null only if the failure happened between writing and moving the
            // file.
            if (tempPath != null)
            {
                try { File.Delete(tempPath); }
                catch (Exception e2) { Logger.Instance.LogError($"[ArtworkPickerOverlay] Could not delete temp '{tempPath}': {e2.Message}"); }
            }

            ObdaVel.Notifications.ToastManager.Show(
                LocalizationManager.GetString("options_artwork_failed_title") ?? "Couldn't apply artwork",
                LocalizationManager.GetString("options_artwork_failed_body") ?? "The image could not be downloaded. Try another one.",
                durationMs: 3500);
            return false;
        }
    }

    private void OpenFileBrowser()
    {
        Logger.Instance.Log($"[ArtworkPickerOverlay] OpenFileBrowser - {(NameMode ? $"query:'{_query}'" : $"whId:{_game.whId}")} type:{_artworkType}");
        // The browser offers only png, jpg, jpeg and bmp files.
        var browser = new FileBrowserOverlay(
            extensions: new[] { ".png", ".jpg", ".jpeg", ".bmp" },
            titleKey: "options_browse_image_title",
            showSettingsHint: true);

        // The browser instance is captured so the apply can set it busy and, on failure, release
        // it.
        browser.OnFileSelected = path => { _ = ApplyLocalFileAsync(path, browser); };

        MainWindow.Instance.ShowOverlay(browser);
        // The browser is both displayed and pushed onto the navigation stack, so controller input
        // goes to it.
        NavigationManager.Instance.PushOverlay(browser);
    }

    /// <summary>
    /// Pointer path to the local import; it also moves focus to the local row.
    /// </summary>
    private void UseLocal_Click(object sender, RoutedEventArgs e)
    {
        if (_applying) return;
        SelectLocalRow();
        OpenFileBrowser();
    }

    /// <summary>
    /// Each cell button's DataContext is its ArtworkCell; the click highlights that cell, then
    /// applies it, ignoring skeletons and clicks during loading or applying.
    /// </summary>
    private void Cell_Click(object sender, RoutedEventArgs e)
    {
        if (_applying || _loading) return;
        if (sender is not Button btn) return;
        if (btn.DataContext is not ArtworkCell cell) return;
        if (cell.IsSkeleton || cell.Candidate == null) return;

        int idx = Cells.IndexOf(cell);
        if (idx < 0) return;

        UpdateSelection(idx);
        _ = ApplyCandidateAsync(cell);
    }

    /// <summary>
    /// The first Loaded event always fetches. A later Loaded after an unload fetches again only
    /// when Cells is empty, which Unloaded always causes, so every re-entry starts a fresh search.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Re-entered after an unload: reload only if the cells were cleared.
        _unloaded = false;
        // _unloaded is reset first so a batch started by this load is not skipped immediately.
        if (_initialized)
        {
            if (Cells.Count == 0)
                await LoadCandidatesAsync();
            return;
        }

        _initialized = true;
        await LoadCandidatesAsync();
    }

    // Tells pending thumbnail work to stop; Cells.Clear() releases the thumbnails for GC.
    private volatile bool _unloaded;

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Setting the flag before clearing means thumbnail work still queued sees it and skips its
        // download. The cleared cells let their bitmaps become collectable, and a non-blocking
        // collection is queued for idle time.
        _unloaded = true;
        Cells.Clear();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(() => GC.Collect(2, GCCollectionMode.Optimized, blocking: false)));
        // Navigation zones are re-registered once this overlay leaves the tree.
        MainWindow.Instance.RegisterZones();
    }
}
