/*
 * Shows installed programs in an overlay, lets the user tick some of them or stage a browsed .exe
 * or shortcut as an extra row, then adds every ticked row in one batch and ends on a results list.
 * There are four views: the list, the title edit view, progress and results. `_titleView`,
 * `_progressView` and `_resultsView` choose among them, and the list view is the fallback when
 * none is set. Every row lives in `_allRows`. `Rows` is only the part the search box lets through,
 * so ticks survive filtering. `UserControl_Loaded` starts `LoadAsync` once. `_unloaded` makes icon
 * requests and the batch stop touching the UI after the control leaves the tree.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObdaVel.Navigation;
using ObdaVel.Notifications;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Util;

namespace SybeTix.Controls;

/// <summary>
/// Adds a handful of installed programs to the library from an overlay.
/// The user ticks programs from the installed list (or browses for an .exe
/// or shortcut, names it and gives optional launch arguments), then the
/// chosen games are added one at a time with live progress and a results
/// summary at the end.
/// </summary>
public partial class AddGameOverlay : UserControl, INavigationZone, INotifyPropertyChanged
{
    /// <summary>
    /// Passed unchanged to `HideOverlaysToAnchor` by `Close`, so every close path unwinds overlays
    /// down to this zone, or null when none was given.
    /// </summary>
    private readonly INavigationZone? _anchor;

    /// <summary>
    /// Which list-view control has controller focus. It only matters while none of the title,
    /// progress or results views is active.
    /// </summary>
    private Focus _focus;
    /// <summary>
    /// The same as `_focus`, but for the title edit view. It is read by `MoveTitleFocus`,
    /// `OnActivate` and `CurrentPrimaryLabel`.
    /// </summary>
    private TitleFocus _titleFocus;
    /// <summary>
    /// An index into the filtered `Rows`, not into `_allRows`. `ApplyFilter` clamps it whenever the
    /// filter changes the row count.
    /// </summary>
    private int _listIndex;
    private bool _titleView;
    /// <summary>
    /// Set by the first `Loaded` so `LoadAsync` runs only once. Until then `SearchBox_TextChanged`
    /// updates the placeholder but does not filter.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// True while a text field (search box or an edit-view field) owns the
    /// keyboard.
    /// </summary>
    private bool _editingText;

    // Once the overlay is unloaded, icon requests and the batch just stop.
    private volatile bool _unloaded;

    /// <summary>
    /// The exe path being named in the title edit view. `EnterTitleView` sets it and
    /// `SwapToListView` clears it, and `ConfirmTitle` treats a blank value as nothing to add.
    /// </summary>
    private string? _pendingExePath;

    /// <summary>
    /// `EnterProgressView` and `EnterResultsView` each set one of these two flags and clear the
    /// other, together with `_titleView`.
    /// </summary>
    private bool _progressView;
    private bool _resultsView;
    /// <summary>
    /// Non-null only while `RunBatchAsync` awaits the service. Its `finally` disposes it and sets
    /// it to null. Other methods read "non-null" as "a batch is live".
    /// </summary>
    private CancellationTokenSource? _batchCts;
    /// <summary>
    /// `_batchTotal` and `_batchCompleted` drive the "Adding n / total" label. `_batchCompleted`
    /// goes up once per progress report.
    /// </summary>
    private int _batchTotal;
    private int _batchCompleted;
    /// <summary>
    /// Set by the first Stop press. `OnProgressBack` and `GetAvailableActions` use it to switch the
    /// B action from stopping to closing.
    /// </summary>
    private bool _batchCancelling;

    /// <summary>
    /// Localized text for the tag on pinned rows. It is public for binding because `DataContext` is
    /// this control.
    /// </summary>
    public string PinnedTagText { get; }

    private bool _searchFocused;
    /// <summary>
    /// Each of these setters raises `PropertyChanged` even when the value does not change, so the
    /// bound outlines always re-read the flag.
    /// </summary>
    public bool SearchFocused { get => _searchFocused; set { _searchFocused = value; Notify(); } }

    private bool _folderFocused;
    public bool FolderFocused { get => _folderFocused; set { _folderFocused = value; Notify(); } }

    private bool _addFocused;
    public bool AddFocused { get => _addFocused; set { _addFocused = value; Notify(); } }

    private bool _cancelFocused;
    public bool CancelFocused { get => _cancelFocused; set { _cancelFocused = value; Notify(); } }

    // Title-edit-view focus flags — the XAML binds the focus outlines to these.
    private bool _titleFieldFocused;
    public bool TitleFieldFocused { get => _titleFieldFocused; set { _titleFieldFocused = value; Notify(); } }

    private bool _titleArgsFocused;
    public bool TitleArgsFocused { get => _titleArgsFocused; set { _titleArgsFocused = value; Notify(); } }

    private bool _titleBackFocused;
    public bool TitleBackFocused { get => _titleBackFocused; set { _titleBackFocused = value; Notify(); } }

    private bool _titleConfirmFocused;
    public bool TitleConfirmFocused { get => _titleConfirmFocused; set { _titleConfirmFocused = value; Notify(); } }

    private bool _progressCancelFocused;
    public bool ProgressCancelFocused { get => _progressCancelFocused; set { _progressCancelFocused = value; Notify(); } }

    private bool _resultsDoneFocused;
    public bool ResultsDoneFocused { get => _resultsDoneFocused; set { _resultsDoneFocused = value; Notify(); } }

    public IVistaNavegable? Navegador { set; get; }

    public NavigationLayer? OverlayNavLayer { set; get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// `CallerMemberName` fills in the property name, so each focus setter notifies itself without
    /// passing a string.
    /// </summary>
    private void Notify([CallerMemberName] string p = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    // Every row loaded so far; the search box filters it into Rows.
    private readonly List<AddGameRow> _allRows = new();

    /// <summary>
    /// Holds the same row objects as `_allRows`, so ticking a filtered row also ticks it in the
    /// full list. `ApplyFilter` rebuilds it.
    /// </summary>
    public ObservableCollection<AddGameRow> Rows { get; } = new();

    /// <summary>
    /// Filled by `BuildResultRows` when the batch ends.
    /// </summary>
    public ObservableCollection<AddGameResultRow> ResultRows { get; } = new();

    /// <summary>
    /// Starts true so the "nothing found" text stays hidden until the first enumeration has
    /// finished.
    /// </summary>
    private bool _loading = true;

    // At most six icon extractions at a time.
    private readonly SemaphoreSlim _iconGate = new(6);

    public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

    /// <summary>
    /// Only stores the anchor and fills the static texts. Loading waits for the `Loaded` event.
    /// </summary>
    public AddGameOverlay(INavigationZone? anchor = null)
    {
        _anchor = anchor;
        // Set before `DataContext` is assigned, because this property raises no change
        // notification.
        PinnedTagText = L("addgame_added_tag", "Added");
        InitializeComponent();
        DataContext = this;

        overlayTitle.Text = L("addgame_title", "Add a game");
        searchPlaceholder.Text = L("addgame_search_placeholder", "Search installed programs");
        loadingText.Text = L("addgame_loading", "Loading installed programs…");
        emptyText.Text = L("addgame_empty", "No installed programs found");
        cancelLabel.Text = L("addgame_cancel", "Cancel");
        browseHint.Text = L("addgame_browse_hint", "Press X to browse for a game (.exe or shortcut)");
        titleHeader.Text = L("addgame_name_header", "Name this game");
        titlePathLabel.Text = L("addgame_path_label", "Location");
        titleNameLabel.Text = L("addgame_name", "Name");
        titleHelpText.Text = L("addgame_name_help", "This title identifies the entry and finds its artwork. For a ROM, name the game, not the emulator.");
        titleArgsLabel.Text = L("addgame_args_label", "Launch arguments (optional)");
        titleArgsHelp.Text = L("addgame_args_help", "Passed to the program at launch. For an emulator, the ROM to load.");
        titleBackLabel.Text = L("addgame_back", "Back");
        titleConfirmLabel.Text = L("addgame_name_confirm", "Add");
        progressHeader.Text = L("addgame_progress_header", "Adding games");
        progressCancelLabel.Text = L("addgame_stop_after_current", "Stop after current");
        resultsHeader.Text = L("addgame_results_header", "Results");
        resultsDoneLabel.Text = L("addgame_done", "Done");
        // No row is ticked yet, so this leaves the Add button disabled with its plain label.
        UpdateAddLabel();
    }

    /// <summary>
    /// Falls back only when the lookup returns null. An empty localized string would be shown as it
    /// is.
    /// </summary>
    private static string L(string key, string fallback) =>
        LocalizationManager.GetString(key) ?? fallback;

    /// <summary>
    /// Runs once, from the first `Loaded`. It fills `_allRows`, then hands the list to
    /// `ApplyFilter` and puts focus on the search box.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        loadingText.Visibility = Visibility.Visible;
        emptyText.Visibility = Visibility.Collapsed;

        List<InstalledAppsService.InstalledAppInfo> programs;
        try
        {
            // A failed enumeration becomes an empty list, so the overlay still ends in its "no
            // programs" state instead of staying on "Loading".
            programs = await InstalledAppsService.EnumerateAsync();
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[AddGame] Enumeration failed: " + ex.Message);
            programs = new List<InstalledAppsService.InstalledAppInfo>();
        }

        // The overlay may have been unloaded during the await. Stop before touching rows or
        // controls.
        if (_unloaded)
            return;

        // The noise check runs first. A program is counted under `withoutExe` only if it passed
        // that check. Both counters are only used in the log line.
        int notGame = 0, withoutExe = 0;
        var kept = new List<InstalledAppsService.InstalledAppInfo>();
        foreach (var c in programs)
        {
            if (AppNoiseFilter.IsNoise(c))
                notGame++;
            else if (string.IsNullOrWhiteSpace(c.TargetPath))
                withoutExe++;
            else
                kept.Add(c);
        }

        // Sorted by display name in the current culture, ignoring case. A null name sorts first
        // and shows its target path instead.
        foreach (var c in kept.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            _allRows.Add(new AddGameRow
            {
                Info = c,
                DisplayName = c.DisplayName ?? c.TargetPath,
                ExePath = c.TargetPath,
                Secondary = c.TargetPath,
            });
        }

        _loading = false;
        loadingText.Visibility = Visibility.Collapsed;
        Logger.Instance.Log(
            $"[AddGame] Loaded {_allRows.Count} program(s); filtered noise={notGame}, uwp-no-exe={withoutExe}.");

        // Focus goes to the search box after the rows are in place. Icons are requested at
        // Background priority so the list has been laid out and row containers exist.
        ApplyFilter();
        _focus = Focus.Search;
        SetFocus(Focus.Search);
        Dispatcher.BeginInvoke(() => RequestVisibleIcons(), System.Windows.Threading.DispatcherPriority.Background);
    }

    // ── Filtering & selection ─────────────────────────────────────────────

    private void ApplyFilter()
    {
        // Rebuilds `Rows` from `_allRows`, comparing accent-free lowercase text. For example, the
        // query "POKE" becomes "poke" and keeps a row named "Pokémon", whose normalized name
        // "pokemon" contains it. An empty query keeps every row.
        var query = Normalize(searchBox.Text);

        Rows.Clear();
        foreach (var row in _allRows)
        {
            if (query.Length == 0 || Normalize(row.DisplayName).Contains(query))
            {
                Rows.Add(row);
            }
        }
        // The empty text only appears once loading has finished, so a search that matches nothing
        // and an empty install both show it.
        emptyText.Visibility = !_loading && Rows.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;

        // A filter change moves the rows under the finger: keep the focused
        // row highlighted at the same slot, clamped to what's left.
        if (_focus == Focus.List)
        {
            // Worked example: focus on row 7 of 10, and a filter leaves 3 rows, so the index
            // becomes 2. If no rows are left, Min gives -1 and Max lifts it to 0, and
            // `HighlightList` then selects nothing.
            _listIndex = Math.Max(0, Math.Min(_listIndex, Rows.Count - 1));
            HighlightList();
        }

        // Rows that entered the view may not have requested their icons yet.
        Dispatcher.BeginInvoke(() => RequestVisibleIcons(), System.Windows.Threading.DispatcherPriority.Background);
    }

    // Lowercase with accents stripped, so accented names (Pokémon, déjà vu)
    // match their unaccented spellings. Goes through the decomposed form and
    // drops the combining marks only.
    private static string Normalize(string? s)
    {
        // Worked example: "Déjà" in FormD is D, e, combining acute, j, a, combining grave. The two
        // marks are dropped, and recomposing and lowercasing gives "deja".
        if (string.IsNullOrEmpty(s))
            return string.Empty;

        string decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    // ── Icons ─────────────────────────────────────────────────────────────

    // Requests icons for rows within (or just around) the visible part of the list.
    private void RequestVisibleIcons()
    {
        // Walks every row in `Rows` but only starts icon requests for rows near the viewport. Rows
        // without `Info`, or already requested, are skipped.
        if (_unloaded || _loading || Rows.Count == 0)
            return;

        // Rows whose bounds fall up to 120 units outside the viewport are included. With a
        // 600-high viewport, a row whose top is at 680 is requested and one at 730 is not.
        double viewport = appScroll.ViewportHeight;
        foreach (var row in Rows)
        {
            if (row.IconRequested || row.Info == null)
                continue;
            // Items without a generated container are skipped. A later scroll, filter or highlight
            // calls this method again.
            if (appList.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement container)
                continue;
            // `TransformToAncestor` throws when the container is not currently under `appScroll`.
            // The empty catch just skips that row.
            try
            {
                var bounds = container.TransformToAncestor(appScroll)
                    .TransformBounds(new Rect(0, 0, container.ActualWidth, container.ActualHeight));
                if (bounds.Bottom >= -120 && bounds.Top <= viewport + 120)
                    _ = RequestIconAsync(row);
            }
            catch { }
        }
    }

    /// <summary>
    /// `IconRequested` is set before waiting on the gate, so repeated scroll events never queue the
    /// same row twice. The flag stays set after a failure, so a failed icon is not requested again.
    /// </summary>
    private async Task RequestIconAsync(AddGameRow row)
    {
        if (row.IconRequested || row.Info == null)
            return;
        row.IconRequested = true;

        // Waits for one of the six slots in `_iconGate`. Requests beyond six stay queued here.
        await _iconGate.WaitAsync();
        try
        {
            // Checked again after the wait, because the slot may have freed up only after the
            // overlay was unloaded.
            if (_unloaded)
                return;
            // The service returns a PNG path. An empty result leaves the row without an icon, and
            // the path is stored in relative image form.
            string png = await InstalledAppsService.GetIconPngAsync(row.Info, 96);
            if (!_unloaded && !string.IsNullOrEmpty(png))
                row.IconPath = AppPaths.ToRelativeImagePath(png);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[AddGame] Icon request failed for '" + row.DisplayName + "': " + ex.Message);
        }
        finally
        {
            // In `finally`, so the early return on `_unloaded` and any exception both give the
            // slot back.
            _iconGate.Release();
        }
    }

    // ── Navigation ────────────────────────────────────────────────────────

    private enum Focus { Search, Folder, List, Add, Cancel }
    /// <summary>
    /// Title-view layout: the name field sits above the arguments field, with Back and Confirm side
    /// by side below them.
    /// </summary>
    private enum TitleFocus { Title, Args, Back, Confirm }

    /// <summary>
    /// Picks the starting control for the active view, checked in this order: progress, results,
    /// title, then list.
    /// </summary>
    public void FocusFirst()
    {
        if (_progressView)
        {
            ProgressCancelFocused = true;
            return;
        }
        if (_resultsView)
        {
            ResultsDoneFocused = true;
            return;
        }
        if (_titleView)
        {
            SetTitleFocus(TitleFocus.Title);
            return;
        }
        SetFocus(Focus.Search);
    }

    /// <summary>
    /// Returns false while typing, or in the progress and results views, which have only one
    /// control each. False means the move was not handled here.
    /// </summary>
    public bool MoveFocus(Direction direction)
    {
        if (_editingText)
            return false;
        if (_progressView || _resultsView)
            return false;
        return _titleView ? MoveTitleFocus(direction) : MoveListFocus(direction);
    }

    /// <summary>
    /// List-view layout as the moves imply: Search and Folder on top, the list under them, and Add
    /// above Cancel on the right. Down from the top row goes into the list, or straight to Add when
    /// the list is empty.
    /// </summary>
    private bool MoveListFocus(Direction d)
    {
        switch (_focus)
        {
            case Focus.Search:
                if (d == Direction.Right) { SetFocus(Focus.Folder); return true; }
                if (d == Direction.Down) { SetFocus(Rows.Count > 0 ? Focus.List : Focus.Add); return true; }
                return false;

            case Focus.Folder:
                if (d == Direction.Left) { SetFocus(Focus.Search); return true; }
                if (d == Direction.Right) { SetFocus(Focus.Add); return true; }
                if (d == Direction.Down) { SetFocus(Rows.Count > 0 ? Focus.List : Focus.Add); return true; }
                return false;

            case Focus.List:
                if (d == Direction.Up)
                {
                    if (_listIndex > 0)
                    {
                        _listIndex--;
                        HighlightList();
                        return true;
                    }
                    SetFocus(Focus.Search);
                    return true;
                }
                if (d == Direction.Down)
                {
                    // Down on the last row is not handled, so focus stays on that row.
                    if (_listIndex < Rows.Count - 1)
                    {
                        _listIndex++;
                        HighlightList();
                        return true;
                    }
                    return false;
                }
                // Right from the list goes to whichever action button lines up best with the
                // focused row. See `NearestActionButton`.
                if (d == Direction.Right) { SetFocus(NearestActionButton()); return true; }
                return false;

            case Focus.Add:
                if (d == Direction.Down) { SetFocus(Focus.Cancel); return true; }
                if (d == Direction.Left) { SetFocus(Focus.Folder); return true; }
                return false;

            case Focus.Cancel:
                if (d == Direction.Up) { SetFocus(Focus.Add); return true; }
                // Left from Cancel goes back to the list at the remembered `_listIndex`, or to
                // Search when there are no rows.
                if (d == Direction.Left) { SetFocus(Rows.Count > 0 ? Focus.List : Focus.Search); return true; }
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// Back is only reachable through Left from Confirm. Down from the arguments field always lands
    /// on Confirm.
    /// </summary>
    private bool MoveTitleFocus(Direction d)
    {
        switch (_titleFocus)
        {
            case TitleFocus.Title:
                if (d == Direction.Down) { SetTitleFocus(TitleFocus.Args); return true; }
                return false;

            case TitleFocus.Args:
                if (d == Direction.Up) { SetTitleFocus(TitleFocus.Title); return true; }
                if (d == Direction.Down) { SetTitleFocus(TitleFocus.Confirm); return true; }
                return false;

            case TitleFocus.Confirm:
                if (d == Direction.Left) { SetTitleFocus(TitleFocus.Back); return true; }
                if (d == Direction.Up) { SetTitleFocus(TitleFocus.Args); return true; }
                return false;

            case TitleFocus.Back:
                if (d == Direction.Right) { SetTitleFocus(TitleFocus.Confirm); return true; }
                if (d == Direction.Up) { SetTitleFocus(TitleFocus.Args); return true; }
                return false;

            default:
                return false;
        }
    }

    /// <summary>
    /// Clears row highlights and every focus flag. It leaves `IsChecked`, `_focus` and
    /// `_titleFocus` unchanged.
    /// </summary>
    public void ClearSelection()
    {
        foreach (var r in Rows) r.IsSelected = false;
        SearchFocused = FolderFocused = AddFocused = CancelFocused = false;
        TitleFieldFocused = TitleArgsFocused = TitleBackFocused = TitleConfirmFocused = false;
        ProgressCancelFocused = ResultsDoneFocused = false;
    }

    /// <summary>
    /// Builds the button hints for the active view. `HandleAction` resolves presses against this
    /// same list, so it also decides what each button does.
    /// </summary>
    public List<ContextualAction> GetAvailableActions()
    {
        if (_progressView)
        {
            // True while a batch is live and not yet asked to stop. B then reads "Stop after
            // current". Otherwise it reads "Close".
            bool cancelling = _batchCts != null && !_batchCancelling;
            return new List<ContextualAction>
            {
                new() { InputButton = UIAction.B, Label = cancelling ? L("addgame_stop_after_current", "Stop after current") : L("addgame_close", "Close"), Callback = OnProgressBack },
            };
        }
        // In the results view, A and B both close the overlay.
        if (_resultsView)
        {
            return new List<ContextualAction>
            {
                new() { InputButton = UIAction.B, Label = L("addgame_done", "Done"), Callback = Close },
                new() { InputButton = UIAction.A, Label = L("addgame_done", "Done"), Callback = Close },
            };
        }

        // Outside the progress and results views, B always means Back, and A is labelled after the
        // focused control.
        var actions = new List<ContextualAction>
        {
            new() { InputButton = UIAction.B, Label = L("addgame_back", "Back"), Callback = OnBack },
            new() { InputButton = UIAction.A, Label = CurrentPrimaryLabel(), Callback = OnActivate }
        };
        // Browse needs a list to return to — in the title edit view this X
        // would open a second browser over the name editor.
        if (!_titleView)
            actions.Add(new() { InputButton = UIAction.X, Label = L("addgame_browse", "Browse"), Callback = OnBrowse });

        return actions;
    }

    /// <summary>
    /// Rebuilds the action list on every press. A button that is not in the list for the current
    /// view does nothing.
    /// </summary>
    public void HandleAction(UIAction inputButton) =>
        GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();

    /// <summary>
    /// The title view's default arm covers `TitleFocus.Back`, so A on the Back button reads "Back".
    /// </summary>
    private string CurrentPrimaryLabel()
    {
        if (_titleView)
        {
            return _titleFocus switch
            {
                TitleFocus.Title => L("addgame_type", "Type"),
                TitleFocus.Args => L("addgame_type", "Type"),
                TitleFocus.Confirm => L("addgame_name_confirm", "Add"),
                _ => L("addgame_back", "Back"),
            };
        }
        return _focus switch
        {
            Focus.Search => L("addgame_type", "Type"),
            Focus.Folder => L("addgame_browse", "Browse"),
            Focus.List => L("addgame_toggle", "Toggle"),
            Focus.Add => L("addgame_confirm", "Confirm"),
            Focus.Cancel => L("addgame_cancel", "Cancel"),
            _ => L("select", "Select"),
        };
    }

    /// <summary>
    /// Every `SetFocus` clears all row highlights and re-highlights only when focus is on the list.
    /// It ends by refreshing the hints so the A label follows focus.
    /// </summary>
    private void SetFocus(Focus f)
    {
        _focus = f;
        // Rows only highlight while the list owns focus.
        foreach (var r in Rows) r.IsSelected = false;
        SearchFocused = f == Focus.Search;
        FolderFocused = f == Focus.Folder;
        AddFocused = f == Focus.Add;
        CancelFocused = f == Focus.Cancel;
        if (f == Focus.List)
            HighlightList();
        NavigationManager.Instance.RefreshActions();
    }

    /// <summary>
    /// Selects exactly the row at `_listIndex`. An out-of-range index, such as 0 in an empty list,
    /// clears every highlight and scrolls nothing.
    /// </summary>
    private void HighlightList()
    {
        for (int i = 0; i < Rows.Count; i++)
            Rows[i].IsSelected = i == _listIndex;

        // `ContainerFromIndex` can return null for a row with no generated container. In that case
        // the `?.` skips `BringIntoView`, but icons are still requested.
        if (_listIndex >= 0 && _listIndex < Rows.Count)
        {
            (appList.ItemContainerGenerator.ContainerFromIndex(_listIndex) as FrameworkElement)?.BringIntoView();
            // Scrolling may have exposed rows that never got an icon request.
            Dispatcher.BeginInvoke(() => RequestVisibleIcons(), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Going right from the list: the action button (Add or Cancel) whose
    /// centre is nearest the focused row's.
    /// </summary>
    private Focus NearestActionButton()
    {
        // Worked example: row centre 300, Add centre 120, Cancel centre 360. The gaps are 180 and
        // 60, so Cancel wins. Because the test is a strict less-than, Add wins a tie.
        double? from = CenterY(appList.ItemContainerGenerator.ContainerFromIndex(_listIndex) as FrameworkElement);
        // Without a measurable row, for example one with no container yet, Right falls back to
        // Add.
        if (from is null)
            return Focus.Add;

        Focus best = Focus.Add;
        double bestGap = double.MaxValue;
        foreach (var (f, fe) in new (Focus, FrameworkElement)[]
        {
            (Focus.Add, addButton),
            (Focus.Cancel, cancelButton),
        })
        {
            double? centre = CenterY(fe);
            if (centre is null)
                continue;
            double gap = Math.Abs(centre.Value - from.Value);
            if (gap < bestGap)
            {
                bestGap = gap;
                best = f;
            }
        }
        return best;
    }

    /// <summary>
    /// Centre of an element in contentRoot's space. Null when the element
    /// isn't visible or laid out yet.
    /// </summary>
    private double? CenterY(FrameworkElement? fe)
    {
        // Gives the top edge in `contentRoot` coordinates plus half the height. A 40-high element
        // whose top is at 200 gives 220.
        if (fe == null || !fe.IsVisible)
            return null;
        try
        {
            // `TransformToAncestor` throws when the element is not under `contentRoot`. The catch
            // turns that into null.
            return fe.TransformToAncestor(contentRoot)
                     .TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight))
                     .Y + (fe.ActualHeight / 2);
        }
        catch { return null; }
    }

    /// <summary>
    /// The same pattern as `SetFocus` for the title view: exactly one outline flag is set, then the
    /// hints are refreshed.
    /// </summary>
    private void SetTitleFocus(TitleFocus f)
    {
        _titleFocus = f;
        TitleFieldFocused = f == TitleFocus.Title;
        TitleArgsFocused = f == TitleFocus.Args;
        TitleBackFocused = f == TitleFocus.Back;
        TitleConfirmFocused = f == TitleFocus.Confirm;
        NavigationManager.Instance.RefreshActions();
    }

    // ── Actions ───────────────────────────────────────────────────────────

    // A: act on the focused control.
    private void OnActivate()
    {
        // A is ignored while a text box is being edited and in the progress view, where B is the
        // only action.
        if (_editingText)
            return;
        if (_progressView)
            return;
        if (_resultsView)
        {
            Close();
            return;
        }

        if (_titleView)
        {
            switch (_titleFocus)
            {
                case TitleFocus.Title: FocusTextBox(titleBox); return;
                case TitleFocus.Args: FocusTextBox(titleArgsBox); return;
                case TitleFocus.Confirm: ConfirmTitle(); return;
                case TitleFocus.Back: ExitTitleView(); return;
            }
            return;
        }

        switch (_focus)
        {
            case Focus.Search: FocusTextBox(searchBox); break;
            case Focus.Folder: OpenFileBrowser(); break;
            case Focus.List: ToggleCurrentRow(); break;
            case Focus.Add: Confirm(); break;
            case Focus.Cancel: Close(); break;
        }
    }

    // B: leave the text field or the title view, or close the overlay outright.
    private void OnBack()
    {
        // While editing, B moves focus to `contentRoot`. The text box's `LostFocus` handler then
        // ends edit mode.
        if (_editingText)
        {
            contentRoot.Focus();
            return;
        }
        if (_progressView)
        {
            OnProgressBack();
            return;
        }
        if (_resultsView)
        {
            Close();
            return;
        }
        if (_titleView)
            ExitTitleView();
        else
            Close();
    }

    // X: open the file browser from the list view.
    private void OnBrowse()
    {
        // The X action is not offered in the title view at all. This guard also stops a direct
        // call from opening a second browser there.
        if (_titleView)
        {
            return;
        }
        OpenFileBrowser();
    }

    /// <summary>
    /// Flips the tick on the focused row of the filtered list, then recounts for the Add label.
    /// </summary>
    private void ToggleCurrentRow()
    {
        if (_listIndex < 0 || _listIndex >= Rows.Count)
            return;
        var row = Rows[_listIndex];
        row.IsChecked = !row.IsChecked;
        UpdateAddLabel();
    }

    /// <summary>
    /// Counts over `_allRows`, so rows hidden by the search still count. Two ticks plus a search
    /// that hides one of them still gives "Add (2)".
    /// </summary>
    private int CheckedCount() => _allRows.Count(r => r.IsChecked);

    /// <summary>
    /// Add is enabled only with at least one tick. The count label comes from a format string, so
    /// "Add ({0})" with 3 gives "Add (3)".
    /// </summary>
    private void UpdateAddLabel()
    {
        int count = CheckedCount();
        addButton.IsEnabled = count > 0;
        addLabel.Text = count > 0
            ? string.Format(L("addgame_add_count", "Add ({0})"), count)
            : L("addgame_add", "Add");
    }

    // ── Browsing ──────────────────────────────────────────────────────────

    /// <summary>
    /// Opens a file browser overlay for an .exe or shortcut, with the Start
    /// menu folders as extra locations. A picked shortcut is resolved to its
    /// target; the result goes to the title edit view. Nothing is written
    /// until the user confirms the batch.
    /// </summary>
    private void OpenFileBrowser()
    {
        // The extra locations are (localization key, fallback label, folder path) triples for the
        // current user's and all users' Start menu program folders.
        var browser = new FileBrowserOverlay(
            new[] { ".exe", ".lnk" },
            "addgame_browse_title",
            false,
            new (string, string, string)[]
            {
                ("options_browse_startmenu", "Start menu", Environment.GetFolderPath(Environment.SpecialFolder.Programs)),
                ("options_browse_startmenu_all", "Start menu (all users)", Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)),
            });

        // The selection handler is not awaited. The browser stays on screen, busy, while a
        // shortcut is resolved.
        browser.OnFileSelected = path => _ = OnBrowsedFileAsync(browser, path);
        MainWindow.Instance.ShowOverlay(browser, false);
        NavigationManager.Instance.PushOverlay(browser);
    }

    /// <summary>
    /// A plain .exe goes to the title view with no arguments and no title, so a name is guessed
    /// from the path. A .lnk is resolved first to its target and arguments, and is named after the
    /// shortcut file.
    /// </summary>
    private async Task OnBrowsedFileAsync(FileBrowserOverlay browser, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        string exePath = path;
        string args = string.Empty;
        string? title = null;

        if (string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase))
        {
            browser.SetBusy(true);
            InstalledAppsService.ShortcutTarget? target = null;
            try
            {
                target = await InstalledAppsService.ResolveShortcutAsync(path);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[AddGame] Shortcut resolution failed for '" + path + "': " + ex.Message);
            }
            browser.SetBusy(false);

            // An unresolved shortcut shows a toast and returns while the browser is still open, so
            // the user can pick another file.
            if (target == null)
            {
                ToastManager.Show(
                    L("addgame_shortcut_invalid_title", "Can't add this shortcut"),
                    L("addgame_shortcut_invalid_body", "It doesn't point to a program (.exe) on this device."),
                    null,
                    3500);
                return;
            }

            exePath = target.TargetPath;
            args = target.Arguments;
            title = Path.GetFileNameWithoutExtension(path);
            Logger.Instance.Log($"[AddGame] Shortcut '{path}' resolved → {exePath} args:'{args}'");
        }

        // Hides the browser overlay before the title view takes over.
        MainWindow.Instance.HideOverlay();
        EnterTitleView(exePath, args, title);
    }

    // ── Title edit view ────────────────────────────────────────────────────

    private void EnterTitleView(string exePath, string arguments = "", string? title = null)
    {
        // Sets up the title view for one exe. A blank title is replaced by
        // `GameTitleGuess.FromExePath`, and any earlier title error is hidden.
        _titleView = true;
        _pendingExePath = exePath;
        titlePathText.Text = exePath;
        titleBox.Text = string.IsNullOrWhiteSpace(title) ? GameTitleGuess.FromExePath(exePath) : title;
        titleArgsBox.Text = arguments;
        titleError.Visibility = Visibility.Collapsed;

        // Clears list highlights and moves keyboard focus off list controls before the list view
        // is hidden.
        ClearSelection();
        contentRoot.Focus();
        listView.Visibility = Visibility.Collapsed;
        titleView.Visibility = Visibility.Visible;
        SetTitleFocus(TitleFocus.Title);
    }

    /// <summary>
    /// Leaves all focus flags cleared. Each caller follows up with `SetFocus`.
    /// </summary>
    private void SwapToListView()
    {
        _titleView = false;
        _pendingExePath = null;
        ClearSelection();

        // Don't strand keyboard focus on a control that's about to be hidden.
        contentRoot.Focus();

        titleView.Visibility = Visibility.Collapsed;
        listView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns to the Folder button, the control that leads back to browsing.
    /// </summary>
    private void ExitTitleView()
    {
        SwapToListView();
        SetFocus(Focus.Folder);
    }

    /// <summary>
    /// Checks run in a fixed order: a pinned row with the same exe and arguments is reused, then an
    /// installed row with the same exe when there are no arguments, then a name clash with a pinned
    /// row blocks, and only then a new pinned row is added.
    /// </summary>
    private void ConfirmTitle()
    {
        var exePath = _pendingExePath;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            ExitTitleView();
            return;
        }

        // A blank title falls back to the file name without extension, not to the guessed title.
        // Arguments are rejoined with single spaces, so "  -x   a.rom " becomes "-x a.rom".
        string title = (titleBox.Text ?? string.Empty).Trim();
        if (title.Length == 0)
            title = Path.GetFileNameWithoutExtension(exePath);
        // Whitespace-split so doubled spaces in the edit box can't smuggle
        // empty tokens into the command line.
        string args = string.Join(" ",
            (titleArgsBox.Text ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

        // The same exe with the same arguments already staged: reuse that row.
        var here = NormalizeFull(exePath);
        // Paths are compared after `NormalizeFull`, so case and a trailing backslash make no
        // difference. Arguments must match exactly, case included.
        var existing = _allRows.FirstOrDefault(r =>
            r.IsPinned &&
            NormalizeFull(r.ExePath) == here &&
            string.Equals(r.Arguments, args, StringComparison.Ordinal));
        // A matching staged row is ticked again as it is. The title just typed is not applied to
        // it.
        if (existing != null)
        {
            SelectStagedRowAndExit(existing);
            return;
        }

        // No arguments and the exe is already in the installed list: tick
        // that row instead of adding a duplicate.
        AddGameRow result;
        // Rows built in `LoadAsync` set no arguments, so an installed row can stand in only when
        // no arguments were given.
        if (args.Length == 0)
        {
            var reuse = _allRows.FirstOrDefault(r =>
                !r.IsPinned && NormalizeFull(r.ExePath) == here);
            if (reuse != null)
            {
                SelectStagedRowAndExit(reuse);
                return;
            }
        }

        // Only pinned rows are checked for a clash, ignoring case. An installed program with the
        // same name does not block the new title.
        if (_allRows.Any(r => r.IsPinned && string.Equals(r.DisplayName, title, StringComparison.OrdinalIgnoreCase)))
        {
            titleError.Text = L("addgame_title_conflict", "Another game you're adding already uses this name. Give each entry a unique title.");
            titleError.Visibility = Visibility.Visible;
            SetTitleFocus(TitleFocus.Title);
            return;
        }

        result = AddPinnedRow(exePath, title, args);
        SelectStagedRowAndExit(result);
    }

    /// <summary>
    /// Ticks the row, goes back to the list and refilters so a new pinned row appears. If the
    /// current search hides it, `IndexOf` returns -1 and focus goes to Add instead.
    /// </summary>
    private void SelectStagedRowAndExit(AddGameRow row)
    {
        row.IsChecked = true;
        SwapToListView();
        ApplyFilter();
        // Found in the filtered list, so `_listIndex` points at this row's slot in `Rows`.
        int index = Rows.IndexOf(row);
        if (index >= 0)
        {
            _listIndex = index;
            SetFocus(Focus.List);
        }
        else
        {
            SetFocus(Focus.Add);
        }
        UpdateAddLabel();
    }

    // A browsed game goes to the top of the list, ticked and pinned.
    private AddGameRow AddPinnedRow(string exePath, string title, string arguments)
    {
        // Creates an `InstalledAppInfo` so the icon pipeline can handle a browsed exe. `HashKey`
        // takes the SHA-256 of the lowercased path, in hex, keeps its first 16 characters and
        // lowercases them, so the same exe always gets the same cache key.
        var info = new InstalledAppsService.InstalledAppInfo
        {
            DisplayName = title,
            IsUwp = false,
            Aumid = null,
            TargetPath = exePath,
            LaunchTarget = exePath,
            IconCacheKey = HashKey(exePath),
        };
        var row = new AddGameRow
        {
            Info = info,
            DisplayName = title,
            ExePath = exePath,
            Arguments = arguments,
            Secondary = exePath,
            IsPinned = true,
            IsChecked = true,
        };
        // Inserted at the front of `_allRows`, so after refiltering it sits above every installed
        // program.
        _allRows.Insert(0, row);

        Logger.Instance.Log("[AddGame] Browsed game staged: '" + title + "' → " + exePath);
        // Requested right away, because `RequestIconAsync` does not need a row container, only
        // `Info`.
        _ = RequestIconAsync(row);
        return row;
    }

    /// <summary>
    /// Sends every ticked row, including rows the search currently hides. Pinned rows send no icon
    /// cache key, and installed rows pass on their own key.
    /// </summary>
    private void Confirm()
    {
        var picked = _allRows.Where(r => r.IsChecked).ToList();
        if (picked.Count == 0)
            return;

        var candidates = picked.Select(r => new ManualGameCandidate
        {
            DisplayName = r.DisplayName,
            ExePath = r.ExePath,
            Arguments = r.Arguments,
            IconCacheKey = r.IsPinned ? null : r.Info?.IconCacheKey,
        }).ToList();

        Logger.Instance.Log($"[AddGame] Confirm with {candidates.Count} candidate(s) — starting batch.");
        // Not awaited. `RunBatchAsync` takes over the view from here.
        _ = RunBatchAsync(candidates);
    }

    /// <summary>
    /// Every close path goes through here, unwinding overlays down to the anchor given at
    /// construction.
    /// </summary>
    private void Close() => MainWindow.Instance.HideOverlaysToAnchor(_anchor);

    // ── Progress view (batch add) ─────────────────────────────────────────

    private async Task RunBatchAsync(List<ManualGameCandidate> candidates)
    {
        // Resets the counters and the cancelling flag, then creates the token source before
        // switching views, so the B hint shows "Stop after current" straight away.
        _batchTotal = candidates.Count;
        _batchCompleted = 0;
        _batchCancelling = false;
        _batchCts = new CancellationTokenSource();
        EnterProgressView();
        UpdateProgressLabel(candidates);

        // `Progress<T>` captures the UI synchronization context at construction, so these label
        // updates run on the UI thread. Every report counts, whatever its status.
        var progress = new Progress<ManualGameAddResult>(_ =>
        {
            _batchCompleted++;
            UpdateProgressLabel(candidates);
        });

        List<ManualGameAddResult> results;
        try
        {
            // Cancelling the token lets the service end the batch after the current game, as the
            // Stop label says.
            results = await ManualGameService.AddAsync(candidates, progress, _batchCts.Token);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError("[AddGame] Batch failed: " + ex.Message);
            // When the call throws, every candidate is listed as Failed, including any that were
            // processed before the exception.
            results = candidates.Select(c => new ManualGameAddResult(c, ManualGameAddStatus.Failed, null)).ToList();
        }
        finally
        {
            // After disposal the field is null, so `OnProgressBack` treats any further B press as
            // Close.
            _batchCts?.Dispose();
            _batchCts = null;
        }

        // If the overlay was closed during the batch, no results view is built.
        if (_unloaded)
            return;

        EnterResultsView(results);
    }

    /// <summary>
    /// Hides the other views and lands focus on the only control, the stop/close button.
    /// </summary>
    private void EnterProgressView()
    {
        ClearSelection();
        listView.Visibility = Visibility.Collapsed;
        titleView.Visibility = Visibility.Collapsed;
        resultsView.Visibility = Visibility.Collapsed;
        progressView.Visibility = Visibility.Visible;

        _titleView = false;
        _resultsView = false;
        _progressView = true;

        contentRoot.Focus();
        ProgressCancelFocused = true;
        NavigationManager.Instance.RefreshActions();
    }

    private void UpdateProgressLabel(List<ManualGameCandidate> candidates)
    {
        // The game being worked on, capped at the total so the final frame reads complete.
        int current = Math.Min(_batchCompleted + 1, _batchTotal);
        // Worked example with 3 games: after 0 completed it reads "Adding 1 / 3" with the first
        // game's name. After 3 completed, Min(4, 3) keeps it at "Adding 3 / 3" and the name is
        // empty.
        progressCountText.Text = string.Format(L("addgame_progress_count", "Adding {0} / {1}"), current, _batchTotal);

        // The stopping message takes priority over the game name once a stop has been requested.
        progressGameText.Text =
            _batchCancelling ? L("addgame_progress_stopping", "Stopping after the current game…")
            : _batchCompleted < _batchTotal ? candidates[_batchCompleted].DisplayName
            : string.Empty;
    }

    // Once cancelled, the current game finishes and the results view follows.
    private void CancelBatch()
    {
        // Acts only once, and only while a batch is live. Later calls return early.
        if (_batchCts == null || _batchCancelling)
            return;
        _batchCancelling = true;
        // `Cancel` on a disposed source throws `ObjectDisposedException`, which is ignored here.
        try { _batchCts.Cancel(); }
        catch (ObjectDisposedException) { }
        progressGameText.Text = L("addgame_progress_stopping", "Stopping after the current game…");
    }

    // First press stops the batch after the current game; a second one closes the overlay.
    private void OnProgressBack()
    {
        // The first press stops the batch and relabels the button "Close". The hints are refreshed
        // so B now reads Close too.
        if (_batchCts != null && !_batchCancelling)
        {
            CancelBatch();
            progressCancelLabel.Text = L("addgame_close", "Close");
            NavigationManager.Instance.RefreshActions();
            return;
        }

        // A press after stopping, or with no live batch, closes the overlay.
        // `UserControl_Unloaded` then cancels any live batch, and `RunBatchAsync` skips the
        // results view.
        Logger.Instance.Log($"[ManualGameAdd] Progress-view escape — closing overlay (cancelling:{_batchCancelling}, liveBatch:{_batchCts != null}).");
        Close();
    }

    /// <summary>
    /// The summary counts only Added results. Five results with 3 Added, 1 AlreadyInLibrary and 1
    /// Failed read "3 of 5 added".
    /// </summary>
    private void EnterResultsView(List<ManualGameAddResult> results)
    {
        BuildResultRows(results);

        int added = results.Count(r => r.Status == ManualGameAddStatus.Added);
        resultsSummaryText.Text = string.Format(L("addgame_results_summary", "{0} of {1} added"), added, results.Count);

        ClearSelection();
        progressView.Visibility = Visibility.Collapsed;
        listView.Visibility = Visibility.Collapsed;
        titleView.Visibility = Visibility.Collapsed;
        resultsView.Visibility = Visibility.Visible;

        _progressView = false;
        _titleView = false;
        _resultsView = true;

        contentRoot.Focus();
        ResultsDoneFocused = true;

        NavigationManager.Instance.RefreshActions();
    }

    // Problems first, so they aren't missed below the fold.
    private void BuildResultRows(List<ManualGameAddResult> results)
    {
        // `OrderBy` is a stable sort, so results with the same status keep their batch order.
        ResultRows.Clear();
        foreach (var r in results.OrderBy(StatusRank))
        {
            ResultRows.Add(new AddGameResultRow
            {
                Title = r.Candidate.DisplayName,
                Message = ResultMessage(r),
                IsProblem = IsProblemStatus(r.Status)
            });
        }
    }

    /// <summary>
    /// Lower rank sorts first: failures and timeouts at the top, Added at the bottom, and any other
    /// status after Added.
    /// </summary>
    private static int StatusRank(ManualGameAddResult r) => r.Status switch
    {
        ManualGameAddStatus.Failed => 0
        , ManualGameAddStatus.TimedOut => 1
        , ManualGameAddStatus.Unresolved => 2
        , ManualGameAddStatus.NotAGame => 3
        , ManualGameAddStatus.Cancelled => 4
        , ManualGameAddStatus.AlreadyInLibrary => 5
        , ManualGameAddStatus.Added => 6
        , _ => 7
    };

    /// <summary>
    /// Cancelled and AlreadyInLibrary are not treated as problems. Only these four statuses set
    /// `IsProblem`.
    /// </summary>
    private static bool IsProblemStatus(ManualGameAddStatus s) =>
        s is ManualGameAddStatus.NotAGame or ManualGameAddStatus.Failed
            or ManualGameAddStatus.TimedOut or ManualGameAddStatus.Unresolved;

    /// <summary>
    /// AlreadyInLibrary fills in the existing title, or an empty string when none was returned.
    /// </summary>
    private string ResultMessage(ManualGameAddResult r) => r.Status switch
    {
        ManualGameAddStatus.Added => L("addgame_result_added", "Added"),
        ManualGameAddStatus.AlreadyInLibrary => string.Format(L("addgame_result_already", "Already in your library as {0}"), r.ExistingTitle ?? string.Empty),
        ManualGameAddStatus.NotAGame => L("addgame_result_notagame", "The server doesn't recognise this as a game"),
        ManualGameAddStatus.TimedOut => L("addgame_result_timeout", "The server took too long to respond. Try again in a moment."),
        ManualGameAddStatus.Unresolved => L("addgame_result_unresolved", "We couldn't add this game right now. Please try again."),
        ManualGameAddStatus.Failed => L("addgame_result_failed", "Something went wrong"),
        ManualGameAddStatus.Cancelled => L("addgame_result_cancelled", "Skipped"),
        _ => string.Empty
    };

    // ── Text fields ───────────────────────────────────────────────────────

    private static void FocusTextBox(TextBox box)
    {
        // The caret is placed at the end, so typed text is appended to what is already there.
        box.Focus();
        box.CaretIndex = box.Text?.Length ?? 0;
    }

    /// <summary>
    /// These `GotFocus` handlers also run on mouse clicks. They enter edit mode and move controller
    /// focus to the clicked box.
    /// </summary>
    private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        => BeginTextEditList(Focus.Search);

    private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        => EndTextEdit();

    private void TitleBox_GotFocus(object sender, RoutedEventArgs e)
        => BeginTextEditTitle();

    private void TitleBox_LostFocus(object sender, RoutedEventArgs e)
        => EndTextEdit();

    private void TitleArgsBox_GotFocus(object sender, RoutedEventArgs e)
        => BeginTextEditArgs();

    private void TitleArgsBox_LostFocus(object sender, RoutedEventArgs e)
        => EndTextEdit();

    /// <summary>
    /// `TextEditMode` is set on the shared `InputManager`, so it must be switched off again by
    /// `EndTextEdit` or `UserControl_Unloaded`.
    /// </summary>
    private void BeginTextEditList(Focus f)
    {
        _editingText = true;
        InputManager.Instance.TextEditMode = true;
        SetFocus(f);
    }

    private void BeginTextEditTitle()
    {
        _editingText = true;
        InputManager.Instance.TextEditMode = true;
        SetTitleFocus(TitleFocus.Title);
    }

    private void BeginTextEditArgs()
    {
        _editingText = true;
        InputManager.Instance.TextEditMode = true;
        SetTitleFocus(TitleFocus.Args);
    }

    /// <summary>
    /// The guard skips the hint refresh when no edit was active. It also makes a repeated
    /// `LostFocus` harmless.
    /// </summary>
    private void EndTextEdit()
    {
        if (!_editingText)
            return;
        _editingText = false;
        InputManager.Instance.TextEditMode = false;
        NavigationManager.Instance.RefreshActions();
    }

    // ── Self-wired events ─────────────────────────────────────────────────

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder is shown only while the box is empty. Filtering starts only once loading
        // has begun.
        searchPlaceholder.Visibility = string.IsNullOrEmpty(searchBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        if (_initialized)
            ApplyFilter();
    }

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose row is not in the filtered list. Otherwise the click acts like
        // pressing A on that row.
        if (sender is not Button b || b.DataContext is not AddGameRow row) return;
        int i = Rows.IndexOf(row);
        if (i < 0) return;
        _listIndex = i;
        SetFocus(Focus.List);
        row.IsChecked = !row.IsChecked;
        UpdateAddLabel();
    }

    /// <summary>
    /// Mouse clicks move controller focus to the clicked button first, so the highlight matches
    /// when control returns.
    /// </summary>
    private void FolderButton_Click(object sender, RoutedEventArgs e)
    {
        SetFocus(Focus.Folder);
        OpenFileBrowser();
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        SetFocus(Focus.Add);
        Confirm();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBackButton_Click(object sender, RoutedEventArgs e)
        => ExitTitleView();

    private void TitleConfirmButton_Click(object sender, RoutedEventArgs e)
        => ConfirmTitle();

    private void ProgressCancelButton_Click(object sender, RoutedEventArgs e)
    {
        OnProgressBack();
    }

    private void ResultsDoneButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Each scroll may bring new rows near the viewport, which triggers their icon requests.
    /// </summary>
    private void AppScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        => RequestVisibleIcons();

    // ── Helpers ───────────────────────────────────────────────────────────

    private static string NormalizeFull(string? p)
    {
        // Makes paths comparable: a relative path is resolved against the current directory, then
        // the trailing backslash is trimmed and the result lowercased. "C:\Games\X.EXE\" becomes
        // "c:\games\x.exe". Paths that `GetFullPath` rejects are only trimmed and lowercased.
        if (string.IsNullOrWhiteSpace(p))
            return string.Empty;
        try
        {
            return Path.GetFullPath(p).TrimEnd('\\').ToLowerInvariant();
        }
        catch
        {
            return p.Trim().TrimEnd('\\').ToLowerInvariant();
        }
    }

    // Short stable key for a browsed exe's icon cache entry.
    private static string HashKey(string? source) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((source ?? string.Empty).ToLowerInvariant())))
            .Substring(0, 16)
            .ToLowerInvariant();

    // ── Lifetime ──────────────────────────────────────────────────────────

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Clears `_unloaded` so icon requests work again after a reload. Later loads keep the rows
        // already built and only request icons.
        _unloaded = false;
        if (_initialized)
        {
            Dispatcher.BeginInvoke(() => RequestVisibleIcons(), System.Windows.Threading.DispatcherPriority.Background);
            return;
        }
        // Set before the await, so a second `Loaded` that fires during loading does not start
        // another enumeration.
        _initialized = true;
        await LoadAsync();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Stops pending icon requests and keeps a finishing batch from opening the results view.
        _unloaded = true;
        // Turns off the shared text edit mode, because the text box losing focus here may not
        // reach `EndTextEdit`.
        if (_editingText)
        {
            _editingText = false;
            InputManager.Instance.TextEditMode = false;
        }
        // Asks a live batch to stop. A source that was already disposed throws
        // `ObjectDisposedException`, which is ignored.
        try { _batchCts?.Cancel(); }
        catch (ObjectDisposedException) { }
        MainWindow.Instance.RegisterZones();
    }
}
