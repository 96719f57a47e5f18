/*
 * Routes controller input to one active zone: the top overlay when any is open, else the base zone
 * at _currentZoneIndex. A move that the zone cannot make itself follows its LinkedZones to another
 * base zone, but never while an overlay is open. Each zone change re-reads the active zone's
 * actions and raises ActionsChanged; HandleInput uses those cached actions only to pick a sound
 * before passing the button to the active zone.
 */
using System.Windows;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Sound;
using SybeTix.Util;

namespace SybeTix.Navigation
{
    public class NavigationManager
    {
        private static NavigationManager _instance;
        /// <summary>
        /// Created on first access; the private constructor makes this the only instance.
        /// </summary>
        public static NavigationManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new NavigationManager();
                return _instance;
            }
        }

        private readonly List<INavigationZone> _zones = new List<INavigationZone>();
        /// <summary>
        /// Overlays take priority over base zones. _currentZoneIndex must point at an existing
        /// slot, and a slot left null by SetZoneAt yields null here.
        /// </summary>
        private INavigationZone ActiveZone
        {
            get
            {
                if (_overlayStack.Count > 0)
                    return _overlayStack.Peek();
                if (_zones.Count > 0)
                    return _zones[_currentZoneIndex];
                return null;
            }
        }
        private int _currentZoneIndex = 0;
        private INavigationZone? _currentZone;
        /// <summary>
        /// HandleInput matches buttons against this list, so it is republished whenever the active
        /// zone changes.
        /// </summary>
        private List<ContextualAction> _currentActions;
        public event Action<List<ContextualAction>> ActionsChanged;

        private NavigationManager() { }

        public void RegisterZone(INavigationZone zone)
        {
            _zones.Add(zone);
        }
        public void SetZoneAt(int index, INavigationZone zone)
        {
            // Pads with nulls so a zone can sit past the end; with two zones, SetZoneAt(4, z) adds
            // nulls at 2 and 3 and z at 4.
            while (index >= _zones.Count)
            {
                _zones.Add(null);
            }
            _zones[index] = zone;
        }
        public void SetCurrentZone(int index)
        {
            // Only stores the index: focus stays put and ActionsChanged is not raised, so
            // FocusCurrentZone or RefreshActions is needed to update the hint bar.
            _currentZoneIndex = index;
        }
        public void ClearZones()
        {
            _zones.Clear();
            // Resetting to 0 makes the first zone registered afterwards the current one.
            _currentZoneIndex = 0;
        }
        /// <summary>
        /// Same as ClearZones; the view that takes over the zones is named in the log.
        /// </summary>
        public void ClearZones(object owner)
        {
            Logger.Instance.Log($"[NavigationManager] zones cleared for {owner?.GetType().Name}");
            ClearZones();
        }
        /// <summary>
        /// Makes <paramref name="zone"/> the active one: a registered base zone while no overlay is
        /// open, or a zone of the top overlay's own layer. The previous zone loses its selection.
        /// Returns false, changing nothing, for any other zone.
        /// </summary>
        public bool SetActiveZone(INavigationZone zone)
        {
            if (zone == null) return false;
            var previous = ActiveZone;
            // With an overlay open only zones of the top overlay's own layer qualify; base zones
            // are rejected even if registered, and an overlay with no layer gives -1.
            if (_overlayStack.Count > 0)
            {
                var layer = _overlayStack.Peek().OverlayNavLayer;
                int layerIndex = layer?.Zones.IndexOf(zone) ?? -1;
                if (layerIndex < 0) return false;
                var layerPrevious = layer.ActiveZone;
                if (layerPrevious != null && layerPrevious != zone) layerPrevious.ClearSelection();
                layer.SetCurrentZone(layerIndex);
            }
            else
            {
                int index = _zones.IndexOf(zone);
                if (index < 0) return false;
                if (previous != null && previous != zone) previous.ClearSelection();
                _currentZoneIndex = index;
            }
            // With an overlay open ActiveZone is still the overlay, so the overlay's actions are
            // published, not the layer zone's.
            _currentActions = ActiveZone?.GetAvailableActions();
            ActionsChanged?.Invoke(_currentActions);
            return true;
        }
        public void Move(Direction direction)
        {
            var active = ActiveZone;
            if (active == null) return;

            if (active.MoveFocus(direction))
            {
                SoundsManager.Play("select");
                return;
            }

            // Overlays never hand focus to linked base zones, and a blocked move inside one plays
            // no error sound.
            if (_overlayStack.Count > 0) return;

            if (active is INavigationZone current &&
                current.LinkedZones.TryGetValue(direction, out var next))
            {
                // A linked zone that is not registered ends the move silently.
                int index = _zones.IndexOf(next);
                if (index >= 0)
                {
                    _zones[_currentZoneIndex].ClearSelection();
                    _currentZoneIndex = index;
                    _zones[_currentZoneIndex].FocusFirst();
                    _currentActions = _zones[_currentZoneIndex]?.GetAvailableActions();
                    ActionsChanged?.Invoke(_currentActions);
                    SoundsManager.Play("select");
                    return;
                }
                return;
            }

            // Reached only when the zone could not move and has no link in that direction.
            SoundsManager.Play("error");
        }
        public void FocusCurrentZone()
        {
            // Works on the base zone even while an overlay is open, publishing the base zone's
            // actions.
            if (_zones.Count > 0)
            {
                _zones[_currentZoneIndex].FocusFirst();
                _currentActions = _zones[_currentZoneIndex]?.GetAvailableActions();
                ActionsChanged?.Invoke(_currentActions);
            }
        }
        public void HandleInput(UIAction button)
        {
            // Runs on the UI thread and blocks the caller until the zone has handled the button.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Logger.Instance.Log($"[NavigationManager] - {_currentZoneIndex} (Overlay: {_overlayStack.Count > 0})");
                // The sound plays only for buttons in the published actions; the zone receives the
                // button either way.
                var match = _currentActions?.FirstOrDefault(a => a.InputButton == button);
                if (match != null)
                {
                    switch (button)
                    {
                        case UIAction.A:
                            SoundsManager.Play("click");
                            break;
                        case UIAction.B:
                            SoundsManager.Play("back");
                            break;
                    }
                }

                ActiveZone?.HandleAction(button);
            });

        }

        private readonly Stack<INavigationZone> _overlayStack = new();

        public void PushOverlay(INavigationZone overlay)
        {
            // The zone below loses its selection; PopOverlay later focuses its first item rather
            // than the old position.
            ActiveZone?.ClearSelection();
            _overlayStack.Push(overlay);
            overlay.FocusFirst();
            _currentActions = overlay.GetAvailableActions();
            ActionsChanged?.Invoke(_currentActions);
        }

        public void PopOverlay()
        {
            // Popping with no overlay open just refocuses and republishes the base zone.
            if (_overlayStack.Count > 0)
                _overlayStack.Pop();
            var zone = ActiveZone;
            zone?.FocusFirst();
            _currentActions = zone?.GetAvailableActions();
            ActionsChanged?.Invoke(_currentActions);
        }
        public INavigationZone PeekOverlay() => _overlayStack.Count > 0 ? _overlayStack.Peek() : null;

        public bool ContainsOverlay(INavigationZone overlay) => _overlayStack.Contains(overlay);

        /// <summary>
        /// Republishes the active zone's actions without moving focus.
        /// </summary>
        public void RefreshActions()
        {
            _currentActions = ActiveZone?.GetAvailableActions();
            ActionsChanged?.Invoke(_currentActions);
        }
        /// <summary>
        /// Unlike RefreshActions, this also moves focus to the first item of the active zone.
        /// </summary>
        public void OverrideActions()
        {
            var zone = ActiveZone;
            zone?.FocusFirst();
            _currentActions = zone?.GetAvailableActions();
            ActionsChanged?.Invoke(_currentActions);
        }

    }
}
