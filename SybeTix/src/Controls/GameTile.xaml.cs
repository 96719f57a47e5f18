using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Services.StoreAccounts;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// One library or home tile: an installed game, an owned (not installed) title, an app, the
    /// "add" tile or a see-all tile. Its size follows TileMetrics for its style; its art layers follow
    /// TileArtPresenter. Click events are static, so a listener gets the sender to tell tiles apart.
    /// </summary>
    public partial class GameTile : UserControl, INavigableItem
    {
        public static event Action<GameTile, Game> ItemClicked;
        public static event Action<GameTile, Game> ItemHovered;
        public static event Action<GameTile> ItemSeeAllClicked;
        /// <summary>Raised by app tiles and by the add-app tile.</summary>
        public static event Action<GameTile> AppItemClicked;

        /// <summary>Right click on the tile: the owner opens its options for this tile.</summary>
        public event EventHandler<GameTile> OptionsRequested;

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(GameTile),
                new PropertyMetadata(false, OnIsSelectedChanged));

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public Game GameData { get; private set; }
        public Models.App AppData { get; }
        public bool IsAppTile { get; }
        public bool IsAddAppTile { get; private set; }
        public bool IsSeeAllTile { get; }

        /// <summary>The element the art is drawn in, for the detail view's shared-element morph.</summary>
        public FrameworkElement ArtElement => artImage;
        public ImageSource ArtSource => artImage.Source;

        private readonly GameTileStyle _style;
        private readonly TileArtPresenter _art = new TileArtPresenter();
        private bool _badgeVisible;
        private bool _operationShowing;

        private GameTile(GameTileStyle style)
        {
            InitializeComponent();
            _style = style;
            Width = TileMetrics.TileWidthFor(style);
            Margin = style == GameTileStyle.Library ? TileMetrics.LibraryTileMargin : TileMetrics.RowTileMargin;
            // The height follows the poster/square setting for the style.
            SetBinding(HeightProperty, new Binding(TileMetrics.HeightPathFor(style)) { Source = TileMetrics.Instance, Mode = BindingMode.OneWay });
        }

        public GameTile(Game game, GameTileStyle style) : this(style) => Rebind(game);

        public GameTile(Models.App app, GameTileStyle style) : this(style)
        {
            AppData = app;
            IsAppTile = true;
            SetTitle(app.DisplayTitle);
            SetArt(app.TileImage);
        }

        /// <summary>See-all tile closing a row that holds fewer items than its group.</summary>
        public GameTile(int totalCount, GameTileStyle style) : this(style)
        {
            IsSeeAllTile = true;
            SetTitle($"{LocalizationManager.GetString("home_see_all") ?? "See all"}\n({totalCount})");
        }

        /// <summary>An empty library tile that LibraryRowControl rebinds as rows recycle.</summary>
        public static GameTile CreateRecyclableLibraryTile() => new GameTile(GameTileStyle.Library);

        public static GameTile CreateAddAppTile(string label, GameTileStyle style)
        {
            var tile = new GameTile(style) { IsAddAppTile = true };
            tile.SetTitle("+\n" + label);
            return tile;
        }

        public void Rebind(Game game)
        {
            GameData = game;
            SetTitle(game?.DisplayTitle);
            SetArt(game?.DisplayGridPath);
            SetBadge(game?.LibraryBadgePath);
        }

        /// <summary>Shows an owned title that is not installed; it has no GameData.</summary>
        public void RebindOwned(OwnedLibraryEntry owned)
        {
            GameData = null;
            SetTitle(owned.Title);
            SetArt(owned.Owned.PosterUrl ?? owned.Owned.IconUrl);
            SetBadge(null);
        }

        /// <summary>
        /// Shows an install/update line over the art; null or empty text hides it. A negative
        /// percent shows an indeterminate bar.
        /// </summary>
        public void SetOperation(string text, double percent)
        {
            _operationShowing = !string.IsNullOrEmpty(text);
            operationPanel.Visibility = _operationShowing ? Visibility.Visible : Visibility.Collapsed;
            operationText.Text = text ?? string.Empty;
            operationProgress.IsIndeterminate = percent < 0;
            if (percent >= 0) operationProgress.Value = percent;
            UpdateBadge();
        }

        /// <summary>App tiles stay square whatever the poster setting.</summary>
        public void KeepSquare()
        {
            BindingOperations.ClearBinding(this, HeightProperty);
            Height = TileMetrics.SquareHeightFor(_style);
        }

        private void SetTitle(string title) => titleText.Text = title ?? string.Empty;

        private void SetBadge(string path)
        {
            _badgeVisible = !string.IsNullOrEmpty(path);
            badgeImage.Source = _badgeVisible ? LoadImage(path, 48) : null;
            UpdateBadge();
        }

        private void UpdateBadge()
            => badgeImage.Visibility = GameTileBadge.Visible(_badgeVisible, _operationShowing) ? Visibility.Visible : Visibility.Collapsed;

        private void SetArt(string pathOrUrl)
        {
            _art.Bind();
            var image = string.IsNullOrEmpty(pathOrUrl) ? null : LoadImage(pathOrUrl, (int)TileMetrics.LibraryTileWidth);
            artImage.Source = image;
            blurImage.Source = image;
            // The title stays visible behind tiles without art.
            titleText.Visibility = image == null || IsAddAppTile || IsSeeAllTile ? Visibility.Visible : Visibility.Collapsed;
            if (image is BitmapImage { IsDownloading: true } remote)
                remote.DownloadCompleted += (_, _) => ApplyArtLayers(remote);
            else
                ApplyArtLayers(image);
        }

        private void ApplyArtLayers(BitmapSource image)
        {
            if (!ReferenceEquals(artImage.Source, image)) return;
            var layers = _art.Apply(image?.PixelWidth, image?.PixelHeight);
            blurImage.Visibility = layers.BlurLayer ? Visibility.Visible : Visibility.Collapsed;
            artImage.Stretch = layers.FitImage ? Stretch.Uniform : Stretch.UniformToFill;
            if (layers.BorderBrush) artBorder.SetResourceReference(Border.BorderBrushProperty, "zd_DividerBrush");
            else artBorder.BorderBrush = Brushes.Transparent;
        }

        /// <summary>
        /// Local files are decoded once at the tile width and kept in BitmapCacheService; URLs are
        /// left to WPF to download.
        /// </summary>
        private static BitmapImage LoadImage(string pathOrUrl, int decodeWidth)
        {
            try
            {
                bool isUrl = pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                             || pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                if (!isUrl && !File.Exists(pathOrUrl)) return null;
                var cached = isUrl ? null : BitmapCacheService.Get(pathOrUrl, decodeWidth);
                if (cached != null) return cached;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(pathOrUrl, UriKind.Absolute);
                bmp.DecodePixelWidth = decodeWidth;
                if (!isUrl) bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                if (!isUrl)
                {
                    bmp.Freeze();
                    BitmapCacheService.Put(pathOrUrl, decodeWidth, bmp);
                }
                return bmp;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[GameTile] art '{pathOrUrl}' not loaded: {ex.Message}");
                return null;
            }
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not GameTile tile) return;
            if ((bool)e.NewValue)
            {
                tile.selectionBorder.SetResourceReference(Border.BorderBrushProperty, "zd_SelectionBrush");
                if (tile.GameData != null) ItemHovered?.Invoke(tile, tile.GameData);
            }
            else
                tile.selectionBorder.BorderBrush = Brushes.Transparent;
        }

        // INavigableItem
        public void SetSelected(bool selected) => IsSelected = selected;

        public void FocusItem() => BringIntoView();

        // A tap arrives as the mouse-up touch is promoted to; after a drag TouchScroll marks that
        // mouse-up handled, so panning a row over a tile does not open it.
        private void Root_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Clicked();

        private void Clicked()
        {
            if (IsSeeAllTile) ItemSeeAllClicked?.Invoke(this);
            else if (IsAppTile || IsAddAppTile) AppItemClicked?.Invoke(this);
            else if (GameData != null) ItemClicked?.Invoke(this, GameData);
        }

        private void Root_MouseEnter(object sender, MouseEventArgs e)
        {
            if (GameData != null) ItemHovered?.Invoke(this, GameData);
        }

        private void Root_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OptionsRequested?.Invoke(this, this);
        }
    }
}
