using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SybeTix.Services.CloudSaves;

namespace SybeTix.Controls;

/// <summary>
/// The SAVES row's value: a cloud glyph — which spins while syncing — plus
/// the state as text.
/// </summary>
public partial class CloudSaveStatusValue : UserControl
{
    private bool _spinning;
    private CloudSaveStatus _status;

    public CloudSaveStatusValue()
    {
        InitializeComponent();

        Unloaded += (_, _) => Spin(false);

        // Refits only when the text or the width change, so Measure (a full
        // FormattedText per call — it would otherwise run per render frame)
        // never even runs for a layout pass that changed neither.
        valueText.SizeChanged += (_, _) => FitTodaysTime();
    }

    public bool Apply(CloudSaveStatus status)
    {
        _status = status;
        // A Disabled status leaves the glyphs and text as they were. The false return tells the
        // caller to handle the row itself.
        if (status.State == CloudSaveState.Disabled)
        {
            Spin(false);
            return false;
        }

        glyphSynced.Visibility     = status.State == CloudSaveState.Synced   ? Visibility.Visible : Visibility.Collapsed;
        glyphSyncing.Visibility    = status.State == CloudSaveState.Syncing  ? Visibility.Visible : Visibility.Collapsed;
        glyphPending.Visibility    = status.State == CloudSaveState.Pending  ? Visibility.Visible : Visibility.Collapsed;
        glyphConflict.Visibility   = status.State == CloudSaveState.Conflict ? Visibility.Visible : Visibility.Collapsed;

        // The conflict alert reaches only the glyph; the text stays quiet.
        bool warning = status.State == CloudSaveState.Conflict;
        cloudPath.SetResourceReference(Shape.FillProperty, warning ? "zd_WarningBrush" : "zd_TextBrush");

        // The 12-hour text goes in first, and FitTodaysTime then swaps in the 24-hour form if it
        // does not fit the current width.
        valueText.Text = Text(status);
        FitTodaysTime();
        Spin(status.State == CloudSaveState.Syncing);
        return true;
    }

    /// <summary>The row's text for a status — also used as the row's value text.</summary>
    public static string Text(CloudSaveStatus status, bool twentyFourHour = false) => status.State switch
    {
        CloudSaveState.Synced   => status.SyncedAt is DateTime syncedAt
                                   ? L("cloudsave_synced", "Synced") + " · "
                                     + CloudSaveDates.When(syncedAt, DateTime.Now,
                                         Localization.LocalizationManager.FormatCulture, twentyFourHour)
                                   : L("cloudsave_synced", "Synced"),
        CloudSaveState.Syncing  => L("cloudsave_syncing", "Syncing saves…"),
        CloudSaveState.Pending  => L("cloudsave_pending", "Waiting to upload"),
        CloudSaveState.Conflict => L("cloudsave_conflict_short", "Conflict · open Steam"),
        _ => string.Empty
    };

    /// <summary>
    /// A "today" timestamp shortens its clock to the 24-hour form when the 12-hour
    /// one would not fit — after translation or on a narrow window the English
    /// "10:15 AM" can overflow the value cell and get clipped, while "10:15" never
    /// does. Older dates already use the short month form and are left alone.
    /// </summary>
    private void FitTodaysTime()
    {
        // Only a Synced status with a timestamp from today has a 12-hour clock worth shortening.
        // Every other state keeps the text Apply set.
        if (_status.State != CloudSaveState.Synced || _status.SyncedAt is not DateTime syncedAt || syncedAt.Date != DateTime.Today)
            return;
        string twelve = Text(_status);
        double available = valueText.ActualWidth;
        // A zero width means the cell has not been laid out yet, so the 12-hour text stays until a
        // later SizeChanged brings a real width.
        string fitted = available > 0 && Measure(twelve) > available ? Text(_status, twentyFourHour: true) : twelve;
        // Assigning only on a change keeps a same-text write from starting more layout work, and
        // so more SizeChanged calls, when the text already fits.
        if (valueText.Text != fitted)
            valueText.Text = fitted;
    }

    private double Measure(string text)
    {
        var typeface = new Typeface(valueText.FontFamily, valueText.FontStyle, valueText.FontWeight,
            valueText.FontStretch);
        // The measure uses the TextBlock's own font, culture, flow direction and DPI, so the width
        // it gets matches what the cell renders.
        return new FormattedText(text, Localization.LocalizationManager.FormatCulture,
            valueText.FlowDirection, typeface, valueText.FontSize, Brushes.Black,
            VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
    }

    private static string L(string key, string fallback) => Localization.LocalizationManager.GetString(key) ?? fallback;

    private void Spin(bool on)
    {
        // Apply calls this on every status, so repeat calls must not restart the animation and
        // snap the mark back to 0°.
        if (on == _spinning) return;
        _spinning = on;
        if (on)
        {
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = RepeatBehavior.Forever };
            syncingRotation.BeginAnimation(RotateTransform.AngleProperty, anim);
        }
        else
        {
            // Passing null removes the animation clock, which also stops it from running after the
            // control is unloaded.
            syncingRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
