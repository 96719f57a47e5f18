/*
 * Runs the first-launch tutorial as an overlay. It builds an ordered list of pages and shows the
 * first one, then moves between pages only when the animation orchestrator reports that its
 * transition clips are done. A page raises RequestNext or RequestBack, and the host asks the
 * orchestrator to advance, go back or play the reveal. The orchestrator's AdvanceReady, BackReady
 * and RevealComplete events then drive GoToStep or the persisted close. _stepIndex indexes both
 * _pages and the navigation layer's zones, because each page is registered as a zone in the same
 * order. Closing happens at most once, guarded by _closing, and disposes the orchestrator before
 * the host fades out and removes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SybeTix.Deki;
using SybeTix.Devices;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Navigation;
using SybeTix.Util;

using ObdaVel.Navigation;
namespace SybeTix.Controls.Onboarding
{
    // Host del tutorial de primer arranque. El orden welcome → consolemode → (hardwarecontrol si procede) →
    // cierre se compone aquí. Persiste los toggles y marca el onboarding como completado sólo al cerrar
    // tras la última página; el cierre manual (B en P1) no persiste nada.
    public partial class OnboardingHost : UserControl, INavigationZone
    {
        private const bool ForceSingleDecisionStep = false;

        /// <summary>
        /// The list order is the step order, and index i here is also zone i in _navLayer, because
        /// BuildFlow fills both in one loop.
        /// </summary>
        private readonly List<IOnboardingPage> _pages = new List<IOnboardingPage>();
        private WelcomePage _welcome;
        private ConsolePage _console;
        /// <summary>
        /// Stays null when the device cannot suppress; FinishAndClose then treats the hardware
        /// toggle as off.
        /// </summary>
        private HardwarePage _hardware;

        private int _stepIndex;
        /// <summary>
        /// Counts the pages after the welcome page and sizes the progress bar: 2 with the hardware
        /// page, 1 without.
        /// </summary>
        private int _decisionSteps;
        private bool _canSuppress;
        /// <summary>
        /// Makes FinishAndClose and CancelAndClose one-shot, so Teardown and the orchestrator's
        /// Dispose are not repeated.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// One transform shared by every page as PageHost's render transform; SwapScreen animates
        /// its X for the slide-in.
        /// </summary>
        private readonly TranslateTransform _slide = new TranslateTransform();
        private readonly NavigationLayer _navLayer = new NavigationLayer();
        private readonly AnimationManager _animation;
        private readonly DekiOnboardingOrchestrator _orchestrator;
        /// <summary>
        /// Played only from the last page through RequestReveal; its completion leads to
        /// FinishAndClose, which persists the choices.
        /// </summary>
        private readonly IReadOnlyList<DekiClip> _revealClips = new[]
        {
            new DekiClip(Path.Combine(AppContext.BaseDirectory, "Resources", "Deki", "deki_reveal.json"))
        };

        private const string LogoRelativePath = @"Images\logo-white-stroke.png";

        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();

        public IVistaNavegable Navegador { get; set; }
        public NavigationLayer OverlayNavLayer { get; set; }

        public OnboardingHost()
        {
            InitializeComponent();
            LoadLogo();
            PageHost.RenderTransform = _slide;
            OverlayNavLayer = _navLayer;
            // The orchestrator's events are wired here, before the first EnterStep call at the end
            // of the constructor.
            _animation = new AnimationManager(DekiView);
            _orchestrator = new DekiOnboardingOrchestrator(_animation);
            _orchestrator.AdvanceReady += OnAdvanceReady;
            _orchestrator.BackReady += OnBackReady;
            _orchestrator.RevealComplete += OnRevealComplete;
            // BuildFlow must run before ApplyPage(_pages[0]), which reads the list it fills.
            BuildFlow();
            // Al abrir el overlay se muestra siempre P1.
            ApplyPage(_pages[0]);
            Logger.Instance.Log($"[Onboarding] Lanzado decisionSteps={_decisionSteps} " +
                                $"CanSuppress={_canSuppress} device={DeviceManager.Instance.GetDetectedDevice()}");
            // _stepIndex is still 0 here, so the welcome page's clips start.
            _orchestrator.EnterStep(CurrentPage.DekiClips);
        }

        private IOnboardingPage CurrentPage => _pages[_stepIndex];

        private void BuildFlow()
        {
            _canSuppress = DeviceManager.Instance.CanSuppress;
            // Example: CanSuppress true gives three pages (welcome, console, hardware) and 2
            // decision steps; false gives two pages and 1 step.
            _decisionSteps = _canSuppress ? 2 : 1;

            _welcome = new WelcomePage();
            _console = new ConsolePage();
            _pages.Add(_welcome);
            _pages.Add(_console);
            if (_canSuppress)
            {
                _hardware = new HardwarePage();
                _pages.Add(_hardware);
            }

            foreach (var page in _pages)
            {
                page.RequestNext += OnPageNext;
                page.RequestBack += OnPageBack;
                _navLayer.RegisterZone(page);
            }
            // Zone 0 is the welcome page, matching _stepIndex 0.
            _navLayer.SetCurrentZone(0);
        }

        private void OnPageNext()
        {
            // Input that arrives during a transition is dropped, so a double press cannot advance
            // twice or index past the list.
            if (_orchestrator.IsTransitioning) return;
            CurrentPage.ClearSelection();
            // Any page but the last asks for an advance. The last page, at index Count-1 (2 with
            // three pages), plays the reveal instead.
            if (_stepIndex < _pages.Count - 1)
                _orchestrator.RequestAdvance();
            else
                _orchestrator.RequestReveal(_revealClips);
        }

        private void OnPageBack()
        {
            if (_orchestrator.IsTransitioning) return;
            // Back on the welcome page (index 0) has no earlier page, so it closes without
            // persisting anything.
            if (_stepIndex > 0)
            {
                CurrentPage.ClearSelection();
                _orchestrator.RequestBack();
            }
            else CancelAndClose();
        }

        /// <summary>
        /// _stepIndex changes only through these handlers, after the orchestrator signals, never
        /// directly from the page events.
        /// </summary>
        private void OnAdvanceReady() => GoToStep(_stepIndex + 1, forward: true);
        private void OnBackReady() => GoToStep(_stepIndex - 1, forward: false);
        private void OnRevealComplete() => FinishAndClose();

        private void GoToStep(int newIndex, bool forward)
        {
            _stepIndex = newIndex;
            // Keeps the active navigation zone in step with the shown page.
            _navLayer.SetCurrentZone(_stepIndex);
            Logger.Instance.Log($"[Onboarding] paso -> {_stepIndex} ({_pages[_stepIndex].GetType().Name})");
            SwapScreen((UserControl)_pages[_stepIndex], forward);
        }

        // fade out → cambiar contenido → slide in + fade in.
        private void SwapScreen(UserControl page, bool forward)
        {
            // With client-area animations turned off in the system, the page is swapped at once
            // and the offset and opacity are set to their resting values of 0 and 1.
            if (!SystemParameters.ClientAreaAnimation)
            {
                ApplyPage((IOnboardingPage)page);
                _slide.X = 0;
                PageHost.Opacity = 1;
                _orchestrator.EnterStep(CurrentPage.DekiClips);
                return;
            }

            // Timeline: a 120 ms fade-out, then ApplyPage, then a 180 ms slide and a 180 ms
            // fade-in together; the next clips start only when the fade-in completes.
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
            fadeOut.Completed += (s, e) =>
            {
                ApplyPage((IOnboardingPage)page);
                // Forward enters from the right (+60 px), back from the left (−60 px), and both
                // ease to 0.
                _slide.X = forward ? 60 : -60;
                var slideIn = new DoubleAnimation(_slide.X, 0, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
                fadeIn.Completed += (s2, e2) => _orchestrator.EnterStep(CurrentPage.DekiClips);
                _slide.BeginAnimation(TranslateTransform.XProperty, slideIn);
                PageHost.BeginAnimation(OpacityProperty, fadeIn);
            };
            PageHost.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void ApplyPage(IOnboardingPage page)
        {
            PageHost.Content = page;
            // The player sizes its surface from its own width, so it is given the page's zone.
            var zone = page.DekiZone;
            Canvas.SetLeft(DekiView, zone.X);
            Canvas.SetTop(DekiView, zone.Y);
            DekiView.Width = zone.Width;
            DekiView.Height = zone.Height;
            // After focus, the progress bar is redrawn from the page's DecisionNumber, which is 0
            // on the welcome page.
            page.FocusFirst();
            UpdateProgress(page.DecisionNumber);
        }

        private void LoadLogo()
        {
            try
            {
                // A missing file or a decode error only logs; LogoImage stays empty and the
                // tutorial continues.
                string p = Path.Combine(AppContext.BaseDirectory, LogoRelativePath);
                if (!File.Exists(p))
                {
                    Logger.Instance.Log("[Onboarding] logo no encontrado: " + p);
                    return;
                }
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole image during EndInit, and decoding at 96 px wide keeps
                // the cached bitmap small.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(p);
                bi.DecodePixelWidth = 96;
                bi.EndInit();
                DecodeAudit.Log("Onboarding", p, 96, bi);
                LogoImage.Source = bi;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log("[Onboarding] logo no cargado: " + ex.Message);
            }
        }

        // decisionNumber 0 = P1 (welcome): sin barra de progreso ni contador. 1..N = P2/P3: segmentos + "N/M".
        private void UpdateProgress(int decisionNumber)
        {
            if (decisionNumber == 0)
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
                return;
            }
            ProgressPanel.Visibility = Visibility.Visible;
            // Segments are rebuilt on every page change. Example: with 2 steps and decisionNumber
            // 1, segment 1 gets the accent brush and segment 2 the dark one; with decisionNumber 2
            // both are accent.
            ProgressSegments.Children.Clear();
            for (int i = 1; i <= _decisionSteps; i++)
            {
                var seg = new Border
                {
                    Width = 56, Height = 6, CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // A resource reference, so the segment picks up later changes to the named brush.
                seg.SetResourceReference(Border.BackgroundProperty,
                    i <= decisionNumber ? "zd_AccentBrush" : "zd_ItemDarkBrush");
                ProgressSegments.Children.Add(seg);
            }
            // Con un solo paso de decisión la barra sola ya lo informa; el contador quedaría redundante.
            if (_decisionSteps >= 2)
            {
                // The format gets decisionNumber and _decisionSteps, e.g. 2 and 2 on the hardware
                // page.
                ProgressCounter.Text = string.Format(Localization.LocalizationManager.GetString("onb_step_counter"), decisionNumber, _decisionSteps);
                ProgressCounter.Visibility = Visibility.Visible;
            }
            else ProgressCounter.Visibility = Visibility.Collapsed;
        }

        // Tras la última página: aplica toggles, persiste y marca el onboarding como completado.
        private void FinishAndClose()
        {
            if (_closing) return;
            _closing = true;
            try
            {
                // The settings step is wrapped so that an error is only logged and Teardown still
                // runs.
                bool consoleMode = _console.ConsoleMode;
                bool playIntro = _console.PlayIntro;
                bool hardwareControl = _hardware?.HardwareControl ?? false;
                OnboardingSettingsApplier.Apply(consoleMode, playIntro, hardwareControl);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("[Onboarding] Error aplicando settings: " + ex.Message);
            }
            Teardown();
        }

        // B en P1: cierre manual sin tocar nada.
        private void CancelAndClose()
        {
            if (_closing) return;
            _closing = true;
            Logger.Instance.Log("[Onboarding] cancelado en P1 (B): sin persistir OnboardingCompleted");
            Teardown();
        }

        private void Teardown()
        {
            // The orchestrator is disposed before the 250 ms fade. When the fade ends, the overlay
            // is popped with any error ignored, and the host removes itself if its parent is a
            // Panel.
            CurrentPage.ClearSelection();
            _orchestrator.Dispose();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
            fadeOut.Completed += (s, e) =>
            {
                try { NavigationManager.Instance.PopOverlay(); } catch { }
                if (Parent is System.Windows.Controls.Panel p) p.Children.Remove(this);
                Logger.Instance.Log("[Onboarding] host desmontado");
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        // El host delega navegación y comportamiento a la página activa.
        public void FocusFirst() => CurrentPage.FocusFirst();
        /// <summary>
        /// MoveFocus is passed through without the transition check, so focus can still move while
        /// only HandleAction presses are ignored.
        /// </summary>
        public bool MoveFocus(Direction direction) => CurrentPage.MoveFocus(direction);
        public void ClearSelection() => CurrentPage.ClearSelection();
        public List<ContextualAction> GetAvailableActions() => CurrentPage.GetAvailableActions();
        public void HandleAction(UIAction inputButton)
        {
            if (_orchestrator.IsTransitioning) return;
            CurrentPage.HandleAction(inputButton);
        }
    }
}
