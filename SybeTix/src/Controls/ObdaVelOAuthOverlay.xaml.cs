/*
 * Hosts a WebView2 browser in an overlay that takes the user through a sign-in page and reports
 * the outcome as a task. ShowAsync creates the completion source, shows the overlay and pushes it
 * onto navigation. Loading sets up the web view and opens the start URL. Navigation events then
 * watch for the redirect: in CancelOnMatch mode the matching navigation is cancelled and its URI
 * returned, and otherwise the callback page loads and its text is returned once that navigation
 * succeeds. The _completed flag makes sure the result is set once, whether the flow, the user's B
 * press or unloading ends it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using ObdaVel.Navigation;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Luces;
using SybeTix.Navigation;
using SybeTix.Localization;
using SybeTix.OneClickSetup;
using SybeTix.Util;

namespace SybeTix.Controls
{
    public partial class ObdaVelOAuthOverlay : UserControl, INavigationZone
    {
        private readonly OAuthOverlayOptions _options;
        /// <summary>
        /// Null until ShowAsync runs, which is why every completion goes through a null-conditional
        /// call.
        /// </summary>
        private TaskCompletionSource<OAuthOverlayResult> _tcs;
        /// <summary>
        /// Set once by Close or by Unloaded; after that, further closes are ignored and OnCancelled
        /// cannot fire a second time.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// Lets Unloaded tell a flow-driven close from a user dismissal, so only the latter reports
        /// a cancellation.
        /// </summary>
        private bool _closedByFlow;
        /// <summary>
        /// Id of the callback navigation being waited on in the non-cancelling mode; null when none
        /// is pending.
        /// </summary>
        private ulong? _callbackNavigationId;

        public IVistaNavegable Navegador { get; set; } = null;
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; } = null;
        public System.Collections.Generic.Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        public ObdaVelOAuthOverlay(OAuthOverlayOptions options)
        {
            InitializeComponent();
            _options = options ?? throw new ArgumentNullException(nameof(options));

            if (string.IsNullOrEmpty(_options.StatusLabelKey))
                StatusLabel.Visibility = Visibility.Collapsed;
            else
                StatusLabel.Text = LocalizationManager.GetString(_options.StatusLabelKey);
        }

        public Task<OAuthOverlayResult> ShowAsync()
        {
            _tcs = new TaskCompletionSource<OAuthOverlayResult>();
            MainWindow.Instance.ShowOverlay(this, false);
            NavigationManager.Instance.PushOverlay(this);
            return _tcs.Task;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var env = await WebView2Shared.CreateEnvironmentAsync();
                await AuthWebView.EnsureCoreWebView2Async(env);

                env.BrowserProcessExited += (s, args) =>
                    Logger.Instance.Log($"[ObdaVelOAuthOverlay] WebView2 browser process exited ({args.BrowserProcessExitKind})");

                AuthWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                AuthWebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                AuthWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;

                // Pop-up windows are suppressed and opened in this same view, so the whole sign-in
                // stays inside the overlay.
                AuthWebView.CoreWebView2.NewWindowRequested += (s, args) =>
                {
                    args.Handled = true;
                    AuthWebView.CoreWebView2.Navigate(args.Uri);
                };

                AuthWebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                AuthWebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;

                // Navigation starts only after both handlers are attached, so the first redirect
                // cannot be missed.
                AuthWebView.CoreWebView2.Navigate(_options.StartUrl);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[ObdaVelOAuthOverlay] WebView2 init failed: " + ex.Message + " Stack:" + ex.StackTrace);
                // A failed setup resolves as cancelled without invoking OnCancelled, because Close
                // never calls it and Unloaded later sees _completed already set.
                Close(OAuthOverlayResult.Cancelled());
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Logger.Instance.Log("[ObdaVelOAuthOverlay] Navigating: " + OAuthLogRedaction.NavigationUrl(e.Uri));

            // Relative or unparsable URIs are let through untouched; only absolute URIs that match
            // the redirect test are acted on.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
            if (!_options.IsRedirect(uri)) return;

            if (_options.RedirectMode == OAuthRedirectMode.CancelOnMatch)
            {
                e.Cancel = true;
                Logger.Instance.Log("[ObdaVelOAuthOverlay] Redirect matched and cancelled; handing it to the caller");
                Close(OAuthOverlayResult.Success(uri));
            }
            else
            {
                // Let the callback page load; completion is decided when this specific navigation finishes loading.
                _callbackNavigationId = e.NavigationId;
                Logger.Instance.Log($"[ObdaVelOAuthOverlay] Callback navigation started (id:{e.NavigationId}), waiting for it to complete");
            }
        }

        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Completions of other navigations are ignored, and the id is cleared so a later
            // reload of the callback page cannot finish the flow twice.
            if (_callbackNavigationId == null || e.NavigationId != _callbackNavigationId.Value) return;
            _callbackNavigationId = null;

            if (e.IsSuccess)
            {
                Logger.Instance.Log("[ObdaVelOAuthOverlay] Callback completed, server has the login");
                // The callback page's text is handed over too; the script answer is a JSON string.
                string? text = null;
                // ExecuteScriptAsync returns its answer JSON-encoded, so the body text arrives as
                // a quoted string and is deserialized. If reading fails, text stays null and the
                // result is still reported as a success.
                try { text = System.Text.Json.JsonSerializer.Deserialize<string>(await AuthWebView.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''")); }
                catch (Exception ex) { Logger.Instance.LogError($"[ObdaVelOAuthOverlay] callback page not read ({ex.GetType().Name})"); }
                Close(new OAuthOverlayResult { Succeeded = true, PageText = text });
            }
            else
            {
                // Stay open so the user can retry the verification instead of hanging on a silent wait
                Logger.Instance.LogError($"[ObdaVelOAuthOverlay] Callback navigation FAILED ({e.WebErrorStatus}) — overlay stays open so the user can retry");
            }
        }

        public void CloseFromFlow()
        {
            if (_completed) { Logger.Instance.Log("[ObdaVelOAuthOverlay] CloseFromFlow ignored: overlay already closed"); return; }
            _closedByFlow = true;
            Close(OAuthOverlayResult.Success(null));
        }

        /// <summary>
        /// Fires OnCancelled only while the flow is still open; Close itself then ignores the call
        /// if a result was already set.
        /// </summary>
        private void CloseByUser()
        {
            if (!_completed)
                _options.OnCancelled?.Invoke();

            Close(OAuthOverlayResult.Cancelled());
        }

        private void Close(OAuthOverlayResult result)
        {
            if (_completed)
            {
                Logger.Instance.Log("[ObdaVelOAuthOverlay] Close ignored: already completed");
                return;
            }
            _completed = true;
            Logger.Instance.Log($"[ObdaVelOAuthOverlay] Close  success:{result.Succeeded} cancelled:{result.WasCancelled}");

            // Hiding and resolving are deferred to the dispatcher, so the awaiting caller resumes
            // after the overlay is gone. When Unloaded then runs, _completed is already true, so
            // it neither overwrites the result nor reports a cancellation.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MainWindow.Instance.HideOverlay();
                _tcs?.TrySetResult(result);
            }));
        }

        /// <summary>
        /// The overlay has no focusable items, so focus calls do nothing and B is its only action.
        /// </summary>
        public void FocusFirst() { }

        public bool MoveFocus(Direction direction) => false;

        public void ClearSelection() { }

        public System.Collections.Generic.List<ContextualAction> GetAvailableActions()
        {
            return new System.Collections.Generic.List<ContextualAction>
            {
                new ContextualAction
                {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("done"),
                    Callback = CloseByUser
                }
            };
        }

        public void HandleAction(UIAction inputButton)
        {
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cleanup errors are swallowed so that resolving the task below still happens.
            try { AuthWebView.CoreWebView2?.Stop(); } catch { }
            try { AuthWebView.Dispose(); } catch { }

            // Reached when the overlay is removed without Close having run; the caller then
            // receives a cancelled result.
            if (!_completed)
            {
                _completed = true;
                _tcs?.TrySetResult(OAuthOverlayResult.Cancelled());

                // Closed by the flow itself (success or failure): that is not a user cancellation.
                if (!_closedByFlow)
                    _options.OnCancelled?.Invoke();
            }
        }
    }
}
