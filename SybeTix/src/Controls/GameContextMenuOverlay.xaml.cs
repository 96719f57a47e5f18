/*
 * Builds a gamepad-navigable context menu overlay in one of three forms, chosen by which
 * constructor runs: library actions for an installed Game, cancel or manage for a pending install,
 * or retry, open and remove for a failed install. Each constructor fills MenuItems with
 * ContextMenuItem entries and then copies them into _items, which the navigation code walks
 * through _currentIndex. Up and Down move the highlight, and either the A button or a mouse click
 * sends the item's Id to Activate. B hides the overlay through MainWindow. Each action reads only
 * the fields that its own constructor sets.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Theming;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Views;
using ObdaVel.Navigation;
using SybeTix.Input;
using SybeTix.Services.StoreAccounts;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Services;
using SybeTix.Services.DownloadQueue;
using SybeTix.Services.Downloads;

namespace SybeTix.Controls
{
    /// <summary>
    /// Menú contextual para juegos instalados.
    /// </summary>
    public partial class GameContextMenuOverlay : UserControl, INavigationZone
    {
        /// <summary>
        /// Set only by the library constructor; the details, add_to_group and uninstall actions
        /// dereference it.
        /// </summary>
        private readonly Game? _game;
        /// <summary>
        /// Passed on to AddToGroupOverlay so that it can report group changes back to the caller.
        /// </summary>
        private readonly Action? _onGroupsChanged;
        /// <summary>
        /// Zone handed to child overlays, to the cancel and uninstall flows, and to
        /// HideOverlaysToAnchor as the point to unwind back to.
        /// </summary>
        private readonly INavigationZone? _anchor;

        /// <summary>
        /// Holds the same entries as MenuItems, typed as INavigableItem and in the same order,
        /// filled once at the end of each constructor. Selection and indexing work on this list, so
        /// items must be added to MenuItems before the copy to be navigable.
        /// </summary>
        private readonly List<INavigableItem> _items;
        /// <summary>
        /// Index into _items of the highlighted entry; it starts at 0 and UpdateSelection keeps it
        /// in range.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Instalacion pendiente o fallida. null en el menu de la biblioteca.
        /// </summary>
        private readonly string? _cancelPfn;
        /// <summary>
        /// Store product id of the pending install, passed to the Xbox cancel confirmation.
        /// </summary>
        private readonly string? _cancelProductId;
        /// <summary>
        /// Shown in cancel dialogs and as the toast title; where it is null, the package family
        /// name is used in its place.
        /// </summary>
        private readonly string? _cancelTitle;
        /// <summary>
        /// Id del Store de una instalacion que fallo; lo usan las acciones
        /// "Abrir en la app de Xbox" y "Remove".
        /// </summary>
        private readonly string? _failedProductId;
        /// <summary>
        /// Reintentar una instalacion que fallo.
        /// Nulo en todos los demas usos del menu.
        /// </summary>
        private readonly Action? _onRetry;
        /// <summary>
        /// Tienda de la descarga (Xbox, Epic); la de otra tienda que Xbox se cancela o se quita
        /// por su propio modulo.
        /// </summary>
        private readonly string _store = "Xbox";

        public IVistaNavegable? Navegador { get; set; }

        public ObservableCollection<ContextMenuItem> MenuItems { get; } = new();
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();
        public NavigationLayer OverlayNavLayer { get; set; }

        #region Declaraciones de Metodos

        /// <summary>
        /// Pending-install menu offering cancel and a jump to the downloads view; _failedProductId
        /// and _onRetry stay null here.
        /// </summary>
        public GameContextMenuOverlay(string packageFamilyName, string productId, string title,
            INavigationZone? anchor = null, string store = "Xbox")
        {
            InitializeComponent();
            DataContext = this;
            _store = store;
            _cancelPfn = packageFamilyName;
            _cancelProductId = productId;
            _cancelTitle = title;
            _anchor = anchor;
            _items = new List<INavigableItem>();

            // Icon paths point into the current theme's icon variant folder; here both states of
            // each item use the same image.
            string theme = ThemeManager.CurrentIconVariant;
            MenuItems.Add(new ContextMenuItem
            {
                Id = "cancel_install",
                Label = LocalizationManager.GetString("context_menu_cancel_install") ?? "Cancel install",
                IconPath = $"pack://application:,,,/Images/{theme}/close_app.png",
                IconPathSelected = $"pack://application:,,,/Images/{theme}/close_app.png"
            });
            MenuItems.Add(new ContextMenuItem
            {
                Id = "manage_downloads",
                Label = LocalizationManager.GetString("downloads_manage") ?? "Manage downloads",
                IconPath = $"pack://application:,,,/Images/{theme}/downloads-icon.png",
                IconPathSelected = $"pack://application:,,,/Images/{theme}/downloads-icon.png"
            });
            // The copy runs after all items are added, so _items matches MenuItems index for
            // index.
            foreach (var m in MenuItems) _items.Add(m);

            gameTitleText.Text = title;
        }

        /// <summary>
        /// Menú "Retry" para una instalación que falló.
        /// </summary>
        public GameContextMenuOverlay(string packageFamilyName, string productId, string title,
                                      Action onRetry,
                                      INavigationZone? anchor = null, string store = "Xbox")
        {
            InitializeComponent();
            DataContext = this;
            _store = store;
            _cancelPfn = packageFamilyName;
            _cancelProductId = productId;
            _cancelTitle = title;
            // The same product id also serves as _failedProductId for the open and remove actions.
            _failedProductId = productId;
            _onRetry = onRetry;
            _anchor = anchor;
            _items = new List<INavigableItem>();

            string theme = ThemeManager.CurrentIconVariant;
            MenuItems.Add(new ContextMenuItem
            {
                Id = "failed_retry",
                Label = LocalizationManager.GetString("failed_install_retry") ?? "Retry",
                IconPath = $"pack://application:,,,/Images/{theme}/library-icon.png",
                IconPathSelected = $"pack://application:,,,/Images/{theme}/library-icon-selected.png"
            });
            // The open action is added only for the Xbox store, so a failed menu for another store
            // has two items: retry and remove.
            if (IsXbox) MenuItems.Add(new ContextMenuItem
            {
                Id = "failed_open_xbox",
                Label = LocalizationManager.GetString("failed_install_open_xbox") ?? "Open in the Xbox app",
                IconPath = $"pack://application:,,,/Images/{theme}/game-details-icon.png",
                IconPathSelected = $"pack://application:,,,/Images/{theme}/game-details-icon-selected.png"
            });
            MenuItems.Add(new ContextMenuItem
            {
                Id = "failed_remove",
                Label = LocalizationManager.GetString("failed_install_remove") ?? "Remove",
                IconPath = $"pack://application:,,,/Images/{theme}/close_app.png",
                IconPathSelected = $"pack://application:,,,/Images/{theme}/close_app.png"
            });
            foreach (var m in MenuItems) _items.Add(m);

            gameTitleText.Text = title;
        }

        private void ConfirmCancelInstall()
        {
            // Only the pending and failed constructors set the package family name; in the library
            // menu this returns with no effect.
            if (_cancelPfn == null) return;
            // When no live queue row matches the store and package family name, a
            // downloads_action_gone notice is shown and nothing is cancelled.
            if (!IsXbox)
            {
                // La descarga de otra tienda se cancela en su fila de la cola.
                if (DownloadQueueService.LiveRowFor(_store, _cancelPfn) is { } row)
                    DownloadCommands.Run(DownloadAction.Cancel, row, _anchor, ShowNotice, DownloadQueueService.Dismiss);
                else
                    ShowNotice("downloads_action_gone");
                // Prevents the Xbox cancel flow below from also running.
                return;
            }
            // Actor = el tile pendiente.
            GameCancelDownload.Confirm(_cancelPfn, _cancelTitle ?? _cancelPfn, CancelFrom.Tile, _anchor,
                _cancelProductId, null);
        }

        /// <summary>
        /// The comparison ignores case, so "xbox" and "XBOX" also count as the Xbox store.
        /// </summary>
        private bool IsXbox => string.Equals(_store, "Xbox", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Looks up the localized text for key and falls back to the key itself, then shows it with
        /// a duration argument of 3500. The toast title is the game title, or an empty string when
        /// there is none.
        /// </summary>
        private void ShowNotice(string key) =>
            ObdaVel.Notifications.ToastManager.Show(_cancelTitle ?? "", LocalizationManager.GetString(key) ?? key, null, 3500);

        #endregion

        #region Constructor library/installed

        /// <summary>
        /// Library menu for an installed game: details, add to group, uninstall when
        /// GameUninstall.CanUninstall allows it, then support.
        /// </summary>
        public GameContextMenuOverlay(Game game, Action? onGroupsChanged = null, INavigationZone? anchor = null)
        {
            InitializeComponent();
            DataContext = this;
            _game = game;
            _onGroupsChanged = onGroupsChanged;
            _anchor = anchor;
            _items = new List<INavigableItem>();

            string theme = ThemeManager.CurrentIconVariant;
            var details = new ContextMenuItem
            {
                Id = "details",
                Label = LocalizationManager.GetString("context_menu_details") ?? "Details",
                IconPath = $"pack://application:,,,/Images/{theme}/game-details-icon.png",
                IconPathSelected = $"pack://application:,,,/Images/{theme}/game-details-icon-selected.png"
            };
            var addToGroup = new ContextMenuItem
            {
                Id = "add_to_group",
                Label = LocalizationManager.GetString("context_menu_add_to_group") ?? "Add to a Group",
                IconPath = $"pack://application:,,,/Images/{theme}/group-icon.png",
                IconPathSelected = $"pack://application:,,,/Images/{theme}/group-icon-selected.png"
            };
            var needSupport = new ContextMenuItem
            {
                Id = "need_support",
                Label = LocalizationManager.GetString("context_menu_need_support") ?? "Need Support?",
                IconPath = $"pack://application:,,,/Images/{theme}/support-icon.png",
                IconPathSelected = $"pack://application:,,,/Images/{theme}/support-icon-selected.png"
            };

            MenuItems.Add(details);
            MenuItems.Add(addToGroup);
            // Uninstall goes in third place only when allowed, so need_support lands at index 2 or
            // 3.
            if (GameUninstall.CanUninstall(game))
            {
                MenuItems.Add(new ContextMenuItem
                {
                    Id = "uninstall",
                    Label = LocalizationManager.GetString("context_menu_uninstall") ?? "Uninstall",
                    IconPath = $"pack://application:,,,/Images/{theme}/close_app.png",
                    IconPathSelected = $"pack://application:,,,/Images/{theme}/close_app.png"
                });
            }
            MenuItems.Add(needSupport);
            foreach (var m in MenuItems) _items.Add(m);

            gameTitleText.Text = game.DisplayTitle;
        }

        #endregion

        #region Navegación

        /// <summary>
        /// Highlights the first entry; UpdateSelection does nothing on an empty list.
        /// </summary>
        public void FocusFirst()
        {
            UpdateSelection(0);
        }

        /// <summary>
        /// Moves one step with no wrapping, and returns false at either end and for any other
        /// direction, leaving the selection unchanged. With four items and _currentIndex at 3, Down
        /// returns false while Up selects index 2.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            int newIndex = _currentIndex;

            if (direction == Direction.Up && _currentIndex > 0)
                newIndex = _currentIndex - 1;
            else if (direction == Direction.Down && _currentIndex < _items.Count - 1)
                newIndex = _currentIndex + 1;
            else
                return false;

            UpdateSelection(newIndex);
            return true;
        }

        /// <summary>
        /// Clears every item's highlight but leaves _currentIndex as it is, so the next
        /// UpdateSelection starts from the old index.
        /// </summary>
        public void ClearSelection()
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        /// <summary>
        /// B closes the overlay and A activates the highlighted item; both labels come from
        /// localization.
        /// </summary>
        public List<ContextualAction> GetAvailableActions()
        {
            return new List<ContextualAction>
            {
                new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("done"), Callback = () => Close() },
                new ContextualAction { InputButton = UIAction.A, Label = LocalizationManager.GetString("select"), Callback = () => ActivateCurrent() }
            };
        }

        /// <summary>
        /// Rebuilds the action list on each call and invokes the first callback bound to the
        /// button; a button with no binding does nothing.
        /// </summary>
        public void HandleAction(UIAction inputButton)
        {
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Clears the old highlight before clamping the new index, then marks the new item. With
        /// three items, an index of 7 lands on 2 and -1 lands on 0.
        /// </summary>
        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;

            // Limpiar anterior
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;

            _currentIndex = Math.Max(0, Math.Min(index, _items.Count - 1));

            // Seleccionar nuevo
            _items[_currentIndex].IsSelected = true;
        }

        private void Close() => MainWindow.Instance.HideOverlay();

        /// <summary>
        /// The cast holds because each constructor fills _items only from MenuItems.
        /// </summary>
        private void ActivateCurrent()
        {
            if (_items.Count == 0 || _currentIndex >= _items.Count)
                return;
            Activate((ContextMenuItem)_items[_currentIndex]);
        }

        /// <summary>
        /// Dispatches on the item Id. Each id occurs only in the menu built by one constructor, so
        /// each case reads the fields that constructor set. An unknown id does nothing.
        /// </summary>
        private void Activate(ContextMenuItem item)
        {
            switch (item.Id)
            {
                case "details":
                    GameDetailNavigator.Open(_game!, null);
                    break;
                case "add_to_group":
                    var addToGroupOverlay = new AddToGroupOverlay(_game!, _onGroupsChanged, _anchor);
                    // The group overlay is shown first and then pushed onto the navigation stack,
                    // so input moves to it.
                    MainWindow.Instance.ShowOverlay(addToGroupOverlay, false);
                    NavigationManager.Instance.PushOverlay(addToGroupOverlay);
                    break;
                case "cancel_install":
                    ConfirmCancelInstall();
                    break;
                // Overlays are hidden back to the anchor before the main view switches to
                // downloads.
                case "manage_downloads":
                    MainWindow.Instance.HideOverlaysToAnchor(_anchor);
                    MainWindow.Instance.CambiarVista(new DownloadsView(MainWindow.Instance));
                    break;
                // The menu is hidden before the retry callback runs.
                case "failed_retry":
                    MainWindow.Instance.HideOverlaysToAnchor(_anchor);
                    _onRetry?.Invoke();
                    break;
                case "failed_open_xbox":
                    MainWindow.Instance.HideOverlaysToAnchor(_anchor);
                    GameFailedInstall.OpenInXboxApp(_cancelTitle ?? _cancelPfn ?? "?", _failedProductId);
                    break;
                case "failed_remove":
                    MainWindow.Instance.HideOverlaysToAnchor(_anchor);
                    // A failed row from another store is dismissed from the download queue by
                    // store and package family name. An Xbox row goes through
                    // GameFailedInstall.Remove, with the title falling back to the package family
                    // name and then to "?".
                    if (!IsXbox)
                        DownloadQueueService.Dismiss(_store, _cancelPfn!);
                    else
                        GameFailedInstall.Remove(_cancelTitle ?? _cancelPfn ?? "?", _cancelPfn, _failedProductId);
                    break;
                case "uninstall":
                    GameUninstall.Confirm(_game!, UninstallFrom.Tile, _anchor, null);
                    break;
                // Opens the support invite through the shell. Any exception from starting it is
                // swallowed, and the menu closes either way.
                case "need_support":
                    try
                    {
                        Process.Start(new ProcessStartInfo("https://discord.gg/example-invite")
                            { UseShellExecute = true });
                    }
                    catch { }
                    Close();
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Buttons carry the item Id in Tag. The lookup also returns the item's position, so
        /// gamepad selection follows the click. When nothing matches, FirstOrDefault yields a null
        /// item and the click is ignored.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            string? id = btn.Tag as string;
            if (id == null) return;
            var (item, index) = MenuItems.Select((m, i) => (m, i)).FirstOrDefault(t => t.m.Id == id);
            if (item != null)
            {
                UpdateSelection(index);
                Activate(item);
            }
        }

        /// <summary>
        /// Highlights the first item on load without touching _currentIndex; that index starts at
        /// 0, so both agree on first load.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_items.Count > 0)
                _items[0].IsSelected = true;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
