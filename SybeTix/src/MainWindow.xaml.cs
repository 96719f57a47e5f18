using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Navigation;
using SybeTix.Settings;
using SybeTix.Util;

namespace SybeTix
{
    /// <summary>
    /// The launcher's only window: hosts the current view (swapped through CambiarVista), the
    /// overlay stack above it, and the context bar below it (button hints from NavigationManager
    /// and the status bar).
    /// </summary>
    public partial class MainWindow : Window, IVistaNavegable
    {
        public static MainWindow Instance { get; private set; }

        /// <summary>
        /// Raised when the last overlay closes, so a view can run work it held back while an
        /// overlay covered it.
        /// </summary>
        public event EventHandler OverlayClosed;

        /// <summary>Raised each time an overlay is added on top of the view.</summary>
        public event EventHandler OverlayShown;

        public bool OverlayOpen => overlayHost.Children.Count > 0;

        private readonly DispatcherTimer _batteryTimer;

        public MainWindow()
        {
            Instance = this;
            InitializeComponent();

            NavigationManager.Instance.ActionsChanged += OnActionsChanged;

            // The battery state is polled; the control only draws what it is given.
            UpdateBattery();
            _batteryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _batteryTimer.Tick += (_, _) => UpdateBattery();
            _batteryTimer.Start();

            ApplyBackground();
            // The first view is home.
            CambiarVista(new Views.MainView(this));
        }

