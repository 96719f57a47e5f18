using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Navigation;
using SybeTix.Util;
using SybeTix.Util.Power;
using static SybeTix.Localization.LocalizationManager;
using DrawingColor = System.Drawing.Color;

namespace SybeTix.Controls
{
    /// <summary>
    /// Kiosk host for a configured web app: a fullscreen WebView2 pointed at
    /// the app's start URL, shown through MainWindow's overlay mechanism.
    ///
    /// While the stream is shown, controller input is suppressed in
    /// InputManager (WebAppHostSuppressInput) and the only contextual entry
    /// is the OEM Game Bar hint. The escape request (or the grabber) opens an
    /// exit card with Resume and Close; Resume re-engages the suppression.
    ///
    /// On gamepad-capable pages the keyboard focus is handed to the page
    /// after the first navigation, with a click on a non-interactive point,
    /// and the page's Gamepad API state is logged.
    /// </summary>
    public partial class WebAppHostOverlay : System.Windows.Controls.UserControl, INavigationZone, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>INavigationZone navigator.</summary>
        public IVistaNavegable? Navegador { get; set; }
        /// <summary>Host's nav layer (INavigationZone).</summary>
        public ObdaVel.Navigation.NavigationLayer? OverlayNavLayer { get; set; }

        /// <summary>The configured web-app launchable.</summary>
        private readonly SybeTix.Models.App _app;
        /// <summary>The launch URL.</summary>
        private readonly string _url;
        /// <summary>Host of the launch URL, for logging (query tokens stay out of logs).</summary>
        private readonly string _urlHost;

        private bool _initialized;
        private bool _firstNavDone;
        /// <summary>Set once the overlay starts closing — navigation events racing the teardown must no-op.</summary>
        private volatile bool _closing;
        /// <summary>Guard against a second teardown (Unloaded also runs it).</summary>
        private volatile bool _tornDown;
        /// <summary>Guard against overlapping host rebuilds.</summary>
        private bool _recreating;
        /// <summary>Open tick — first-nav timing for the log.</summary>
        private long _openTicks;

        /// <summary>true = the exit card is on screen instead of the stream.</summary>
        private bool _barOpen;
        /// <summary>Card selection: 0 = Resume, 1 = Close.</summary>
        private int _barIndex;

