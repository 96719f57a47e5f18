using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SybeTix.Util;

namespace ObdaVel.Notifications
{
    /// <summary>
    /// Short popups in the top-right corner of the screen, above the launcher and without taking
    /// focus. One toast is shown at a time: a new one closes the previous. Safe to call from any
    /// thread; the work runs on the UI thread.
    /// </summary>
    public static class ToastManager
    {
        private const double ToastWidth = 420;
        private const double ScreenMargin = 24;

        private static ToastHandle _current;

        /// <summary>
        /// Show takes iconPath before durationMs, while ShowUpdatable takes them the other way
        /// round; the arguments are passed by position in ShowUpdatable's order.
        /// </summary>
        public static void Show(string title, string body, string iconPath = null, int durationMs = 3500)
            => ShowUpdatable(title, body, durationMs, iconPath);

        /// <summary>Shows a toast whose text and duration can later be replaced in place.</summary>
        public static ToastHandle ShowUpdatable(string title, string body, int durationMs = 3500, string iconPath = null)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                Logger.Instance.Log($"[ToastManager] no UI, toast dropped: {title} - {body}");
                // Callers of ShowUpdatable get a null handle when there is no Application.
                return null;
            }
            if (!dispatcher.CheckAccess())
                return dispatcher.Invoke(() => ShowUpdatable(title, body, durationMs, iconPath));

            var handle = new ToastHandle(iconPath);
            handle.Update(title, body, durationMs);
            return handle;
        }

        /// <summary>One toast window; Update reopens it if it has already closed.</summary>
        public sealed class ToastHandle
        {
            private readonly string _iconPath;
            private Window _window;
            private TextBlock _title;
            private TextBlock _body;
            private readonly DispatcherTimer _timer = new();

            internal ToastHandle(string iconPath)
            {
                _iconPath = iconPath;
                // The timer closes the window, and the Closed handler then stops the timer so it
                // does not keep firing.
                _timer.Tick += (_, _) => Close();
            }

            public void Update(string title, string body, int durationMs)
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null) return;
                if (!dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(() => Update(title, body, durationMs));
                    return;
                }

                // A closed window is rebuilt here, and Open is also where another handle's toast
                // gets closed.
                if (_window == null) Open();
                _title.Text = title ?? string.Empty;
                // A null or empty title or body is collapsed so it takes no space.
                _title.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;
                _body.Text = body ?? string.Empty;
                _body.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;

                // Restarting the timer counts the duration from this Update, not from when the
                // toast first opened.
                _timer.Stop();
                // The shortest duration is 500 ms; 0 or a negative value gives 500.
                _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(durationMs, 500));
                _timer.Start();
            }

            private void Open()
            {
                // Close raises the old window's Closed event, whose handler clears _current before
                // this handle takes its place.
                if (_current != null && _current != this) _current.Close();
                _current = this;

                _title = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                _title.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextBrush");
                _body = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
                _body.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextMutedBrush");

                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(_title);
                text.Children.Add(_body);

                var row = new DockPanel();
                if (!string.IsNullOrEmpty(_iconPath))
                {
                    // A bad path or unreadable image is logged, and the toast is shown without the
                    // icon.
                    try
                    {
                        var icon = new Image { Width = 40, Height = 40, Margin = new Thickness(0, 0, 16, 0),
                            Source = new BitmapImage(new Uri(_iconPath, UriKind.RelativeOrAbsolute)) };
                        DockPanel.SetDock(icon, Dock.Left);
                        row.Children.Add(icon);
                    }
                    catch (Exception ex) { Logger.Instance.LogError($"[ToastManager] icon '{_iconPath}': {ex.Message}"); }
                }
                row.Children.Add(text);

                var card = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(20, 16, 20, 16),
                    Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x20, 0x20, 0x20)),
                    Child = row
                };
                card.SetResourceReference(Border.BackgroundProperty, "zd_ItemBackgroundBrush");

                // WorkArea excludes the taskbar. For a work area 1920 wide starting at 0, Left =
                // 1920 - 420 - 24 = 1476 and Top = 24.
                var area = SystemParameters.WorkArea;
                _window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Focusable = false,
                    Topmost = true,
                    Width = ToastWidth,
                    SizeToContent = SizeToContent.Height,
                    Left = area.Right - ToastWidth - ScreenMargin,
                    Top = area.Top + ScreenMargin,
                    Content = card
                };
                _window.Closed += (_, _) =>
                {
                    // Nulling the window lets a later Update reopen the toast.
                    _window = null;
                    _timer.Stop();
                    if (_current == this) _current = null;
                };
                _window.Show();
            }

            private void Close() => _window?.Close();
        }
    }
}
