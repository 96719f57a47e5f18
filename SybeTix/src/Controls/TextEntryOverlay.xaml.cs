/*
 * Provides a modal text-entry overlay that shows a prompt and a text box, and opens the touch
 * keyboard once it gets focus. Confirming with the A button or Enter trims the text, hides the
 * overlay through MainWindow, closes the keyboard, and passes the text to OnConfirm only when it
 * is non-empty. Cancelling with the B button or Escape follows the same closing path without the
 * callback. The navigation-zone members do almost nothing because the text box holds all input.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdaVel.Navigation;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;

namespace SybeTix.Controls;

public partial class TextEntryOverlay : UserControl, INavigationZone
{
    /// <summary>
    /// Receives the trimmed text. It is not called on cancel or when the text is empty after
    /// trimming.
    /// </summary>
    public Action<string>? OnConfirm { get; set; }

    public IVistaNavegable? Navegador { get; set; }
    public NavigationLayer? OverlayNavLayer { get; set; }
    public Dictionary<Direction, INavigationZone?> LinkedZones { get; } = [];

    private readonly List<INavigableItem> _items = [];
    public TextEntryOverlay(string prompt, string initialValue = "")
    {
        InitializeComponent();
        promptText.Text = prompt;
        if (!string.IsNullOrEmpty(initialValue))
        {
            nameTextBox.Text = initialValue;
            // Selecting the prefilled value lets the first keystroke replace it.
            nameTextBox.SelectAll();
        }
    }
    public void FocusFirst()
    {
        nameTextBox.Focus();
        TryShowTouchKeyboard();
    }
    /// <summary>
    /// There is nothing to move between inside the overlay, so directional input is always refused
    /// here.
    /// </summary>
    public bool MoveFocus(Direction direction) => false;
    public void ClearSelection() { }
    public List<ContextualAction> GetAvailableActions()
    {
        return
        [
            new ContextualAction
            {
                InputButton = UIAction.B,
                Label       = LocalizationManager.GetString("cancel"),
                Callback    = () => Cancel()
            },
            new ContextualAction
            {
                InputButton = UIAction.A,
                Label       = LocalizationManager.GetString("select"),
                Callback    = () => Confirm()
            }
        ];
    }
    public void HandleAction(UIAction inputButton)
    {
        // Rebuilds the action list on every call and runs the first action whose button matches;
        // any button other than A or B does nothing.
        GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
    }
    // ── Lógica del overlay ────────────────────────────────────────────────────────
    private void Confirm()
    {
        // A value like "  Foo " becomes "Foo". Whitespace-only input still closes the overlay but
        // skips OnConfirm.
        string name = nameTextBox.Text.Trim();
        MainWindow.Instance.HideOverlay();
        TryDismissTouchKeyboard();
        if (!string.IsNullOrEmpty(name))
            OnConfirm?.Invoke(name);
    }

    private void Cancel()
    {
        MainWindow.Instance.HideOverlay();
        TryDismissTouchKeyboard();
    }

    // ── Teclado de pantalla táctil ────────────────────────────────────────────────
    // Se abre solo si el .exe existe en su ruta habitual.
    private static void TryShowTouchKeyboard()
    {
        try
        {
            // The keyboard starts only if the file exists at this fixed path, and any launch
            // exception is swallowed, so typing still works without it.
            const string tabTip = @"C:\Program Files\Common Files\microsoft shared\ink\TabTip.exe";
            if (File.Exists(tabTip))
                Process.Start(new ProcessStartInfo { FileName = tabTip, UseShellExecute = true });
        }
        catch { }
    }

    private static void TryDismissTouchKeyboard()
    {
        // Kills every process named TabTip and ignores any failure, for example when no such
        // process exists or access is denied.
        try
        {
            // TabTip no tiene API de cierre fiable; matar el proceso es el único método
            foreach (var p in Process.GetProcessesByName("TabTip"))
                p.Kill();
        }
        catch { }
    }

    private void NameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter confirms; Escape cancels
        if (e.Key == Key.Enter || e.Key == Key.Return)
        {
            // Marking the key as handled stops Enter or Escape from routing further once the
            // overlay has closed.
            e.Handled = true;
            Confirm();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Cancel();
        }
    }
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Does the same as FocusFirst, so the text box is focused even if navigation never calls
        // it.
        nameTextBox.Focus();
        TryShowTouchKeyboard();
    }
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // When the overlay leaves the visual tree, the main window registers its navigation zones
        // again.
        MainWindow.Instance.RegisterZones();
    }
}
