/*
 * Runs the customization settings page: a vertical list of setting rows moved through by keyboard
 * or gamepad, a hue slider that previews accent colors live and commits them on release, and a
 * looping preview of the chosen boot video. Row changes go on to the theme, accent and background
 * managers. File imports open a picker overlay that copies the file into a managed folder and then
 * refreshes the view model's option lists. OnLoaded subscribes to the view model and accent events
 * and OnUnloaded removes the same handlers and stops the preview. Boot preview requests share a
 * sequence counter so only the newest debounced request plays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRITEZA.PlatformControl.Settings.Profiles;
using ObdaVel.Navigation;
using SybeTix.Input;
using SybeTix.Interface;
using SybeTix.Localization;
using SybeTix.Navigation;
using SybeTix.Settings;
using SybeTix.Theming;
using SybeTix.Util;
using SybeTix.ViewModels;

namespace SybeTix.Controls
{
    public partial class CustomizationSettingControl : UserControl, INavigationZone
    {
        /// <summary>
        /// Setting rows in logical-tree order, gathered once in the constructor; _currentIndex
        /// indexes into this list, so MoveFocus, UpdateSelection and GetAvailableActions need it to
        /// be non-empty.
        /// </summary>
        private readonly List<INavigableItem> _items;
        private int _currentIndex = 0;
        public IVistaNavegable Navegador { get; set; }
        public NavigationLayer? OverlayNavLayer { get; set; }
        public Dictionary<Direction, INavigationZone> LinkedZones { get; } = new Dictionary<Direction, INavigationZone>();

        /// <summary>
        /// True while code writes the effective hue into the slider, so HueSlider_ValueChanged
        /// updates only the swatch and starts no preview.
        /// </summary>
        private bool _syncingHue;
        /// <summary>
        /// Last hue sent to SetManualAccentHue or read back from the accent manager; -1 before the
        /// first load, so any slider value differs from it.
        /// </summary>
        private double _committedHue = -1;
        /// <summary>
        /// Set during PreviewHue so that an AccentChanged raised by the preview does not write the
        /// effective hue back into the slider during a drag.
        /// </summary>
        private bool _previewing;

        // Margen fijo (15% de 192px); sin él, el foco entra al término de la barra de scroll.
        private const double EdgeMargin = 28;
        /// <summary>
        /// Lets SettingsContent_RequestBringIntoView pass through the request it raises itself
        /// through target.BringIntoView instead of handling it again.
        /// </summary>
        private bool _bringIntoViewGuard;

        private SettingsViewModel? _vm;
        /// <summary>
        /// Raised by every schedule and every stop; a debounced request plays only if the counter
        /// still holds the value it took.
        /// </summary>
        private int _bootPreviewSeq;
        /// <summary>
        /// Set while an overlay asks the preview to pause; ScheduleBootPreview does nothing until
        /// the resume request clears it.
        /// </summary>
        private bool _bootPreviewSuppressed;
        /// <summary>
        /// Path currently given to the media element, used only in the MediaFailed log line.
        /// </summary>
        private string? _bootPreviewPath;

        public CustomizationSettingControl()
        {
            InitializeComponent();
            // Only rows present right after InitializeComponent are navigable, since the list is
            // never appended to later.
            _items = this.FindLogicalChildren<SettingRowCtrl>().Cast<INavigableItem>().ToList();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // The rows save their setting (SettingRowCtrl); these hand the saved value on.
            op00.ValueChangedExternally += v => ThemeManager.ApplyTheme(v as string);
            op01.ValueChangedExternally += v => DynamicAccentManager.SetDynamicEnabled((bool)v);
            op04.ValueChangedExternally += v => DynamicAccentManager.SetGlowEnabled((bool)v);
            ctrl_03.Command = new RelayCommand<object>(_ => DynamicAccentManager.ResetToThemeDefault());
            op10.ValueChangedExternally += _ => MainWindow.Instance?.ApplyBackground();
            // The background import passes true for the settings hint and reapplies the background
            // once the name is saved; the boot video import below only saves the name.
            ctrl_09.Command = new RelayCommand<object>(_ => ImportInto(BackgroundLibrary.AllowedExtensions,
                "settings_background_browse_title", BackgroundLibrary.IsInManagedFolder, BackgroundLibrary.CopyIntoManagedAsync, true,
                name =>
                {
                    ProfileRuntime.Mutate(g => ((AppSettings)g).Background = name, _ => { });
                    MainWindow.Instance?.ApplyBackground();
                }));
            ctrl_06.Command = new RelayCommand<object>(_ => ImportInto(BootVideoLibrary.AllowedExtensions,
                "settings_boot_video_browse_title", BootVideoLibrary.IsInManagedFolder, BootVideoLibrary.CopyIntoManagedAsync, false,
                name => ProfileRuntime.Mutate(g => ((AppSettings)g).BootVideo = name, _ => { })));
        }

        /// <summary>
        /// Add a picture or a video: the file picked joins the managed folder (copied in, or taken
        /// as it is when it already lives there) and becomes the saved selection; the lists then
        /// reload with it selected.
        /// </summary>
        private void ImportInto(string[] extensions, string titleKey, Func<string, bool> inManagedFolder,
            Func<string, Task<string>> copyIn, bool pictureHint, Action<string> select)
        {
            var browser = new FileBrowserOverlay(extensions, titleKey, isPickerMode: true, showSettingsHint: pictureHint);
            // Runs on a pick. The overlay is busy while the file is copied and is hidden on
            // success; on failure it stays open and becomes usable again, so another file can be
            // chosen.
            browser.OnFileSelected = async path =>
            {
                browser.SetBusy(true);
                try
                {
                    // A file already inside the managed folder is reused by its file name; any
                    // other file is copied in, and the name the copy returns is stored.
                    string name = inManagedFolder(path) ? Path.GetFileName(path) : await copyIn(path);
                    MainWindow.Instance.HideOverlay();
                    select(name);
                    // Both option lists are refreshed whichever import ran, so the new entry is
                    // listed; this is skipped when the page is unloaded and _vm is null.
                    if (_vm != null)
                    {
                        await _vm.RefreshBackgroundOptionsAsync();
                        await _vm.RefreshBootVideoOptionsAsync();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogError($"[CustomizationSettingControl] import '{path}' failed: {ex.Message}");
                    browser.SetBusy(false);
                }
            };
            // The picker is shown on top of the existing overlay stack and is also pushed onto the
            // navigation manager's overlay stack.
            MainWindow.Instance.ShowOverlay(browser, replaceStack: false);
            NavigationManager.Instance.PushOverlay(browser);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Poblar combos al inyectar el VM — se re-puebla cada vez que se abre el panel.
            (DataContext as SettingsViewModel)?.RefreshThemeOptions();
            (DataContext as SettingsViewModel)?.RefreshBootVideoOptionsAsync();
            (DataContext as SettingsViewModel)?.RefreshBackgroundOptionsAsync();

            // The guard keeps this programmatic value from counting as a drag, so opening the page
            // neither previews nor changes the accent.
            _syncingHue = true;
            ctrl_02.Value = DynamicAccentManager.GetEffectiveHue();
            _syncingHue = false;
            // The value is read back from the slider, so the committed hue is the value the slider
            // actually holds after taking the effective hue.
            _committedHue = ctrl_02.Value;
            UpdateSwatch(DynamicAccentManager.GetEffectiveAccentColor());
            DynamicAccentManager.AccentChanged += OnAccentChanged;

            // _vm is captured only here, so a DataContext set after loading is not subscribed;
            // OnUnloaded detaches through this same reference.
            _vm = DataContext as SettingsViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += Vm_PropertyChanged;
                _vm.BootPreviewPauseRequested += PauseBootPreviewForOverlay;
                _vm.BootPreviewResumeRequested += ResumeBootPreviewAfterOverlay;
            }
            // Each load clears a pause left over from an earlier overlay before the first preview
            // is scheduled.
            _bootPreviewSuppressed = false;
            ScheduleBootPreview();
        }

        private void UpdateSwatch(Color color) => accentSwatch.Background = new SolidColorBrush(color);

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            DynamicAccentManager.AccentChanged -= OnAccentChanged;
            if (_vm != null)
            {
                _vm.PropertyChanged -= Vm_PropertyChanged;
                _vm.BootPreviewPauseRequested -= PauseBootPreviewForOverlay;
                _vm.BootPreviewResumeRequested -= ResumeBootPreviewAfterOverlay;
                _vm = null;
            }
            StopBootPreview();
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // El catálogo lo puebla DisplayVM de forma asíncrona — al terminar, el preview se resuelve.
            if (e.PropertyName == nameof(SettingsViewModel.BootVideoSelected))
                ScheduleBootPreview();
        }

        private void PauseBootPreviewForOverlay()
        {
            // StopBootPreview also raises the sequence, so a debounce that is already waiting is
            // dropped.
            _bootPreviewSuppressed = true;
            StopBootPreview();
        }

        private void ResumeBootPreviewAfterOverlay()
        {
            _bootPreviewSuppressed = false;
            ScheduleBootPreview();
        }

        // El MediaElement se libera al salir de la página.
        private void ScheduleBootPreview()
        {
            if (_bootPreviewSuppressed) return;
            // Debounce + cancelación: cambios rápidos no acumulan hilos ni stops desfasados.
            int seq = ++_bootPreviewSeq;
            // The selection is taken now, so the delayed play uses the id chosen at this moment; a
            // later change schedules its own newer request.
            var selection = _vm?.BootVideoSelected?.Id ?? string.Empty;
            // Not awaited; resolve errors are caught in ResolveBootPreviewPath and play errors in
            // PlayBootPreview.
            _ = Debounce(seq, selection);
        }

        /// <summary>
        /// Waits 300 ms, resolves the path on a worker thread, then plays, checking the sequence
        /// after each await because a newer schedule or a stop may have run in between. Three
        /// selections within 300 ms might take values 5, 6 and 7, and only the request holding 7
        /// passes both checks.
        /// </summary>
        private async System.Threading.Tasks.Task Debounce(int seq, string selection)
        {
            await System.Threading.Tasks.Task.Delay(300);
            if (seq != _bootPreviewSeq || _bootPreviewSuppressed) return;
            var path = await System.Threading.Tasks.Task.Run(() => ResolveBootPreviewPath(selection));
            if (seq != _bootPreviewSeq || _bootPreviewSuppressed) return;
            PlayBootPreview(path);
        }

        /// <summary>
        /// Any exception yields null, which PlayBootPreview shows as the placeholder.
        /// </summary>
        private static string? ResolveBootPreviewPath(string selection)
        {
            try
            {
                // Vacío = Builtin fijo — el preview replica lo que el arranque reproducirá.
                if (string.IsNullOrEmpty(selection))
                    return BootVideoLibrary.ResolveBuiltInVideo();
                // Only the first element of the returned tuple, the path, is used.
                return BootVideoLibrary.ResolveSelection(selection, "[CustomizationSettingControl] BootVideoPreview", "; showing placeholder").Item1;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[CustomizationSettingControl] BootVideoPreview resolve failed '{selection}': {ex.Message}");
                return null;
            }
        }

        private void PlayBootPreview(string? path)
        {
            try
            {
                // A null or empty path stops playback and shows the placeholder; any other path
                // restarts the video from zero with the new source.
                if (string.IsNullOrEmpty(path))
                {
                    StopBootPreview();
                    bootPreviewPlaceholder.Visibility = Visibility.Visible;
                    return;
                }

                bootPreviewPlaceholder.Visibility = Visibility.Collapsed;
                _bootPreviewPath = path;
                bootPreview.Position = TimeSpan.Zero;
                bootPreview.Source = new Uri(path);
                bootPreview.Play();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError($"[CustomizationSettingControl] BootVideoPreview play failed '{path}': {ex.Message}");
                bootPreviewPlaceholder.Visibility = Visibility.Visible;
            }
        }

        private void StopBootPreview()
        {
            // Raising the sequence discards any pending debounce.
            _bootPreviewSeq++;
            try
            {
                bootPreview.Stop();
                // Clearing the source releases the media; the placeholder is then hidden, so
                // callers that want it shown set it afterwards, as PlayBootPreview does.
                bootPreview.Source = null;
            }
            catch (Exception ex)
            {
                // A failed stop is only logged, and the fields below are reset anyway.
                Logger.Instance.Log($"[CustomizationSettingControl] BootVideoPreview stop failed: {ex.Message}");
            }
            _bootPreviewPath = null;
            bootPreviewPlaceholder.Visibility = Visibility.Collapsed;
        }

        // Preview en bucle puntual mientras la página navega el combo de video de arranque.
        private void BootPreview_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                bootPreview.Position = TimeSpan.Zero;
                bootPreview.Play();
            }
            catch (Exception ex)
            {
                Logger.Instance.Log($"[CustomizationSettingControl] BootVideoPreview loop failed: {ex.Message}");
            }
        }

        private void BootPreview_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Unlike StopBootPreview, this leaves the sequence unchanged and shows the placeholder
            // instead of hiding it.
            Logger.Instance.LogError($"[CustomizationSettingControl] BootVideoPreview MediaFailed path='{_bootPreviewPath ?? "(none)"}': {e.ErrorException?.Message}");
            try { bootPreview.Stop(); bootPreview.Source = null; } catch { }
            _bootPreviewPath = null;
            bootPreviewPlaceholder.Visibility = Visibility.Visible;
        }

        private void OnAccentChanged()
        {
            // Ignored during a slider preview. In other cases the swatch and slider follow the new
            // effective accent, and the committed hue moves with them so the next release does not
            // commit the same value again.
            if (_previewing) return;
            UpdateSwatch(DynamicAccentManager.GetEffectiveAccentColor());
            _syncingHue = true;
            ctrl_02.Value = DynamicAccentManager.GetEffectiveHue();
            _syncingHue = false;
            _committedHue = ctrl_02.Value;
        }

        private void HueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The swatch follows every value, including programmatic ones, but only user moves
            // start a live preview; _previewing is cleared in finally so an exception cannot leave
            // OnAccentChanged muted.
            UpdateSwatch(DynamicAccentManager.AccentColorForHue(e.NewValue));
            if (_syncingHue) return;
            _previewing = true;
            try { DynamicAccentManager.PreviewHue(e.NewValue); }
            finally { _previewing = false; }
        }

        private void HueSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e) => CommitHue();

        private void HueSlider_TouchUp(object sender, TouchEventArgs e) => CommitHue();

        private void CommitHue()
        {
            // Commits only when the slider moved at least 0.5 from the last committed hue: from
            // 120, a release at 120.3 is ignored while 121 is saved.
            if (Math.Abs(ctrl_02.Value - _committedHue) < 0.5) return;
            _committedHue = ctrl_02.Value;
            DynamicAccentManager.SetManualAccentHue(ctrl_02.Value);
        }

        public void FocusFirst()
        {
            UpdateSelection(_currentIndex);
        }

        public bool MoveFocus(Interface.Direction direction)
        {
            // While the current row's slider is active, every direction goes to the slider.
            // Otherwise Up and Down move to the next enabled row, and Left, Right or the end of
            // the list return false.
            var currentItem = (SettingRowCtrl)_items[_currentIndex];
            if (currentItem.IsSliderActive)
            {
                currentItem.AdjustSlider(direction);
                return true;
            }

            int step = direction == Interface.Direction.Up ? -1 : (direction == Interface.Direction.Down ? 1 : 0);
            if (step == 0) return false;

            int next = NextEnabledIndex(_currentIndex, step);

            if (next != _currentIndex)
            {
                UpdateSelection(next);
                return true;
            }

            return false;
        }

        // Indice del siguiente ítem activo — los controles deshabilitados no reciben foco.
        private int NextEnabledIndex(int from, int step)
        {
            // Items that are not SettingRowCtrl count as enabled. From index 2 stepping up with
            // row 1 disabled, the loop checks 1 and returns 0; if every row above is disabled it
            // returns 2 and the selection stays.
            for (int i = from + step; i >= 0 && i < _items.Count; i += step)
            {
                if (_items[i] is not SettingRowCtrl row || row.IsEnabled)
                    return i;
            }
            return from;
        }

        public void ClearSelection()
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        private void UpdateSelection(int index)
        {
            // The old row is cleared before the index changes, so calling with the same index, as
            // FocusFirst does, still leaves that row selected.
            _items[_currentIndex].IsSelected = false;
            _currentIndex = index;
            _items[_currentIndex].IsSelected = true;
            BringSettingIntoView(_items[_currentIndex] as FrameworkElement);
        }

        // El foco entrega: teclado/gamepad mueve el "cursor" lógico (IsSelected), no siempre el foco real.
        private void SettingsContent_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.NewFocus is FrameworkElement element)
                BringSettingIntoView(element);
        }

        // El targetRect arrastra la posición del foco interno del control anidado (combo->item), que el scroll
        // volvía a anclar al borde: se emite desde el límite del hijo y se inyecta la franja del setting completo.
        private void SettingsContent_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            if (_bringIntoViewGuard) return;
            if (e.TargetObject is not FrameworkElement target) return;
            var rect = e.TargetRect;
            // An empty target rect falls back to the element's full rendered size.
            if (rect.IsEmpty) rect = new Rect(0, 0, target.RenderSize.Width, target.RenderSize.Height);
            e.Handled = true;
            _bringIntoViewGuard = true;
            // Only the requested vertical band is kept; the new request re-enters this handler,
            // and the guard lets it go on to the scroll viewer.
            try { target.BringIntoView(new Rect(0, rect.Y, 0, rect.Height)); }
            finally { _bringIntoViewGuard = false; }
        }

        private void BringSettingIntoView(FrameworkElement element)
        {
            if (element == null) return;
            // The rect reaches EdgeMargin (28) past each side: a 200x60 row asks for 256x116
            // starting at (-28,-28), leaving a gap between the row and the viewport edge.
            element.BringIntoView(new Rect(
                -EdgeMargin,
                -EdgeMargin,
                element.ActualWidth + EdgeMargin * 2,
                element.ActualHeight + EdgeMargin * 2));
        }

        public List<ContextualAction> GetAvailableActions()
        {
            // The actions depend on whether the current row's slider is active. In that mode the
            // bumpers move the hue slider by 10, clamped to its Minimum and Maximum; each move
            // previews through HueSlider_ValueChanged and is committed only by HandleSliderDone.
            var current = (SettingRowCtrl)_items[_currentIndex];
            if (current.IsSliderActive)
            {
                return new List<ContextualAction>
                {
                    new() { InputButton = UIAction.B, Label = LocalizationManager.GetString("done"), Callback = HandleSliderDone },
                    new() { InputButton = UIAction.LeftBumper, Label = LocalizationManager.GetString("customization_hue_minus"), Callback = () => ctrl_02.Value = Math.Max(ctrl_02.Minimum, ctrl_02.Value - 10) },
                    new() { InputButton = UIAction.RightBumper, Label = LocalizationManager.GetString("customization_hue_plus"), Callback = () => ctrl_02.Value = Math.Min(ctrl_02.Maximum, ctrl_02.Value + 10) },
                };
            }
            return new List<ContextualAction>
            {
                new() { InputButton = UIAction.B, Label = LocalizationManager.GetString("back"), Callback = () => Return() },
                new() { InputButton = UIAction.A, Label = LocalizationManager.GetString("select"), Callback = () => Select((SettingRowCtrl)_items[_currentIndex]) }
            };
        }

        public void HandleAction(UIAction inputButton)
        {
            // The list is rebuilt on each press so the mapping matches the current slider mode; a
            // button with no matching action does nothing.
            var actions = GetAvailableActions();
            actions.FirstOrDefault(a => a.InputButton == inputButton)?.Callback?.Invoke();
        }

        private void Return()
        {
            // Every row is deselected before zone 0 takes focus.
            ClearSelection();
            NavigationManager.Instance.SetCurrentZone(0);
            NavigationManager.Instance.FocusCurrentZone();
        }

        private void Select(SettingRowCtrl row)
        {
            Logger.Instance.Log("[CustomizationSettingControl] - Select");
            row.ActivateChildControl();
        }

        public void HandleSliderDone()
        {
            var currentItem = (SettingRowCtrl)_items[_currentIndex];
            if (currentItem.IsSliderActive)
            {
                // The hue is committed here because bumper and direction changes never raise the
                // mouse or touch release handlers that also call CommitHue.
                currentItem.DeactivateChildControl();
                CommitHue();
            }
        }
    }
}
