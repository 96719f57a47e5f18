/*
 * Renders one LibraryRow as a horizontal strip of GameTile controls, rebuilt whenever its
 * DataContext changes. Game tiles are reused by position from a pool, and one add tile is shared.
 * Each tile is kept in step with its item through Tag, a selection binding and operation updates.
 * Tile option requests are re-raised as a bubbling routed event for ancestors.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using SybeTix.Localization;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Steam;
using SybeTix.Services.StoreAccounts.Xbox;

namespace SybeTix.Controls;

/// <summary>
/// One library row rendered as its own container (recyclable <see cref="StackPanel"/>).
/// </summary>
public sealed class LibraryRowControl : StackPanel
{
    /// <summary>
    /// Pool of reusable game tiles indexed by row position; it only grows.
    /// </summary>
    private readonly List<GameTile> _gameTiles = new();
    public LibraryRowControl()
    {
        base.Orientation = Orientation.Horizontal;
        base.HorizontalAlignment = HorizontalAlignment.Left;
        // Row height follows the shared tile metrics.
        base.SetBinding(FrameworkElement.HeightProperty,
            new Binding(nameof(TileMetrics.LibrarySlotHeight)) { Source = TileMetrics.Instance, Mode = BindingMode.OneWay });
        base.DataContextChanged += (_, e) => Bind(e.NewValue as LibraryRow);
    }
    private void Bind(LibraryRow? row)
    {
        int n = row?.Items.Count ?? 0;
        for (int i = 0; i < n; i++)
        {
            var item = row!.Items[i];
            GameTile gameTile;
            // The add tile is created once and reused across rebinds.
            if (item.IsAddTile) { gameTile = _addTile ?? (_addTile = CreateAddTile()); }
            else
            {
                while (_gameTiles.Count <= i) _gameTiles.Add(CreateGameTile());
                gameTile = _gameTiles[i];
                if (item.Owned != null) gameTile.RebindOwned(item.Owned); else gameTile.Rebind(item.Game);
            }
            // Tag links the tile back to its item; OnItemChanged finds tiles by it.
            gameTile.Tag = item;
            gameTile.SetOperation(item.OperationText, item.OperationPercent);
            if (item.Owned != null)
            {
                // Owned entries are passed to both catalog services each time the row binds.
                XboxCatalogService.Request([item.Owned.Owned]);
                SteamCatalogService.Request([item.Owned.Owned]);
            }
            // Removing before adding keeps a single subscription when the same item is bound
            // again.
            item.PropertyChanged -= OnItemChanged;
            item.PropertyChanged += OnItemChanged;
            BindingOperations.SetBinding(gameTile, GameTile.IsSelectedProperty, new Binding(nameof(LibraryTileItem.IsSelected)) { Source = item, Mode = BindingMode.OneWay });
            // Children are reconciled by position, replacing only a slot whose tile differs, so
            // unchanged tiles stay in place.
            if (i < Children.Count) { if (!ReferenceEquals(Children[i], gameTile)) { Children.RemoveAt(i); Children.Insert(i, gameTile); } }
            else Children.Add(gameTile);
        }
        while (Children.Count > n)
        {
            // Detached tiles lose their selection binding and Tag, so their old items no longer
            // select or update them.
            if (Children[^1] is GameTile trailing) { BindingOperations.ClearBinding(trailing, GameTile.IsSelectedProperty); trailing.IsSelected = false; trailing.Tag = null; }
            Children.RemoveAt(Children.Count - 1);
        }
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not LibraryTileItem li) return;
        // Only operation text and progress are pushed here; selection flows through the binding.
        if (e.PropertyName is not (nameof(LibraryTileItem.OperationText) or nameof(LibraryTileItem.OperationPercent))) return;
        foreach (var gt in Children.OfType<GameTile>())
            if (ReferenceEquals(gt.Tag, li)) gt.SetOperation(li.OperationText, li.OperationPercent);
    }

    public static readonly RoutedEvent TileOptionsRequestedEvent =
        EventManager.RegisterRoutedEvent("TileOptionsRequested", RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(LibraryRowControl));
    // Attached-event accessors, so a parent can listen in XAML (LibraryControl's rowList).
    public static void AddTileOptionsRequestedHandler(DependencyObject d, RoutedEventHandler h) => (d as UIElement)?.AddHandler(TileOptionsRequestedEvent, h);
    public static void RemoveTileOptionsRequestedHandler(DependencyObject d, RoutedEventHandler h) => (d as UIElement)?.RemoveHandler(TileOptionsRequestedEvent, h);
    private GameTile? _addTile;

    private GameTile CreateGameTile()
    {
        var gameTile = GameTile.CreateRecyclableLibraryTile();
        // The tile's options request is re-raised as the routed event with the tile as its source,
        // so the row or any ancestor can handle it.
        gameTile.OptionsRequested += (_, t) => t.RaiseEvent(new RoutedEventArgs(TileOptionsRequestedEvent, t));
        return gameTile;
    }
    /// <summary>
    /// Falls back to "Add game" when no localized string is found.
    /// </summary>
    private static GameTile CreateAddTile() => GameTile.CreateAddAppTile(LocalizationManager.GetString("addgame_tile") ?? "Add game", GameTileStyle.Library);
}
