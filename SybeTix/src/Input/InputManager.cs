/*
 * Turns SDL game controller input and device-manager button events into UI navigation actions and
 * Windows shortcut keystrokes. A single InputManager initializes SDL, opens the game controllers
 * found at start, and runs a background thread that drains SDL events. While no game is active,
 * button presses are mapped to UI actions and sent to NavigationManager and OnGamepadAction.
 * Left-stick motion goes to StickNavigator, which repeats a held direction on a worker task and
 * feeds it back through HandleAxisAction. Back+Start, or the remapped guide buttons, are timed on
 * release: under 500 ms sends Win+G, longer sends Win+Tab. StartListening must run before any
 * events flow, and Close stops the thread and shuts SDL down.
 */
using SDL2;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WindowsInput;
using BRITEZA.PlatformControl.Managers;
using BRITEZA.PlatformControl.Settings.Profiles;
using SybeTix.Devices;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Input
{
    /// <summary>
    /// Reached only through Instance: the constructor is private, and the Lazy wrapper builds the
    /// one object on first access.
    /// </summary>
    public class InputManager
    {
        /// <summary>
        /// Read by the background loop on every pass and written from other threads by
        /// StartListening, StopListening and Close, so volatile lets the loop see a change to false
        /// on its next check.
        /// </summary>
        private volatile bool _isListening;
        private Thread? backgroundThread;
        private StickNavigator stickNav;
        private static readonly Lazy<InputManager> _instance = new Lazy<InputManager>(() => new InputManager());
        public static InputManager Instance => _instance.Value;
        
        /// <summary>
        /// Raised only for actions other than None. Handlers run on the SDL input thread for
        /// buttons and on a thread-pool task for stick repeats, not on the thread that subscribed.
        /// </summary>
        public event Action<UIAction> OnGamepadAction;

        private string _tag = "InputManager"; // Tag for logging

        private nint sdlWindow;

        /// <summary>
        /// SDL handles opened by this class. The first entry is the one polled during quarantine,
        /// and entries are matched by joystick instance ID when a device is removed.
        /// </summary>
        private List<nint> connectedControllers = new List<nint>();
        /// <summary>
        /// Hold the name and GUID of the last controller opened at start; hotplug of an XInput
        /// device replaces only the GUID.
        /// </summary>
        private string controllerSelectedName = "";
        private string controllerSelectedGUID = "";
        /// <summary>
        /// One stopwatch per button label, such as "Option+Menu" or a device-manager button name,
        /// created on first press and reused afterwards.
        /// </summary>
        private readonly Dictionary<string, Stopwatch> _buttonTimers = new();
        /// <summary>
        /// Example: a release 620 ms after the press opens the task switcher, while a release after
        /// 200 ms opens the Game Bar.
        /// </summary>
        private const int HoldThresholdMs = 500;

        //SDL2 Cross Gamepad Button support
        private HashSet<SDL.SDL_GameControllerButton> pressedButtons = new();

        /// <summary>
        /// The combo counts as down only when pressedButtons holds both of these buttons.
        /// </summary>
        private readonly HashSet<SDL.SDL_GameControllerButton> _combo = new()
        {
            SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_BACK,
            SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START
        };
        /// <summary>
        /// True from the moment both buttons are held until either is let go, so one hold starts
        /// the timer once and ends it once.
        /// </summary>
        private bool _comboActive;
        private bool _comboFired;
        /// <summary>
        /// While true, SDL button-down events produce no UI action, and the loop instead polls the
        /// first controller whenever an event wait times out. The flag is cleared by a button-down
        /// event that arrives 3000 ms or more after StartQuarantine. StartQuarantine must run
        /// before this is set, because that check reads _sw.
        /// </summary>
        public bool OnControllerQuarantine = false;
        /// <summary>
        /// Started by StartQuarantine; its elapsed time decides when quarantine ends.
        /// </summary>
        Stopwatch? _sw;
        InputManager() { }

        /// <summary>
        /// Set while a text box is being edited: directions are not read as navigation, so focus
        /// stays in the field; the other buttons (B cancel, Start confirm) still reach the zone.
        /// </summary>
        public bool TextEditMode { get; set; }

        /// <summary>Set while the web-app host (a streamed page) is open.</summary>
        public bool WebAppHostActive { get; set; }

        /// <summary>While set, controller input belongs to the web page and no UI action is raised.</summary>
        public bool WebAppHostSuppressInput { get; set; }

        /// <summary>
        /// The Game Bar button pressed while the web-app host is open: the host shows its exit card
        /// instead of Game Bar opening over the stream.
        /// </summary>
        public event Action WebHostEscapeRequested;

        /// <summary>
        /// One caller-supplied handle, set by NoteRealInput. Volatile access is used because it is
        /// armed from one thread and read on the input thread.
        /// </summary>
        private static ManualResetEventSlim _realInputSignal;
        /// <summary>
        /// Tick count of the last SDL button-down event, with 0 meaning none yet. Interlocked keeps
        /// the 64-bit read and write whole across threads.
        /// </summary>
        private static long _lastRealInputTicks;

        /// <summary>UTC time of the last physical controller button press; default until the first.</summary>
        public static DateTime LastRealInputUtc
        {
            get
            {
                // Zero maps to default(DateTime), so callers can test for "no input yet" without a
                // separate flag.
                long ticks = Interlocked.Read(ref _lastRealInputTicks);
                return ticks == 0 ? default : new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        /// <summary>Hands over a handle that is set on the next physical controller input.</summary>
        public static void ArmRealInputSignal(ManualResetEventSlim signal) => Volatile.Write(ref _realInputSignal, signal);

        /// <summary>
        /// After this, input no longer touches the handle; its current state is left as it is.
        /// </summary>
        public static void DisarmRealInputSignal() => Volatile.Write(ref _realInputSignal, null);

        /// <summary>
        /// Called only for SDL button-down events. Stick motion, polled buttons and device-manager
        /// buttons do not update the timestamp or the signal.
        /// </summary>
        private static void NoteRealInput()
        {
            Interlocked.Exchange(ref _lastRealInputTicks, DateTime.UtcNow.Ticks);
            // A ManualResetEventSlim stays set after this until the caller resets it, so a single
            // press releases every waiter.
            Volatile.Read(ref _realInputSignal)?.Set();
        }

        /// <summary>
        /// Returns at once if the loop is already running. Otherwise it subscribes to
        /// device-manager buttons, initializes SDL, opens every game controller present, and starts
        /// the input thread.
        /// </summary>
        public void StartListening(MainWindow _mainWindow)
        {
            if (_isListening) return;

            DeviceManager.Instance.ButtonPressed += DeviceManager_ButtonPressed;
            DeviceManager.Instance.ButtonReleased += DeviceManager_ButtonReleased;
            // SDL joystick hints take effect only when set before SDL_Init, so every hint here
            // comes first. This one keeps controller events arriving while the app window is not
            // focused.
            SDL.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            stickNav = new StickNavigator();

            SDL.SDL_SetHint("SDL_JOYSTICK_RAWINPUT", "0");   // disable weird joystick fallback
            SDL.SDL_SetHint("SDL_JOYSTICK_HIDAPI", "1");     // force HIDAPI mode
            SDL.SDL_SetHint("SDL_XINPUT_ENABLED", "1");      // prefer XInput drivers

            // A negative return means failure. The method then stops before the thread is created,
            // and _isListening stays false.
            if (SDL.SDL_Init(SDL.SDL_INIT_GAMECONTROLLER | SDL.SDL_INIT_JOYSTICK) < 0)
            {
                Logger.Instance.LogError($"SDL_Init Error: {SDL.SDL_GetError()}");
                return;
            }

            // Only devices that SDL reports as game controllers are opened. Each opened one is
            // added to the list, and the last one's name and GUID become the selected values.
            if (SDL.SDL_NumJoysticks() > 0)
            {
                Logger.Instance.Log($"Joysticks Num: {SDL.SDL_NumJoysticks()}");

                for (int i = 0; i < SDL.SDL_NumJoysticks(); i++)
                {
                    Logger.Instance.Log($"Selecting controller at index: {i} { SDL.SDL_JoystickNameForIndex(i) }");
                    if (SDL.SDL_IsGameController(i) == SDL.SDL_bool.SDL_TRUE)
                    {
                        Logger.Instance.Log($"Selecting controller at index: {i} openning");
                        nint controller = SDL.SDL_GameControllerOpen(i);
                        if (controller != IntPtr.Zero)
                        {
                            string controllerName = SDL.SDL_GameControllerName(controller);
                            // Read by device index, not from the opened handle.
                            var controllerGUID = SDL.SDL_JoystickGetDeviceGUID(i).ToString();
                            Logger.Instance.Log($"Controller found: {controllerName}");
                            Logger.Instance.Log($"Controller found: {controllerName} - DevGUID:{controllerGUID} - Virtual:{SDL.SDL_JoystickIsVirtual(i)}");
                            connectedControllers.Add(controller);
                            controllerSelectedName = controllerName;
                            controllerSelectedGUID = controllerGUID;
                        }
                        else
                            Logger.Instance.Log($"Could not open controller at index: {i}");
                    }
                    else
                        Logger.Instance.Log($"Not a game controller at index: {i}");                    
                }
            }

            // Set before the thread starts so the loop's first check already passes.
            _isListening = true;
            // A background thread does not keep the process alive when the app exits.
            backgroundThread = new Thread(SDLLoop)
            {
                IsBackground = true,
                Name = "ZDInputThread"
            };

            backgroundThread.Start();
        }

        /// <summary>
        /// Restarts the stopwatch that measures quarantine. The flag itself is set separately by
        /// callers, and the 3000 ms count starts here.
        /// </summary>
        public void StartQuarantine()
        {
            _sw = Stopwatch.StartNew();
        }

        /// <summary>
        /// HandleControllerAdded contains no await, so its whole body runs synchronously before
        /// this method returns, and events are still handled one at a time in order.
        /// </summary>
        private async void HandleSDLEvent(SDL.SDL_Event e)
        {
            switch (e.type)
            {
                case SDL.SDL_EventType.SDL_CONTROLLERDEVICEREMOVED:

                    Logger.Instance.Log($"EventLoop - SDL_CONTROLLERDEVICEREMOVED");
                    HandleControllerRemoved(e.cdevice);
                    break;
                // Releases only update Back+Start combo tracking; no UI action is raised on button
                // up.
                case SDL.SDL_EventType.SDL_CONTROLLERBUTTONUP:

                    //Handle BACK + START shortcut
                    HandleButtonEvent(e.cbutton);
                    break;
                case SDL.SDL_EventType.SDL_CONTROLLERBUTTONDOWN:
                    // Recorded before the quarantine and game-state checks, so presses that
                    // produce no UI action still count as real input.
                    NoteRealInput();
                    // Combo tracking runs in every game state, so Back+Start works while a game is
                    // active.
                    HandleButtonEvent(e.cbutton);
                    if (OnControllerQuarantine)
                    {
                        // Example: with StartQuarantine at 0 ms, a press at 2500 ms keeps
                        // quarantine and is not mapped, while a press at 3100 ms clears it and
                        // that same press is mapped.
                        if (_sw.IsRunning && _sw.ElapsedMilliseconds >= 3000)
                        {
                            OnControllerQuarantine = false;
                            _sw.Stop();
                        }
                    }
                    // UI navigation from buttons happens only while no game is active.
                    if ((AppStatusManager.AppStatus == AppStatusManager.GameState.NoActiveGame) && (!OnControllerQuarantine))
                    {
                        // Start, Back, Guide and the stick clicks map to None here. They still
                        // reach NavigationManager, but OnGamepadAction is not raised for them.
                        UIAction action = MapGamepadToUIAction((SDL.SDL_GameControllerButton)e.cbutton.button);
                        HandleActionButton(action);
                    }

                    break;
                // Only left-stick axes go on to StickNavigator; HandleAxisEvent drops triggers and
                // the right stick.
                case SDL.SDL_EventType.SDL_CONTROLLERAXISMOTION:
                    if (AppStatusManager.AppStatus == AppStatusManager.GameState.NoActiveGame)
                        HandleAxisEvent(e.caxis);
                    break;
                case SDL.SDL_EventType.SDL_CONTROLLERDEVICEADDED:
                    Logger.Instance.Log($"EventLoop - SDL_CONTROLLERDEVICEADDED");
                    await HandleControllerAdded(e.cdevice);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// On each pass it waits up to 1 ms for an event. If one arrives, it handles that event and
        /// everything else queued. If none arrives, it runs the quarantine polling instead. Every
        /// pass then sleeps 16 ms, so events are handled in batches about 17 ms apart.
        /// </summary>
        void SDLLoop()
        {
            while (_isListening)
            {
                SDL.SDL_Event e;

                Stopwatch sw = Stopwatch.StartNew();

                // SDL_WaitEventTimeout returns 1 when an event was taken, and 0 on timeout or
                // error.
                if (SDL.SDL_WaitEventTimeout(out e, 1) == 1)
                {
                    HandleSDLEvent(e);

                    while (SDL.SDL_PollEvent(out e) == 1)
                    {
                        HandleSDLEvent(e);

                        // log every 3 seconds
                        if (sw.ElapsedMilliseconds >= 3000)
                        {
                            Logger.Instance.Log($"[{_tag}] - SDLLoop - loop working! event type: {e.type} Quarantine: {OnControllerQuarantine}");
                            sw.Restart();
                        }
                    }
                }
                else
                {
                    // Polling needs three things at once: quarantine on, at least one opened
                    // controller, and no active game. Only the first controller in the list is
                    // read.
                    if (OnControllerQuarantine && connectedControllers.Count > 0 && AppStatusManager.AppStatus == AppStatusManager.GameState.NoActiveGame)
                    {
                        IntPtr controller = connectedControllers[0];

                        // Each read is 1 while held and 0 otherwise. Comparing with the prev
                        // fields from the last polling pass gives one action per press. Example: A
                        // held over three passes reads 1,1,1 against prev 0,1,1, so UIAction.A
                        // fires only on the first pass.
                        byte A = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A);
                        byte B = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_B);
                        byte X = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_X);
                        byte Y = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_Y);
                        byte Start = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START);
                        byte Back = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_BACK);
                        byte Guide = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_GUIDE);
                        byte LB = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSHOULDER);
                        byte RB = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_RIGHTSHOULDER);
                        byte LS = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSTICK);
                        byte RS = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_RIGHTSTICK);
                        byte DpadUp = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_UP);
                        byte DpadDown = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_DOWN);
                        byte DpadLeft = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT);
                        byte DpadRight = SDL.SDL_GameControllerGetButton(controller, SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_RIGHT);

                        // Rising edge detection
                        if (A == 1 && prevA == 0) HandleActionButton(UIAction.A);
                        if (B == 1 && prevB == 0) HandleActionButton(UIAction.B);
                        if (X == 1 && prevX == 0) HandleActionButton(UIAction.X);
                        if (Y == 1 && prevY == 0) HandleActionButton(UIAction.Y);

                        // Unlike the event path, which maps these to None, polling sends Start,
                        // Back, Guide and the stick clicks as their own actions.
                        if (Start == 1 && prevStart == 0) HandleActionButton(UIAction.Start);
                        if (Back == 1 && prevBack == 0) HandleActionButton(UIAction.Back);
                        if (Guide == 1 && prevGuide == 0) HandleActionButton(UIAction.Guide);

                        if (LB == 1 && prevLB == 0) HandleActionButton(UIAction.LeftBumper);
                        if (RB == 1 && prevRB == 0) HandleActionButton(UIAction.RightBumper);
                        if (LS == 1 && prevLS == 0) HandleActionButton(UIAction.LeftStick);
                        if (RS == 1 && prevRS == 0) HandleActionButton(UIAction.RightStick);

                        if (DpadUp == 1 && prevDpadUp == 0) HandleActionButton(UIAction.NavigateUp);
                        if (DpadDown == 1 && prevDpadDown == 0) HandleActionButton(UIAction.NavigateDown);
                        if (DpadLeft == 1 && prevDpadLeft == 0) HandleActionButton(UIAction.NavigateLeft);
                        if (DpadRight == 1 && prevDpadRight == 0) HandleActionButton(UIAction.NavigateRight);

                        // Store previous states
                        prevA = A; prevB = B; prevX = X; prevY = Y;
                        // The prev fields change only on polling passes. A button still held when
                        // polling last ran does not fire again when polling resumes until it has
                        // been released and pressed.
                        prevStart = Start; prevBack = Back; prevGuide = Guide;
                        prevLB = LB; prevRB = RB; prevLS = LS; prevRS = RS;
                        prevDpadUp = DpadUp; prevDpadDown = DpadDown; prevDpadLeft = DpadLeft; prevDpadRight = DpadRight;
                        
                    }
                }

                // Wait a bit before the next SDL_WaitEventTimeout until reaching 60fps
                Thread.Sleep(16);
            }
        }

        // HOTKEYS
        void HandleButtonEvent(SDL.SDL_ControllerButtonEvent buttonEvent)
        {
            // Handles both down and up events; state 1 means pressed.
            SDL.SDL_GameControllerButton btn = (SDL.SDL_GameControllerButton)buttonEvent.button;
            bool pressed = buttonEvent.state == 1;

            // Only Back and Start are tracked in pressedButtons; every other button leaves the
            // combo state unchanged.
            if (btn == SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_BACK ||
                btn == SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START)
            {
                if (pressed)
                    pressedButtons.Add(btn);
                else
                    pressedButtons.Remove(btn);

                bool comboDown = pressedButtons.IsSupersetOf(_combo);

                // Example: Back down gives {Back}, so there is no combo. Start down gives {Back,
                // Start}, so the combo begins and the "Option+Menu" timer restarts. Releasing
                // Start 300 ms later ends the combo, and the short hold opens the Game Bar.
                if (comboDown && !_comboActive)
                {
                    _comboActive = true;
                    _comboFired = false; // allow hold firing

                    OnButtonPressed("Option+Menu");
                }

                // Letting go of either button ends the combo, and OnButtonReleased picks the
                // shortcut from how long the combo was held.
                if (!comboDown && _comboActive)
                {
                    OnButtonReleased("Option+Menu");
                    _comboActive = false;
                    _comboFired = false;
                }
            }

        }

        /// <summary>
        /// Checks run in this order: web-host suppression, the text-edit direction filter,
        /// NavigationManager, and finally the event for any action other than None.
        /// </summary>
        private void HandleActionButton(UIAction action)
        {            
            if (WebAppHostSuppressInput) return;
            // The or-pattern applies to action alone, so this drops only the four directions, and
            // only while TextEditMode is set.
            if (TextEditMode && action is UIAction.NavigateUp or UIAction.NavigateDown or UIAction.NavigateLeft or UIAction.NavigateRight)
                return;
            // Every action that passes the filters reaches NavigationManager, None included.
            NavigationManager.Instance.HandleInput(action);
            if (action != UIAction.None)
                OnGamepadAction?.Invoke(action);
        }

        /// <summary>
        /// The string is used only to pick out left-stick axes by their "LS" prefix. Right-stick
        /// and trigger motion is dropped here.
        /// </summary>
        void HandleAxisEvent(SDL.SDL_ControllerAxisEvent axisEvent)
        {
            var analog = TranslateAnalogToString((SDL.SDL_GameControllerAxis)axisEvent.axis, axisEvent.axisValue);
            if (analog.StartsWith("LS"))            
                stickNav.OnAxisMotion(axisEvent);            
        }

        /// <summary>
        /// Used by the stick path. Unlike HandleActionButton, it skips NavigationManager and raises
        /// only OnGamepadAction. In TextEditMode every stick action is dropped, not just some.
        /// </summary>
        public void HandleAxisAction(UIAction action)
        {
            if (WebAppHostSuppressInput || TextEditMode) return;
            if (action != UIAction.None)
                OnGamepadAction?.Invoke(action);
        }

        /// <summary>
        /// Zero counts as "+". Examples: LEFTY at -12000 gives "LSY-", LEFTX at 0 gives "LSX+", a
        /// trigger gives "30" or "31", and any other axis gives an empty string.
        /// </summary>
        private string TranslateAnalogToString(SDL.SDL_GameControllerAxis axis, short axisValue)
        {
            //Check if axisValue is negative or positive
            string polarity = "";
            string zone = "";
            if (axisValue > 0 || axisValue == 0)
            {
                polarity = "+";
            }
            else if (axisValue < 0)
            {
                polarity = "-";
            }
            switch (axis)
            {
                case SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTX:
                    zone = "LSX" + polarity;
                    break;
                case SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTY:
                    zone = "LSY" + polarity;
                    break;
                case SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_RIGHTX:
                    zone = "RSX" + polarity;
                    break;
                case SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_RIGHTY:
                    zone = "RSY" + polarity;
                    break;
                case SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_TRIGGERLEFT:
                    zone = "30";
                    break;
                case SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_TRIGGERRIGHT:
                    zone = "31";
                    break;
            }
            return zone;
        }

        /// <summary>
        /// Turns on SDL game controller event delivery and both button event types. Axis motion
        /// events are not changed here.
        /// </summary>
        public void EnsureControllerEventsEnabled()
        {
            SDL.SDL_GameControllerEventState(1);
            SDL.SDL_EventState(SDL.SDL_EventType.SDL_CONTROLLERBUTTONDOWN, 1);
            SDL.SDL_EventState(SDL.SDL_EventType.SDL_CONTROLLERBUTTONUP, 1);
        }

        /// <summary>
        /// Acts only when RemapGuideButton is on, and only for the two guide-combo names. The
        /// release goes through the hold timer, which picks Game Bar or task switcher.
        /// </summary>
        private void DeviceManager_ButtonReleased(string btn)
        {
            Logger.Instance.Log($"[InputManager] - DeviceManager_ButtonReleased {btn} pressed");
            if (ProfileRuntime.Global.RemapGuideButton)
            {
                if (btn == "LegionGo_L" || btn == "MSI_QS") // Guide button combos
                {
                    OnButtonReleased(btn);
                }
            }
        }

        /// <summary>
        /// The two guide-combo names only start the hold timer. "RA_AC" and "RA_CC" act at once on
        /// press, with no timing and no matching release.
        /// </summary>
        private void DeviceManager_ButtonPressed(string btn)
        {
            Logger.Instance.Log($"[InputManager] - DeviceManager_ButtonPressed {btn} pressed");
            if (ProfileRuntime.Global.RemapGuideButton)
            {
                if (btn == "LegionGo_L" || btn == "MSI_QS") // Guide button combos
                {
                    Logger.Instance.Log("[InputManager] - DeviceManager_ButtonPressed VirtualController Guide button pressed!");
                    OnButtonPressed(btn);
                }
                else if (btn == "RA_AC") // GameBar shortcut
                {
                    AbrirGameBar();
                }
                else if (btn == "RA_CC") // Task Switcher shortcut
                {
                    OpenTaskSwitcher();
                }
            }             
        }

        /// <summary>
        /// Pressing the same label again before release restarts its timer, so the hold is measured
        /// from the latest press.
        /// </summary>
        public void OnButtonPressed(string button)
        {
            if (!_buttonTimers.ContainsKey(button))
                _buttonTimers[button] = new Stopwatch();

            _buttonTimers[button].Restart();
        }

        /// <summary>
        /// A release with no earlier press for that label does nothing. Otherwise the stopwatch
        /// stops and its elapsed time picks the shortcut.
        /// </summary>
        public void OnButtonReleased(string button)
        {
            if (_buttonTimers.TryGetValue(button, out var stopwatch))
            {
                stopwatch.Stop();

                if (stopwatch.ElapsedMilliseconds >= HoldThresholdMs)
                {
                    OpenTaskSwitcher();
                }
                else
                {
                    AbrirGameBar();
                }
            }
        }

        /// <summary>
        /// For SDL device-added events, "which" is a device index. Names containing "XBOX 360" are
        /// closed, names starting with "XInput" are kept and their GUID becomes the selected one,
        /// and every other device is closed.
        /// </summary>
        private async Task HandleControllerAdded(SDL.SDL_ControllerDeviceEvent deviceEvent)
        {
            int index = deviceEvent.which;
            nint controller = SDL.SDL_GameControllerOpen(index);
            if (controller != IntPtr.Zero)
            {
                string controllerName = SDL.SDL_GameControllerName(controller);

                Guid guid = SDL.SDL_JoystickGetDeviceGUID(index);
                string guidStr = guid.ToString();

                Logger.Instance.Log($"HandleControllerAdded - Control Name: {controllerName} - DevGUID:{guidStr} connectedControllers:{connectedControllers.Count}");

                // A handle already in the list means this device was opened earlier, so it is not
                // added twice.
                if (connectedControllers.Contains(controller))
                    return;
                var name = SDL.SDL_GameControllerName(controller);

                if (controllerName.Contains("XBOX 360"))
                {
                    Logger.Instance.Log($"HandleControllerAdded - Control Name: {controllerName} (XBOX 360) ignored");
                    SDL.SDL_GameControllerClose(controller);
                }
                else if (controllerName.StartsWith("XInput"))
                {
                    // HID reports are read only when the app is resuming and guide remapping is
                    // on.
                    if (controllerName.StartsWith("XInput") && App.AppStatus == "resume" && ProfileRuntime.Global.RemapGuideButton)
                    {
                        DeviceManager.Instance.ReadHidReports();
                    }

                    controllerSelectedGUID = guidStr;
                    Logger.Instance.Log($"HandleControllerAdded - Control Name: {controllerName} has GUID as selected controller {controllerSelectedGUID}");

                    // The first XInput controller added after resume clears the "resume" status,
                    // so later additions skip the HID read.
                    if (App.AppStatus == "resume")
                        App.AppStatus = "";

                    connectedControllers.Add(controller);
                }
                else
                {
                    Logger.Instance.Log($"HandleControllerAdded - Closing controller Control Name: {controllerName} as it is not the selected controller {controllerSelectedGUID}");
                    SDL.SDL_GameControllerClose(controller);
                }
            }
            else
            {
                Logger.Instance.Log($"Failed to open controller at index {index}");
            }
        }

        /// <summary>
        /// For SDL device-removed events, "which" is a joystick instance ID, so each handle is
        /// matched through its joystick. An unknown ID yields a zero handle, and nothing is closed.
        /// </summary>
        private void HandleControllerRemoved(SDL.SDL_ControllerDeviceEvent deviceEvent)
        {
            int instanceId = deviceEvent.which;

            nint controller = connectedControllers.FirstOrDefault(c =>
                SDL.SDL_JoystickInstanceID(SDL.SDL_GameControllerGetJoystick(c)) == instanceId);

            if (controller != IntPtr.Zero)
            {
                SDL.SDL_GameControllerClose(controller);
                connectedControllers.Remove(controller);
            }
        }

        /// <summary>
        /// Only clears the flag, so the loop exits after its current pass. Subscriptions, SDL and
        /// opened controllers are left as they are.
        /// </summary>
        public void StopListening()
        {
            _isListening = false;
        }

        /// <summary>
        /// Steps run in this order: stop the loop, wait up to one second for the thread,
        /// unsubscribe from device-manager buttons, then shut down SDL.
        /// </summary>
        public void Close()
        {
            stickNav = null;

            _isListening = false;
            if (backgroundThread != null && backgroundThread.IsAlive)
            {
                if (!backgroundThread.Join(1000)) // wait up to 1 sec
                {
                    // Interrupt raises ThreadInterruptedException in the thread when it blocks,
                    // for example in its 16 ms sleep.
                    backgroundThread.Interrupt(); // or handle safely
                }
            }
            backgroundThread = null;

            DeviceManager.Instance.ButtonPressed -= DeviceManager_ButtonPressed;
            DeviceManager.Instance.ButtonReleased -= DeviceManager_ButtonReleased;

            // The joystick and game controller subsystems are shut down before SDL_Quit releases
            // the rest of SDL.
            SDL.SDL_QuitSubSystem(SDL.SDL_INIT_JOYSTICK | SDL.SDL_INIT_GAMECONTROLLER);
            SDL.SDL_Quit();
        }

        /// <summary>
        /// While the web-app host is open, this raises WebHostEscapeRequested and sends no
        /// keystroke.
        /// </summary>
        public void AbrirGameBar()
        {
            if (WebAppHostActive)
            {
                WebHostEscapeRequested?.Invoke();
                return;
            }
            var simulator = new InputSimulator();
            // Abrir la Xbox Game Bar (Win + G)
            simulator.Keyboard.ModifiedKeyStroke(WindowsInput.Native.VirtualKeyCode.LWIN, WindowsInput.Native.VirtualKeyCode.VK_G);
        }

        /// <summary>
        /// Unlike AbrirGameBar, this sends the keystroke even while the web-app host is active.
        /// </summary>
        public void OpenTaskSwitcher()
        {
            var simulator = new InputSimulator();
            // Abrir la vista de tareas (Win + Tab)
            simulator.Keyboard.ModifiedKeyStroke(WindowsInput.Native.VirtualKeyCode.LWIN, WindowsInput.Native.VirtualKeyCode.TAB);
        }

        /// <summary>
        /// Only the D-pad, the face buttons and the shoulders have a mapping; every other button,
        /// Start and Back included, gives None.
        /// </summary>
        UIAction MapGamepadToUIAction(SDL.SDL_GameControllerButton button)
        {
            return button switch
            {
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_UP => UIAction.NavigateUp,
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_DOWN => UIAction.NavigateDown,
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT => UIAction.NavigateLeft,
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_RIGHT => UIAction.NavigateRight,
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A => UIAction.A,
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_B => UIAction.B,
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_X => UIAction.X,
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_Y => UIAction.Y,
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSHOULDER => UIAction.LeftBumper,
                SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_RIGHTSHOULDER => UIAction.RightBumper,
                _ => UIAction.None
            };
        }

        /// <summary>
        /// Pumping first moves pending device input into the queue, so the flush also drops it.
        /// Device added and removed events stay queued.
        /// </summary>
        public void FlushEvents()
        {
            Logger.Instance.Log($"[InputManager] Flushing Events");

            SDL.SDL_PumpEvents();
            SDL.SDL_FlushEvent(SDL.SDL_EventType.SDL_CONTROLLERAXISMOTION);
            SDL.SDL_FlushEvent(SDL.SDL_EventType.SDL_CONTROLLERBUTTONDOWN);
            SDL.SDL_FlushEvent(SDL.SDL_EventType.SDL_CONTROLLERBUTTONUP);

            Logger.Instance.Log($"[InputManager] Done flushing events AppStatus:{AppStatusManager.AppStatus}");
        }

        /*
         *  FALLBACK Game Controller Input Battery Native - Create variables for previous button states
         */
        private byte prevA, prevB, prevX, prevY, prevStart, prevBack, prevGuide,
             prevLB, prevRB, prevLS, prevRS,
             prevDpadUp, prevDpadDown, prevDpadLeft, prevDpadRight;

    }

    /// <summary>
    /// Turns left-stick position into a direction and repeats the matching navigation action while
    /// the stick is held past the deadzone.
    /// </summary>
    internal class StickNavigator
    {
        public bool IsOverlayActive { get; set; } = true; // o false cuando cierres overlay

        /// <summary>
        /// SDL axis values range from -32768 to 32767, and any reading with a magnitude under 8000
        /// counts as centred.
        /// </summary>
        private const float DEADZONE = 8000f;
        /// <summary>
        /// Example: a direction held for 500 ms fires at 0, 150, 250, 350 and 450 ms, five actions
        /// in all.
        /// </summary>
        private const int INITIAL_DELAY_MS = 150;
        private const int REPEAT_DELAY_MS = 100;

        /// <summary>
        /// Last value seen per axis. Each axis event updates only one of them, so the direction is
        /// judged from both latest readings together.
        /// </summary>
        private float currentX;
        private float currentY;

        private float prevX;
        private float prevY;

        /// <summary>
        /// True while a repeat task exists. It is set on the input thread and cleared either on
        /// release or by the task's finally block.
        /// </summary>
        private bool isLoopRunning = false;
        private CancellationTokenSource? navRepeatCts;
        private Direction currentDirection = Direction.None;
        /// <summary>
        /// Keeps the immediate fire from repeating the same direction; it is reset to None on
        /// release.
        /// </summary>
        private Direction lastFiredDirection = Direction.None;
        public enum Direction { None, Left, Right, Up, Down }

        public void OnAxisMotion(SDL.SDL_ControllerAxisEvent e)
        {
            // Example: a reading of 5000 becomes 0, while -20000 is kept as it is.
            int value = e.axisValue;

            // YOUR DEADZONE
            if (Math.Abs(value) < DEADZONE)
                value = 0;

            // update axis state
            if (e.axis == (byte)SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTX)
                currentX = value;
            else if (e.axis == (byte)SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTY)
                currentY = value;

            // determine direction
            var dir = GetCurrentStickDirection();

            // RELEASED
            if (dir == Direction.None)
            {
                // Release cancels the repeat task's delay and clears the running flag, so the next
                // push starts a fresh task that fires at once.
                currentDirection = Direction.None;
                lastFiredDirection = Direction.None;
                navRepeatCts?.Cancel();
                isLoopRunning = false;
                return;
            }

            // PRESSED
            currentDirection = dir;
            StartOrUpdateRepeatLoop();
        }

        /// <summary>
        /// While a task runs, it reads currentDirection before each repeat. Turning the stick
        /// during a hold therefore changes the next repeated action without a new immediate fire.
        /// </summary>
        private void StartOrUpdateRepeatLoop()
        {
            // if the loop is already running, we just update currentDirection
            if (isLoopRunning)
                return;

            // if it does not exist or is cancelled → we create a new one
            navRepeatCts?.Cancel();
            // Each repeat task gets its own token source, so cancelling on release affects only
            // the current task.
            navRepeatCts = new CancellationTokenSource();
            var token = navRepeatCts.Token;
            isLoopRunning = true;

            // Runs on the thread pool, so the actions reach HandleAxisAction, and OnGamepadAction,
            // off the input thread.
            Task.Run(async () =>
            {
                try
                {                    
                    // IMPORTANT: fire ONCE immediately when the stick first moves
                    if (currentDirection != lastFiredDirection && currentDirection != Direction.None)
                    {
                        SimulateDPad(currentDirection);
                        lastFiredDirection = currentDirection;
                    }

                    // Sleep initial delay
                    await Task.Delay(INITIAL_DELAY_MS, token);

                    // Loop while the stick is held
                    while (!token.IsCancellationRequested)
                    {
                        // A) EXIT: released → finish the loop
                        if (currentDirection == Direction.None)
                            break;

                        // C) NORMAL: hold direction and it's time to repeat
                        SimulateDPad(currentDirection);

                        // Sleep again
                        await Task.Delay(REPEAT_DELAY_MS, token);
                    }
                }
                catch (TaskCanceledException)
                {
                    // normal cancel, do nothing
                }
                finally
                {
                    // Runs on cancellation and on a normal exit alike, so a later push can start a
                    // new task.
                    isLoopRunning = false;
                }
            });
        }


        /// <summary>
        /// The axis with the larger magnitude decides the direction, and a tie goes to Y. Positive
        /// Y means down. Example: X=20000, Y=-9000 gives Right, and X=Y=10000 gives Down.
        /// </summary>
        private Direction GetCurrentStickDirection()
        {
            if (Math.Abs(currentX) > Math.Abs(currentY))
            {
                if (currentX > DEADZONE) return Direction.Right;
                if (currentX < -8000) return Direction.Left;
            }
            else
            {
                if (currentY > DEADZONE) return Direction.Down;
                if (currentY < -8000) return Direction.Up;
            }
            return Direction.None;
        }

        /// <summary>
        /// Any direction outside the four cases stays UIAction.None, which HandleAxisAction
        /// ignores.
        /// </summary>
        private void SimulateDPad(Direction direction)
        {
            UIAction action = UIAction.None;

            // Convert to your action
            switch (direction)
            {
                case Direction.Up:
                    action = UIAction.NavigateUp;
                    break;
                case Direction.Down:
                    action = UIAction.NavigateDown;
                    break;
                case Direction.Left:
                    action = UIAction.NavigateLeft;
                    break;
                case Direction.Right:
                    action = UIAction.NavigateRight;
                    break;
            }

            // === IMPORTANT ===
            // Same flow as dpad, but from stick:
            // HandleAxisAction bypasses axis filters.            
            InputManager.Instance.HandleAxisAction(action);
        }

    }
}
