/*
 * Shows the first tutorial page: a greeting clip, plus a detected-device line and a second clip
 * when the device is recognized, and a single start button. It acts both as a tutorial page and as
 * a navigation zone with one item, so focus never moves within it and selection always lands on
 * the start button. The button click and controller A raise RequestNext, and controller B raises
 * RequestBack; the host decides what those events do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BRITEZA.PlatformControl.Models;
using SybeTix.Deki;
using SybeTix.Devices;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Navigation;
using SybeTix.Util;

using ObdaVel.Navigation;
namespace SybeTix.Controls.Onboarding
{
    // P1 del tutorial: bienvenida + detección del dispositivo.
    public partial class WelcomePage : UserControl, IOnboardingPage, INavigationZone
    {
        private readonly List<INavigableItem> _items;
        private int _currentIndex;

        public IVistaNavegable Navegador { get; set; }
        public NavigationLayer OverlayNavLayer { get; set; }
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();
        /// <summary>
        /// 0 tells the host to hide the progress bar and counter.
        /// </summary>
        public int DecisionNumber => 0;
        /// <summary>
        /// The rectangle where the host places DekiView while this page is shown.
        /// </summary>
        public Rect DekiZone => new Rect(630, 170, 660, 620);

        public IReadOnlyList<DekiClip> DekiClips { get; }

        private static string ClipPath(string file) =>
            Path.Combine(AppContext.BaseDirectory, "Resources", "Deki", file);

        public WelcomePage()
        {
            InitializeComponent();

            // The greeting always plays first; the device clip is appended second only for a
            // recognized device.
            var clips = new List<DekiClip> { new DekiClip(ClipPath("deki_greeting.json")) };
            if (DeviceManager.Instance.IsRecognizedDevice)
            {
                DetectedLine.Text = string.Format(Localization.LocalizationManager.GetString("onb_p1_detected"), DeviceManager.Instance.DisplayName);
                DetectedLine.Visibility = Visibility.Visible;
                clips.Add(new DekiClip(ClipPath("deki_device_detected.json")));
            }
            DekiClips = clips;

            StartBtn.Click += (s, e) => RequestNext?.Invoke();

            _items = new List<INavigableItem> { StartBtn };
        }

        public event Action RequestNext;
        public event Action RequestBack;

        public void FocusFirst()
        {
            UpdateSelection(_currentIndex);
        }

        /// <summary>
        /// Returns false for every direction, since the page has a single item.
        /// </summary>
        public bool MoveFocus(Direction direction) => false;

        public void ClearSelection()
        {
            foreach (var item in _items) item.IsSelected = false;
        }

        private void UpdateSelection(int index)
        {
            if (_items.Count == 0) return;
            _items[_currentIndex].IsSelected = false;
            // With one item, any index clamps to 0.
            _currentIndex = Math.Clamp(index, 0, _items.Count - 1);
            _items[_currentIndex].IsSelected = true;
            NavigationManager.Instance.RefreshActions();
        }

        public List<ContextualAction> GetAvailableActions() => new List<ContextualAction>
        {
            new ContextualAction { InputButton = UIAction.B, Label = Localization.LocalizationManager.GetString("onb_back"), Callback = () => RequestBack?.Invoke() },
            new ContextualAction { InputButton = UIAction.A, Label = Localization.LocalizationManager.GetString("onb_start"), Callback = () => RequestNext?.Invoke() }
        };

        public void HandleAction(UIAction inputButton)
        {
            // Builds a fresh action list and runs the first action whose button matches; other
            // buttons do nothing.
            var a = GetAvailableActions().FirstOrDefault(x => x.InputButton == inputButton);
            a?.Callback?.Invoke();
        }
    }
}
