/*
 * Stages apps for the library from three sources: installed apps from InstalledAppsService,
 * executables picked in a file browser, and websites entered in a URL sub-view. On load it
 * enumerates installed apps and drops any whose launch target is already in the database. The rest
 * go into _allRows, from which ApplyFilter rebuilds the bound Rows collection, and icons load
 * lazily only for rows near the viewport, through a six-slot semaphore. The list view and the URL
 * view share the control, switched by _urlView, and each has its own focus enum and flags that
 * drive gamepad moves, the A-button label and activation. Confirm writes each checked row through
 * DatabaseHelper.AddApp, reports the inserted count to the callback and unwinds overlays to the
 * anchor. _unloaded lets async work stop once the control is unloaded, and _editingText stops
 * gamepad handling while a text box is being typed in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Util;
using Newtonsoft.Json.Linq;

namespace SybeTix.Controls
{
/// <summary>
/// Installed-app picker. Lists installed apps, lets the user check multiple, and inserts them into the
/// apps library via DatabaseHelper.AddApp. Also stages plain websites as web-app rows (URL view → fetch
/// metadata → staged row). Invokes the supplied onAppsAdded callback once the rows are written, and skips
/// any discovered app whose LaunchTarget already appears in DatabaseHelper.GetApps().
/// </summary>
public partial class AddAppOverlay : UserControl, INavigationZone, INotifyPropertyChanged
{
    /// <summary>
    /// Each value has a matching XxxFocused flag, and SetFocus sets exactly that one to true.
    /// CurrentPrimaryLabel maps each value to the A-button label, and OnActivate maps it to its
    /// action.
    /// </summary>
    private enum Focus { Search, Folder, List, Add, Cancel, AddUrl } // raw gamepad focus (list & buttons)
    /// <summary>
    /// The URL-view counterpart of Focus. SetUrlFocus sets exactly one flag, and
    /// CurrentPrimaryLabel and OnActivate switch on it in the same way.
    /// </summary>
    private enum UrlFocus { Url, Fetch, Title, Confirm, Back }       // raw gamepad focus (URL view)

    /// <summary>
    /// Handed to HideOverlaysToAnchor by both Confirm and Close, so the overlay stack is unwound
    /// down to this zone whether or not anything was added.
    /// </summary>
    private readonly INavigationZone _anchor;
    /// <summary>
    /// Receives the number of rows that AddApp accepted. This can be lower than the number checked,
    /// or 0, when inserts throw. It is not invoked when nothing is checked.
    /// </summary>
    private readonly Action<int> _onAppsAdded;

    private Focus _focus = Focus.Search;
    private UrlFocus _urlFocus = UrlFocus.Url;
    /// <summary>
    /// Indexes the filtered Rows collection, not _allRows. It is kept while focus leaves the list,
    /// so coming back down resumes on the same row.
    /// </summary>
    private int _listIndex = 0;
    private bool _urlView;                      // false → list view; true → URL view
    /// <summary>
    /// Set before LoadAsync starts, so a repeated Loaded event does not enumerate twice. It is
    /// reset if the overlay unloads mid-enumeration, so the next load starts over. It also gates
    /// live filtering in SearchBox_TextChanged.
    /// </summary>
    private bool _initialized = false;
    /// <summary>
    /// True while a text box has keyboard focus. While it is set, MoveFocus reports moves as
    /// unhandled, OnActivate does nothing, and Back only takes focus away from the box.
    /// </summary>
    private bool _editingText = false;
    /// <summary>
    /// Blocks a second FetchAsync while one is awaiting the network. The field is only touched on
    /// the UI thread.
    /// </summary>
    private bool _fetching;
    private volatile bool _unloaded;            // set in UserControl_Unloaded so async paths short-circuit
    /// <summary>
    /// Relative path of the icon from the last successful fetch. It is cleared on entering the URL
    /// view and at the start of each fetch, and it is read by ConfirmUrl when staging the web row.
    /// </summary>
    private string _pendingPwaIconPath;
    /// <summary>
    /// Checked twice in DownloadIconAsync: first against the declared Content-Length before reading
    /// the body, then against the real byte count, because the header can be absent.
    /// </summary>
    private const long MaxIconBytes = 1024 * 1024;       // cap each icon download (1 MB)

    // ── Focus flags (bound / used to paint the gamepad focus ring)
    private bool _searchFocused, _folderFocused, _addFocused, _cancelFocused;
    /// <summary>
    /// Each setter raises PropertyChanged without comparing the old and new values. So SetFocus,
    /// which assigns all five list flags, sends five notifications per call.
    /// </summary>
    public bool SearchFocused
    {
        get => _searchFocused;
        set { _searchFocused = value; Notify(); }
    }
    public bool FolderFocused
    {
        get => _folderFocused;
        set { _folderFocused = value; Notify(); }
    }
    public bool AddFocused
    {
        get => _addFocused;
        set { _addFocused = value; Notify(); }
    }
    public bool CancelFocused
    {
        get => _cancelFocused;
        set { _cancelFocused = value; Notify(); }
    }

    private bool _addUrlFocused;
    public bool AddUrlFocused
    {
        get => _addUrlFocused;
        set { _addUrlFocused = value; Notify(); }
    }

    // ── URL-view focus flags (gamepad ring on the bottom-row buttons / fields)
    private bool _urlFieldFocused, _fetchFocused, _titleFieldFocused, _urlConfirmFocused, _urlBackFocused;
    public bool UrlFieldFocused { get => _urlFieldFocused; set { _urlFieldFocused = value; Notify(); } }
    public bool FetchFocused { get => _fetchFocused; set { _fetchFocused = value; Notify(); } }
    public bool TitleFieldFocused { get => _titleFieldFocused; set { _titleFieldFocused = value; Notify(); } }
    public bool UrlConfirmFocused { get => _urlConfirmFocused; set { _urlConfirmFocused = value; Notify(); } }
    public bool UrlBackFocused { get => _urlBackFocused; set { _urlBackFocused = value; Notify(); } }

    // ── INavigationZone / INavigationLayer
    public IVistaNavegable Navegador { get; set; }
    public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

    // ── INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a bare Notify() inside a setter
    /// raises the change for that property.
    /// </summary>
    private void Notify([CallerMemberName] string p = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    // ── Rows
    private readonly List<AddAppRow> _allRows = new List<AddAppRow>();
    /// <summary>
    /// Rebuilt from scratch by ApplyFilter. Checked state lives on the shared AddAppRow objects,
    /// and CheckedCount and Confirm read _allRows, so rows hidden by the search still count and
    /// still get added.
    /// </summary>
    public ObservableCollection<AddAppRow> Rows { get; } = new ObservableCollection<AddAppRow>();

    /// <summary>
    /// Starts true so that a filter or icon pass before enumeration finishes neither shows the
    /// empty text nor requests icons.
    /// </summary>
    private bool _loading = true;
    public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();

    // Global icon concurrency gate
    private readonly SemaphoreSlim _iconGate = new SemaphoreSlim(6);

    /// <summary>
    /// Both arguments are optional. Enumeration does not start here but in UserControl_Loaded, and
    /// DataContext is set to this control so the XAML binds to the focus flags and Rows.
    /// </summary>
    public AddAppOverlay(Action<int> onAppsAdded = null, INavigationZone anchor = null)
    {
        _onAppsAdded = onAppsAdded;
        _anchor = anchor;
        InitializeComponent();
        DataContext = this;

        // Localized strings
        overlayTitle.Text = L("addapp_title", "Add an app");
        searchPlaceholder.Text = L("addapp_search_placeholder", "Search installed apps");
        loadingText.Text = L("addapp_loading", "Loading installed apps…");
        emptyText.Text = L("addapp_empty", "No installed apps found");
        cancelLabel.Text = L("addapp_cancel", "Cancel");
        addUrlLabel.Text = L("addapp_from_url", "Add from URL");
        urlHeader.Text = L("addapp_url_title", "Add a web app");
        urlPlaceholder.Text = L("addapp_url_placeholder", "example.com");
        fetchLabel.Text = L("addapp_url_fetch", "Fetch");
        urlNameLabel.Text = L("addapp_url_name", "Name");
        urlBackLabel.Text = L("addapp_back", "Back");
        urlConfirmLabel.Text = L("addapp_url_confirm", "Add");
        urlIconPlaceholderLabel.Text = L("app_web_icon_placeholder", "Icon");
        // No row is checked yet, so this leaves the Add button disabled with its plain label.
        UpdateAddLabel();
    }

    /// <summary>
    /// Uses the fallback only when the lookup returns null. For example, a missing "addapp_title"
    /// key shows "Add an app".
    /// </summary>
    private static string L(string key, string fallback) => LocalizationManager.GetString(key) ?? fallback;

    /// <summary>
    /// Enumerate, populate the list, wire the incremental icon loader, then focus the search field.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        loadingText.Visibility = Visibility.Visible;
        emptyText.Visibility = Visibility.Collapsed;

        List<InstalledAppsService.InstalledAppInfo> installed;
        try
        {
            // If enumeration fails, the list is empty and the overlay stays usable for manual
            // executables and URLs.
            installed = await InstalledAppsService.EnumerateAsync();
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[AddApp] Enumeration failed: {ex.Message}");
            installed = new List<InstalledAppsService.InstalledAppInfo>();
        }

        // Already-added check
        HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The set's comparer is OrdinalIgnoreCase, so a target that differs only in letter case
        // counts as already added. If GetApps throws, the set stays empty and every installed app
        // is listed.
        try
        {
            foreach (var a in DatabaseHelper.GetApps())
                if (!string.IsNullOrEmpty(a.LaunchTarget)) existing.Add(a.LaunchTarget);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[AddApp] GetApps() failed; no already-added exclusion: {ex.Message}");
        }

        // Clearing _initialized makes the next Loaded event run LoadAsync again instead of only
        // refreshing icons.
        if (_unloaded) { _initialized = false; return; } // overlay closed while enumerating — don't seed/focus a dismissed view

        // Resolved once, outside the loop, because every UWP row shows the same secondary text.
        string uwpHint = L("addapp_uwp_hint", "Microsoft Store app");
        int alreadyCount = 0;
        // Rows are sorted case-insensitively by display name in the current culture, and this
        // order is kept by ApplyFilter.
        foreach (var info in installed.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            if (existing.Contains(info.LaunchTarget)) { alreadyCount++; continue; }

            // UWP rows show the hint as their secondary line and other rows show their target
            // path. Every enumerated app, UWP or not, is typed user_exe with launch kind exe and
            // keeps its Arguments.
            _allRows.Add(new AddAppRow
            {
                Info = info,
                DisplayName = info.DisplayName ?? info.LaunchTarget,
                Secondary = info.IsUwp ? uwpHint : (info.TargetPath ?? string.Empty),
                AppType = "user_exe",
                LaunchKind = "exe",
                LaunchTarget = info.LaunchTarget,
                Arguments = info.Arguments
            });
        }

        // Cleared before ApplyFilter so that an empty result can now show the empty text.
        _loading = false;
        loadingText.Visibility = Visibility.Collapsed;
        Logger.Instance.Log($"[AddApp] Loaded {_allRows.Count} installed app(s); {alreadyCount} already added.");

        // Applies any search text typed while loading: filtering during the load ran against an
        // empty _allRows.
        ApplyFilter();
        _focus = Focus.Search;
        SetFocus(Focus.Search);
        // Kick off icon loading for whatever's already materialized / visible after filtering
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RequestVisibleIcons));
    }

    // ── List filtering (accent-insensitive match on DisplayName)
    private void ApplyFilter()
    {
        // An empty query keeps every row. Otherwise the row's normalized name must contain the
        // normalized query.
        string q = Normalize(searchBox.Text);
        // Refilled in _allRows order, so manual and URL rows inserted at index 0 stay at the top
        // of every filtered view.
        Rows.Clear();
        foreach (var r in _allRows)
        {
            if (q.Length == 0 || Normalize(r.DisplayName).Contains(q))
                Rows.Add(r);
        }
        emptyText.Visibility = (!_loading && Rows.Count == 0) ? Visibility.Visible : Visibility.Collapsed;

        if (_focus == Focus.List)
        {
            // Clamps the index into the new range. For example, index 7 with 3 matches becomes 2.
            // With 0 matches, Min gives -1 and Max raises it to 0, and HighlightList then selects
            // nothing because 0 is out of range.
            _listIndex = Math.Max(0, Math.Min(_listIndex, Rows.Count - 1));
            HighlightList();
        }
        // Queued at Background priority so the rebuilt items have containers and layout before
        // their bounds are measured.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RequestVisibleIcons));
    }

    /// <summary>
    /// Removes combining marks after canonical decomposition and lowercases the result. For
    /// example, "Café" decomposes to "Cafe" plus an acute mark and comes out as "cafe", so typing
    /// "cafe" finds it. Null or empty input gives an empty string.
    /// </summary>
    private static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Strip combining diacritics (accent-insensitive search)
        string formD = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        foreach (char c in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        // Recomposes whatever remains, then lowercases culture-invariantly, so the comparison does
        // not depend on the user's locale.
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    // ── Incremental icon loading (pull: visible-set only, bounded, global gate)

    /// <summary>Walks the materialized rows and asks the visible ones for their icon.</summary>
    private void RequestVisibleIcons()
    {
        // Does nothing after unload, during enumeration, or when no row is shown.
        if (_unloaded || _loading || Rows.Count == 0) return;
        double viewportH = appScroll.ViewportHeight;

        foreach (var row in Rows)
        {
            if (row.IconRequested || row.Info == null) continue;
            // Rows that have no generated container yet are skipped. A later scroll, highlight or
            // filter pass runs this again and picks them up.
            if (appList.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement container) continue;

            try
            {
                // Bounds are taken in scroll-viewer coordinates. With a 600px viewport, a row
                // whose top is at 680 qualifies (680 ≤ 720), one at 730 does not, and one scrolled
                // up with its bottom at -100 still qualifies.
                Rect bounds = container.TransformToAncestor(appScroll)
                                       .TransformBounds(new Rect(0, 0, container.ActualWidth, container.ActualHeight));
                // +120px proximity margin so scrolling feels anticipatory
                if (bounds.Bottom >= -120 && bounds.Top <= viewportH + 120)
                    _ = RequestIconAsync(row);
            }
            catch { /* container not laid out yet */ }
        }
    }

    // Flag set BEFORE the async jump (so a second event pass is a no-op while we wait on the gate).
    private async Task RequestIconAsync(AddAppRow row)
    {
        if (row.IconRequested || row.Info == null) return;
        // IconRequested is never reset, so a row whose icon fails to load is not retried while the
        // overlay lives.
        row.IconRequested = true;

        await _iconGate.WaitAsync();
        try
        {
            // Checked again after waiting on the gate, because the overlay may have unloaded while
            // the request was queued.
            if (_unloaded) return;
            string path = await InstalledAppsService.GetIconPngAsync(row.Info, 96);
            if (!_unloaded && !string.IsNullOrEmpty(path))
                row.IconPath = AppPaths.ToRelativeImagePath(path);
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[AddApp] Icon request failed for '{row.DisplayName}': {ex.Message}");
        }
        finally { _iconGate.Release(); }
    }

    // ── INavigationZone: gamepad ───────────────────────────────────────────

    public void FocusFirst()
    {
        // Restores the first control of whichever view is active.
        if (_urlView) SetUrlFocus(UrlFocus.Url);
        else SetFocus(Focus.Search);
    }

    public bool MoveFocus(Direction direction)
    {
        // Reporting the move as unhandled leaves arrow keys to the text box while typing.
        if (_editingText) return false;
        if (!_urlView) return MoveListFocus(direction);
        return MoveUrlFocus(direction);
    }

    /// <summary>
    /// The graph implied by the moves: Search and Folder sit side by side above the list, and Add,
    /// Cancel and AddUrl form a column to the right. Unmapped directions return false.
    /// </summary>
    private bool MoveListFocus(Direction d)
    {
        switch (_focus)
        {
            case Focus.Search:
                if (d == Direction.Right) { SetFocus(Focus.Folder); return true; }
                // With no rows, Down skips the empty list and goes straight to the Add button.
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
                    // Up from the first row leaves the list for Search, and _listIndex is kept so
                    // Down later resumes there.
                    if (_listIndex > 0) { _listIndex--; HighlightList(); return true; }
                    SetFocus(Focus.Search); return true;
                }
                if (d == Direction.Down)
                {
                    if (_listIndex < Rows.Count - 1) { _listIndex++; HighlightList(); return true; }
                    // Down on the last row is reported as unhandled rather than wrapping to the
                    // top.
                    return false;
                }
                // Lands on whichever action button is vertically closest to the highlighted row.
                if (d == Direction.Right) { SetFocus(NearestActionButton()); return true; }
                return false;

            case Focus.Add:
                if (d == Direction.Down) { SetFocus(Focus.Cancel); return true; }
                if (d == Direction.Left) { SetFocus(Focus.Folder); return true; }
                return false;

            case Focus.Cancel:
                if (d == Direction.Up) { SetFocus(Focus.Add); return true; }
                if (d == Direction.Down) { SetFocus(Focus.AddUrl); return true; }
                // Falls back to Search when the list is empty, since there is no row to land on.
                if (d == Direction.Left) { SetFocus(Rows.Count > 0 ? Focus.List : Focus.Search); return true; }
                return false;

            case Focus.AddUrl:
                if (d == Direction.Up) { SetFocus(Focus.Cancel); return true; }
                if (d == Direction.Left) { SetFocus(Rows.Count > 0 ? Focus.List : Focus.Search); return true; }
                return false;
        }
        return false;
    }

    /// <summary>
    /// The URL view's graph: the URL field with Fetch on its right, the Name field below, and Back
    /// and Confirm side by side at the bottom.
    /// </summary>
    private bool MoveUrlFocus(Direction d)
    {
        switch (_urlFocus)
        {
            case UrlFocus.Url:
                if (d == Direction.Right) { SetUrlFocus(UrlFocus.Fetch); return true; }
                if (d == Direction.Down) { SetUrlFocus(UrlFocus.Title); return true; }
                return false;

            case UrlFocus.Fetch:
                if (d == Direction.Left) { SetUrlFocus(UrlFocus.Url); return true; }
                if (d == Direction.Down) { SetUrlFocus(UrlFocus.Title); return true; }
                return false;

            case UrlFocus.Title:
                if (d == Direction.Up) { SetUrlFocus(UrlFocus.Url); return true; }
                if (d == Direction.Down) { SetUrlFocus(UrlFocus.Confirm); return true; }
                return false;

            case UrlFocus.Confirm:
                if (d == Direction.Left) { SetUrlFocus(UrlFocus.Back); return true; }
                if (d == Direction.Up) { SetUrlFocus(UrlFocus.Title); return true; }
                return false;

            case UrlFocus.Back:
                if (d == Direction.Right) { SetUrlFocus(UrlFocus.Confirm); return true; }
                if (d == Direction.Up) { SetUrlFocus(UrlFocus.Title); return true; }
                return false;
        }
        return false;
    }

    /// <summary>
    /// Clears the visuals of both views without touching _focus or _urlFocus, so FocusFirst or the
    /// next SetFocus can bring them back.
    /// </summary>
    public void ClearSelection()
    {
        ClearListFocusVisuals();
        ClearUrlFocusVisuals();
    }

    /// <summary>Clears only the list/button focus state (no global nav-actions refresh).</summary>
    private void ClearListFocusVisuals()
    {
        foreach (var r in Rows) r.IsSelected = false;
        SearchFocused = false; FolderFocused = false; AddFocused = false; CancelFocused = false; AddUrlFocused = false;
    }

    /// <summary>Clears only the URL-view focus state.</summary>
    private void ClearUrlFocusVisuals()
    {
        UrlFieldFocused = false; FetchFocused = false; TitleFieldFocused = false;
        UrlConfirmFocused = false; UrlBackFocused = false;
    }

    /// <summary>
    /// Built anew on each call, so the A-button label always follows the current focus. B always
    /// maps to OnBack.
    /// </summary>
    public List<ContextualAction> GetAvailableActions()
    {
        var primary = CurrentPrimaryLabel();
        return new List<ContextualAction>
        {
            new ContextualAction { InputButton = UIAction.B, Label = L("addapp_back", "Back"), Callback = OnBack },
            new ContextualAction { InputButton = UIAction.A, Label = primary, Callback = OnActivate }
        };
    }

    /// <summary>
    /// Looks up the callback for the pressed button in a freshly built list. Buttons other than A
    /// and B find nothing and are ignored.
    /// </summary>
    public void HandleAction(UIAction inputButton)
    {
        var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
        action?.Callback?.Invoke();
    }

    // ── Focus state + UI effects

    private string CurrentPrimaryLabel()
    {
        // In the URL view both text fields share the "Type" label, and the Back button falls to
        // the default branch.
        if (_urlView)
        {
            switch (_urlFocus)
            {
                case UrlFocus.Url:
                case UrlFocus.Title: return L("addapp_type", "Type");
                case UrlFocus.Fetch: return L("addapp_url_fetch", "Fetch");
                case UrlFocus.Confirm: return L("addapp_url_confirm", "Add");
                default: return L("addapp_back", "Back");
            }
        }
        switch (_focus)
        {
            case Focus.Search: return L("addapp_type", "Type");
            case Focus.Folder: return L("addapp_browse", "Browse");
            case Focus.List: return L("addapp_toggle", "Toggle");
            case Focus.Add: return L("addapp_confirm", "Confirm");
            case Focus.Cancel: return L("addapp_cancel", "Cancel");
            case Focus.AddUrl: return L("addapp_from_url", "Add from URL");
            default: return L("select", "Select");
        }
    }

    /// <summary>
    /// Clears every row's selection first, and HighlightList then reselects the current row only
    /// when the list has focus. RefreshActions updates the A label for the new focus.
    /// </summary>
    private void SetFocus(Focus f)
    {
        _focus = f;
        foreach (var r in Rows) r.IsSelected = false;
        SearchFocused = (f == Focus.Search);
        FolderFocused = (f == Focus.Folder);
        AddFocused = (f == Focus.Add);
        CancelFocused = (f == Focus.Cancel);
        AddUrlFocused = (f == Focus.AddUrl);
        if (f == Focus.List) HighlightList();
        NavigationManager.Instance.RefreshActions();
    }

    /// <summary>
    /// Selects the row at _listIndex, updates IsSelected/visuals, brings it into view, and requests
    /// icons for the visible set.
    /// </summary>
    private void HighlightList()
    {
        for (int i = 0; i < Rows.Count; i++)
            Rows[i].IsSelected = (i == _listIndex);
        // An out-of-range index, as on an empty list, leaves every row unselected and scrolls
        // nothing.
        if (_listIndex >= 0 && _listIndex < Rows.Count)
        {
            // The container is null for a row that has not been generated, and then no scroll
            // happens.
            var container = appList.ItemContainerGenerator.ContainerFromIndex(_listIndex) as FrameworkElement;
            container?.BringIntoView();
            // Visible set changed → ask for the newly visible rows' icons (the rest stay placeholders)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RequestVisibleIcons));
        }
    }

    /// <summary>
    /// Compares vertical centers in contentRoot coordinates, and strict &lt; keeps the earlier
    /// button on a tie. For example, with the row center at 300 and Add, Cancel and AddUrl at 120,
    /// 180 and 240, AddUrl wins at distance 60. It defaults to Add when the row has no measurable
    /// center.
    /// </summary>
    private Focus NearestActionButton()
    {
        var container = appList.ItemContainerGenerator.ContainerFromIndex(_listIndex) as FrameworkElement;
        double? rowY = CenterY(container);
        if (rowY == null) return Focus.Add;

        Focus best = Focus.Add;
        double bestDist = double.MaxValue;
        var actions = new (Focus focus, FrameworkElement el)[]
        {
            (Focus.Add, addButton),
            (Focus.Cancel, cancelButton),
            (Focus.AddUrl, addUrlButton)
        };
        foreach (var (focus, el) in actions)
        {
            double? y = CenterY(el);
            if (y == null) continue;
            double dist = Math.Abs(y.Value - rowY.Value);
            if (dist < bestDist) { bestDist = dist; best = focus; }
        }
        return best;
    }

    /// <summary>
    /// Returns null for a missing or invisible element, and when the transform throws because the
    /// element is not under contentRoot.
    /// </summary>
    private double? CenterY(FrameworkElement fe)
    {
        if (fe == null || !fe.IsVisible) return null;
        try
        {
            Rect r = fe.TransformToAncestor(contentRoot).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
            // The top of the bounds plus half the height. For example, a 40px-tall element at
            // Y=200 centers at 220.
            return r.Y + fe.ActualHeight / 2;
        }
        catch { return null; }
    }

    // ── URL-sub-view focus state + UI effects ──────────────────────────────

    private void SetUrlFocus(UrlFocus f)
    {
        // List-view flags are left unchanged here, and EnterUrlView clears them before calling
        // this.
        _urlFocus = f;
        UrlFieldFocused = (f == UrlFocus.Url);
        FetchFocused = (f == UrlFocus.Fetch);
        TitleFieldFocused = (f == UrlFocus.Title);
        UrlConfirmFocused = (f == UrlFocus.Confirm);
        UrlBackFocused = (f == UrlFocus.Back);
        NavigationManager.Instance.RefreshActions();
    }

    // ── Button actions

    private void OnActivate()
    {
        // Ignores A while a text box is being edited, so the key stays with the typing.
        if (_editingText) return;

        if (_urlView)
        {
            switch (_urlFocus)
            {
                case UrlFocus.Url: FocusTextBox(urlBox); break;
                // Not awaited; FetchAsync catches resolution failures itself and always clears
                // _fetching.
                case UrlFocus.Fetch: _ = FetchAsync(); break;
                case UrlFocus.Title: FocusTextBox(urlTitleBox); break;
                case UrlFocus.Confirm: ConfirmUrl(); break;
                case UrlFocus.Back: ExitUrlView(); break;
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
            case Focus.AddUrl: EnterUrlView(); break;
        }
    }

    /// <summary>Gamepad "Back": closes the overlay from the list view, or returns to the list from URL view.</summary>
    private void OnBack()
    {
        // Moving focus to contentRoot makes the text box lose focus, and its LostFocus handler
        // ends edit mode.
        if (_editingText) { contentRoot.Focus(); return; }
        if (_urlView) { ExitUrlView(); return; }
        Close();
    }

    private void ToggleCurrentRow()
    {
        // Guards against an empty list or an index left stale by filtering.
        if (_listIndex < 0 || _listIndex >= Rows.Count) return;
        var row = Rows[_listIndex];
        // The row object is shared with _allRows, so the toggle survives later filter changes.
        row.IsChecked = !row.IsChecked;
        UpdateAddLabel();
    }

    /// <summary>
    /// Counts hidden rows too, so the Add label matches what Confirm will actually insert.
    /// </summary>
    private int CheckedCount() => _allRows.Count(r => r.IsChecked);

    private void UpdateAddLabel()
    {
        int n = CheckedCount();
        addButton.IsEnabled = n > 0;
        // For example, 3 checked rows give "Add (3)" with the button enabled, and 0 gives "Add"
        // with the button disabled.
        addLabel.Text = n > 0 ? string.Format(L("addapp_add_count", "Add ({0})"), n) : L("addapp_add", "Add");
    }

    // ── File browser

    private void OpenFileBrowser()
    {
        // Limits the browser to ".exe" files.
        var fb = new FileBrowserOverlay(new[] { ".exe" }, "addapp_browse_title", false, null);
        fb.OnFileSelected = (path) =>
        {
            // Dismiss the transient picker overlay; the Add button drives the real Confirm
            MainWindow.Instance.HideOverlay();
            AddManualExe(path);
        };
        MainWindow.Instance.ShowOverlay(fb, false);
        // The browser is both shown and pushed onto navigation so the gamepad drives it while it
        // is open.
        NavigationManager.Instance.PushOverlay(fb);
    }

    /// <summary>
    /// Adds a manually picked .exe as a staged, checked user_exe row (dedup by LaunchTarget) and kicks its
    /// icon load.
    /// </summary>
    private void AddManualExe(string exePath)
    {
        // Duplicates are checked only against rows already listed or staged here, by
        // case-insensitive launch target.
        if (string.IsNullOrWhiteSpace(exePath)) return;
        if (_allRows.Any(r => string.Equals(r.LaunchTarget, exePath, StringComparison.OrdinalIgnoreCase)))
        {
            Logger.Instance.Log($"[AddApp] Manual exe already listed: {exePath}");
            return;
        }
        // The display name is the bare file name, for example "C:\Tools\foo.exe" becomes "foo".
        string name = System.IO.Path.GetFileNameWithoutExtension(exePath);
        var info = new InstalledAppsService.InstalledAppInfo
        {
            DisplayName = name, IsUwp = false, Aumid = null,
            TargetPath = exePath, LaunchTarget = exePath,
            IconCacheKey = HashKey(exePath)
        };
        var row = new AddAppRow
        {
            Info = info, DisplayName = name, Secondary = exePath,
            AppType = "user_exe", LaunchKind = "exe",
            LaunchTarget = exePath, IsPinned = true, IsChecked = true
        };
        // Inserted at the front so the new row shows at the top of the list.
        _allRows.Insert(0, row);
        ApplyFilter();
        UpdateAddLabel();
        Logger.Instance.Log($"[AddApp] Manual exe staged: {exePath}");
        // Requested directly rather than waiting for a visibility pass, but it still goes through
        // the shared gate.
        _ = RequestIconAsync(row);
    }

    // ── URL view / fetch / confirm

    private void EnterUrlView()
    {
        // Every entry starts from a blank form, so an earlier unfinished URL, name, status or icon
        // is discarded.
        _urlView = true;
        _pendingPwaIconPath = null;
        urlBox.Text = string.Empty;
        urlTitleBox.Text = string.Empty;
        urlStatusText.Text = string.Empty;
        SetPreviewIcon(null);
        ClearListFocusVisuals();
        // Takes keyboard focus off the search box, so any edit mode ends before the view switches.
        contentRoot.Focus();
        listView.Visibility = Visibility.Collapsed;
        urlView.Visibility = Visibility.Visible;
        SetUrlFocus(UrlFocus.Url);
    }

    private void ExitUrlView()
    {
        _urlView = false;
        ClearUrlFocusVisuals();
        contentRoot.Focus();
        urlView.Visibility = Visibility.Collapsed;
        listView.Visibility = Visibility.Visible;
        // Returns focus to the AddUrl button, which is where this view was opened from.
        SetFocus(Focus.AddUrl);
    }

    private void SetPreviewIcon(BitmapImage img)
    {
        urlIconImage.Source = img;
        // The placeholder is visible exactly when there is no image.
        urlIconPlaceholder.Visibility = img == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task FetchAsync()
    {
        // A second press while fetching, or an empty field, does nothing.
        if (_fetching) return;
        string raw = (urlBox.Text ?? string.Empty).Trim();
        if (raw.Length == 0) return;

        _fetching = true;
        urlStatusText.Text = L("addapp_url_fetching", "Fetching…");
        SetPreviewIcon(null);
        _pendingPwaIconPath = null;

        string url = NormalizeUrl(raw);
        string host = SafeHost(url);
        try
        {
            (string title, string iconPath) = await ResolveSiteAsync(url);
            // A fetched title replaces whatever is in the Name box. Without one, the host fills
            // the box only if it is empty, so a typed name survives.
            if (!string.IsNullOrWhiteSpace(title)) urlTitleBox.Text = title;
            else if (string.IsNullOrWhiteSpace(urlTitleBox.Text)) urlTitleBox.Text = host;
            // A path counts only if the file really exists, and then it is kept in relative form
            // for ConfirmUrl.
            if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
            {
                _pendingPwaIconPath = AppPaths.ToRelativeImagePath(iconPath);
                // The preview is decoded at 96px width.
                SetPreviewIcon(LoadBounded(iconPath, 96));
                urlStatusText.Text = string.Empty;
            }
            else
            {
                urlStatusText.Text = L("addapp_url_failed", "Couldn't fetch site info — you can still add it manually");
            }
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"[AddApp] URL fetch failed for '{url}': {ex.Message}");
            // Even after a failure the name box gets the host, so the row can still be confirmed
            // without editing.
            if (string.IsNullOrWhiteSpace(urlTitleBox.Text)) urlTitleBox.Text = host;
            urlStatusText.Text = L("addapp_url_failed", "Couldn't fetch site info — you can still add it manually");
        }
        finally
        {
            _fetching = false;
        }
    }

    /// <summary>Stages the typed URL as a checked web-app row (dedup by LaunchTarget) and returns to the list.</summary>
    private void ConfirmUrl()
    {
        // No fetch is required: a row can be staged from the URL alone, taking its icon from the
        // last fetch if there was one.
        string url = NormalizeUrl((urlBox.Text ?? string.Empty).Trim());
        if (url.Length == 0) return;

        string title = (urlTitleBox.Text ?? string.Empty).Trim();
        if (title.Length == 0) title = SafeHost(url);

        // A URL that is already staged just closes the view without adding a second row.
        if (_allRows.Any(r => string.Equals(r.LaunchTarget, url, StringComparison.OrdinalIgnoreCase)))
        {
            ExitUrlView();
            return;
        }

        // Info is null, so RequestVisibleIcons and RequestIconAsync skip this row, and its icon
        // comes only from the fetch.
        var row = new AddAppRow
        {
            Info = null, DisplayName = title, Secondary = url,
            AppType = "user_web", LaunchKind = "web",
            LaunchTarget = url, IsPinned = true, IsChecked = true,
            IconPath = _pendingPwaIconPath
        };
        _allRows.Insert(0, row);
        Logger.Instance.Log($"[AddApp] PWA staged: '{title}' → {url} icon:{(_pendingPwaIconPath != null ? "yes" : "no")}");
        // Leaving the view first sets focus to AddUrl, so the ApplyFilter that follows does not
        // move the list highlight.
        ExitUrlView();
        ApplyFilter();
        UpdateAddLabel();
    }

    /// <summary>Fetches the page, finds the title + best icon (manifest first), downloads the icon. Both best-effort.</summary>
    private async Task<(string title, string iconPath)> ResolveSiteAsync(string url)
    {
        // One 5-second budget covers the page, the manifest and the icon together, while the
        // shared client caps each single request at 8 seconds.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
        {
            string html;
            // If the page download fails, both values are null and the caller shows the failure
            // status.
            try { html = await _http.GetStringAsync(url, cts.Token); }
            catch (Exception ex)
            {
                Logger.Instance.Log($"[AddApp] Page download failed ({url}): {ex.Message}");
                return (null, null);
            }

            string title = null, iconPath = null, iconUrl = null;

            string manifestHref = MatchLinkHref(html, "manifest");
            if (manifestHref != null)
            {
                // Manifest drives name + icon
                try
                {
                    // The manifest URL is resolved against the page, and its icon src is resolved
                    // against the manifest's own URL.
                    string manifestUrl = AbsoluteUrl(url, manifestHref);
                    string json = await _http.GetStringAsync(manifestUrl, cts.Token);
                    var mfJson = JObject.Parse(json);
                    // The manifest's "name" is preferred over "short_name".
                    title = (mfJson.Value<string>("name") ?? mfJson.Value<string>("short_name"))?.Trim();
                    string withIconHref = PickBestManifestIcon(mfJson);
                    if (withIconHref != null)
                        iconPath = await DownloadIconAsync(AbsoluteUrl(manifestUrl, withIconHref), url, cts.Token);
                }
                catch (Exception ex) { Logger.Instance.Log($"[AddApp] Manifest parse failed ({url}): {ex.Message}"); }
            }

            // Runs when there was no manifest, or it had no usable icon, or its icon download
            // failed. The fallback is a link-tag icon, then the site-root favicon.
            if (iconPath == null)
            {
                string linkIconHref = MatchLinkHref(html, "icon") ?? MatchLinkHref(html, "shortcut icon");
                iconUrl = linkIconHref != null ? AbsoluteUrl(url, linkIconHref) : AbsoluteUrl(url, "/favicon.ico");
                iconPath = await DownloadIconAsync(iconUrl, url, cts.Token);
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                // A non-greedy match with Singleline so a title that spans lines is captured,
                // stopping at the first closing tag.
                var m = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // The title text is HTML-decoded, so "A &amp; B" becomes "A & B".
                if (m.Success) title = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
            }

            return (title, iconPath);
        }
    }

    /// <summary>
    /// Tries both attribute orders, rel before href and href before rel, and returns the first
    /// match in the document. The rel value must equal the quoted value exactly, which is why
    /// "shortcut icon" needs its own lookup. For example, &lt;link rel="icon" href="/i.png"&gt;
    /// gives "/i.png".
    /// </summary>
    private static string MatchLinkHref(string html, string rel)
    {
        var m = Regex.Match(html, @"<link[^>]*rel=[""']" + Regex.Escape(rel) + @"[""'][^>]*href=[""']([^""']+)[""']", RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value;
        m = Regex.Match(html, @"<link[^>]*href=[""']([^""']+)[""'][^>]*rel=[""']" + Regex.Escape(rel) + @"[""']", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Takes the widest icon no wider than 512px, falling back to the first src if every icon is
    /// larger. For example, sizes 192x192, 512x512 and 1024x1024 give the 512 icon, while an icon
    /// listed only as 1024x1024 is still returned through the fallback.
    /// </summary>
    private static string PickBestManifestIcon(JObject manifest)
    {
        var icons = manifest["icons"] as JArray;
        if (icons == null || icons.Count == 0) return null;
        string best = null;
        int bestSize = -1;
        string any = null;
        foreach (var icon in icons)
        {
            string src = icon.Value<string>("src");
            if (string.IsNullOrEmpty(src)) continue;
            if (any == null) any = src;
            int w = 0;
            // Only the first "WxH" pair is read, and its width is used. A missing size or "any"
            // counts as 0, which still beats the initial -1.
            var sizesMatch = Regex.Match(icon.Value<string>("sizes") ?? string.Empty, @"(\d+)x(\d+)");
            if (sizesMatch.Success) w = int.Parse(sizesMatch.Groups[1].Value);
            if (w <= 512 && w > bestSize) { bestSize = w; best = src; }
        }
        return best ?? any;
    }

    /// <summary>Downloads an icon, hands to BitmapImage+PngBitmapEncoder, writes to cache dir, returns the full path.</summary>
    private static async Task<string> DownloadIconAsync(string iconUrl, string siteUrl, CancellationToken ct)
    {
        try
        {
            // Reads headers only, so an oversized declared length can be rejected before any body
            // is buffered.
            using var resp = await _http.GetAsync(iconUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return null;
            // Reject oversized icons before buffering
            long? declared = resp.Content.Headers.ContentLength;
            if (declared.HasValue && declared.Value > MaxIconBytes) return null;

            byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            // An empty body, or one over the cap when no length was declared, is rejected.
            if (bytes.Length == 0 || bytes.Length > MaxIconBytes) return null;

            var decoded = new BitmapImage();
            using (var ms = new System.IO.MemoryStream(bytes))
            {
                decoded.BeginInit();
                // OnLoad decodes during EndInit, so the memory stream can be disposed right after.
                // The decode width of 128 bounds the memory used.
                decoded.CacheOption = BitmapCacheOption.OnLoad;
                decoded.DecodePixelWidth = 128;
                decoded.StreamSource = ms;
                decoded.EndInit();
            }
            // A frozen bitmap is immutable, which WPF requires before a BitmapSource is shared
            // across threads.
            decoded.Freeze();

            string cacheDir = AppPaths.IconCacheDir;
            // The cache name is keyed on the site URL, not the icon URL, so each site has one file
            // that a refetch overwrites. Names take the form "pwa_" plus 16 hex characters plus
            // ".png".
            string key = "pwa_" + HashKey(siteUrl) + ".png";
            string outPath = Path.Combine(cacheDir, key);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(decoded));
            using (var fs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None))
                encoder.Save(fs);

            return outPath;
        }
        catch (Exception ex)
        {
            Logger.Instance.Log($"[AddApp] Icon download failed ({iconUrl}): {ex.Message}");
            return null;
        }
    }

    private static string NormalizeUrl(string raw)
    {
        if (raw.Length == 0) return raw;
        if (!raw.Contains("://")) return "https://" + raw;
        return raw;
    }

    /// <summary>
    /// Falls back to the input string itself when it cannot be parsed as a URI.
    /// </summary>
    private static string SafeHost(string url)
    {
        try { return new Uri(NormalizeUrl(url)).Host; } catch { return url; }
    }

    private static string AbsoluteUrl(string baseUrl, string href)
    {
        try { return new Uri(new Uri(baseUrl), href).ToString(); } catch { return href; }
    }

    /// <summary>Loads an image file with a bounded DecodePixelWidth so the preview never decodes full-size.</summary>
    private static BitmapImage LoadBounded(string path, int decodeWidth)
    {
        var img = new BitmapImage();
        img.BeginInit();
        // An absolute URI requires a full file path here. FetchAsync gets one straight from
        // DownloadIconAsync.
        img.UriSource = new Uri(path, UriKind.Absolute);
        // OnLoad reads the whole file during EndInit instead of reading it lazily.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.DecodePixelWidth = decodeWidth;
        img.EndInit();
        img.Freeze();
        return img;
    }

    private static string HashKey(string source)
    {
        // The source is lowercased before hashing, so paths or URLs that differ only in case share
        // a key. Null hashes the same as empty.
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes((source ?? string.Empty).ToLowerInvariant()));
        // Keeps the first 16 hex characters, which is the first 8 bytes of the SHA-256 digest.
        return Convert.ToHexString(h).Substring(0, 16).ToLowerInvariant();
    }

    // ── Confirm: insert each checked row into the apps library

    private void Confirm()
    {
        // Includes checked rows that the current search hides.
        var toAdd = _allRows.Where(r => r.IsChecked).ToList();
        if (toAdd.Count == 0) return;

        int inserted = 0;
        // A single timestamp is taken for the whole batch, so every app added together shares one
        // DateAdded.
        long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var r in toAdd)
        {
            try
            {
                var app = new SybeTix.Models.App
                {
                    AppType = r.AppType,
                    LaunchKind = r.LaunchKind,
                    Title = r.DisplayName,
                    TitleKey = null, // picked from the system, not a locale token
                    LaunchTarget = r.LaunchTarget,
                    Arguments = r.Arguments,
                    IconPath = r.IconPath,
                    TileImagePath = null,
                    LaunchOnStartup = false,
                    IsBuiltIn = false,
                    SortOrder = 0,
                    DateAdded = nowUnix
                };
                // Each insert is independent: a failure is logged and the remaining rows are still
                // tried.
                DatabaseHelper.AddApp(app);
                inserted++;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[AddApp] AddApp failed for '{r.DisplayName}': {ex.Message}");
            }
        }

        Logger.Instance.Log($"[AddApp] Inserted {inserted} app(s) into the library.");
        _onAppsAdded?.Invoke(inserted);

        // Closes even if every insert failed, after reporting the count.
        MainWindow.Instance.HideOverlaysToAnchor(_anchor);
    }

    private void Close()
    {
        // Unwinds the same way as Confirm but writes nothing, so staged and checked rows are
        // dropped.
        MainWindow.Instance.HideOverlaysToAnchor(_anchor);
    }

    // ── Text-edit mode (GotFocus/LostFocus for all text fields)

    private static void FocusTextBox(TextBox box)
    {
        // Focusing the box raises its GotFocus handler, which enters edit mode. The caret is then
        // placed at the end of the existing text.
        box.Focus();
        box.CaretIndex = box.Text?.Length ?? 0;
    }

    private void SearchBox_GotFocus(object sender, RoutedEventArgs e) => BeginTextEdit(Focus.Search);
    private void SearchBox_LostFocus(object sender, RoutedEventArgs e) => EndTextEdit();
    private void UrlBox_GotFocus(object sender, RoutedEventArgs e) => BeginTextEditUrl(UrlFocus.Url);
    private void UrlBox_LostFocus(object sender, RoutedEventArgs e) => EndTextEdit();
    private void UrlTitleBox_GotFocus(object sender, RoutedEventArgs e) => BeginTextEditUrl(UrlFocus.Title);
    private void UrlTitleBox_LostFocus(object sender, RoutedEventArgs e) => EndTextEdit();

    private void BeginTextEdit(Focus f)
    {
        _editingText = true;
        // The local flag and the InputManager mode are set together, and both are cleared in
        // EndTextEdit and on unload.
        InputManager.Instance.TextEditMode = true;
        SetFocus(f);
    }

    private void BeginTextEditUrl(UrlFocus f)
    {
        _editingText = true;
        InputManager.Instance.TextEditMode = true;
        SetUrlFocus(f);
    }

    private void EndTextEdit()
    {
        // Returns early when not editing, so a LostFocus with no edit in progress does not refresh
        // actions again.
        if (!_editingText) return;
        _editingText = false;
        InputManager.Instance.TextEditMode = false;
        NavigationManager.Instance.RefreshActions();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        searchPlaceholder.Visibility = string.IsNullOrEmpty(searchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Filters live only after initialization, so text set while the control is being built
        // does not filter an empty list.
        if (_initialized) ApplyFilter();
    }

    // ── Click handlers

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        // A mouse click also moves the gamepad focus onto that row, then toggles it exactly as A
        // would.
        if (sender is Button btn && btn.DataContext is AddAppRow row)
        {
            // Ignores a row that is not in the current filtered collection.
            int idx = Rows.IndexOf(row);
            if (idx >= 0)
            {
                _listIndex = idx;
                SetFocus(Focus.List);
                row.IsChecked = !row.IsChecked;
                UpdateAddLabel();
            }
        }
    }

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

    private void UrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        urlPlaceholder.Visibility = string.IsNullOrEmpty(urlBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void AddUrlButton_Click(object sender, RoutedEventArgs e)
    {
        EnterUrlView();
    }

    private void FetchButton_Click(object sender, RoutedEventArgs e)
    {
        // Moves the gamepad focus to Fetch first, so the A label and focus ring match the mouse
        // action.
        SetUrlFocus(UrlFocus.Fetch);
        _ = FetchAsync();
    }

    private void UrlConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        ConfirmUrl();
    }

    private void UrlBackButton_Click(object sender, RoutedEventArgs e)
    {
        ExitUrlView();
    }

    // ── Viewport scroll → load icons for newly visible rows

    private void AppScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        => RequestVisibleIcons();

    // ── Shared HttpClient for PWA manifest/icon fetches.
    private static readonly HttpClient _http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(8)
    };

    // ── UserControl lifecycle
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Rebind after an unload/reload cycle
        _unloaded = false;
        // On a reload the rows already exist, so only an icon pass is queued for the containers
        // that have just been regenerated.
        if (_initialized)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RequestVisibleIcons));
            return;
        }
        // Set before awaiting, so another Loaded event during enumeration takes the reload branch
        // instead of starting a second load.
        _initialized = true;
        await LoadAsync();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Makes pending icon requests and a running enumeration stop at their next check.
        _unloaded = true;
        // Release edit mode if the overlay closes mid-typing.
        if (_editingText)
        {
            // Also clears the input manager's text mode, since no LostFocus-driven EndTextEdit
            // will come once the overlay is gone.
            _editingText = false;
            InputManager.Instance.TextEditMode = false;
        }
        MainWindow.Instance.RegisterZones();
    }
}
}
