/*
 * Shows a program's store achievements in a tabbed list with a header of points and unlock totals.
 * Each refresh reads the local database on a thread-pool task; it runs when the control loads and
 * again whenever the sync service reports an update for the same provider and key. A generation
 * counter discards results that finish after a newer refresh has started. If nothing is stored and
 * no fetch is running, it asks the sync service once for a fetch and shows a loading message until
 * the update event triggers another refresh. Up and down move a single selected row, the bumpers
 * switch tabs, and B closes the overlay.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRITEZA.PlatformControl.Managers;
using ObdaVel;
using ObdaVel.Navigation;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Controls;

/// <summary>
/// Full-screen, scrollable list of every achievement of a program's store
/// account (Xbox first), opened from the program detail page's achievements
/// stat.
/// </summary>
public partial class AchievementsOverlay : UserControl, INavigationZone
{
    private const string LogTag = "[AchievementsOverlay]";
    /// <summary>Width achievement thumbnails are requested at, for the renderer's pixel-sizing cap.</summary>
    private static readonly int ThumbRequestWidth = (int)Math.Ceiling(ThumbWidth * ThumbRenderScale);
    /// <summary>
    /// Consts are compile-time values, so the earlier static initializer can use them: ceil(128 ×
    /// 1.5) gives a requested width of 192 pixels.
    /// </summary>
    private const double ThumbWidth = 128;
    /// <summary>Factor applied to <see cref="ThumbWidth"/> for the requested thumbnail size.</summary>
    private const double ThumbRenderScale = 1.5;

    /// <summary>
    /// Tab display order and the bumper walk order. Keep <see cref="TabLabel"/> in sync.
    /// </summary>
    private static readonly AchievementTab[] Tabs =
    {
        AchievementTab.All,
        AchievementTab.Unlocked,
        AchievementTab.Locked,
    };

    /// <summary>
    /// Bound once as the list's ItemsSource, then cleared and refilled in place so the binding
    /// keeps the same collection.
    /// </summary>
    private readonly ObservableCollection<AchievementRow> _rows = new();
    /// <summary>
    /// One button per entry of Tabs, bound to the tab strip.
    /// </summary>
    private readonly ObservableCollection<BumperButton> _tabButtons = new();

    /// <summary>How far the selection keeps from the list's top/bottom edges when scrolling.</summary>
    private const double ScrollEdgePadding = 24;

    private readonly Game _game;
    /// <summary>
    /// Assigned through the out parameter of the store lookup in the constructor.
    /// </summary>
    private StoreProvider _provider;
    /// <summary>Effective store key, or null when the program has no linked store game.</summary>
    private string? _key;

    /// <summary>
    /// Unfiltered result of the latest refresh; header totals come from it, and the rows are its
    /// arrangement for the current tab.
    /// </summary>
    private List<Achievement> _all = new();
    private AchievementTab _tab = AchievementTab.All;
    /// <summary>
    /// Index into _rows of the selected row, or -1 while no row has been selected since the last
    /// rebuild.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// Loaded can fire again after Unloaded when the control re-enters the tree; this flag keeps
    /// exactly one handler attached.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Limits the fetch request to one per overlay instance, so an empty fetch result can't keep
    /// retriggering requests.
    /// </summary>
    private bool _requested;
    /// <summary>
    /// Incremented when each refresh starts; a finished load whose number no longer matches is
    /// dropped, so an older, slower load can't overwrite newer data.
    /// </summary>
    private int _refreshGeneration;

    public IVistaNavegable? Navegador { get; set; }
    public Dictionary<Direction, INavigationZone?> LinkedZones { get; } = new();
    public NavigationLayer OverlayNavLayer { get; set; }

    public AchievementsOverlay(Game game, ImageSource heroArt, string? keyOverride = null)
    {
        InitializeComponent();
        _game = game;
        gameTitle.Text = game.DisplayTitle;
        heroImage.Source = heroArt;

        // The override is used only when the lookup succeeds: if no store game is linked, _key
        // stays null even with an override, and Loaded shows the unavailable message.
        _key = StoreGameLookup.TryGetStoreKey(game, out _provider, out string? resolved)
            ? keyOverride ?? resolved
            : null;

        // The Id is the enum name, so SetTab can parse it back; only the starting tab, All, is
        // marked selected.
        foreach (AchievementTab tab in Tabs)
            _tabButtons.Add(new BumperButton
            {
                Id = tab.ToString(),
                Text = TabLabel(tab),
                Type = BumperButton.ButtonType.Button,
                IsSelected = tab == _tab,
            });
        tabStrip.ItemsSource = _tabButtons;

        achievementList.ItemsSource = _rows;
        // The loading message stays visible until the first refresh renders.
        SetState(LocalizationManager.GetString("store_stats_loading"));
    }

    /// <summary>
    /// Any tab other than Unlocked or Locked falls back to the All label.
    /// </summary>
    private static string TabLabel(AchievementTab tab) => tab switch
    {
        AchievementTab.Unlocked => LocalizationManager.GetString("achievements_tab_unlocked"),
        AchievementTab.Locked => LocalizationManager.GetString("achievements_tab_locked"),
        _ => LocalizationManager.GetString("achievements_tab_all"),
    };

    // --- streaming -----------------------------------------------------------

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // With no key, no event handler is attached and no load runs.
        if (_key == null)
        {
            SetState(LocalizationManager.GetString("achievements_unavailable"));
            return;
        }
        if (!_subscribed)
        {
            StoreAccountSyncService.AchievementsUpdated += OnAchievementsUpdated;
            _subscribed = true;
        }
        // Fire-and-forget: RefreshAsync catches load failures itself and logs them.
        _ = RefreshAsync();
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed) return;
        StoreAccountSyncService.AchievementsUpdated -= OnAchievementsUpdated;
        _subscribed = false;
    }

    private void OnAchievementsUpdated(StoreProvider provider, string? key)
    {
        // Only updates for this provider and this key (compared case-insensitively) trigger a
        // reload.
        if (provider != _provider || !string.Equals(key, _key, StringComparison.OrdinalIgnoreCase))
            return;
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Key and provider are copied before the await so the background load works on stable
        // values.
        string? key = _key;
        if (key == null) return;
        StoreProvider provider = _provider;
        int generation = ++_refreshGeneration;

        Snapshot snapshot;
        try
        {
            // When started on the UI thread, the continuation after await resumes there, so the
            // control updates below run on the dispatcher.
            snapshot = await Task.Run(() => Load(provider, key));
        }
        catch (Exception ex)
        {
            Logger.Instance.LogError($"{LogTag} load failed for {provider} {key}: {ex.Message}");
            // A failed load counts as supported, empty and not fetching, so it leads to the
            // one-time fetch request, or to the unavailable message once that request has been
            // made.
            snapshot = new Snapshot(Supported: true, Achievements: new List<Achievement>(), Fetching: false);
        }
        // A newer refresh started during the await; its result wins and this one is dropped.
        if (generation != _refreshGeneration) return;

        if (!snapshot.Supported)
        {
            SetData(new List<Achievement>(), LocalizationManager.GetString("achievements_unavailable"));
            return;
        }

        // Trace: the first refresh finds 0 achievements with no fetch running, so it requests a
        // fetch and shows loading. The update event reloads; if the list is still empty and not
        // fetching, _requested is set, so the unavailable message is shown.
        if (snapshot.Achievements.Count == 0 && !snapshot.Fetching && !_requested)
        {
            _requested = true;
            StoreAccountSyncService.RequestAchievements(_game);
            SetData(snapshot.Achievements, LocalizationManager.GetString("store_stats_loading"));
            return;
        }

        // Rows exist, so no state text; empty while fetching shows loading; empty and idle shows
        // unavailable.
        string? emptyState = snapshot.Achievements.Count > 0 ? null
            : snapshot.Fetching ? LocalizationManager.GetString("store_stats_loading")
            : LocalizationManager.GetString("achievements_unavailable");
        SetData(snapshot.Achievements, emptyState);
    }

    /// <summary>
    /// Runs on the thread pool, so it only reads the database and the sync service and never
    /// touches controls.
    /// </summary>
    private static Snapshot Load(StoreProvider provider, string key)
    {
        OwnedGame? owned = DatabaseHelper.GetOwnedGame(provider, key);
        // Both a stored owned-game record flagged for achievements and the provider's achievement
        // capability are needed; a missing record counts as unsupported.
        bool supported = owned is { SupportsAchievements: true }
                         && StoreAccountManager.Supports(provider, StoreCapabilities.Achievements);
        List<Achievement> achievements = supported ? DatabaseHelper.GetAchievements(provider, key) : new();
        return new Snapshot(supported, achievements, StoreAccountSyncService.IsFetchingAchievements(provider, key));
    }

    // --- rendering -----------------------------------------------------------

    private void SetData(List<Achievement> achievements, string? emptyState)
    {
        _all = achievements;
        // The tab strip is hidden when there is nothing to filter.
        tabStrip.Visibility = _all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyHeader();
        RebuildRows(keepSelection: true);
        // Applied after RebuildRows because the rebuild sets the state label to empty when there
        // are no achievements at all.
        if (_all.Count == 0) SetState(emptyState);
    }

    private void ApplyHeader()
    {
        CultureInfo culture = LocalizationManager.FormatCulture;

        if (_all.Count == 0)
        {
            gamerscoreBlock.Visibility = Visibility.Collapsed;
            countBlock.Visibility = Visibility.Collapsed;
            return;
        }

        (int pointsUnlocked, int pointsTotal, bool hasPoints) = AchievementList.Points(_all);
        // The total must be positive so the division below can't divide by zero.
        if (hasPoints && pointsTotal > 0)
        {
            gamerscoreValue.Text = StoreStatsFormat.Ratio(pointsUnlocked, pointsTotal, culture);
            // Example: 250 of 1000 points gives 0.25, so the bar splits 0.25* filled and 0.75*
            // empty; the clamp keeps both star widths non-negative.
            double fraction = Math.Clamp((double)pointsUnlocked / pointsTotal, 0d, 1d);
            barFilled.Width = new GridLength(fraction, GridUnitType.Star);
            barEmpty.Width = new GridLength(1d - fraction, GridUnitType.Star);
            gamerscoreBlock.Visibility = Visibility.Visible;
        }
        else
        {
            gamerscoreBlock.Visibility = Visibility.Collapsed;
        }

        (int unlocked, int total) = AchievementList.Count(_all);
        countValue.Text = StoreStatsFormat.Ratio(unlocked, total, culture);
        countBlock.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the rows for the current tab. <paramref name="keepSelection"/>
    /// re-locates the selection by achievement id (same entry on a tab switch,
    /// the top row when the previous one isn't in the new tab); otherwise the
    /// list scrolls back to the top.
    /// </summary>
    private void RebuildRows(bool keepSelection)
    {
        // The selected id is read before the rows are cleared, since the old index means nothing
        // afterwards.
        string? selectedId = keepSelection && _currentIndex >= 0 && _currentIndex < _rows.Count
            ? _rows[_currentIndex].AchievementId
            : null;

        CultureInfo culture = LocalizationManager.FormatCulture;
        List<Achievement> arranged = AchievementList.Arrange(_all, _tab);

        _rows.Clear();
        foreach (Achievement a in arranged) _rows.Add(BuildRow(a, culture));

        // An id missing from the new tab gives -1, which Max turns into the top row.
        int desired = selectedId != null ? Math.Max(0, IndexOf(selectedId)) : 0;
        // The old index points into the cleared collection, so SelectIndex must not unselect a row
        // through it.
        _currentIndex = -1;
        if (_rows.Count > 0)
        {
            SelectIndex(desired, scroll: false);
            // The top row scrolls the list fully to the top; any other row is kept inside the edge
            // band.
            if (desired == 0) ScrollToTop();
            else BringSelectedIntoView();
        }

        // The per-tab empty message appears only when achievements exist but this tab shows none;
        // any tab other than Unlocked uses the locked wording.
        string? emptyState = _all.Count > 0 && _rows.Count == 0
            ? LocalizationManager.GetString(_tab == AchievementTab.Unlocked
                ? "achievements_tab_empty_unlocked" : "achievements_tab_empty_locked")
            : null;
        SetState(emptyState);
    }

    /// <summary>
    /// Linear scan with ordinal string equality; returns -1 when the id isn't present.
    /// </summary>
    private int IndexOf(string achievementId)
    {
        for (int i = 0; i < _rows.Count; i++)
            if (_rows[i].AchievementId == achievementId) return i;
        return -1;
    }

    private static AchievementRow BuildRow(Achievement a, CultureInfo culture)
    {
        bool unlocked = AchievementList.IsUnlocked(a);
        // A masked entry hides its name, description and thumbnail behind the secret texts.
        bool masked = AchievementList.IsMasked(a);

        string name = masked ? LocalizationManager.GetString("achievements_secret_name")
            : a.Name ?? string.Empty;

        // Locked entries prefer the locked description unless it is blank, then fall back to the
        // normal description.
        string description = masked ? LocalizationManager.GetString("achievements_secret_description")
            : unlocked ? a.Description
            : string.IsNullOrWhiteSpace(a.LockedDescription) ? a.Description
            : a.LockedDescription;

        // The date appears only for unlocked entries with a timestamp, converted to local time in
        // the culture's short-date pattern.
        string? dateText = unlocked && a.UnlockedAt is { } unlockedAt
            ? string.Format(culture, LocalizationManager.GetString("achievements_unlocked_on"),
                unlockedAt.ToLocalTime().ToString("d", culture))
            : null;

        string? progressText = null;
        double progressFraction = 0;
        // Progress is shown only when it is both allowed for the entry and present.
        if (AchievementList.ShowsProgress(a) && a.Progress is { } progress)
        {
            progressText = StoreStatsFormat.Ratio(progress.Current, progress.Target, culture);
            progressFraction = progress.Fraction;
        }

        // The thumbnail URL is sized to ThumbRequestWidth; masked entries and entries without an
        // icon get no image.
        return new AchievementRow
        {
            AchievementId = a.AchievementId,
            Name = name,
            Description = description,
            DateText = dateText,
            PointsText = a.Score is { } points
                ? StoreStatsFormat.Points(points, LocalizationManager.GetString("store_stats_points"), culture) : null,
            RarityText = a.GlobalPercent is { } percent ? StoreStatsFormat.Rarity(percent, culture) : null,
            ProgressText = progressText,
            ProgressFraction = progressFraction,
            ThumbUrl = masked || string.IsNullOrEmpty(a.IconUrl)
                ? null : XboxImageUrl.Sized(a.IconUrl!, ThumbRequestWidth),
            IsLocked = !unlocked,
            IsMasked = masked,
        };
    }

    private void SetState(string? text)
    {
        stateLabel.Text = text ?? string.Empty;
        // Null or empty text hides the label so it takes no space.
        stateLabel.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    // --- controller focus ----------------------------------------------------

    private void SelectIndex(int index, bool scroll)
    {
        if (_rows.Count == 0) return;
        // Out-of-range requests are clamped, so any index lands on a real row.
        index = Math.Clamp(index, 0, _rows.Count - 1);
        // Exactly one row carries the selected flag: the previous row is cleared before the new
        // one is set.
        if (_currentIndex >= 0 && _currentIndex < _rows.Count) _rows[_currentIndex].IsSelected = false;
        _currentIndex = index;
        _rows[_currentIndex].IsSelected = true;
        if (scroll) BringSelectedIntoView();
    }

    /// <summary>
    /// Keeps the selection <see cref="ScrollEdgePadding"/> from the viewport's
    /// top/bottom edges, scrolling minimally.
    /// </summary>
    private void BringSelectedIntoView()
    {
        if (_currentIndex < 0 || _currentIndex >= _rows.Count) return;
        AchievementRow row = _rows[_currentIndex];
        // Brings the item into range first, so its container exists when the deferred step runs.
        achievementList.ScrollIntoView(row);
        // The ListBox virtualizes its panel, so the item's height isn't known
        // synchronously; once the new container is realized, top it up against
        // the band.
        _ = Dispatcher.InvokeAsync(() =>
        {
            // Skipped if the selection moved to another row before the callback ran.
            if (_currentIndex < 0 || _currentIndex >= _rows.Count || !ReferenceEquals(_rows[_currentIndex], row))
                return;
            // The target rect extends 24 above and 24 below the row: for an 80-high row it spans
            // -24 to 104, leaving that band visible.
            if (achievementList.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement item)
                item.BringIntoView(new Rect(0, -ScrollEdgePadding, item.ActualWidth,
                    item.ActualHeight + ScrollEdgePadding * 2));
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ScrollToTop()
    {
        // Nothing happens if the template has no ScrollViewer.
        if (FindScrollViewer(achievementList) is { } sv) sv.ScrollToVerticalOffset(0);
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        // Depth-first search that checks the root first; the first ScrollViewer found wins.
        if (root is ScrollViewer sv) return sv;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            if (FindScrollViewer(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        }
        return null;
    }

    /// <summary>A mouse click on a row moves the selection onto it.</summary>
    private void Row_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: AchievementRow row })
        {
            int index = _rows.IndexOf(row);
            // A row not in the current collection is ignored.
            if (index >= 0) SelectIndex(index, scroll: false);
        }
    }

    /// <summary>
    /// Marking the event handled suppresses the window's boundary feedback at the list's ends.
    /// </summary>
    private void List_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
    {
        // Never bounce past the top/bottom edge — nothing is left to scroll.
        e.Handled = true;
    }

    // --- tab strip -----------------------------------------------------------

    private void TabStrip_TabChanged(object? sender, TabChangedEventArgs e) => SetTab(e.TabId);

    /// <summary>
    /// The tab strip's tab-change and click paths both go through SetTab.
    /// </summary>
    private void TabStrip_FilterClicked(BumperButton button, string id) => SetTab(id);

    private void SetTab(string? id)
    {
        // An unparsable id or the tab already shown does nothing; a real switch rebuilds with the
        // selection on the first row and the list at the top.
        if (!Enum.TryParse(id, out AchievementTab tab) || tab == _tab) return;
        _tab = tab;
        RebuildRows(keepSelection: false);
    }

    private void MoveTab(int direction)
    {
        // 1 reads as the next tab (right bumper), -1 as the previous one (left bumper).
        if (tabStrip.NavigateBumpers(direction)) HapticsManager.Instance.PulseNavigate();
    }

    // --- INavigationZone -----------------------------------------------------

    public void FocusFirst()
    {
        // Restores the previous row, or the first one when nothing was selected.
        if (_rows.Count > 0) SelectIndex(Math.Max(0, _currentIndex), scroll: false);
    }

    public bool MoveFocus(Direction direction)
    {
        int delta = direction switch
        {
            Direction.Up => -1,
            Direction.Down => 1,
            _ => 0,
        };
        // Only up and down move; other directions return false and leave the selection unchanged.
        if (delta == 0 || _rows.Count == 0) return false;

        int index = _currentIndex + delta;
        // Moving past either end returns false instead of wrapping.
        if (index < 0 || index >= _rows.Count) return false;

        SelectIndex(index, scroll: true);
        return true;
    }

    public void ClearSelection()
    {
        // _currentIndex is kept, so FocusFirst can restore the same row later.
        foreach (AchievementRow row in _rows) row.IsSelected = false;
    }

    public List<ContextualAction> GetAvailableActions()
    {
        // A new list is built on each call; HandleAction relies on this same mapping.
        return new List<ContextualAction>
        {
            new() { InputButton = UIAction.B, Label = LocalizationManager.GetString("back"), Callback = Close },
            new() { InputButton = UIAction.LeftBumper, Label = LocalizationManager.GetString("achievements_prev_tab"), Callback = () => MoveTab(-1) },
            new() { InputButton = UIAction.RightBumper, Label = LocalizationManager.GetString("achievements_next_tab"), Callback = () => MoveTab(1) },
        };
    }

    public void HandleAction(UIAction inputButton)
    {
        // A button with no matching action does nothing.
        GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
    }

    private void Close()
    {
        MainWindow.Instance.HideOverlay();
    }

    /// <summary>Everything one refresh collected on the thread pool, ready to render.</summary>
    private sealed record Snapshot(bool Supported, List<Achievement> Achievements, bool Fetching);
}
