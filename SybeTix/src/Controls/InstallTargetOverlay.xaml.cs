/*
 * Builds one row per install target from an InstallTargetChoice, marks targets without enough room
 * as disabled, and starts with the default drive selected. Up and Down move the selection through
 * UpdateSelection. GetAvailableActions offers B to cancel, and A to install only while the
 * selected row is enabled. Controller buttons and row clicks both end in Finish, which hides the
 * overlay if it is topmost and reports the result to the callback once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObdaVel.Navigation;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Navigation;
using SybeTix.Services;
using SybeTix.Services.StoreAccounts.Xbox;
using Direction = SybeTix.Interface.Direction;

namespace SybeTix.Controls;

/// <summary>
/// Picker for the drive an Xbox install goes to: the game title as heading,
/// how much space it needs, and a row per target showing its free space and
/// whether the game will fit there.
/// </summary>
public partial class InstallTargetOverlay : UserControl, INavigationZone
{
    /// <summary>
    /// Called from Finish with the chosen target, or with null on cancel; the _finished flag keeps
    /// it to a single call.
    /// </summary>
    private readonly Action<InstallTargetReader.Target?> _done;
    private readonly List<InstallTargetRow> _rows = new();
    /// <summary>
    /// Index into _rows of the selected row. It stays 0 when there are no rows, so every use of it
    /// checks _rows.Count first.
    /// </summary>
    private int _currentIndex;
    private bool _finished;

    public IVistaNavegable? Navegador { get; set; }
    public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();
    public NavigationLayer? OverlayNavLayer { get; set; }

    /// <param name="done">The chosen target, or null when cancelled.</param>
    public InstallTargetOverlay(
        string gameTitle, InstallTargetChoice choice, Action<InstallTargetReader.Target?> done)
    {
        InitializeComponent();
        _done = done;

        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        titleText.Text = string.Format(culture,
            LocalizationManager.GetString("install_target_title") ?? "Install {0} on", gameTitle);
        // The `is > 0` pattern treats both a null size and a zero size as unknown, which leaves
        // the text empty.
        needsText.Text = choice.SizeBytes is > 0
            ? string.Format(culture,
                LocalizationManager.GetString("install_target_needs") ?? "Needs {0}",
                FormatSize(choice.SizeBytes.Value, culture))
            : string.Empty;
        // No known size means there is nothing to promise a drive has room
        // for, so the line is dropped rather than showing a zero.
        needsText.Visibility = needsText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var target in choice.Targets)
        {
            var v = target.Facts;
            // A target that fails Fits is still listed but disabled, and its detail gains the
            // no-room suffix, so the player can see why it cannot be picked.
            var fits = InstallTargetRules.Fits(v, choice.SizeBytes);
            var detail = string.Format(culture,
                LocalizationManager.GetString("disk_space_free") ?? "{0} free",
                DiskSpaceRules.FormatSize(v.FreeBytes, culture));
            _rows.Add(new InstallTargetRow
            {
                Target = target,
                Icon = TryFindResource(v.Kind switch
                {
                    DiskKind.Card => "ZD.Vec.icon-sd-card",
                    DiskKind.Usb => "ZD.Vec.icon-usb",
                    _ => "ZD.Vec.icon-hard-drive",
                }) as System.Windows.Media.Geometry,
                Label = LabelOf(v),
                Detail = fits ? detail : $"{detail}  ·  " +
                    (LocalizationManager.GetString("install_target_no_room") ?? "Not enough space"),
                IsEnabled = fits,
            });
        }

        rowsList.ItemsSource = _rows;

        // Focus starts on the drive the picker would have chosen — last
        // installed to, else where Windows defaults — so A/Enter alone is the
        // right answer in the common case.
        var first = InstallTargetRules.DefaultChoice(
            choice.Targets.Select(t => t.Facts).ToList(),
            choice.LastMount, choice.DefaultMount, choice.SizeBytes);
        // DefaultChoice is given the same Facts objects, so they are matched by reference. If it
        // returns one that is not found, FindIndex gives -1 and Math.Max turns that into row 0.
        _currentIndex = Math.Max(0, _rows.FindIndex(r => ReferenceEquals(r.Target.Facts, first)));
        // With no targets there is no row to mark, and _currentIndex stays 0.
        if (_rows.Count > 0)
            _rows[_currentIndex].IsSelected = true;
    }

    private static string LabelOf(InstallVolume v)
    {
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        return v.Kind switch
        {
            DiskKind.System => string.Format(culture,
                LocalizationManager.GetString("install_target_internal") ?? "Internal drive ({0})", v.Mount),
            DiskKind.Card => LocalizationManager.GetString("disk_space_sd_card") ?? "SD card",
            DiskKind.Usb => LocalizationManager.GetString("disk_space_usb") ?? "USB",
            _ => v.Mount,
        };
    }

    /// <summary>
    /// Sizes of 1 GiB or more go to DiskSpaceRules. Smaller sizes are rounded up to whole MiB, so
    /// 1,500,000 bytes (1.43 MiB) shows as "2 MB" and never as 0 MB.
    /// </summary>
    private static string FormatSize(long bytes, System.Globalization.CultureInfo culture)
    {
        const long gb = 1024L * 1024 * 1024;
        if (bytes >= gb) return DiskSpaceRules.FormatSize(bytes, culture);
        return Math.Ceiling(bytes / 1_048_576.0).ToString("0", culture) + " MB";
    }

    public void FocusFirst() => UpdateSelection(_currentIndex);

    public bool MoveFocus(Direction direction)
    {
        var next = direction switch
        {
            Direction.Up => _currentIndex - 1,
            Direction.Down => _currentIndex + 1,
            _ => _currentIndex,
        };
        // Directions other than Up and Down leave the index unchanged, and so do moves past either
        // end. In both cases the method returns false without touching the selection.
        if (next == _currentIndex || next < 0 || next >= _rows.Count) return false;
        UpdateSelection(next);
        return true;
    }

    public void ClearSelection()
    {
        foreach (var row in _rows)
            row.IsSelected = false;
    }

    private void UpdateSelection(int index)
    {
        if (_rows.Count == 0) return;
        // The old row is cleared before clamping. The clamp turns a -1 from Row_Click's IndexOf
        // into row 0.
        _rows[_currentIndex].IsSelected = false;
        _currentIndex = Math.Clamp(index, 0, _rows.Count - 1);
        _rows[_currentIndex].IsSelected = true;
        // The A action depends on whether the newly selected row is enabled, so the action bar has
        // to be rebuilt.
        NavigationManager.Instance.RefreshActions();
    }

    public List<ContextualAction> GetAvailableActions()
    {
        var actions = new List<ContextualAction>
        {
            new()
            {
                InputButton = UIAction.B,
                Label = LocalizationManager.GetString("back") ?? "Back",
                Callback = Cancel,
            },
        };
        // A disabled row offers no Install, so pressing A on a drive without room does nothing.
        if (_rows.Count > 0 && _rows[_currentIndex].IsEnabled)
        {
            actions.Add(new ContextualAction
            {
                InputButton = UIAction.A,
                Label = LocalizationManager.GetString("owned_install") ?? "Install",
                Callback = () => Choose(_rows[_currentIndex]),
            });
        }
        return actions;
    }

    /// <summary>
    /// The list is rebuilt on every press, so the buttons always match the current selection.
    /// </summary>
    public void HandleAction(UIAction inputButton) =>
        GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();

    private void Row_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: InstallTargetRow row }) return;
        UpdateSelection(_rows.IndexOf(row));
        // Clicking a disabled row only moves the selection to it.
        if (row.IsEnabled) Choose(row);
    }

    private void Choose(InstallTargetRow row) => Finish(row.Target);
    private void Cancel() => Finish(null);

    private void Finish(InstallTargetReader.Target? target)
    {
        // A click and a button press, or two presses, can both reach this point; only the first
        // one ends the picker.
        if (_finished) return;
        _finished = true;
        // The overlay is hidden only when it is the topmost one, so a different overlay shown
        // above it is not dismissed.
        if (NavigationManager.Instance.PeekOverlay() == this)
            MainWindow.Instance.HideOverlay();
        _done(target);
    }
}
