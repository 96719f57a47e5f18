/*
 * Builds a power overlay with three buttons (sleep, shutdown, exit) in a fixed left-to-right order
 * and tracks which one is selected by index. Left and Right move the selection one step, and a tap
 * selects the tapped button first. The A action then runs the power action for the selected
 * button, and the B action hides the overlay. Taps are only acted on while this menu is the
 * topmost overlay, and they are replayed as an A press through the navigation manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObdaVel;
using ObdaVel.Util.Power;
using SybeTix.Data;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Models;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Controls;

public partial class PowerMenu : INavigationZone
{
    /// <summary>
    /// List position is the navigation order: 0 is sleep, 1 is shutdown and 2 is exit.
    /// </summary>
    private readonly List<INavigableItem> _items;
    /// <summary>
    /// Starts at 0 and is never reset, so reopening the menu restores the last selection.
    /// </summary>
    private int _currentIndex;
    private Game _currentGame;

    public IVistaNavegable Navegador { get; set; }

    public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; }
    public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

    public PowerMenu()
    {
        InitializeComponent();
        _items = new List<INavigableItem>();
        _items.Add(sleepButton);
        _items.Add(shutdownButton);
        _items.Add(exitButton);

        sleepButton.Content = LocalizationManager.GetString("hibernate");
        sleepButton.SetResourceReference(ZDButton.IconProperty, "ZD.Icon.sleep");

        shutdownButton.Content = LocalizationManager.GetString("shutdown");
        shutdownButton.SetResourceReference(ZDButton.IconProperty, "ZD.Icon.shutdown");

        exitButton.Content = LocalizationManager.GetString("exit");
        exitButton.SetResourceReference(ZDButton.IconProperty, "ZD.Icon.close_app");
    }
    public void FocusFirst()
    {
        // With the stored index, UpdateSelection clears and then re-marks the same item, so the
        // selection is highlighted again.
        UpdateSelection(_currentIndex);
        // Focus callada: NO llames a Navegador.SetCurrentNavegable aquí.
    }

    /// <summary>
    /// Returns false, with no change, at either edge or for any direction other than Left or Right.
    /// For example, at index 2 Right returns false, and at index 1 Left moves to 0.
    /// </summary>
    public bool MoveFocus(Direction direction)
    {
        int nextIndex = _currentIndex;

        if (direction == Direction.Left)
        {
            if (_currentIndex > 0) nextIndex--;
            else return false;
        }
        else if (direction == Direction.Right)
        {
            if (_currentIndex < _items.Count - 1) nextIndex++;
            else return false;
        }
        else return false;

        UpdateSelection(nextIndex);
        return true;
    }

    /// <summary>
    /// _currentIndex is kept, so the next FocusFirst restores this item.
    /// </summary>
    public void ClearSelection()
    {
        // Limpiar todos
        foreach (var item in _items)
        {
            item.IsSelected = false;
        }
    }

    private void UpdateSelection(int index)
    {
        if (_items.Count == 0) return;

        // The old item is cleared before the index changes; otherwise two buttons would stay
        // marked. The index is not range-checked here.
        _items[_currentIndex].IsSelected = false;

        _currentIndex = index;
        _items[_currentIndex].IsSelected = true;
    }

    private void PowerButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not ZDButton btn) return;

        var index = _items.IndexOf((INavigableItem)btn);
        if (index < 0) return;

        // A tap is ignored unless this menu is the topmost overlay.
        if (NavigationManager.Instance.PeekOverlay() != this) return;

        Logger.Instance.Log($"[PowerMenu] tap button:{btn.Name} index:{index}");
        UpdateSelection(index);

        // The tap follows the same A-press path as a controller press.
        NavigationManager.Instance.HandleInput(UIAction.A);
    }

    private void UserControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
    }

    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
    }

    public List<ContextualAction> GetAvailableActions()
    {
        return new List<ContextualAction>
        {
            new ContextualAction { InputButton = UIAction.B, Label = LocalizationManager.GetString("back"), Callback = () => Done() },
            new ContextualAction { InputButton = UIAction.A, Label = LocalizationManager.GetString("select"), Callback = () => Select((ZDButton)_items[_currentIndex]) },
        };
    }

    public void HandleAction(UIAction inputButton)
    {
        // An input with no matching action yields null, and nothing runs.
        var _action = GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton);
        _action?.Callback?.Invoke();
    }

    private void Done()
    {
        MainWindow.Instance.HideOverlay();
    }

    private void Select(ZDButton button)
    {
        // Any id other than these three falls to default and does nothing; exit closes the whole
        // application.
        switch (button.id)
        {
            case "shutdown":
                PowerActions.Shutdown();
                break;
            case "sleep":
                PowerActions.Sleep();
                break;
            case "exit":
                System.Windows.Application.Current.Shutdown();
                break;
            default:
                break;
        }
    }

}
