/*
 * Shows a game's store achievement stats, read only from the local database, as a card that
 * collapses whenever there is nothing to show. Bind works out which provider and owned-game key
 * the card follows. For Xbox container children it either switches to the title's own row or
 * relabels the card as the parent's shared stats. Bind then subscribes to the static
 * achievements-updated event and refreshes if the card is already loaded. RefreshAsync reads a
 * Snapshot on a worker thread, and Apply turns it into block visibility, a gamerscore bar, an
 * unlocked count and up to three recent-unlock rows whose icons load asynchronously. Bind,
 * RefreshAsync, Apply and LoadIconAsync share _refreshGeneration, so a result or icon that
 * finishes after a newer refresh or hide has started is dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SybeTix.Data;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Services;
using SybeTix.Services.Containers;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Models;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// The store achievements card on Game Details.
    /// </summary>
    /// <remarks>
    /// Shows, from the app's own DB rather than a fresh fetch: total gamerscore,
    /// achievement count, and the three most recently unlocked achievements with
    /// their icon, name, point value, and global completion percentage.
    ///
    /// A generation counter discards a slower, older query once a newer one has
    /// started (this card is rebound as selection moves).
    /// </remarks>
    public partial class StoreStatsCard : UserControl, INavigableItem
    {
        private const string LogTag = "[StoreStatsCard]";

        /// <summary>
        /// Upper bound on recently unlocked rows; fewer appear when fewer achievements have both an
        /// unlock time and a name.
        /// </summary>
        private const int RecentCount = 3;

        /// <summary>
        /// Written through TryGetStoreKey's out parameter on every Bind, even when that call fails,
        /// and compared against incoming update notifications.
        /// </summary>
        private SybeTix.Services.StoreAccounts.StoreProvider _provider;
        /// <summary>
        /// Null means the card has nothing to show; Subscribe, the Loaded handler and RefreshAsync
        /// all return early on null. Container children may replace it with their own title's owned
        /// key.
        /// </summary>
        private string _key;
        /// <summary>
        /// Guards against adding the handler to the static event twice, which would trigger two
        /// refreshes per notification.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Last logged decision text, so the log gains a line only when the outcome changes rather
        /// than on every refresh.
        /// </summary>
        private string? _lastDecision;
        /// <summary>
        /// Bumped by every refresh and by each Bind path that hides the card; pending work compares
        /// its captured value against this to detect that it is stale.
        /// </summary>
        private int _refreshGeneration;
        private bool _isSelected;

        /// <summary>
        /// Fires when the card is tapped with the mouse.
        /// </summary>
        public event Action? Tapped;

        public StoreStatsCard()
        {
            InitializeComponent();
            // Hidden until Bind proves there is an account — so a game with no
            // connected store gets no empty box at all.
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Re-runnable for each selected game: every call resets the label text, margin and shared
        /// note before deciding, because a previous Bind may have changed them.
        /// </summary>
        public void Bind(Game game)
        {
            if (!StoreGameLookup.TryGetStoreKey(game, out _provider, out var key))
            {
                _key = null;
                // Bumping the generation makes any in-flight refresh or icon load for the previous
                // game discard its result, so hidden data cannot reappear.
                _refreshGeneration++;
                Visibility = Visibility.Collapsed;
                return;
            }

            _key = key;
            // The resource key comes from the lower-cased provider name, e.g. Xbox gives
            // "store_provider_xbox".
            providerLabel.Text = LocalizationManager.GetString(
                $"store_provider_{_provider.ToString().ToLowerInvariant()}");
            providerLabel.Margin = new Thickness(0, 4, 0, 20);
            sharedStatsNote.Visibility = Visibility.Collapsed;

            // Container children: either re-key onto the title's own Xbox row, or
            // relabel the card as showing the parent's shared stats.
            if (game.IsContainerChild && _provider == StoreProvider.Xbox)
            {
                var title = GameContainerService.TitleFor(game);
                // The resolved rule decides whether the child keys on its own Xbox title id
                // (OwnTitle) or shows the parent's shared stats.
                var rule = ContainerStatsRule.Resolve(true, key, title?.XboxTitleId);

                if (rule.Mode == ContainerStatsRule.Mode.OwnTitle)
                {
                    string? ownOwnedKey = null;
                    // A failed lookup is logged and treated like a missing row, so it falls
                    // through to the hidden branch below.
                    try { ownOwnedKey = DatabaseHelper.FindXboxOwnedKeyByTitleId(rule.TitleId); }
                    catch (Exception ex) { Logger.Instance.LogError($"{LogTag} title id lookup failed: {ex.Message}"); }

                    if (ownOwnedKey == null)
                    {
                        Logger.Instance.Log(
                            $"{LogTag} '{game.Title}': no Xbox row for its own title id {rule.TitleId}; card hidden");
                        _key = null;
                        _refreshGeneration++;
                        Visibility = Visibility.Collapsed;
                        return;
                    }

                    _key = ownOwnedKey;
                    // Asks the sync service to fetch achievements for the re-keyed row; a later
                    // update for that key reaches OnAchievementsUpdated.
                    StoreAccountSyncService.RequestAchievements(
                        StoreProvider.Xbox, ownOwnedKey, game.LastPlayed);
                }
                else
                {
                    // Falls back to the game's own title when no parent display name is found.
                    var parentName = GameContainerService.ParentDisplayNameFor(game) ?? game.Title;
                    providerLabel.Text = string.Format(
                        LocalizationManager.GetString("Containers_StatsForParent"), parentName);
                    // A smaller bottom margin than the default 20, so the shared-stats note sits
                    // close under the label.
                    providerLabel.Margin = new Thickness(0, 4, 0, 4);
                    sharedStatsNote.Text = string.Format(
                        LocalizationManager.GetString("Containers_StatsSharedNote"), parentName);
                    sharedStatsNote.Visibility = Visibility.Visible;
                }
            }

            // Runs only after _key is final; when the card is not loaded yet, the Loaded handler
            // performs the first refresh instead.
            Subscribe();
            if (IsLoaded) _ = RefreshAsync();
        }

        private void Subscribe()
        {
            if (_subscribed || _key == null) return;
            StoreAccountSyncService.AchievementsUpdated += OnAchievementsUpdated;
            _subscribed = true;
        }

        // ---------------------------------------------------------------- INavigableItem

        public string? Key => _key;
        /// <summary>
        /// Navigation skips the card while it is collapsed.
        /// </summary>
        public bool CanFocus => Visibility == Visibility.Visible;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skips reapplying the glow when the state is unchanged.
                if (_isSelected == value) return;
                _isSelected = value;
                SelectionGlow.SetIsSelected(cardBorder, value);
            }
        }

        public void SetSelected(bool selected) => IsSelected = selected;

        public void FocusItem() { }

        // ------------------------------------------------------------------ events

        private void StoreStatsCard_Loaded(object sender, RoutedEventArgs e)
        {
            // Also re-subscribes after an Unloaded/Loaded cycle, since Unloaded drops the
            // subscription.
            if (_key == null) return;
            Subscribe();
            _ = RefreshAsync();
        }

        private void StoreStatsCard_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe rather than keep a subscription alive after the card
            // leaves the tree.
            if (!_subscribed) return;
            StoreAccountSyncService.AchievementsUpdated -= OnAchievementsUpdated;
            _subscribed = false;
        }

        private void OnAchievementsUpdated(StoreProvider provider, string key)
        {
            // Only this card's own title.
            if (provider != _provider) return;
            // Keys are compared case-insensitively, so "abc" and "ABC" both match.
            if (!StringComparer.OrdinalIgnoreCase.Equals(key, _key)) return;
            _ = RefreshAsync();
        }

        /// <summary>The whole card is one tap target.</summary>
        private void StoreStatsCard_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => Tapped?.Invoke();

        // -------------------------------------------------------------- refresh

        private async Task RefreshAsync()
        {
            if (_key == null) return;
            // Provider and key are captured before the await, so a Bind during the load cannot
            // change which row this refresh reads.
            var provider = _provider;
            var key = _key;
            // Pre-increment makes this refresh supersede every earlier one still running.
            var gen = ++_refreshGeneration;

            Snapshot? s;
            try
            {
                // Database work runs off the UI thread; the continuation returns to the captured
                // context before touching controls.
                s = await Task.Run(() => Load(provider, key));
            }
            catch (Exception ex)
            {
                // On failure the card keeps whatever it last displayed.
                Logger.Instance.LogError($"{LogTag} load failed for {provider} {key}: {ex.Message}");
                return;
            }

            // A newer refresh has started — this result is stale.
            if (gen != _refreshGeneration) return;

            Apply(s);

            // A null snapshot only comes from Load when no account is linked for the provider.
            var decision = s?.Decision ?? "hidden: no linked account for this store";
            if (decision != _lastDecision)
            {
                _lastDecision = decision;
                Logger.Instance.Log($"{LogTag} {provider} {key}: {decision}");
            }
        }

        /// <summary>DB-only read. Returns null when no account is linked for the
        /// provider.</summary>
        private static Snapshot? Load(SybeTix.Services.StoreAccounts.StoreProvider provider, string key)
        {
            // No linked account: the null result makes Apply collapse the whole card.
            if (DatabaseHelper.GetStoreAccount(provider) == null) return null;

            var capable = StoreAccountManager.Supports(provider, StoreCapabilities.Achievements);
            // Providers without achievement support get an empty list, so HasAchievements is false
            // and the card can only show if a fetch is reported.
            var achievements = capable
                ? DatabaseHelper.GetAchievements(provider, key)
                : new List<Achievement>();

            return new Snapshot(
                DatabaseHelper.GetOwnedGame(provider, key),
                capable,
                achievements,
                StoreAccountSyncService.IsFetchingAchievements(provider, key));
        }

        /// <summary>Pure presentation of a loaded read.</summary>
        private sealed record Snapshot(
            OwnedGame? Owned,
            bool Capable,
            IReadOnlyList<Achievement> Achievements,
            bool Fetching)
        {
            /// <summary>
            /// At least one stored achievement row exists for the key.
            /// </summary>
            public bool HasAchievements => Achievements.Count > 0;

            // Without stored rows the card only shows while a fetch is on its way
            // for a row that supports achievements.
            public bool ShowAchievements =>
                HasAchievements || (Capable && Owned?.SupportsAchievements == true && Fetching);

            /// <summary>
            /// Text used only for logging. Example: no row, 0 stored and not fetching gives
            /// "hidden: no row, 0 stored achievement(s), supportsAchievements=n/a, fetching=no".
            /// </summary>
            public string Decision => ShowAchievements
                ? !HasAchievements
                    ? "shown as loading (a fetch is on its way)"
                    : $"shown from {Achievements.Count} stored achievement(s)" +
                      $" ({(Owned == null ? "no row" : "row")})"
                : $"hidden: {(Owned == null ? "no row" : "row")}, {Achievements.Count} stored achievement(s), " +
                  $"supportsAchievements={(Owned == null ? "n/a" : Owned.SupportsAchievements ? "yes" : "no")}, " +
                  $"fetching={(Fetching ? "yes" : "no")}";
        }

        private void Apply(Snapshot? s)
        {
            // Collapses the card without touching inner blocks; the next non-null snapshot sets
            // them all.
            if (s == null)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            var culture = LocalizationManager.FormatCulture;
            var achievements = s.Achievements;
            var any = s.HasAchievements;

            achievementsBlock.Visibility = s.ShowAchievements ? Visibility.Visible : Visibility.Collapsed;
            // The loading label shows only in the fetch-pending case, when no rows exist yet.
            loadingLabel.Visibility = s.ShowAchievements && !any ? Visibility.Visible : Visibility.Collapsed;

            if (any)
            {
                // -- gamerscore. Hide what is unknown rather than show a dead zero.
                var earnable = achievements.Any(a => a.Score.HasValue);
                // Unknown scores count as 0. Example: scores 10 (achieved), 20 (locked) and null
                // (achieved) give total 30 and unlocked 10.
                var totalScore = achievements.Sum(a => a.Score ?? 0);
                var unlockedScore = achievements
                    .Where(a => a.State == AchievementState.Achieved)
                    .Sum(a => a.Score ?? 0);
                // When every score is null or the sum is 0 the block hides, which also avoids
                // dividing by zero.
                if (earnable && totalScore > 0)
                {
                    gamerscoreValue.Text = StoreStatsFormat.Ratio(unlockedScore, totalScore, culture);
                    // For 10 of 30 the fraction is about 0.333, so the star columns split 0.333 to
                    // 0.667; clamping keeps both widths within 0..1.
                    var fraction = Math.Clamp((double)unlockedScore / totalScore, 0, 1);
                    gamerscorePercent.Text = StoreStatsFormat.WholePercent(fraction, culture);
                    barFilled.Width = new GridLength(fraction, GridUnitType.Star);
                    barEmpty.Width = new GridLength(1 - fraction, GridUnitType.Star);
                    gamerscoreBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    gamerscoreBlock.Visibility = Visibility.Collapsed;
                }

                // -- count
                var unlocked = achievements.Count(a => a.State == AchievementState.Achieved);
                // Ratio of achieved rows to all rows, e.g. 2 of 3.
                countValue.Text = StoreStatsFormat.Ratio(unlocked, achievements.Count, culture);
                countBlock.Visibility = Visibility.Visible;

                // -- recently unlocked
                var recent = achievements
                    .Where(a => a.State == AchievementState.Achieved && a.UnlockedAt.HasValue &&
                                !string.IsNullOrWhiteSpace(a.Name))
                    .OrderByDescending(a => a.UnlockedAt)
                    .Take(RecentCount)
                    .ToList();

                // Old rows are removed because Apply runs again on every refresh.
                recentRows.Children.Clear();
                // Apply runs only after RefreshAsync's staleness check, so this equals the
                // generation of the refresh being applied; icon loads carry it to detect
                // replacement.
                var generation = _refreshGeneration;
                foreach (var achievement in recent)
                    recentRows.Children.Add(BuildRecentRow(achievement, culture, generation));
                // Collapses when no achieved row has both an unlock time and a non-blank name.
                recentBlock.Visibility = recentRows.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                gamerscoreBlock.Visibility = Visibility.Collapsed;
                countBlock.Visibility = Visibility.Collapsed;
                recentBlock.Visibility = Visibility.Collapsed;
            }

            // The card as a whole is visible exactly when the achievements block is.
            Visibility = achievementsBlock.Visibility;
            // Restores opacity if it was left at zero or below, so a visible card is not drawn
            // transparent.
            if (Visibility == Visibility.Visible && Opacity <= 0)
                Opacity = 1;
        }

        // ------------------------------------------------------------- icon load

        /// <summary>
        /// Achievement icon disk cache under
        /// <see cref="AppPaths.AchievementIconCacheDir"/>. Internal, not private,
        /// so other views can share the same instance.
        /// </summary>
        internal static readonly RemoteImageCache IconCache =
            new("[AchievementIconCache]", () => AppPaths.AchievementIconCacheDir, false, 2097152L);

        /// <summary>Request/decode sizes: the display size times the display
        /// scale, rounded up.</summary>
        private const double ThumbWidth = 64;
        private const double ThumbHeight = 36;
        private const double ThumbRenderScale = 1.5;
        /// <summary>
        /// 64 × 1.5 = 96 pixels, requested from the image server.
        /// </summary>
        private static readonly int ThumbRequestWidth =
            (int)Math.Ceiling(ThumbWidth * ThumbRenderScale);
        /// <summary>
        /// 36 × 1.5 = 54 pixels, used as DecodePixelHeight.
        /// </summary>
        private static readonly int ThumbDecodeHeight =
            (int)Math.Ceiling(ThumbHeight * ThumbRenderScale);

        /// <summary>
        /// Checks the disk cache first, downloads only on a miss, then decodes the local file into
        /// the given image slot.
        /// </summary>
        private async Task LoadIconAsync(System.Windows.Controls.Image slot, string url, int generation)
        {
            var cached = IconCache.GetCachedPath(url);
            if (cached == null)
            {
                cached = await IconCache.EnsureCachedAsync(url);
                // When the icon is unavailable, the slot stays empty over the divider-coloured
                // background.
                if (cached == null)
                {
                    Logger.Instance.LogError($"{LogTag} icon unavailable: '{url}'");
                    return;
                }
            }

            // The card rebinds across selection moves; never paint a row a
            // newer refresh replaced while the file was coming off disk.
            if (generation != _refreshGeneration) return;

            var bitmap = LoadLocal(cached);
            // A decode failure is already logged in LoadLocal; the slot stays empty.
            if (bitmap == null) return;
            slot.Source = bitmap;
        }

        /// <summary>
        /// Builds a two-column row: a 64-wide thumbnail and a text column with the name plus
        /// optional points and rarity.
        /// </summary>
        private UIElement BuildRecentRow(Achievement achievement, CultureInfo culture, int generation)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 10), Focusable = false };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ThumbWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var icon = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
            var thumb = new Border
            {
                Width = ThumbWidth, Height = ThumbHeight,
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true,
                Child = icon
            };
            // A resource reference rather than a fixed brush, so the background follows theme
            // resource changes.
            thumb.SetResourceReference(Border.BackgroundProperty, "zd_DividerBrush");
            grid.Children.Add(thumb);

            var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 1);

            var name = new TextBlock { Text = achievement.Name, FontSize = 18, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextBrush");
            text.Children.Add(name);

            // points "8 pts" · this achievement's global completion "19%"
            var detail = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            // The points text is added only when the score is known.
            if (achievement.Score is { } points)
            {
                var ptsText = new TextBlock
                {
                    Text = StoreStatsFormat.Points(points, LocalizationManager.GetString("store_stats_points"), culture),
                    FontSize = 16
                };
                ptsText.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextMutedBrush");
                detail.Children.Add(ptsText);
            }
            if (achievement.GlobalPercent is { } pct)
            {
                var rarityText = new TextBlock
                {
                    Text = StoreStatsFormat.Rarity(pct, culture),
                    FontSize = 16,
                    Margin = new Thickness(detail.Children.Count > 0 ? 14 : 0, 0, 0, 0)
                };
                rarityText.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextMutedBrush");
                detail.Children.Add(rarityText);
            }
            // The detail line is omitted entirely when neither points nor percentage is known.
            if (detail.Children.Count > 0) text.Children.Add(detail);

            grid.Children.Add(text);

            // Fire-and-forget load at the 96-pixel request width; the generation lets it skip
            // painting if a newer refresh has replaced this row.
            if (!string.IsNullOrEmpty(achievement.IconUrl))
                _ = LoadIconAsync(icon, XboxImageUrl.Sized(achievement.IconUrl, ThumbRequestWidth), generation);

            return grid;
        }

        /// <summary>
        /// Decodes an already-downloaded local file (from <see cref="IconCache"/>).
        /// </summary>
        private static BitmapImage? LoadLocal(string path)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                // Decodes at 54 pixels high instead of full size, keeping the in-memory bitmap
                // small.
                bitmap.DecodePixelHeight = ThumbDecodeHeight;
                // OnLoad reads the whole file during EndInit, so the cache file is not held open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable and usable from any thread.
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex)
            {
                // Returns null so the caller leaves the slot empty instead of throwing.
                Logger.Instance.LogError($"{LogTag} icon failed for '{path}': {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }
    }
}