        // -----------------------------------------------------------------------------------------
        // Backdrop and boot video
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// The single background on every screen: the picture the settings name (Background,
        /// through BackgroundLibrary.Resolve); with none, the views show the game's own art.
        /// </summary>
        public void ApplyBackground()
        {
            string path = BackgroundLibrary.Resolve(SettingsManager.Settings?.Background);
            BitmapImage image = null;
            try
            {
                if (path != null)
                {
                    image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(path, UriKind.Absolute);
                    image.EndInit();
                    image.Freeze();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[MainWindow] background '{path}' failed: {ex.Message}");
                image = null;
            }
            backdropImage.Source = image;
        }

        /// <summary>
        /// Plays the boot video over the window: the selection through
        /// BootVideoLibrary.ResolveSelection, the built-in video when that answers null; nothing
        /// when there is no video.
        /// </summary>
        public void PlayBootVideo(string selection)
        {
            string path = BootVideoLibrary.ResolveSelection(selection, "[MainWindow] BootVideo", "; playing the built-in video").videoPath
                          ?? BootVideoLibrary.ResolveBuiltInVideo();
            if (path == null)
            {
                Logger.Instance.Log("[MainWindow] BootVideo - no video to play");
                return;
            }
            bootVideo.Source = new Uri(path, UriKind.Absolute);
            bootVideo.Visibility = Visibility.Visible;
            bootVideo.Play();
        }

        private void BootVideo_Ended(object sender, RoutedEventArgs e) => EndBootVideo();

        private void BootVideo_Failed(object sender, ExceptionRoutedEventArgs e)
        {
            Logger.Instance.LogError($"[MainWindow] BootVideo failed: {e.ErrorException?.Message}");
            EndBootVideo();
        }

        private void EndBootVideo()
        {
            bootVideo.Stop();
            bootVideo.Source = null;
            bootVideo.Visibility = Visibility.Collapsed;
        }

        // -----------------------------------------------------------------------------------------
        // Views
        // -----------------------------------------------------------------------------------------

        public void CambiarVista(UserControl nuevaVista)
        {
            Logger.Instance.Log($"[MainWindow] CambiarVista -> {nuevaVista?.GetType().Name}");
            nuevaVista.Opacity = 0;
            MainContent.Content = nuevaVista;
            nuevaVista.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
        }

        /// <summary>
        /// Overlays call this once they leave the tree: navigation is handed back to whatever sits
        /// underneath (the next overlay or the current view's zones), and the hint bar follows it.
        /// </summary>
        public void RegisterZones()
        {
            NavigationManager.Instance.RefreshActions();
        }

        // -----------------------------------------------------------------------------------------
        // Overlays
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// Adds <paramref name="overlay"/> on top of the overlay stack; the caller pushes it to
        /// NavigationManager. Callers name the second argument closeOthers, replaceStack,
        /// previousVisible, hideStatusBar or playSound, and every one of them passes false: the
        /// overlays beneath stay visible (a dialog over a menu). Left at their default, the overlays
        /// beneath are hidden until this one closes; they stay on the stack either way.
        /// </summary>
        public void ShowOverlay(UserControl overlay, bool closeOthers = true, bool replaceStack = true,
            bool previousVisible = true, bool hideStatusBar = true, bool playSound = true)
        {
            bool hideBeneath = closeOthers && replaceStack && previousVisible && hideStatusBar && playSound;
            if (hideBeneath)
            {
                foreach (UIElement child in overlayHost.Children)
                    child.Visibility = Visibility.Collapsed;
            }

            Logger.Instance.Log($"[MainWindow] ShowOverlay {overlay.GetType().Name} (depth {overlayHost.Children.Count + 1}, hideBeneath:{hideBeneath})");
            overlay.Opacity = 0;
            overlayHost.Children.Add(overlay);
            overlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            OverlayShown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows <paramref name="overlay"/> with its art flying from <paramref name="sourceElement"/>
        /// (a library tile) to the full window.
        /// </summary>
        public void ShowOverlayWithSharedElement(UserControl overlay, FrameworkElement sourceElement, ImageSource art)
        {
            ShowOverlay(overlay);
            if (sourceElement == null || art == null || !sourceElement.IsVisible) return;

            try
            {
                var from = sourceElement.TransformToAncestor(rootGrid)
                    .TransformBounds(new Rect(0, 0, sourceElement.ActualWidth, sourceElement.ActualHeight));
                var image = new Image { Source = art, Stretch = Stretch.UniformToFill, Width = from.Width, Height = from.Height };
                Canvas.SetLeft(image, from.X);
                Canvas.SetTop(image, from.Y);
                morphLayer.Children.Add(image);

                var duration = TimeSpan.FromMilliseconds(300);
                var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
                image.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(from.X, 0, duration) { EasingFunction = ease });
                image.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(from.Y, 0, duration) { EasingFunction = ease });
                image.BeginAnimation(WidthProperty, new DoubleAnimation(from.Width, rootGrid.ActualWidth, duration) { EasingFunction = ease });
                image.BeginAnimation(HeightProperty, new DoubleAnimation(from.Height, rootGrid.ActualHeight, duration) { EasingFunction = ease });
                var fade = new DoubleAnimation(1, 0, duration);
                fade.Completed += (_, _) => morphLayer.Children.Remove(image);
                image.BeginAnimation(OpacityProperty, fade);
            }
            catch (Exception ex)
            {
                // The overlay is already shown; only the morph is lost.
                Logger.Instance.LogError($"[MainWindow] ShowOverlayWithSharedElement morph failed - {ex.Message}");
                morphLayer.Children.Clear();
            }
        }

        /// <summary>
        /// Closes the top overlay and pops it from NavigationManager, which refocuses what is
        /// underneath.
        /// </summary>
        public void HideOverlay()
        {
            var navigation = NavigationManager.Instance;
            if (overlayHost.Children.Count == 0)
            {
                // Nothing shown; a zone pushed without a visual is still popped.
                if (navigation.PeekOverlay() != null) navigation.PopOverlay();
                return;
            }

            var top = overlayHost.Children[overlayHost.Children.Count - 1];
            overlayHost.Children.Remove(top);
            if (overlayHost.Children.Count > 0)
                overlayHost.Children[overlayHost.Children.Count - 1].Visibility = Visibility.Visible;

            // The navigation stack is popped unless its top is another overlay still on screen
            // (one that removed itself earlier already popped its own entry).
            var navTop = navigation.PeekOverlay();
            if (navTop != null && (ReferenceEquals(navTop, top) || !(navTop is UIElement e && overlayHost.Children.Contains(e))))
                navigation.PopOverlay();

            Logger.Instance.Log($"[MainWindow] HideOverlay {top.GetType().Name} (depth {overlayHost.Children.Count})");
            if (overlayHost.Children.Count == 0)
                OverlayClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes overlays from the top down until <paramref name="anchor"/> is the top one. An
        /// anchor that is not an open overlay (null, or a view's zone) closes them all.
        /// </summary>
        public void HideOverlaysToAnchor(INavigationZone anchor)
        {
            while (overlayHost.Children.Count > 0)
            {
                var top = overlayHost.Children[overlayHost.Children.Count - 1];
                if (anchor != null && ReferenceEquals(top, anchor)) break;
                HideOverlay();
            }
        }

        // -----------------------------------------------------------------------------------------
        // Context bar
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// Collapses the hint and status row, giving its height to the view and overlays (the web
        /// app host uses it while it streams).
        /// </summary>
        public void SetContextBarRowCollapsed(bool collapsed)
        {
            contextBarRow.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnActionsChanged(List<ContextualAction> actions)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => OnActionsChanged(actions));
                return;
            }

