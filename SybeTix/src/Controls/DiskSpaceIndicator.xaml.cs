/*
 * Shows one chip per drive from DiskSpaceReader, each with a kind label, the free space and a
 * usage bar, drawn in warning colours when DiskSpaceRules.IsLow says the drive is low. The view
 * opening, SD card and Xbox package changes, drive events and a background timer all request
 * refreshes. The timer runs only while non-failed downloads exist. Every request goes through
 * RequestRefresh, which runs one read at a time and merges requests that overlap it into one extra
 * pass. Render rebuilds the chips from the latest list, and Layout shows as many as fit the width,
 * then a "+N" counter for the rest.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using SybeTix.Localization;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts.Xbox;
using SybeTix.Util;
using SybeTix.ZDCard;

namespace SybeTix.Controls
{
    public partial class DiskSpaceIndicator : UserControl
    {
        /// <summary>
        /// Gap between neighbouring chips and before the counter. It is also passed to Fit, so the
        /// measured total matches the margins Layout sets.
        /// </summary>
        private const double ChipSpacing = 10.0;

        private readonly EventLease _events = new EventLease();
        private readonly List<FrameworkElement> _chips = new List<FrameworkElement>();
        /// <summary>
        /// Non-null only while the control is loaded and a download is running. UpdateTimer creates
        /// it and StopTimer clears it.
        /// </summary>
        private DispatcherTimer _downloadTimer;
        private List<DiskInfo> _drives;
        private List<DiskInfo> _lastLogged;
        /// <summary>
        /// An empty signature means no running downloads, and UpdateTimer then stops the timer.
        /// </summary>
        private string _downloadSignature = string.Empty;
        /// <summary>
        /// _refreshing stays true while the RequestRefresh loop runs. Requests that arrive during
        /// that time only set _refreshAgain.
        /// </summary>
        private bool _refreshing;
        private bool _refreshAgain;
        /// <summary>
        /// Overflow counter, created again on each Render.
        /// </summary>
        private TextBlock _plus;

        public DiskSpaceIndicator()
        {
            InitializeComponent();
            // Layout only re-fits the chips already built, so resizing never reads the disks
            // again.
            SizeChanged += (_, _) => Layout();

            // Each pair is a subscribe action and an unsubscribe action given to _events. Loaded
            // calls Attach and Unloaded calls Release.
            _events
                .Add(() => SDCardState.Changed += OnSomethingChanged,
                     () => SDCardState.Changed -= OnSomethingChanged)
                .Add(() => XboxPackageWatcher.Changed += OnSomethingChanged,
                     () => XboxPackageWatcher.Changed -= OnSomethingChanged)
                .Add(() => XboxInstallProgressService.Changed += OnDownloadsChanged,
                     () => XboxInstallProgressService.Changed -= OnDownloadsChanged)
                .Add(() =>
                {
                    // With no DriveWatcher, no drive events are subscribed, and the matching
                    // unsubscribe action also does nothing.
                    if (App.DriveWatcher == null) return;
                    App.DriveWatcher.DriveArrived += OnDriveEvent;
                    App.DriveWatcher.CardRemoved += OnDriveEvent;
                }, () =>
                {
                    if (App.DriveWatcher == null) return;
                    App.DriveWatcher.DriveArrived -= OnDriveEvent;
                    App.DriveWatcher.CardRemoved -= OnDriveEvent;
                });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _events.Attach();
            // The signature is taken before UpdateTimer, which decides from it. A download already
            // running when the view opens therefore starts the timer.
            _downloadSignature = DownloadSignature();
            UpdateTimer();
            RequestRefresh("view opened");
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _events.Release();
            StopTimer();
        }

        private void OnSomethingChanged()
        {
            // Posting through the Dispatcher keeps RequestRefresh and its shared flags on the UI
            // thread, whichever thread raises the event.
            Dispatcher.InvokeAsync(() => RequestRefresh("library change"));
        }

        private void OnDriveEvent(string drive)
        {
            // The drive argument is ignored, and every drive event refreshes all drives.
            Dispatcher.InvokeAsync(() => RequestRefresh("card change"));
        }

        // The signature is only the downloads, so a verification percentage
        // moving does not count as the list changing.
        private void OnDownloadsChanged()
        {
            string signature = DownloadSignature();
            if (signature == _downloadSignature) return;
            _downloadSignature = signature;

            UpdateTimer();
            RequestRefresh("download started or ended");
        }

        private static string DownloadSignature()
        {
            // Failed downloads are left out so they do not keep the timer alive. Sorting keeps
            // snapshot order from mattering: products "B" and "A" give "A|B" either way.
            // StoreProductId stands in when the family name is null.
            return string.Join("|",
                XboxInstallProgressService.Snapshot()
                    .Where(d => d.State != XboxInstallState.Failed)
                    .Select(d => d.PackageFamilyName ?? d.StoreProductId)
                    .OrderBy(s => s));
        }

        private void UpdateTimer()
        {
            if (IsLoaded && _downloadSignature.Length > 0)
            {
                // A timer that is already running is kept, so its interval is not restarted by
                // each list change.
                if (_downloadTimer != null) return;
                // Background priority lets input and rendering run before the ticks.
                _downloadTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = DiskSpaceRules.DownloadRefresh
                };
                _downloadTimer.Tick += OnTimerTick;
                _downloadTimer.Start();
                return;
            }
            StopTimer();
        }

        private void StopTimer()
        {
            if (_downloadTimer == null) return;
            _downloadTimer.Stop();
            // Unhooking leaves the dropped timer with no handler pointing at this control.
            _downloadTimer.Tick -= OnTimerTick;
            _downloadTimer = null;
        }

        private void OnTimerTick(object sender, System.EventArgs e)
        {
            RequestRefresh("download timer");
        }

        // One probe is reused for everything, including the timer, so refreshes
        // are serialised with one coalescing follow-up at most.
        private async void RequestRefresh(string why)
        {
            // Any number of requests made during a read give exactly one more pass. That pass
            // still logs with the reason of the call that started the loop.
            if (_refreshing)
            {
                _refreshAgain = true;
                return;
            }

            _refreshing = true;
            try
            {
                do
                {
                    _refreshAgain = false;

                    // The await hands control back to the dispatcher, and that is when other
                    // requests can arrive and set _refreshAgain.
                    List<DiskInfo> drives = DiskSpaceRules.Order(await DiskSpaceReader.ReadAsync());
                    // If the control unloaded during the read, the result is dropped. The finally
                    // block still clears _refreshing.
                    if (!IsLoaded) return;

                    _drives = drives;
                    LogIfChanged(drives, why);
                    Render();
                }
                while (_refreshAgain && IsLoaded);
            }
            catch (System.Exception ex)
            {
                // The method is async void, so an exception not caught here would go to the
                // dispatcher. Only the message is logged.
                Logger.Instance.LogError("[DiskSpace] refresh failed: " + ex.Message);
            }
            finally
            {
                _refreshing = false;
            }
        }

        private void LogIfChanged(List<DiskInfo> drives, string why)
        {
            if (!DiskSpaceRules.ShouldLog(_lastLogged, drives)) return;
            // The list is stored only when it is logged, so the next comparison is against the
            // last logged state, not the last read.
            _lastLogged = drives;

            foreach (DiskInfo d in drives)
            {
                Logger.Instance.LogDebug($"[DiskSpace] drive={d.Letter} kind={d.Kind.ToString().ToLowerInvariant()} format={d.Format ?? "?"} " +
                    (d.BusType.HasValue ? $"bus={d.BusType.Value} " : string.Empty) +
                    $"free={XboxPackageOperations.FormatSize(d.FreeBytes)} total={XboxPackageOperations.FormatSize(d.TotalBytes)} " +
                    $"low={DiskSpaceRules.IsLow(d.FreeBytes, d.TotalBytes).ToString().ToLowerInvariant()} ({why})");
            }
            // An empty list still gets one line, so a refresh that found nothing shows up in the
            // log.
            if (drives.Count == 0) Logger.Instance.LogDebug("[DiskSpace] no drive answered (" + why + ")");
        }

        private void Render()
        {
            // Chips are rebuilt on every refresh. With a null or empty list the panel stays empty,
            // and Layout returns early because _chips is empty.
            _chips.Clear();
            chipsPanel.Children.Clear();
            if (_drives == null || _drives.Count == 0) return;

            CultureInfo culture = CultureInfo.CurrentUICulture;
            // Chips keep the order from DiskSpaceRules.Order, which matters because Layout shows
            // the leading ones.
            foreach (DiskInfo d in _drives) _chips.Add(BuildChip(d, culture));

            _plus = new TextBlock
            {
                FontSize = (double)FindResource("FontSizeDescription"),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.85
            };
            // A resource reference follows theme brush changes, where a fixed brush would not.
            _plus.SetResourceReference(TextBlock.ForegroundProperty, "zd_TextBrush");

            Layout();
        }

        // Re-measures the chips against the available width and shows only those
        // that fit. Called again on a width change.
        private void Layout()
        {
            // Nothing is laid out until Render has built chips and the counter.
            if (_drives == null || _chips.Count == 0 || _plus == null) return;

            foreach (FrameworkElement c in _chips)
                c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The counter is measured with the total chip count, the largest number it can show,
            // so its width is not under-estimated. With 12 chips it is measured as "+12".
            _plus.Text = "+" + _chips.Count;
            _plus.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // Before the first layout pass ActualWidth is 0. It is then treated as unbounded, so
            // width does not cut any chip.
            double width = ActualWidth > 0 ? ActualWidth : double.PositiveInfinity;
            // Fit takes the chip widths, the spacing, the counter width, the available width and
            // the mandatory count, and returns how many leading chips to show.
            int shown = DiskSpaceRules.Fit(
                _chips.Select(c => c.DesiredSize.Width).ToList(),
                ChipSpacing,
                _plus.DesiredSize.Width,
                width,
                DiskSpaceRules.Mandatory(_drives));

            chipsPanel.Children.Clear();
            for (int i = 0; i < shown; i++)
            {
                // The first chip gets no left margin. Two chips 120 and 130 wide take 120 + 10 +
                // 130 = 260.
                _chips[i].Margin = new Thickness(i > 0 ? ChipSpacing : 0, 0, 0, 0);
                chipsPanel.Children.Add(_chips[i]);
            }

            int hidden = _chips.Count - shown;
            if (hidden > 0)
            {
                // The counter text set for measuring is replaced by the real number hidden.
                _plus.Text = "+" + hidden.ToString(CultureInfo.CurrentUICulture);
                _plus.Margin = new Thickness(ChipSpacing, 0, 0, 0);
                chipsPanel.Children.Add(_plus);
            }
        }

        private FrameworkElement BuildChip(DiskInfo drive, CultureInfo culture)
        {
            // This one flag picks the brushes for the icon, the label, the bar fill and the
            // background.
            bool low = DiskSpaceRules.IsLow(drive.FreeBytes, drive.TotalBytes);
            string brush = low ? "zd_WarningBrush" : "zd_TextBrush";

            string kindText;
            switch (drive.Kind)
            {
                // If a localized string is missing, the English text is used.
                case DiskKind.Card: kindText = LocalizationManager.GetString("disk_space_sd_card") ?? "SD card"; break;
                case DiskKind.Usb: kindText = LocalizationManager.GetString("disk_space_usb") ?? "USB"; break;
                // Drives that are neither card nor USB are labelled by their letter.
                default: kindText = drive.Letter; break;
            }
            // The localized pattern must hold a {0} placeholder for the formatted size.
            string freeText = string.Format(culture,
                LocalizationManager.GetString("disk_space_free") ?? "{0} free",
                DiskSpaceRules.FormatSize(drive.FreeBytes, culture));

            var icon = new System.Windows.Shapes.Path
            {
                Data = FindResource(drive.Kind == DiskKind.Card ? "ZD.Vec.icon-sd-card"
                    : drive.Kind == DiskKind.Usb ? "ZD.Vec.icon-usb"
                    : "ZD.Vec.icon-hard-drive") as Geometry,
                Style = (Style)FindResource("VecChipIcon"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, brush);

            var label = new TextBlock
            {
                FontSize = (double)FindResource("FontSizeDescription"),
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Inlines.Add(new Run(kindText) { FontWeight = System.Windows.FontWeights.SemiBold });
            label.Inlines.Add(new Run("  " + freeText));
            label.SetResourceReference(TextBlock.ForegroundProperty, brush);

            var fill = new Border
            {
                CornerRadius = new CornerRadius(1.5)
            };
            fill.SetResourceReference(Border.BackgroundProperty, low ? "zd_WarningBrush" : "zd_TextBrush");

            var bar = new Grid { Height = 3, Margin = new Thickness(0, 4, 0, 0), Opacity = 0.9 };
            // The star widths split the bar in proportion: a UsedFraction of 0.3 gives 0.3* and
            // 0.7*, so the fill, in column 0, covers 30%.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(drive.UsedFraction, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - drive.UsedFraction, GridUnitType.Star) });
            // The track spans both columns and is added before the fill, so the fill draws on top
            // of it.
            var track = new Border { CornerRadius = new CornerRadius(1.5), Opacity = 0.25 };
            track.SetResourceReference(Border.BackgroundProperty, "zd_TextBrush");
            Grid.SetColumnSpan(track, 2);
            bar.Children.Add(track);
            bar.Children.Add(fill);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(label);
            text.Children.Add(bar);

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(icon);
            content.Children.Add(text);

            var chip = new Border
            {
                Child = content,
                Padding = new Thickness(10, 6, 12, 6),
                CornerRadius = new CornerRadius(6),
                VerticalAlignment = VerticalAlignment.Center
            };
            chip.SetResourceReference(Border.BackgroundProperty,
                low ? "zd_WarningBackgroundBrush" : "zd_ItemBackgroundBrush");
            // Screen readers get the kind and free text as one name, since the chip itself has no
            // text property.
            AutomationProperties.SetName(chip, kindText + " " + freeText);
            return chip;
        }
    }
}
