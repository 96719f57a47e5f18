/*
 * Edits one title's launch options (the program path, its argument text and three on/off choices)
 * and hands a new LaunchOptions to the confirmation callback. Focus is one enum value, mirrored
 * into six bool properties that raise PropertyChanged so the view can follow it. Directions move
 * focus down a fixed list that ends in a Back/Confirm row, and the A and B actions act on whatever
 * is focused. While the argument box holds keyboard focus, _editingText and InputManager's
 * TextEditMode are set, so directions are refused and B leaves the box instead of closing. Closing
 * returns to the anchor zone, and unloading re-registers the zones underneath.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Util;

namespace SybeTix.Controls
{
    /// <summary>
    /// Per‑title launch options: the arguments and the three launch decisions that live in the
    /// library, next to the program they are about.
    /// </summary>
    public partial class LaunchOptionsOverlay : UserControl, INavigationZone, INotifyPropertyChanged
    {
        /// <summary>
        /// Each setter writes the backing field and then notifies, even when the value is
        /// unchanged. CallerMemberName supplies the property's own name.
        /// </summary>
        public bool TrackGameOn { get => _trackGameOn; set { _trackGameOn = value; Notify(); } }
        public bool AssumeGameOn { get => _assumeGameOn; set { _assumeGameOn = value; Notify(); } }
        public bool StreamingOn { get => _streamingOn; set { _streamingOn = value; Notify(); } }

        /// <summary>
        /// SetFocus writes all six flags together, so at most one is true. ClearSelection sets all
        /// six to false.
        /// </summary>
        public bool ArgsFocused { get => _argsFocused; set { _argsFocused = value; Notify(); } }
        public bool TrackFocused { get => _trackFocused; set { _trackFocused = value; Notify(); } }
        public bool AssumeFocused { get => _assumeFocused; set { _assumeFocused = value; Notify(); } }
        public bool StreamingFocused { get => _streamingFocused; set { _streamingFocused = value; Notify(); } }
        public bool BackFocused { get => _backFocused; set { _backFocused = value; Notify(); } }
        public bool ConfirmFocused { get => _confirmFocused; set { _confirmFocused = value; Notify(); } }

        /// <summary>
        /// These are assigned once in the constructor and are get-only, so they never need change
        /// notification.
        /// </summary>
        public string TrackLabelText { get; }
        public string TrackHelpText { get; }
        public string AssumeLabelText { get; }
        public string AssumeHelpText { get; }
        public string StreamingLabelText { get; }
        public string StreamingHelpText { get; }

        public IVistaNavegable Navegador { get; set; }
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify([CallerMemberName] string p = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        /// <summary>
        /// Nothing in this class adds entries, so the dictionary stays empty unless outside code
        /// fills it.
        /// </summary>
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        /// <summary>
        /// This is passed to HideOverlaysToAnchor on every close path. It may be null when the
        /// caller omits it.
        /// </summary>
        private readonly INavigationZone _anchor;
        private readonly Action<LaunchOptions> _onConfirmed;
        private readonly string _exePath;
        /// <summary>
        /// It starts as Args, the first enum member, before any SetFocus call.
        /// </summary>
        private Focus _focus;
        /// <summary>
        /// This is true from argsBox's GotFocus until its LostFocus or until the control unloads.
        /// </summary>
        private bool _editingText;

        private enum Focus { Args, TrackGame, AssumeGame, Streaming, Back, Confirm }

        private bool _trackGameOn;
        private bool _assumeGameOn;
        private bool _streamingOn;

        private bool _argsFocused;
        private bool _trackFocused;
        private bool _assumeFocused;
        private bool _streamingFocused;
        private bool _backFocused;
        private bool _confirmFocused;

        /// <summary>
        /// initial is dereferenced, so it must not be null. Toggles go straight into backing
        /// fields, and texts are set before DataContext is assigned, so no notifications fire
        /// during construction.
        /// </summary>
        public LaunchOptionsOverlay(LaunchOptions initial, Action<LaunchOptions> onConfirmed, INavigationZone anchor = null)
        {
            _onConfirmed = onConfirmed;
            _anchor = anchor;
            _exePath = initial.ExePath ?? string.Empty;
            _trackGameOn = initial.TrackSpawnedGame;
            _assumeGameOn = initial.TreatLaunchedAsGame;
            _streamingOn = initial.StreamingSession;

            TrackLabelText = L("launchopts_track_label", "Track the game it launches");
            TrackHelpText = L("launchopts_track_help",
                "For emulators and launchers: measure playtime on the game they start, not on the launcher itself.");
            AssumeLabelText = L("launchopts_assume_label", "The program is the game");
            AssumeHelpText = L("launchopts_assume_help",
                "Treat the program you launch as the game itself; don't look for another process.");
            StreamingLabelText = L("launchopts_streaming_label", "Streaming session");
            StreamingHelpText = L("launchopts_streaming_help",
                "Tell ObdaVel this session is streamed, so AutoPilot+ adjusts accordingly.");

            // The named elements used below exist only after this call, so the text assignments
            // must follow it.
            InitializeComponent();
            DataContext = this;

            overlayTitle.Text = L("launchopts_title", "Launch options");
            exeLabel.Text = L("launchopts_exe_label", "Program");
            exeText.Text = _exePath;
            argsLabel.Text = L("launchopts_args_label", "Arguments");
            argsHelp.Text = L("launchopts_args_help", "Passed to the program when it launches.");
            backLabel.Text = L("launchopts_back", "Back");
            confirmLabel.Text = L("launchopts_confirm", "Save");
            argsBox.Text = initial.Arguments ?? string.Empty;
        }

        /// <summary>
        /// When the localization lookup returns null, the English fallback is shown instead.
        /// </summary>
        private static string L(string key, string fallback) =>
            Localization.LocalizationManager.GetString(key) ?? fallback;

        public void FocusFirst()
        {
            SetFocus(Focus.Args);
        }

        /// <summary>
        /// A false return means the move was not handled: always while typing, so arrows stay with
        /// the text box, and for moves off the list such as Up from Args. For example, Down from
        /// Streaming lands on Confirm, and Up from either Back or Confirm returns to Streaming.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            if (_editingText) return false;

            switch (_focus)
            {
                case Focus.Args:
                    if (direction == Direction.Down) { SetFocus(Focus.TrackGame); return true; }
                    break;
                case Focus.TrackGame:
                    if (direction == Direction.Up) { SetFocus(Focus.Args); return true; }
                    if (direction == Direction.Down) { SetFocus(Focus.AssumeGame); return true; }
                    break;
                case Focus.AssumeGame:
                    if (direction == Direction.Up) { SetFocus(Focus.TrackGame); return true; }
                    if (direction == Direction.Down) { SetFocus(Focus.Streaming); return true; }
                    break;
                case Focus.Streaming:
                    if (direction == Direction.Up) { SetFocus(Focus.AssumeGame); return true; }
                    if (direction == Direction.Down) { SetFocus(Focus.Confirm); return true; }
                    break;
                case Focus.Confirm:
                    if (direction == Direction.Up) { SetFocus(Focus.Streaming); return true; }
                    if (direction == Direction.Left) { SetFocus(Focus.Back); return true; }
                    break;
                case Focus.Back:
                    if (direction == Direction.Up) { SetFocus(Focus.Streaming); return true; }
                    if (direction == Direction.Right) { SetFocus(Focus.Confirm); return true; }
                    break;
            }
            return false;
        }

        public void ClearSelection()
        {
            // This leaves _focus unchanged, so the next A press still acts on the last focused
            // item.
            ArgsFocused = TrackFocused = AssumeFocused = StreamingFocused = BackFocused = ConfirmFocused = false;
        }

        /// <summary>
        /// The list is rebuilt on each call, so the A label follows the current focus.
        /// </summary>
        public List<ContextualAction> GetAvailableActions()
        {
            return new List<ContextualAction>
            {
                new() { InputButton = UIAction.B, Label = L("launchopts_back", "Back"), Callback = OnBack },
                new() { InputButton = UIAction.A, Label = PrimaryLabel(), Callback = OnActivate },
            };
        }

        public void HandleAction(UIAction inputButton)
        {
            // Only B and A map to callbacks here. Any other button finds no match and does
            // nothing.
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }

        /// <summary>
        /// The fallback arm covers Focus.Back.
        /// </summary>
        private string PrimaryLabel() => _focus switch
        {
            Focus.Args => L("launchopts_type", "Type"),
            Focus.TrackGame or Focus.AssumeGame or Focus.Streaming => L("launchopts_toggle", "Toggle"),
            Focus.Confirm => L("launchopts_confirm", "Save"),
            _ => L("launchopts_back", "Back"),
        };

        private void SetFocus(Focus f)
        {
            _focus = f;
            ArgsFocused = f == Focus.Args;
            TrackFocused = f == Focus.TrackGame;
            AssumeFocused = f == Focus.AssumeGame;
            StreamingFocused = f == Focus.Streaming;
            BackFocused = f == Focus.Back;
            ConfirmFocused = f == Focus.Confirm;
            // Actions are refreshed after the flags change, so the A label (Type, Toggle or Save)
            // matches the new focus.
            Navigation.NavigationManager.Instance.RefreshActions();
        }

        private void OnActivate()
        {
            // While typing, A does nothing, so the toggles and the Save button cannot fire from
            // inside the text box.
            if (_editingText) return;
            switch (_focus)
            {
                case Focus.Args: FocusTextBox(argsBox); break;
                case Focus.TrackGame: TrackGameOn = !TrackGameOn; break;
                case Focus.AssumeGame: AssumeGameOn = !AssumeGameOn; break;
                case Focus.Streaming: StreamingOn = !StreamingOn; break;
                case Focus.Confirm: ConfirmAndClose(); break;
                case Focus.Back: Close(); break;
            }
        }

        private void OnBack()
        {
            // While typing, B moves focus to contentRoot instead of closing, so a first B leaves
            // the box and a second B closes the overlay.
            if (_editingText) { contentRoot.Focus(); return; }
            Close();
        }

        /// <summary>
        /// The arguments are read from the box at this moment, not tracked as they are typed.
        /// ExePath is passed back exactly as it came in.
        /// </summary>
        private void ConfirmAndClose()
        {
            var options = new LaunchOptions
            {
                ExePath = _exePath,
                Arguments = argsBox.Text ?? string.Empty,
                TrackSpawnedGame = TrackGameOn,
                TreatLaunchedAsGame = AssumeGameOn,
                StreamingSession = StreamingOn,
            };
            // The callback runs before the overlay closes. When no callback was given, the overlay
            // still closes.
            _onConfirmed?.Invoke(options);
            Close();
        }

        private void Close()
        {
            MainWindow.Instance.HideOverlaysToAnchor(_anchor);
        }

        /// <summary>
        /// The caret is placed after the last character. Null text gives index 0.
        /// </summary>
        private static void FocusTextBox(TextBox box)
        {
            box.Focus();
            box.CaretIndex = box.Text?.Length ?? 0;
        }

        private void ArgsBox_GotFocus(object sender, RoutedEventArgs e) => BeginTextEdit();
        private void ArgsBox_LostFocus(object sender, RoutedEventArgs e) => EndTextEdit();

        /// <summary>
        /// Calling SetFocus(Args) here keeps the gamepad focus in step when the box is clicked with
        /// the mouse.
        /// </summary>
        private void BeginTextEdit()
        {
            _editingText = true;
            InputManager.Instance.TextEditMode = true;
            SetFocus(Focus.Args);
        }

        private void EndTextEdit()
        {
            // This guard keeps a repeated LostFocus from clearing TextEditMode and refreshing
            // actions a second time.
            if (!_editingText) return;
            _editingText = false;
            InputManager.Instance.TextEditMode = false;
            Navigation.NavigationManager.Instance.RefreshActions();
        }

        /// <summary>
        /// Mouse clicks move focus to the clicked toggle first and then flip it, matching what A
        /// does when that toggle is focused.
        /// </summary>
        private void TrackToggle_Click(object sender, RoutedEventArgs e) { SetFocus(Focus.TrackGame); TrackGameOn = !TrackGameOn; }
        private void AssumeToggle_Click(object sender, RoutedEventArgs e) { SetFocus(Focus.AssumeGame); AssumeGameOn = !AssumeGameOn; }
        private void StreamingToggle_Click(object sender, RoutedEventArgs e) { SetFocus(Focus.Streaming); StreamingOn = !StreamingOn; }
        private void BackButton_Click(object sender, RoutedEventArgs e) => Close();
        private void ConfirmButton_Click(object sender, RoutedEventArgs e) => ConfirmAndClose();

        /// <summary>
        /// This gives the same starting focus as FocusFirst.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) => SetFocus(Focus.Args);

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Typing mode is cleared directly, without refreshing actions, because the overlay is
            // leaving and zones are re-registered next.
            if (_editingText)
            {
                _editingText = false;
                InputManager.Instance.TextEditMode = false;
            }
            // Hand navigation back to whatever scene sits underneath.
            MainWindow.Instance.RegisterZones();
        }
    }
}