            actionHints.Items.Clear();
            if (actions == null) return;
            foreach (var action in actions)
            {
                if (string.IsNullOrEmpty(action.Label)) continue;
                actionHints.Items.Add(BuildHint(action));
            }
        }

        private FrameworkElement BuildHint(ContextualAction action)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 24, 0) };

            if (action.CustomGlyph != null)
            {
                panel.Children.Add(new Image { Source = action.CustomGlyph, Height = 26, Margin = new Thickness(0, 0, 8, 0) });
            }
            else
            {
                var glyph = GlyphFor(action.InputButton);
                if (glyph != null)
                {
                    var badge = new Border
                    {
                        MinWidth = 26,
                        Height = 26,
                        CornerRadius = new CornerRadius(13),
                        Padding = new Thickness(6, 0, 6, 0),
                        Margin = new Thickness(0, 0, 8, 0),
                        Child = new TextBlock
                        {
                            Text = glyph,
                            FontWeight = FontWeights.Bold,
                            FontSize = 13,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    badge.SetResourceReference(Border.BackgroundProperty, "zd_ItemBackgroundSelectedBrush");
                    ((TextBlock)badge.Child).SetResourceReference(TextBlock.ForegroundProperty, "zd_TextBrush");
                    panel.Children.Add(badge);
                }
            }

            var label = new TextBlock { Text = action.Label, VerticalAlignment = VerticalAlignment.Center, FontSize = 16 };
            label.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextBrush");
            panel.Children.Add(label);
            return panel;
        }

        private static string GlyphFor(UIAction button) => button switch
        {
            UIAction.A => "A",
            UIAction.B => "B",
            UIAction.X => "X",
            UIAction.Y => "Y",
            UIAction.LeftBumper => "LB",
            UIAction.RightBumper => "RB",
            UIAction.Start => "\u2630",
            UIAction.Back => "\u29C9",
            UIAction.Guide => "\u25CE",
            UIAction.LeftStick => "LS",
            UIAction.RightStick => "RS",
            _ => null
        };

        // -----------------------------------------------------------------------------------------
        // Status bar
        // -----------------------------------------------------------------------------------------

        private void UpdateBattery()
        {
            var power = System.Windows.Forms.SystemInformation.PowerStatus;
            if (power.BatteryChargeStatus.HasFlag(System.Windows.Forms.BatteryChargeStatus.NoSystemBattery)
                || power.BatteryChargeStatus == System.Windows.Forms.BatteryChargeStatus.Unknown)
            {
                batteryControl.Visibility = Visibility.Collapsed;
                return;
            }

            batteryControl.Visibility = Visibility.Visible;
            batteryControl.BatteryPercentage = (int)Math.Round(power.BatteryLifePercent * 100);
            // IsCharging also sets IsPluggedIn, so the plug state is written after it.
            batteryControl.IsCharging = power.BatteryChargeStatus.HasFlag(System.Windows.Forms.BatteryChargeStatus.Charging);
            batteryControl.IsPluggedIn = power.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online;
        }
    }
}
