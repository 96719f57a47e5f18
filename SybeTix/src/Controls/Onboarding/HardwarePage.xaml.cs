/*
 * Onboarding page with a hardware-control toggle, off by default, plus Back and See Games buttons;
 * the host reads the choice through HardwareControl. Turning the toggle on shows the auto-pilot
 * line. The physical-button bullet is hidden when the device cannot respond to its physical
 * button. Focus moves along three items, A activates the focused item, and B always raises
 * RequestBack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObdaVel.Navigation;
using SybeTix.Deki;
using SybeTix.Devices;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Luces;
using SybeTix.Navigation;
using SybeTix.OneClickSetup;
using SybeTix.Util;

namespace SybeTix.Controls.Onboarding
{
    public partial class HardwarePage : UserControl, IOnboardingPage
    {
        /// <summary>
        /// Focus order is the toggle, then Back, then See Games.
        /// </summary>
        private readonly List<INavigableItem> _items;
        private int _currentIndex = 0;

        public bool HardwareControl => HwToggle.IsOn;

        public IReadOnlyList<DekiClip> DekiClips { get; } = new[]
        {
            new DekiClip(Path.Combine(AppContext.BaseDirectory, "Resources", "Deki", "deki_power.json")),
        };

        public IVistaNavegable Navegador { get; set; } = null;
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; } = null;
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        public HardwarePage()
        {
            InitializeComponent();

            if (!DeviceManager.Instance.CanRespondPhysicalButton)
                PhysicalButtonBullet.Visibility = Visibility.Collapsed;

            HwToggle.Label = LocalizationManager.GetString("onb_p3_toggle");
            // SetOn runs before the ValueChanged handler is attached, so AutoPilotLine keeps its
            // markup visibility until the toggle is first changed.
            HwToggle.SetOn(false);

            HwToggle.ValueChanged += v =>
            {
                AutoPilotLine.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                Logger.Instance.Log($"[Onboarding] toggle HardwareControl={v}");
            };

            BackBtn.Click += (s, e) => RequestBack?.Invoke();
            // See Games stands in for Next on this page and raises RequestNext.
            SeeGamesBtn.Click += (s, e) => RequestNext?.Invoke();

            _items = new List<INavigableItem>
            {
                HwToggle,
                BackBtn,
                SeeGamesBtn
            };
        }

        public int DecisionNumber => 2;

        public Rect DekiZone => new Rect(1400, 460, 380, 380);

        public event Action RequestNext;
        public event Action RequestBack;

        public void FocusFirst() => UpdateSelection(0);

        /// <summary>
        /// Focus does not wrap. For example, on SeeGamesBtn (index 2), Right gives 3, which is out
        /// of range, so the method returns false and the selection stays put.
        /// </summary>
        public bool MoveFocus(Direction direction)
        {
            int next = _currentIndex;
            if (direction == Direction.Up || direction == Direction.Left)
                next--;
            else if (direction == Direction.Down || direction == Direction.Right)
                next++;
            else
                return false;

            if (next < 0 || next >= _items.Count)
                return false;

            UpdateSelection(next);
            return true;
        }

        public void ClearSelection()
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;
            // The previous item is deselected first; the clamp keeps the index within 0 to 2.
            _items[_currentIndex].IsSelected = false;
            _currentIndex = Math.Clamp(index, 0, _items.Count - 1);
            _items[_currentIndex].IsSelected = true;
            // Rebuilds the contextual actions so the A label matches the focused item.
            NavigationManager.Instance.RefreshActions();
        }

        /// <summary>
        /// Toggles flip; Back and See Games raise the same events as their clicks; any other item
        /// does nothing.
        /// </summary>
        private void Activate(INavigableItem item)
        {
            switch (item)
            {
                case OnboardingToggle toggle:
                    toggle.Toggle();
                    return;
                case ZDButton button when button == BackBtn:
                    RequestBack?.Invoke();
                    return;
                case ZDButton button when button == SeeGamesBtn:
                    RequestNext?.Invoke();
                    return;
            }
        }

        /// <summary>
        /// The A label names the button's own action, or falls back to a generic select label for
        /// the toggle.
        /// </summary>
        private string CurrentActivateLabel() => (_items[_currentIndex]) switch
        {
            ZDButton b when b == SeeGamesBtn => LocalizationManager.GetString("onb_see_games"),
            ZDButton b when b == BackBtn => LocalizationManager.GetString("onb_back"),
            _ => LocalizationManager.GetString("select"),
        };

        public List<ContextualAction> GetAvailableActions()
        {
            // B always goes back regardless of focus; A's callback reads _currentIndex when
            // invoked.
            return new List<ContextualAction>
            {
                new ContextualAction
                {
                    InputButton = UIAction.B,
                    Label = LocalizationManager.GetString("onb_back"),
                    Callback = () => RequestBack?.Invoke()
                },
                new ContextualAction
                {
                    InputButton = UIAction.A,
                    Label = CurrentActivateLabel(),
                    Callback = () => Activate(_items[_currentIndex])
                }
            };
        }

        public void HandleAction(UIAction inputButton)
        {
            // Runs the first action bound to the pressed button; buttons without an action are
            // ignored.
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }
    }
}
