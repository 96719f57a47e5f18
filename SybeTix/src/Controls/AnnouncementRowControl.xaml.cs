/*
 * Builds one card view for each card the announcement service currently returns and lays them out
 * left to right, rebuilding whenever the service raises CardsChanged. Selection is tracked by
 * _currentIndex and survives a rebuild by card Id, so the highlight follows a card rather than a
 * position when cards are added or removed. Clicks on a card and gamepad actions both go through
 * ActivateAt and DismissAt. Dismissal only asks the service, and the row changes once the service
 * reports new cards. The service subscription is taken in the constructor, dropped on Unloaded and
 * taken again on Loaded, guarded by _subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Services.Announcements;
using SybeTix.Sound;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// A horizontal row of announcement cards supplied by the announcement service: left/right
    /// navigation between cards, activation and dismissal through contextual actions or by
    /// clicking, and a rebuild whenever the service's card set changes. The row collapses itself
    /// while it has no cards.
    /// </summary>
    public partial class AnnouncementRowControl : UserControl, INavigationZone
    {
        private const string LogTag = "[AnnouncementRow]";

        public AnnouncementRowControl()
        {
            InitializeComponent();
            // Subscribing here and setting _subscribed means the first Loaded event returns early
            // instead of subscribing twice.
            AnnouncementService.Instance.CardsChanged += OnServiceCardsChanged;
            _subscribed = true;
            Loaded += UserControl_Loaded;
            Rebuild();
        }

        /// <summary>
        /// Raised after a rebuild triggered by the announcement service.
        /// </summary>
        public event Action CardsChanged;

        /// <summary>True when the row shows at least one card.</summary>
        public bool HasCards => _items.Count > 0;

        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();

        /// <summary>
        /// Card views in display order. The same views are CardContainer's children, so an index
        /// here matches the on-screen position.
        /// </summary>
        private readonly List<AnnouncementCardView> _items = new List<AnnouncementCardView>();
        private int _currentIndex;
        /// <summary>
        /// True while OnServiceCardsChanged is attached to the service. Loaded and Unloaded check
        /// it so each attach and each detach happens once.
        /// </summary>
        private bool _subscribed;

        private void OnServiceCardsChanged()
        {
            // The event may arrive off the UI thread, and the rebuild touches UI elements. It runs
            // directly only when already on the dispatcher thread and is queued otherwise.
            if (Dispatcher.CheckAccess())
                RebuildAndNotify();
            else
                Dispatcher.BeginInvoke((Action)RebuildAndNotify);
        }

        private void RebuildAndNotify()
        {
            Rebuild();
            CardsChanged?.Invoke();
        }

        private void Rebuild()
        {
            // Remembers the selected card's Id, or null when the index is out of range or the row
            // is empty.
            var selectedId = _currentIndex >= 0 && _currentIndex < _items.Count
                ? _items[_currentIndex].Card.Id : null;

            // Old views are unhooked before being dropped, so they can't raise Activated or
            // DismissRequested into this row.
            foreach (var view in _items)
            {
                view.Activated -= OnCardActivated;
                view.DismissRequested -= OnCardDismissRequested;
            }
            _items.Clear();
            CardContainer.Children.Clear();
            foreach (var card in AnnouncementService.Instance.GetCards())
            {
                // The right margin spaces cards 40 units apart.
                var view = new AnnouncementCardView(card)
                {
                    Margin = new Thickness(0, 0, 40, 0)
                };
                view.Activated += OnCardActivated;
                view.DismissRequested += OnCardDismissRequested;
                CardContainer.Children.Add(view);
                _items.Add(view);
                // The service is told about each card on every rebuild, not only the first time a
                // card is shown.
                AnnouncementService.Instance.NotifyDisplayed(card);
            }
            // Keep the previously selected card selected if it is still present.
            var preservedIndex = selectedId == null
                ? -1
                : _items.FindIndex(v => string.Equals(v.Card.Id, selectedId, StringComparison.Ordinal));
            // If the selected card is gone, the old position is clamped: with the third of three
            // cards removed, index 2 becomes 1. The Math.Max keeps the range valid when the row is
            // empty, because Clamp(x, 0, -1) would throw; the index then becomes 0. New views
            // start unselected until UpdateSelection runs.
            _currentIndex = preservedIndex >= 0
                ? preservedIndex
                : Math.Clamp(_currentIndex, 0, Math.Max(0, _items.Count - 1));
            // An empty row collapses so it takes no layout space.
            Visibility = HasCards ? Visibility.Visible : Visibility.Collapsed;
            Logger.Instance.Log($"{LogTag} rebuilt — {_items.Count} card(s)");
        }

        private void OnCardActivated(AnnouncementCardView view)
        {
            // A view not in _items, such as one from an earlier rebuild, is ignored.
            int index = _items.IndexOf(view);
            if (index < 0) return;
            UpdateSelection(index);
            ActivateAt(index);
        }

        private void OnCardDismissRequested(AnnouncementCardView view)
        {
            int index = _items.IndexOf(view);
            if (index < 0) return;
            UpdateSelection(index);
            DismissAt(index);
        }

        private void ActivateAt(int index)
        {
            if (index < 0 || index >= _items.Count) return;
            var card = _items[index].Card;
            if (card.Activate == null) return; // cards without an action are informational only

            // The click sound plays only when the card has an action to run.
            SoundsManager.Play("click");
            Logger.Instance.Log($"{LogTag} activating card '{card.Id}'");
            card.Activate();
        }

        private void DismissAt(int index)
        {
            if (index < 0 || index >= _items.Count) return;
            var card = _items[index].Card;
            SoundsManager.Play("back");
            // Nothing is removed here; the row updates when the service raises CardsChanged.
            AnnouncementService.Instance.Dismiss(card);
        }

        // ------------------------------------------------------------------
        // INavigationZone
        // ------------------------------------------------------------------

        public void FocusFirst()
        {
            if (_items.Count == 0) return;
            UpdateSelection(0);
            // Brings the whole row into view, not only the selected card.
            BringIntoView();
        }

        public void RefocusCurrent()
        {
            if (_items.Count == 0) return;
            UpdateSelection(_currentIndex);
            BringIntoView();
        }

        public void RestoreFocus() => RefocusCurrent();

        /// <summary>
        /// Moves only Left or Right. Other directions, and moves past either end, return false and
        /// leave the selection unchanged.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            int newIndex = _currentIndex;
            if (direction == Direction.Left && _currentIndex > 0)
                newIndex--;
            else if (direction == Direction.Right && _currentIndex < _items.Count - 1)
                newIndex++;
            else
                return false;

            UpdateSelection(newIndex);
            return true;
        }

        public void ClearSelection()
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;
            if (_currentIndex >= 0 && _currentIndex < _items.Count)
                _items[_currentIndex].IsSelected = false;

            // Clamping is valid because the list is non-empty here; for example, 7 with three
            // cards becomes 2.
            _currentIndex = Math.Clamp(index, 0, _items.Count - 1);
            _items[_currentIndex].IsSelected = true;
        }

        public List<ContextualAction> GetAvailableActions()
        {
            // B always opens the power menu. A appears only for a card with an Activate action, X
            // for any selected card, and Y only when OnSearchRequested is set.
            var actions = new List<ContextualAction>
            {
                new ContextualAction
                {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("power_menu_title"),
                    Callback = () => CloseApp()
                }
            };

            if (_currentIndex >= 0 && _currentIndex < _items.Count)
            {
                if (_items[_currentIndex].Card.Activate != null)
                {
                    // The callbacks read _currentIndex when invoked, so they act on whichever card
                    // is selected at that moment.
                    actions.Add(new ContextualAction
                    {
                        InputButton = UIAction.A,
                        Label = LocalizationManager.GetString("announcement_open") ?? "Open",
                        Callback = () => ActivateAt(_currentIndex)
                    });
                }
                actions.Add(new ContextualAction
                {
                    InputButton = UIAction.X,
                    Label = LocalizationManager.GetString("announcement_dismiss") ?? "Dismiss",
                    Callback = () => DismissAt(_currentIndex)
                });
            }

            if (OnSearchRequested != null)
                actions.Add(new ContextualAction { InputButton = UIAction.Y, Label = LocalizationManager.GetString("search"), Callback = OnSearchRequested });

            return actions;
        }

        public Action OnSearchRequested { get; set; }

        public void HandleAction(UIAction inputButton)
        {
            // The first action bound to the button runs; an unbound button does nothing.
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void CloseApp()
        {
            var powerMenu = new PowerMenu();
            MainWindow.Instance.ShowOverlay(powerMenu, false);
            NavigationManager.Instance.PushOverlay(powerMenu);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detach from the service only once.
            if (!_subscribed) return;
            // The _subscribed flag makes repeated Unloaded events detach only once. A later
            // Loaded subscribes again and rebuilds the cards.
            AnnouncementService.Instance.CardsChanged -= OnServiceCardsChanged;
            _subscribed = false;
            // The views are unhooked too, and Loaded rebuilds them with fresh handlers.
            foreach (var view in _items)
            {
                view.Activated -= OnCardActivated;
                view.DismissRequested -= OnCardDismissRequested;
            }
            Logger.Instance.Log($"{LogTag} unloaded — detached from AnnouncementService");
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_subscribed) return;
            AnnouncementService.Instance.CardsChanged += OnServiceCardsChanged;
            _subscribed = true;
            // Rebuilds because the service's cards may have changed while the row was detached.
            Rebuild();
        }
    }
}
