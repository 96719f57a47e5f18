/*
 * Runs library search with two navigation zones, the text field and the result grid. Up from the
 * grid always leads to the field, and Down from the field leads to the grid only while there are
 * results. Text changes go to SearchViewModel, whose ResultsChanged event rebinds or refreshes the
 * grid and updates the labels and that Down link. Editing follows the TextBox's keyboard focus:
 * gaining focus turns on the input manager's text edit mode and losing it turns the mode off.
 * Every way out goes through Close, which picks the home focus from the origin.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ObdaVel.Notifications;
using SybeTix.Navigation;
using SybeTix.Controls;
using SybeTix.Input;
using InputManager = SybeTix.Input.InputManager;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Util;
using SybeTix.ViewModels;

namespace SybeTix.Views
{
    /// <summary>Where search was opened from; closing returns focus there.</summary>
    public enum SearchOrigin { Header, Card }

    // Library search: a text field above a grid of matching games. Opened either from the library card
    // or from the header; closing returns to the home view.
    public partial class SearchView : UserControl
    {
        /// <summary>
        /// This is kept apart from IsEditing because navigation can select the field while the
        /// TextBox does not hold keyboard focus.
        /// </summary>
        public static readonly DependencyProperty FieldSelectedProperty =
            DependencyProperty.Register(nameof(FieldSelected), typeof(bool), typeof(SearchView), new PropertyMetadata(false));

        public bool FieldSelected
        {
            get => (bool)GetValue(FieldSelectedProperty);
            set => SetValue(FieldSelectedProperty, value);
        }

        // True while the TextBox holds keyboard focus.
        public bool IsEditing { get; private set; }

        // -----------------------------------------------------------------------------

        private const string LogTag = "[Search]";
        /// <summary>
        /// The constructor stores this key in an exception's Data so that TryOpen knows the full
        /// exception is already logged.
        /// </summary>
        private const string LoggedMarker = "zd.search.logged";
        private readonly IVistaNavegable _navegador;
        private readonly SearchOrigin _origin;
        private readonly SearchViewModel _viewModel;
        private readonly SearchFieldZone _fieldZone;
        private readonly SearchResultsZone _resultsZone;
        /// <summary>
        /// Close sets this once. After that, StartEditing does nothing and further Close calls
        /// return at once.
        /// </summary>
        private bool _closing;

        // -----------------------------------------------------------------------------------------
        // Opening
        // -----------------------------------------------------------------------------------------

        // Opens the view; a failure is logged and shown as a toast instead of propagating.
        public static bool TryOpen(IVistaNavegable navegador, SearchOrigin origin)
        {
            // A failure in the constructor and a failure inside CambiarVista both land in the same
            // catch.
            try
            {
                navegador.CambiarVista(new SearchView(navegador, origin));
                return true;
            }
            catch (Exception e)
            {
                // The constructor already logged the full exception when it marked it.
                if (e.Data.Contains(LoggedMarker)) Logger.Instance.LogError($"{LogTag} open failed: {e.GetType().Name}: {e.Message} (origin={origin}; full exception above)");
                else Logger.Instance.LogError($"{LogTag} open failed: {e}");
                // The toast title falls back to English when no localized string is found, and the
                // body uses the inner exception's message if there is one. If the toast itself
                // fails, that is only logged, so TryOpen still returns false rather than throwing.
                try { ToastManager.Show(LocalizationManager.GetString("search_open_failed") ?? "Search could not open", (e.InnerException ?? e).Message, null, 3500); }
                catch (Exception e2) { Logger.Instance.LogError($"[Search] open failed, and the notice could not be shown: {e2.Message}"); }
                return false;
            }
        }

        /// <summary>
        /// The view model, grid and zones are all set up here, so both zones are already registered
        /// when Loaded focuses the current one.
        /// </summary>
        public SearchView(IVistaNavegable navegador, SearchOrigin origin)
        {
            _navegador = navegador;
            _origin = origin;

            // Tracks which step was running so the log names the failing statement.
            string step = "InitializeComponent";
            try
            {
                InitializeComponent();
                step = "SearchViewModel";
                _viewModel = new SearchViewModel();
                // Unloaded removes this subscription, or the catch below does if construction
                // fails.
                _viewModel.ResultsChanged += OnResultsChanged;

                step = "results grid";
                resultsGrid.Navegador = navegador;
                resultsGrid.ShowAddGameTile = false;
                // The lambda ignores its argument and returns the view model's current results.
                resultsGrid.ArrangeEntries = _ => _viewModel.Results;
                // The grid starts on an empty collection. OnResultsChanged repeats this binding
                // for a new query while the grid is not active.
                resultsGrid.BindTo(CollectionViewSource.GetDefaultView(new ObservableCollection<Game>()));

                // Field and grid are two separate navigation zones.
                step = "zones";
                _fieldZone = new SearchFieldZone(this) { Navegador = navegador };
                // Close is the results zone's back action, so B in the grid closes the whole view
                // instead of returning to the field.
                _resultsZone = new SearchResultsZone(resultsGrid, Close) { Navegador = navegador };
                // Only the Up link is fixed here. ApplyResultsChrome adds or removes the field's
                // Down link.
                _resultsZone.LinkedZones[Direction.Up] = _fieldZone;
                // This sets the labels and the Down link for the view model's initial state.
                ApplyResultsChrome();

                NavigationManager.Instance.ClearZones(this);
                // Registration order sets the zone indexes: the field is 0, so the view opens with
                // the field current.
                NavigationManager.Instance.RegisterZone(_fieldZone);
                NavigationManager.Instance.RegisterZone(_resultsZone);
                NavigationManager.Instance.SetCurrentZone(0);
            }
            catch (Exception e)
            {
                // Marked, so TryOpen does not log the full exception a second time.
                Logger.Instance.LogError($"{LogTag} open failed: SearchView constructor, at '{step}': {e}");
                // The view model is released here because a constructor that throws returns no
                // instance, so Unloaded never runs for it.
                e.Data[LoggedMarker] = true;
                if (_viewModel != null) { _viewModel.ResultsChanged -= OnResultsChanged; _viewModel.Dispose(); }
                // A bare throw keeps the original stack trace for TryOpen.
                throw;
            }
        }

        // -----------------------------------------------------------------------------------------
        // Lifecycle
        // -----------------------------------------------------------------------------------------

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InputManager.Instance.OnGamepadAction += InputManager_OnGamepadAction;
            NavigationManager.Instance.FocusCurrentZone();

            // Start editing once the loaded pass has run.
            Dispatcher.InvokeAsync(StartEditing, System.Windows.Threading.DispatcherPriority.Loaded);
            // The task is discarded, so the view never waits for it or sees its outcome.
            _ = _viewModel.EnsureGamePassAsync();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            InputManager.Instance.OnGamepadAction -= InputManager_OnGamepadAction;

            // Text edit mode on the shared input manager is switched off here too, so it cannot
            // outlive this view.
            if (IsEditing) { IsEditing = false; InputManager.Instance.TextEditMode = false; }
            TouchKeyboardHelper.Hide();
            _viewModel.ResultsChanged -= OnResultsChanged;
            // After unloading, the view model is disposed and no longer reports results to this
            // view.
            _viewModel.Dispose();
        }

        private void InputManager_OnGamepadAction(UIAction action)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                switch (action)
                {
                    case UIAction.NavigateUp:    NavigationManager.Instance.Move(Direction.Up);    break;
                    case UIAction.NavigateDown:  NavigationManager.Instance.Move(Direction.Down);  break;
                    case UIAction.NavigateLeft:  NavigationManager.Instance.Move(Direction.Left);  break;
                    case UIAction.NavigateRight: NavigationManager.Instance.Move(Direction.Right); break;
                }
            });
        }

        // -----------------------------------------------------------------------------------------
        // Field <-> editing
        // -----------------------------------------------------------------------------------------

        // Only the selection state; deselecting also ends editing.
        internal void SetFieldSelected(bool selected)
        {
            // Selecting the field does not start editing. Only deselecting has a side effect, and
            // that side effect is ending an edit in progress.
            FieldSelected = selected;
            if (!selected && IsEditing) StopEditing();
        }

        /// <summary>
        /// This only moves focus into the box. IsEditing and text edit mode are set later by
        /// SearchBox_GotKeyboardFocus, once focus lands there.
        /// </summary>
        internal void StartEditing()
        {
            // This also covers the case where Close runs first and the StartEditing queued from
            // Loaded is still pending.
            if (_closing) return;

            NavigationManager.Instance.SetActiveZone(_fieldZone);
            FieldSelected = true;
            searchBox.Focus();

            // The caret goes to the end of any existing query.
            searchBox.CaretIndex = searchBox.Text?.Length ?? 0;
            TouchKeyboardHelper.Show();
        }

        internal void StopEditing()
        {
            // If the TextBox does not have focus there is nothing to end, and focus is left where
            // it is.
            if (!IsEditing) return;
            // Moving focus off the TextBox ends editing via LostKeyboardFocus.
            contentRoot.Focus();
        }

        internal void BackFromField()
        {
            // B first dismisses the touch keyboard; the next B leaves.
            if (TouchKeyboardHelper.IsOpen) { TouchKeyboardHelper.Hide(); return; }
            // With the keyboard already hidden, B from the field closes the whole view.
            Close();
        }

        // -----------------------------------------------------------------------------------------
        // Typing
        // -----------------------------------------------------------------------------------------

        private void SearchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The guard keeps repeated focus events from running the setup twice.
            if (IsEditing) return;
            IsEditing = true;
            InputManager.Instance.TextEditMode = true;
            NavigationManager.Instance.SetActiveZone(_fieldZone);
            FieldSelected = true;
            // The field zone offers different actions while editing, so the shown prompts must be
            // rebuilt.
            NavigationManager.Instance.RefreshActions();
        }

        private void SearchBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!IsEditing) return;
            IsEditing = false;
            InputManager.Instance.TextEditMode = false;
            // Losing focus for any reason, such as a click elsewhere, also hides the touch
            // keyboard.
            TouchKeyboardHelper.Hide();
            NavigationManager.Instance.RefreshActions();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only while the text is null or empty.
            searchPlaceholder.Visibility = string.IsNullOrEmpty(searchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
            _viewModel.SetQuery(searchBox.Text);
        }

        // Enter runs the search at once, ends editing and moves into the results when there are any.
        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Flush runs before Results.Count is read, so the check below uses results for the
            // text just typed.
            _viewModel.Flush();
            StopEditing();
            // With no results, the field stays selected but is no longer being edited.
            if (_viewModel.Results.Count > 0) EnterResults();
        }

        private void EnterResults()
        {
            NavigationManager.Instance.SetActiveZone(_resultsZone);
            // Entering from the field always starts at the first result, not at the last focused
            // one.
            _resultsZone.FocusFirst();
        }

        private void ResultsGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            OnResultsPointerDown();
        }

        private void ResultsGrid_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            OnResultsPointerDown();
        }

        private void OnResultsPointerDown()
        {
            // Presses on the grid are ignored while the main window reports an overlay open.
            if (MainWindow.Instance.OverlayOpen) return;

            StopEditing();
            // RestoreFocus runs only when SetActiveZone returns true.
            if (NavigationManager.Instance.SetActiveZone(_resultsZone)) _resultsZone.RestoreFocus();
        }

        // -----------------------------------------------------------------------------------------
        // Results rendering
        // -----------------------------------------------------------------------------------------

        private void OnResultsChanged(bool queryChanged)
        {
            // A new query rebinds the grid unless it is active; otherwise the entries are refreshed in place.
            if (queryChanged && !_resultsZone.IsActive)
                resultsGrid.BindTo(CollectionViewSource.GetDefaultView(new ObservableCollection<Game>()));
            else
                resultsGrid.RefreshEntries();

            // Outside the results zone, no grid item is left selected after an update.
            if (!_resultsZone.IsActive) resultsGrid.ClearSelection();

            ApplyResultsChrome();
            // A change in result count changes what the zones offer, so the prompts are rebuilt.
            NavigationManager.Instance.RefreshActions();
        }

        private void ApplyResultsChrome()
        {
            // The section label shows only for the Recent kind, and the no-results text only for
            // NoMatches.
            sectionLabel.Visibility = _viewModel.Kind == SearchResultKind.Recent
                ? Visibility.Visible : Visibility.Collapsed;
            noResultsText.Visibility = _viewModel.Kind == SearchResultKind.NoMatches
                ? Visibility.Visible : Visibility.Collapsed;

            // Down from the field only leads somewhere when there are results.
            if (_viewModel.Results.Count > 0) _fieldZone.LinkedZones[Direction.Down] = _resultsZone;
            else _fieldZone.LinkedZones.Remove(Direction.Down);
        }

        // -----------------------------------------------------------------------------------------
        // Closing
        // -----------------------------------------------------------------------------------------

        private void BackButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The back button, B from the field and B in the results zone all end up here.
        /// </summary>
        private void Close()
        {
            if (_closing) return;
            _closing = true;

            Logger.Instance.Log($"{LogTag} closed origin={_origin}");

            // Editing is ended before the view is replaced, so text edit mode is already off when
            // the home view takes over.
            StopEditing();
            TouchKeyboardHelper.Hide();

            // Opened from the card, home gets its default focus. Opened from the header, focus
            // returns to the header search.
            _navegador.CambiarVista(_origin == SearchOrigin.Card
                ? new MainView(_navegador, HomeFocus.Default)
                : new MainView(_navegador, HomeFocus.HeaderSearch));
        }
    }

    // -------------------------------------------------------------------------------------------------
    // Navigation zones
    // -------------------------------------------------------------------------------------------------

    internal sealed class SearchFieldZone : INavigationZone
    {
        private readonly SearchView _view;

        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();
        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        public SearchFieldZone(SearchView view) => _view = view;

        /// <summary>
        /// The field is a single item, so first focus and restored focus both just select it.
        /// </summary>
        public void FocusFirst() => _view.SetFieldSelected(true);
        public void RestoreFocus() => _view.SetFieldSelected(true);
        /// <summary>
        /// Deselecting also ends editing, through SetFieldSelected.
        /// </summary>
        public void ClearSelection() => _view.SetFieldSelected(false);

        /// <summary>
        /// There is nothing to move between inside the field, so every direction reports no move.
        /// </summary>
        public bool MoveFocus(Direction direction) => false;

        public List<ContextualAction> GetAvailableActions()
        {
            // While editing, only B is offered, and it ends editing instead of leaving.
            if (_view.IsEditing)
                return new List<ContextualAction>
                {
                    new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("search_hide_keyboard"), Callback = _view.StopEditing }
                };

            return new List<ContextualAction>
            {
                new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("back"), Callback = _view.BackFromField },
                new ContextualAction { InputButton = UIAction.A, Label = LocalizationManager.GetString("search_type"), Callback = _view.StartEditing }
            };
        }

        public void HandleAction(UIAction inputButton)
        {
            // The button is looked up in the same list that builds the prompts, so it does only
            // what its prompt shows. A button not in the list does nothing.
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }
    }

    // The result grid as a zone: B goes back, Y is swallowed, everything else goes to the grid.
    internal sealed class SearchResultsZone : INavigationZone
    {
        private readonly LibraryControl _grid;
        private readonly Action _onBack;

        /// <summary>
        /// SearchView fills this: Up points to the field.
        /// </summary>
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();

        // True while this zone holds the focus.
        public bool IsActive { get; private set; }

        public IVistaNavegable Navegador
        {
            // The navigator lives on the grid, and this zone only passes it through.
            get => _grid.Navegador;
            set => _grid.Navegador = value;
        }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        public SearchResultsZone(LibraryControl grid, Action onBack) { _grid = grid; _onBack = onBack; }

        public void FocusFirst() { IsActive = true; _grid.FocusFirst(); }
        public void RestoreFocus() { IsActive = true; _grid.RestoreFocus(); }
        /// <summary>
        /// IsActive is only set here and in the two methods above.
        /// </summary>
        public void ClearSelection() { IsActive = false; _grid.ClearSelection(); }

        public bool MoveFocus(Direction direction) => _grid.MoveFocus(direction);

        public List<ContextualAction> GetAvailableActions()
        {
            // The grid's own B and Y actions are dropped, and B is put first with the back action,
            // matching HandleAction.
            var actions = _grid.GetAvailableActions()
                .Where(a => a.InputButton != UIAction.B && a.InputButton != UIAction.Y)
                .ToList();
            actions.Insert(0, new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("back"), Callback = _onBack });
            return actions;
        }

        public void HandleAction(UIAction inputButton)
        {
            switch (inputButton)
            {
                case UIAction.B: _onBack(); break;
                // Y is consumed here and does not reach the grid.
                case UIAction.Y: break;
                default: _grid.HandleAction(inputButton); break;
            }
        }
    }
}