        /// <summary>Exit-card selection bindings.</summary>
        private bool _resumeSelected;
        public bool ResumeSelected { get => _resumeSelected; set { _resumeSelected = value; Notify(); } }
        private bool _closeSelected;
        public bool CloseSelected { get => _closeSelected; set { _closeSelected = value; Notify(); } }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string p = "") => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));

        /// <inheritdoc />
        public Dictionary<SybeTix.Interface.Direction, INavigationZone> LinkedZones { get; } = new();

        // Settle delays of the gamepad handoff.
        private const int SettleBeforeClickMs = 400;
        private const int SettleBeforeProbeMs = 300;

        private const int NetworkWaitTimeoutSeconds = 30;
        private const int NetworkPollIntervalMs = 500;

        // ------------------------------------------------------------------
        // Construction
        // ------------------------------------------------------------------
        public WebAppHostOverlay(SybeTix.Models.App app, string url)
        {
            InitializeComponent();
            DataContext = this;
            _app = app;
            _url = url ?? string.Empty;
            _urlHost = SafeHost(_url);
            // A null app falls back to the URL host for the loading text. SafeHost returns "?" for
            // a URL that cannot be parsed, including the empty string that replaces a null URL.
            loadingText.Text = app?.DisplayTitle ?? _urlHost;
            resumeLabel.Text = GetString("webhost_resume") ?? "Resume";
            closeLabel.Text = GetString("webhost_close") ?? "Close app";
            exitHintLabel.Text = GetString("webhost_exit_hint") ?? "Game Bar to exit";
            var glyph = LoadOemGlyph(ResolveOemGlyphFileName());
            exitHintGlyph.Source = glyph;
            // When the glyph is missing, only the label is shown, so no empty 24px space is left
            // in the hint.
            if (glyph == null)
                exitHintGlyph.Visibility = System.Windows.Visibility.Collapsed;
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, for example when the control is re-parented.
            // Initialization and the event subscriptions must happen only once.
            if (_initialized) return;
            _initialized = true;

            // Suppression is engaged before the browser is created, so controller input does not
            // reach the launcher while the page loads.
            EngageSuppression();
            InputManager.Instance.WebHostEscapeRequested += OnEscapeRequested;
            SystemPowerNotifications.ResumeConfirmed += OnResumeConfirmed;

            _openTicks = Environment.TickCount64;
            Logger.Instance.Log($"[WebAppHost] Open '{_app?.DisplayTitle}' → host:{_urlHost}");

            try
            {
                // Shared pool environment.
                var env = await WebView2Shared.CreateEnvironmentAsync();
                await HostWebView.EnsureCoreWebView2Async(env);
                ApplyCoreSettingsAndHandlers(HostWebView);
                HostWebView.CoreWebView2.Navigate(_url);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError(ex is WebView2RuntimeNotFoundException
                    ? $"[WebAppHost] WebView2 Runtime not found; cannot open '{_app?.DisplayTitle}': {ex.Message}"
                    : $"[WebAppHost] Init failed for '{_app?.DisplayTitle}': {ex.Message} Stack:{ex.StackTrace}");
                // The host is closed on any init failure, including a missing WebView2 Runtime.
                // Without this, only the black loading overlay would stay on screen.
                CloseHost("init failure");
            }
        }

        /// <summary>
        /// Locks down the browser UI (context menus, accelerator keys, dev
        /// tools) and attaches the new-window, navigation and process-failure
        /// handlers.
        /// </summary>
        private void ApplyCoreSettingsAndHandlers(Microsoft.Web.WebView2.Wpf.WebView2 view)
        {
            var s = view.CoreWebView2.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.AreDevToolsEnabled = false;

            // The app is single-surface: links that open new windows
            // (target=_blank, window.open) are cancelled and navigated in
            // place.
            view.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            view.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            view.CoreWebView2.ProcessFailed += OnProcessFailed;
        }

        private void DetachCoreHandlers(Microsoft.Web.WebView2.Wpf.WebView2 view)
        {
            try
            {
                var core = view?.CoreWebView2;
                if (core == null) return;
                core.NewWindowRequested -= OnNewWindowRequested;
                core.NavigationCompleted -= OnNavigationCompleted;
                core.ProcessFailed -= OnProcessFailed;
            }
            catch { }
        }

        private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // The request is marked handled so WebView2 opens no popup window. The target URI is
            // loaded in the current view instead.
            args.Handled = true;
            try { HostWebView.CoreWebView2?.Navigate(args.Uri); } catch { }
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Only the first completed navigation is handled. Later page navigations neither close
            // the host on failure nor hand the gamepad over again.
            if (_firstNavDone) return;
            _firstNavDone = true;

            var ms = Environment.TickCount64 - _openTicks;
            if (e.IsSuccess)
            {
                loadingOverlay.Visibility = Visibility.Collapsed;
                Logger.Instance.Log($"[WebAppHost] First navigation completed in {ms}ms (host:{_urlHost})");

                // Gamepad-capable pages get the keyboard focus handed over.
                if (WebAppGamepadFocus.AppliesTo(_app?.AppType, _app?.IsBuiltIn ?? false))
                    _ = HandTheGamepadToThePageAsync();
            }
            else
            {
                Logger.Instance.LogError($"[WebAppHost] First navigation FAILED ({e.WebErrorStatus}) after {ms}ms (host:{_urlHost})");
                // A failed first navigation closes the whole overlay, because there is no page to
                // show behind the loading screen.
                CloseHost("navigation failure");
            }
        }

        /// <summary>
        /// Give the page the keyboard, and with it the Gamepad API.
        ///
        /// The WebView control takes keyboard focus and the page is asked to
        /// focus its body. After a settle delay the page reports the first of
        /// seven sample points that holds no interactive element (or the
        /// centre as a fallback), and a click is posted there to the render
        /// surface. After a second delay the page's Gamepad API state is
        /// probed and logged.
        /// </summary>
        private async System.Threading.Tasks.Task HandTheGamepadToThePageAsync()
        {
            try
            {
                // Give the WPF control keyboard focus.
                HostWebView.Focus();
                System.Windows.Input.Keyboard.Focus(HostWebView);

                var core = HostWebView.CoreWebView2;
                if (core == null)
                {
                    Logger.Instance.Log("[WebAppHost] gamepad handoff skipped: the WebView is already gone");
                    return;
                }

                // Ask the page to focus its body.
                var hasFocusJson = await core.ExecuteScriptAsync(
                    "(() => { try { window.focus(); if (document.body && document.body.focus) document.body.focus(); return document.hasFocus(); } catch (e) { return false; } })()");

                // Let the renderer settle before inspecting the surface.
                await System.Threading.Tasks.Task.Delay(SettleBeforeClickMs);

                // The handoff spans two awaited delays, so the overlay may have closed or the view
                // may have been rebuilt meanwhile. The flags are rechecked and CoreWebView2 is
                // reread instead of reusing the captured core.
                if (_closing || _tornDown) return;
                // RecreateHostAsync replaces HostWebView with a new control, so the core captured
                // before the delay can belong to a disposed instance.
                core = HostWebView.CoreWebView2;
                if (core == null) return;

                // The seven sample points are fractions of the viewport. For example, at 1280x800
                // the first point is (640,400) and the second is (640,280). A point over an
                // actionable element is skipped so that the focusing click never activates a link
                // or button.
                var pointJson = await core.ExecuteScriptAsync(@"(() => {
  const w = window.innerWidth, h = window.innerHeight;
  const actionable = 'a,button,input,select,textarea,[role=""button""],[role=""link""],[onclick],[tabindex]:not([tabindex=""-1""])';
  const points = [[0.5,0.5],[0.5,0.35],[0.5,0.65],[0.3,0.5],[0.7,0.5],[0.5,0.22],[0.5,0.78]];
  for (const [fx, fy] of points) {
    const x = Math.round(w * fx), y = Math.round(h * fy);
    const el = document.elementFromPoint(x, y);
    if (!el) continue;
    if (el.closest && el.closest(actionable)) continue;
    return JSON.stringify({ x, y, dpr: window.devicePixelRatio || 1, tag: el.tagName });
  }
  return JSON.stringify({ x: Math.round(w / 2), y: Math.round(h / 2),
                          dpr: window.devicePixelRatio || 1, tag: 'centre-fallback' });
})()");
                var point = WebAppGamepadFocus.ParsePoint(pointJson);
                var surface = WebViewClick.FindRenderSurface(
                    new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle);

                // A click goes out only when the page returned a parsable point. The surface
                // lookup still runs first, and its result may be unusable if the window has no
                // render child yet.
                var clicked = point.HasValue
                    && WebViewClick.Click(surface, point.Value.DeviceX, point.Value.DeviceY);

                Logger.Instance.Log(
                    $"[WebAppHost] gamepad handoff: focus given (page focused={hasFocusJson}), " +
                    (point.HasValue
                        ? $"click {(clicked ? "posted" : "NOT posted")} at {point.Value.DeviceX},{point.Value.DeviceY} over <{point.Value.Tag}> " +
                          $"to {WebViewClick.ClassOf(surface)}"
                        : "no safe point offered by the page, so no click was sent"));

                await System.Threading.Tasks.Task.Delay(SettleBeforeProbeMs);

                if (_closing || _tornDown) return;
                core = HostWebView.CoreWebView2;
                if (core == null) return;

                var probe = await core.ExecuteScriptAsync(@"(() => {
  try {
    const pads = navigator.getGamepads ? [...navigator.getGamepads()].filter(Boolean) : [];
    return JSON.stringify({
      api: typeof navigator.getGamepads === 'function',
      pads: pads.length,
      ids: pads.map(p => p.id).slice(0, 2),
      focused: document.hasFocus(),
      active: document.activeElement ? document.activeElement.tagName : null
    });
  } catch (e) { return JSON.stringify({ error: String(e) }); }
})()");
                Logger.Instance.Log($"[WebAppHost] gamepad handoff result: {WebAppGamepadFocus.DescribeProbe(probe)}");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[WebAppHost] gamepad handoff failed: {ex.GetType().Name} {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Recovery: a confirmed system resume waits for the network (up to
        // 30 s) and reloads the page; browser process failures reload or
        // rebuild the host.
        // ------------------------------------------------------------------
        /// <summary>ResumeConfirmed handler: wait for the network, then reload.</summary>
        private void OnResumeConfirmed()
        {
            if (_closing || _tornDown) return;
            _ = WaitForNetworkThenReloadAsync();
        }

        /// <summary>
        /// Poll network availability until it is up, at most
        /// NetworkWaitTimeoutSeconds, then reload on the UI thread. A timeout
        /// reloads anyway.
        /// </summary>
        private async System.Threading.Tasks.Task WaitForNetworkThenReloadAsync()
        {
            Logger.Instance.Log("[WebAppHost] Confirmed resume — waiting for network");
            var start = Environment.TickCount64;
            // 30 s * 1000 = 30000 ms. The loop polls every 500 ms, which is about 60 checks before
            // it reloads anyway.
            var timeoutMs = NetworkWaitTimeoutSeconds * 1000L;
            var networkUp = false;
            while (Environment.TickCount64 - start < timeoutMs)
            {
                if (_closing || _tornDown) return;
                try { networkUp = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); }
                catch { networkUp = false; }
                if (networkUp) break;
                // ConfigureAwait(false) lets the loop continue off the UI thread. That is why the
                // reload is marshalled back through Dispatcher.InvokeAsync below, and why _closing
                // and _tornDown are volatile.
                await System.Threading.Tasks.Task.Delay(NetworkPollIntervalMs).ConfigureAwait(false);
            }
            if (_closing || _tornDown) return;

            var waitedMs = Environment.TickCount64 - start;
            if (networkUp)
                Logger.Instance.Log($"[WebAppHost] Network up after {waitedMs}ms — reloading host:{_urlHost}");
            else
                Logger.Instance.Log($"[WebAppHost] Network wait timed out after {NetworkWaitTimeoutSeconds}s — reloading anyway");

            // The flags and IsLoaded are checked again on the UI thread, because teardown may have
            // run while the network wait was in progress.
            await Dispatcher.InvokeAsync(() =>
            {
                if (_closing || _tornDown || !IsLoaded) return;
                ReloadOrRecover("confirmed resume");
            });
        }

        /// <summary>Reload the page; if the view is gone, rebuild the host instead.</summary>
        private void ReloadOrRecover(string reason)
        {
            try
            {
                if (HostWebView?.CoreWebView2 != null)
                {
                    HostWebView.CoreWebView2.Reload();
                    return;
                }
                Logger.Instance.Log($"[WebAppHost] No CoreWebView2 on {reason} — rebuilding host");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[WebAppHost] Reload on {reason} failed: {ex.Message} — rebuilding host");
            }
            _ = RecreateHostAsync(reason);
        }

        private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // WebView2 can raise ProcessFailed off the UI thread. The handler re-enters itself on
            // the dispatcher, so every control access below happens on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnProcessFailed(sender, e)));
                return;
            }
            if (_closing || _tornDown || !IsLoaded) return;

            Logger.Instance.LogError($"[WebAppHost] WebView2 process failed ({e.ProcessFailedKind}) host:{_urlHost}");

            // Only three failure kinds are acted on here; any other kind is logged and left as it
            // is.
            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    // Browser gone — the instance is dead, rebuild it.
                    _ = RecreateHostAsync(e.ProcessFailedKind.ToString());
                    break;

                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    // A lost render process is recovered in place by reloading.
                    ReloadOrRecover(e.ProcessFailedKind.ToString());
                    break;
            }
        }

        /// <summary>
        /// Rebuild the host's WebView: old handlers detach, the instance
        /// disposes, a fresh one initializes in the shared pool environment,
        /// settings/handlers reapply, and the launch URL navigates again.
        /// First-navigation timing is reset so the log keeps per-attempt
        /// evidence.
        /// </summary>
        private async System.Threading.Tasks.Task RecreateHostAsync(string reason)
        {
            // A rebuild can be triggered both by ProcessFailed and by ReloadOrRecover at nearly
            // the same moment. _recreating drops the second request instead of stacking two
            // rebuilds. The flag is reset in finally, even when the rebuild fails.
            if (_recreating) return;
            _recreating = true;
            try
            {
                Logger.Instance.Log($"[WebAppHost] Rebuilding host ({reason}) → host:{_urlHost}");

                var old = HostWebView;
                // Handlers are detached before disposal, so events from the dying instance cannot
                // reach this overlay or trigger another rebuild.
                DetachCoreHandlers(old);

                // The new view goes into the same Grid child index. This keeps it beneath
                // loadingOverlay, exitHint, grabber and exitBar in z-order. If the old view is not
                // found, index 0 still puts it at the bottom.
                var slot = rootGrid.Children.IndexOf(old);
                if (slot >= 0) rootGrid.Children.RemoveAt(slot);
                try { ((IDisposable?)old)?.Dispose(); } catch { }

                var fresh = new Microsoft.Web.WebView2.Wpf.WebView2
                {
                    DefaultBackgroundColor = DrawingColor.Black
                };
                // The visibility of the old view is carried over, so a rebuild while the exit card
                // is open keeps the stream hidden.
                fresh.Visibility = old?.Visibility ?? Visibility.Visible;
                HostWebView = fresh;
                rootGrid.Children.Insert(slot < 0 ? 0 : slot, fresh);

                // The reset lets OnNavigationCompleted handle the next navigation as a first one
                // again. That hides the loading overlay, logs the timing and repeats the gamepad
                // handoff.
                _firstNavDone = false;
                _openTicks = Environment.TickCount64;
                loadingOverlay.Visibility = Visibility.Visible;

                var env = await WebView2Shared.CreateEnvironmentAsync();
                await fresh.EnsureCoreWebView2Async(env);
                // The overlay may have closed during the environment or core await. In that case
                // the fresh view is left without handlers and no navigation is started.
                if (_closing || _tornDown) return;
                ApplyCoreSettingsAndHandlers(fresh);
                fresh.CoreWebView2.Navigate(_url);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[WebAppHost] Host rebuild failed: {ex.Message}");
                CloseHost("rebuild failure");
            }
            finally
            {
                _recreating = false;
            }
        }

        // ------------------------------------------------------------------
        // Escape — OEM Game Bar / Escape toggles the exit card
        // ------------------------------------------------------------------
        private void OnEscapeRequested()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnEscapeRequested));
                return;
            }
            if (_closing) return;

            if (_barOpen)
                ResumeStream();   // toggle: Game Bar / Esc resumes
            else
                ShowExitBar();
        }

        /// <summary>Shows the exit card in place of the stream, restores the context bar row and lifts input suppression.</summary>
        private void ShowExitBar()
        {
            _barOpen = true;
            _barIndex = 0;
            HostWebView.Visibility = Visibility.Collapsed;
            exitBar.Visibility = Visibility.Visible;
            grabber.Visibility = Visibility.Collapsed;
            try { MainWindow.Instance.SetContextBarRowCollapsed(false); } catch { }
            UpdateBarSelection();
            // Suppression is lifted while the card is open, so launcher navigation and the A
            // action reach this zone. ResumeStream sets it back.
            InputManager.Instance.WebAppHostSuppressInput = false;
            Logger.Instance.Log("[WebAppHost] Suppression lifted (exit bar shown)");
            NavigationManager.Instance.RefreshActions();
        }

        private void ResumeStream()
        {
            _barOpen = false;
            exitBar.Visibility = Visibility.Collapsed;
            HostWebView.Visibility = Visibility.Visible;
            grabber.Visibility = Visibility.Visible;
            // Collapse the context bar row again under the resumed stream.
            try { MainWindow.Instance.SetContextBarRowCollapsed(true); } catch { }
            InputManager.Instance.WebAppHostSuppressInput = true;
            Logger.Instance.Log("[WebAppHost] Suppression re-engaged (resumed)");
            NavigationManager.Instance.RefreshActions();
        }

        private void UpdateBarSelection()
        {
            ResumeSelected = _barIndex == 0;
            CloseSelected = _barIndex == 1;
        }

        /// <summary>INavigationZone — selects the first card.</summary>
        public void FocusFirst()
        {
            _barIndex = 0;
            UpdateBarSelection();
        }

        /// <summary>INavigationZone — edge moves between the two cards.</summary>
        public bool MoveFocus(Direction direction)
        {
            // Edge moves between the two cards only while the card is open. _barIndex stays within
            // 0..1, and a move past either end returns false so navigation can leave the zone.
            if (!_barOpen) return false;
            if (direction == Direction.Left && _barIndex > 0)
            {
                _barIndex--;
                UpdateBarSelection();
                return true;
            }
            if (direction == Direction.Right && _barIndex < 1)
            {
                _barIndex++;
                UpdateBarSelection();
                return true;
            }
            return false;
        }

        /// <summary>INavigationZone — clears the card selection.</summary>
        public void ClearSelection()
        {
            ResumeSelected = false;
            CloseSelected = false;
        }

        public List<ContextualAction> GetAvailableActions()
        {
            // While the stream shows, the only entry is a hint with UIAction.None and no callback.
            // As a result, HandleAction never triggers anything from it.
            if (!_barOpen) return new List<ContextualAction> { BuildGamebarHint() };
            // While the exit card is open, A activates the selected card.
            return new List<ContextualAction>
            {
                new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = GetString("select") ?? "Select",
                    Callback = ActivateBar
                }
            };
        }

        /// <summary>
        /// Hint-only entry showing the OEM glyph: no button and no callback.
        /// </summary>
        private ContextualAction BuildGamebarHint()
            => new ContextualAction
            {
                InputButton = UIAction.None,
                Label = GetString("webapp_gamebar_exit") ?? "Game Bar / Salir",
                CustomGlyph = LoadOemGlyph(ResolveOemGlyphFileName()),
                Callback = null
            };

        /// <summary>Resolve the OEM glyph file for the detected device.</summary>
        private static string ResolveOemGlyphFileName()
        {
            // Uses the detected device name, not a preferred variant.
            var detectedDevice = SybeTix.Devices.DeviceManager.Instance.GetDetectedDevice() ?? string.Empty;
            // The order matters. "ROGXboxAlly" must be tested before "ROGAlly". "Claw" is matched
            // anywhere in the name, while the other names are matched only as prefixes.
            if (detectedDevice.StartsWith("ROGXboxAlly", StringComparison.OrdinalIgnoreCase))
                return "rog-xbox-ally-oem-0.png";
            if (detectedDevice.StartsWith("ROGAlly", StringComparison.OrdinalIgnoreCase))
                return "rog-ally-oem-0.png";
            if (detectedDevice.StartsWith("LegionGo", StringComparison.OrdinalIgnoreCase))
                return "legion-go-oem-0.png";
            if (detectedDevice.IndexOf("Claw", StringComparison.OrdinalIgnoreCase) >= 0)
                return "msi-claw-oem-0.png";
            return "default-oem-0.png";
        }

        /// <summary>
        /// Load the OEM glyph from the current icon variant's image folder;
        /// null when it is missing.
        /// </summary>
        private static ImageSource? LoadOemGlyph(string fileName)
        {
            var uri = "pack://application:,,,/Images/" + SybeTix.Theming.ThemeManager.CurrentIconVariant + "/" + fileName;
            try
            {
                // Decode at a fixed 96px.
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(uri);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                // Setting DecodePixelWidth alone keeps the aspect ratio. Freeze lets the same
                // bitmap be used from other threads, for example by the context bar.
                bmp.DecodePixelWidth = 96;
                bmp.EndInit();
                bmp.Freeze();
                Util.DecodeAudit.Log("OemGlyph", uri, 96, bmp);
                return bmp;
            }
            catch
            {
                Logger.Instance.LogError("[WebAppHost] OEM glyph missing: " + uri);
                return null;
            }
        }

        /// <summary>INavigationZone dispatch.</summary>
        public void HandleAction(UIAction inputButton)
        {
            var action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
            action?.Callback?.Invoke();
        }

        private void ActivateBar()
        {
            if (_barIndex == 0) ResumeStream();
            else CloseHost("user close");
        }

        // ------------------------------------------------------------------
        // Close
        // ------------------------------------------------------------------
        private void CloseHost(string reason)
        {
            // CloseHost can be called from init failure, navigation failure, rebuild failure and
            // the user, possibly several of them in turn. Only the first call proceeds.
            if (_closing) return;
            _closing = true;
            Logger.Instance.Log($"[WebAppHost] Closing '{_app?.DisplayTitle}' reason:{reason}");
            // Tear down first; the overlay is hidden on a later dispatcher pass.
            Teardown();
            // HideOverlay is deferred to a later dispatcher pass, after Teardown has disposed the
            // view within the current call.
            Dispatcher.BeginInvoke(new Action(() => MainWindow.Instance.HideOverlay()));
        }

        /// <summary>One teardown per host lifetime.</summary>
        private void Teardown()
        {
            if (_tornDown) return;
            _tornDown = true;

            ReleaseSuppression();
            try { InputManager.Instance.WebHostEscapeRequested -= OnEscapeRequested; } catch { }
            try { SystemPowerNotifications.ResumeConfirmed -= OnResumeConfirmed; } catch { }

            // Browser PID is logged as process cleanup evidence.
            long browserPid = -1;
            // The PID is read before disposal, because the core becomes unusable afterwards.
            try { browserPid = (long?)HostWebView.CoreWebView2?.BrowserProcessId ?? -1; } catch { }

            try { HostWebView.CoreWebView2?.Stop(); } catch { }
            DetachCoreHandlers(HostWebView);
            // Disposing the view releases the CoreWebView2 and its browser processes.
            try { ((IDisposable)HostWebView).Dispose(); } catch { }

            BRITEZA.PlatformControl.Managers.HapticsManager.Instance.StopAllForced("webhost-teardown");

            Logger.Instance.Log($"[WebAppHost] Teardown complete (browserPid:{browserPid} should be gone with disposal)");
        }

        private void EngageSuppression()
        {
            InputManager.Instance.WebAppHostActive = true;
            InputManager.Instance.WebAppHostSuppressInput = true;
            // Collapse the context bar row while streaming.
            try { MainWindow.Instance.SetContextBarRowCollapsed(true); } catch { }
            Logger.Instance.Log("[WebAppHost] Suppression set (context bar row collapsed)");

            // Streaming posture: AutoPilot treats the web app like a game
            // while it is open; ReleaseSuppression turns it off and reapplies
            // the TDP profile.
            try
            {
                BRITEZA.PlatformControl.AutoPilot.AutoPilotManager.SetStreaming(true);
                Logger.Instance.Log("[WebAppHost] AutoPilot streaming posture ON");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[WebAppHost] SetStreaming(true) failed: {ex.Message}");
            }
        }

        private void ReleaseSuppression()
        {
            // The order here is the reverse of EngageSuppression. Input is released before the
            // host is marked inactive. Each cleanup step is wrapped, so one failure does not leave
            // the launcher with input suppressed.
            InputManager.Instance.WebAppHostSuppressInput = false;
            InputManager.Instance.WebAppHostActive = false;
            try { MainWindow.Instance.SetContextBarRowCollapsed(false); } catch { }

            try
            {
                BRITEZA.PlatformControl.AutoPilot.AutoPilotManager.SetStreaming(false);
                // TDP is re-applied from the profile once streaming posture is off, so the
                // performance setting does not stay in its streaming state.
                BRITEZA.PlatformControl.Performance.PerformanceManager.SetTDPByProfile();
                Logger.Instance.Log("[WebAppHost] AutoPilot streaming posture OFF");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[WebAppHost] SetStreaming(false) failed: {ex.Message}");
            }
            Logger.Instance.Log("[WebAppHost] Suppression cleared");
        }

        private void Grabber_Click(object sender, RoutedEventArgs e) => ShowExitBar();
        private void Resume_Click(object sender, RoutedEventArgs e)
        {
            _barIndex = 0;
            UpdateBarSelection();
            ResumeStream();
        }
        private void CloseApp_Click(object sender, RoutedEventArgs e)
        {
            _barIndex = 1;
            UpdateBarSelection();
            CloseHost("user close");
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
            => Teardown();

        // ------------------------------------------------------------------
        private static string SafeHost(string url)
        {
            try { return new Uri(url).Host; } catch { return "?"; }
        }
    }
}
