/*
 * Onboarding page with two toggles, for console mode and the intro video, plus Back and Next
 * buttons driven by directional input. Both toggles start on, and the host reads them through
 * ConsoleMode and PlayIntro. Focus moves along _items one step at a time. A activates the focused
 * item, and B always raises RequestBack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObdaVel.Navigation;
using SybeTix.Deki;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Luces;
using SybeTix.Navigation;
using SybeTix.Util;

namespace SybeTix.Controls.Onboarding
{
    public partial class ConsolePage : UserControl, IOnboardingPage
    {
        /// <summary>
        /// List order sets focus order: Up or Left moves toward the first toggle, and Down or Right
        /// moves toward Next.
        /// </summary>
        private readonly List<INavigableItem> _items;
        /// <summary>
        /// Starts at 0, so CurrentActivateLabel has a valid item even before FocusFirst is called.
        /// </summary>
        private int _currentIndex = 0;

        public bool ConsoleMode => ConsoleToggle.IsOn;
        public bool PlayIntro => IntroToggle.IsOn;

        public IReadOnlyList<DekiClip> DekiClips { get; } = new[]
        {
            new DekiClip(Path.Combine(AppContext.BaseDirectory, "Resources", "Deki", "deki_console_mode.json")),
        };

        public IVistaNavegable Navegador { get; set; } = null;
        public ObdaVel.Navigation.NavigationLayer OverlayNavLayer { get; set; } = null;
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new();

        public ConsolePage()
        {
            InitializeComponent();

            ConsoleToggle.Label = LocalizationManager.GetString("onb_p2_console_mode");
            IntroToggle.Label = LocalizationManager.GetString("onb_p2_intro_video");
            ConsoleToggle.SetOn(true);
            IntroToggle.SetOn(true);

            ConsoleToggle.ValueChanged += v =>
                Logger.Instance.Log($"[Onboarding] toggle ConsoleMode={v}");
            IntroToggle.ValueChanged += v =>
                Logger.Instance.Log($"[Onboarding] toggle PlayIntroVideo={v}");

            // Mouse clicks raise the same events that Activate raises for the A button.
            BackBtn.Click += (s, e) => RequestBack?.Invoke();
            NextBtn.Click += (s, e) => RequestNext?.Invoke();

            _items = new List<INavigableItem>
            {
                ConsoleToggle,
                IntroToggle,
                BackBtn,
                NextBtn
            };
        }

        public int DecisionNumber => 1;

        public Rect DekiZone => new Rect(1180, 300, 600, 560);

        public event Action RequestNext;
        public event Action RequestBack;

        public void FocusFirst() => UpdateSelection(0);

        /// <summary>
        /// Focus does not wrap. For example, on NextBtn (index 3), Down gives 4, which is out of
        /// range, so the method returns false and the selection stays the same.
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
            // The old item is deselected before the index changes. Clamping makes an out-of-range
            // index, such as 9, land on the last item (3).
            _items[_currentIndex].IsSelected = false;
            _currentIndex = Math.Clamp(index, 0, _items.Count - 1);
            _items[_currentIndex].IsSelected = true;
            // Rebuilds the contextual actions so the A label follows the newly focused item.
            NavigationManager.Instance.RefreshActions();
        }

        /// <summary>
        /// Toggles flip; Back and Next raise their events; any other item type does nothing.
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
                case ZDButton button when button == NextBtn:
                    RequestNext?.Invoke();
                    return;
            }
        }

        private string CurrentActivateLabel() => (_items[_currentIndex]) switch
        {
            ZDButton b when b == NextBtn => LocalizationManager.GetString("onb_next"),
            ZDButton b when b == BackBtn => LocalizationManager.GetString("onb_back"),
            _ => LocalizationManager.GetString("select"),
        };

        /// <summary>
        /// The A callback reads _currentIndex when it is invoked, not when the list is built, so it
        /// always acts on the item focused at that moment.
        /// </summary>
        public List<ContextualAction> GetAvailableActions()
        {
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
            // Builds the list each time and runs the first action bound to the button; buttons
            // without an action are ignored.
            GetAvailableActions().FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }
    }
}
