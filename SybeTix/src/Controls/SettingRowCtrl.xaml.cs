/*
 * Shows one settings row that binds a named child control to a property of AppSettings chosen by
 * SettingKey. When the template is applied, the row finds the child by ControlName, subscribes to
 * its change event and, for a toggle, loads the current value from ProfileRuntime.Global. Each
 * change from the child or from Value is written back by reflection inside ProfileRuntime.Mutate,
 * then reported through ValueChangedExternally and ValueChangedCommand. For keyboard or pad
 * navigation, ActivateChildControl acts according to the child's type. A slider enters an adjust
 * mode that AdjustSlider steps through until DeactivateChildControl ends it.
 */
using BRITEZA.PlatformControl.Settings;
using BRITEZA.PlatformControl.Settings.Profiles;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SybeTix.Interface;
using SybeTix.Navigation;
using SybeTix.Settings;
using SybeTix.Util;

namespace SybeTix.Controls
{
    public class SettingRowCtrl : ContentControl, INavigableItem
    {
        #region Nav
        /// <summary>
        /// Set by ActivateChildControl when the child is a Slider and cleared by
        /// DeactivateChildControl; AdjustSlider does nothing while it is false.
        /// </summary>
        bool _sliderActive = false;

        /// <summary>
        /// Name passed to FindName inside the template content during OnApplyTemplate; with the
        /// empty default no child control is bound.
        /// </summary>
        public static readonly DependencyProperty ControlNameProperty =
        DependencyProperty.Register("ControlName", typeof(string), typeof(SettingRowCtrl),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.None));

        public string ControlName
        {
            get => (string)GetValue(ControlNameProperty);
            set => SetValue(ControlNameProperty, value);
        }

        public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register("IsSelected", typeof(bool), typeof(SettingRowCtrl),
        new FrameworkPropertyMetadata(false,
        FrameworkPropertyMetadataOptions.AffectsRender,
        OnIsSelectedChanged));

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        /// <summary>
        /// UpdateVisualState only reapplies Enabled and opacity, so a selection change refreshes
        /// those and nothing else.
        /// </summary>
        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SettingRowCtrl)?.UpdateVisualState();
        }

        /// <summary>
        /// Defaults to true; UpdateVisualState copies it into IsEnabled, which ActivateChildControl
        /// checks.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.Register("Enabled", typeof(bool), typeof(SettingRowCtrl),
                new PropertyMetadata(true, OnEnabledChanged));

        public bool Enabled
        {
            get => (bool)GetValue(EnabledProperty);
            set => SetValue(EnabledProperty, value);
        }

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SettingRowCtrl)?.UpdateVisualState();
        }

        public void SetSelected(bool selected)
        {
            IsSelected = selected;
        }

        public void FocusItem()
        {
            Focus();
        }

        private void UpdateVisualState()
        {
            IsEnabled = Enabled;
            // Disabled rows stay visible but dimmed to 30% opacity.
            Opacity = Enabled ? 1.0 : 0.3;
        }
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Encontrar el ContentPresenter dentro del Template por su nombre
            ContentPresenter presenter = GetTemplateChild("PART_Content") as ContentPresenter;

            // FindName searches the namescope of the presented content; if PART_Content is missing
            // or ControlName is empty, _control keeps its previous value (null at first), so the
            // two calls below do nothing.
            FrameworkElement content = presenter?.Content as FrameworkElement;
            if (content != null && !string.IsNullOrEmpty(ControlName))
            {
                _control = content.FindName(ControlName) as FrameworkElement;                
            }
            SubscribeAction();
            AssignControlValue();
        }

        private void SubscribeAction()
        {
            if (_control != null)
            {
                // The compiler picks whichever ControlValueChanged overload (bool or string)
                // matches each control's event signature; other control types are not subscribed.
                switch (_control)
                {
                    case ToggleControl ctrl:
                        ctrl.ValueChanged += ControlValueChanged;
                        break;
                    case ComboBoxControl ctrl:
                        ctrl.ValueChanged += ControlValueChanged;
                        break;
                    case System.Windows.Controls.Slider slider:
                        slider.ValueChanged += Slider_ValueChanged;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Each slider move writes straight into the profile. Convert.ChangeType turns the double
        /// into the property type, so 42.5 written to an int property becomes 42 because of
        /// round-half-to-even.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SettingKey == null) return;

            // A SettingKey that names no AppSettings property skips the write, the event and the
            // command.
            PropertyInfo? prop = typeof(AppSettings).GetProperty(SettingKey);
            if (prop != null)
            {
                ProfileRuntime.Mutate(
                    g => prop.SetValue(g, Convert.ChangeType(e.NewValue, prop.PropertyType)),
                    _ => { });

                // Listeners and the command run only after the setting has been stored.
                ValueChangedExternally?.Invoke(e.NewValue);

                if (ValueChangedCommand?.CanExecute(e.NewValue) == true)
                    ValueChangedCommand.Execute(e.NewValue);
            }
        }

        private void ControlValueChanged(bool newValue)
        {
            if (SettingKey == null) return;

            var prop = typeof(AppSettings).GetProperty(SettingKey);
            if (prop != null)
            {
                ProfileRuntime.Mutate(
                    g => prop.SetValue(g, Convert.ChangeType(newValue, prop.PropertyType)),
                    _ => { });

                ValueChangedExternally?.Invoke(newValue);

                if (ValueChangedCommand?.CanExecute(newValue) == true)
                    ValueChangedCommand.Execute(newValue);
            }
        }

        /// <summary>
        /// Used for combo box selections; Convert.ChangeType parses the string, so "3" fits an int
        /// property, while a non-numeric string throws FormatException.
        /// </summary>
        private void ControlValueChanged(string newValue)
        {
            if (SettingKey == null) return;

            PropertyInfo? prop = typeof(AppSettings).GetProperty(SettingKey);
            if (prop != null)
            {
                ProfileRuntime.Mutate(
                    g => prop.SetValue(g, Convert.ChangeType(newValue, prop.PropertyType)),
                    _ => { });

                ValueChangedExternally?.Invoke(newValue);

                if (ValueChangedCommand?.CanExecute(newValue) == true)
                    ValueChangedCommand.Execute(newValue);
            }
        }

        private void AssignBoolControlValue(ToggleControl ctrl)
        {
        }


        /// <summary>
        /// Called by navigation to act on the child: a toggle flips, a slider enters adjust mode, a
        /// combo box opens its overlay and a button runs its command.
        /// </summary>
        public void ActivateChildControl()
        {

            Logger.Instance.Log("[SettingRowCtrl] - ActivateChildControl");
            // IsEnabled mirrors Enabled through UpdateVisualState.
            if (!IsEnabled)
            {
                Logger.Instance.Log("[SettingRowCtrl] - Control is not enabled, wont activate child control.");
                return;
            }
            // Ruta al control interno  
            if (_control != null)
            {
                switch (_control)
                {
                    case ToggleControl toggle:
                        toggle.Toggle();
                        break;
                    case System.Windows.Controls.Slider slider:
                        // The flag is set before OverrideActions runs; DeactivateChildControl
                        // clears it and calls OverrideActions again, so the two calls bracket the
                        // adjust mode.
                        _sliderActive = true;
                        NavigationManager.Instance.OverrideActions();
                        break;
                    case ComboBoxControl cbx:
                        cbx.OpenItemOverlay();
                        break;
                    case Button btnCtrl:
                        // Ejecutar el comando asociado si existe
                        if (btnCtrl.Command != null && btnCtrl.Command.CanExecute(null))
                        {
                            btnCtrl.Command.Execute(null);
                        }
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Only toggles get an initial value. The property is read from the runtime type of
        /// ProfileRuntime.Global, and a missing property or a non-bool value leaves the toggle
        /// unchanged.
        /// </summary>
        private void AssignControlValue()
        {
            if (_control != null && SettingKey != null)
            {
                var val = ProfileRuntime.Global.GetType().GetProperty(SettingKey)?.GetValue(ProfileRuntime.Global);
                switch (_control)
                {
                    case ToggleControl ctrl:
                        if(val is bool boolVal)
                        {
                            ctrl.SetChecked(boolVal);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        public void DeactivateChildControl()
        {
            _sliderActive = false;                   // 2) bloquear ajuste
            NavigationManager.Instance.OverrideActions();     // 3) re-capturar teclas
        }

        public bool IsSliderActive => _sliderActive;

        /// <summary>
        /// Moves one unit per call, clamped to the slider's range: with Value 99.5 and Maximum 100,
        /// Right gives Min(100, 100.5) = 100. Setting Value raises Slider_ValueChanged, so each
        /// step is saved. Directions other than Left and Right are ignored.
        /// </summary>
        public void AdjustSlider(Direction direction)
        {
            if (_control is System.Windows.Controls.Slider slider && _sliderActive)
            {
                double step = 1;
                if(direction == Direction.Left)
                {
                    slider.Value = Math.Max(slider.Minimum, slider.Value - step);
                }
                else if(direction == Direction.Right)
                {
                    slider.Value = Math.Min(slider.Maximum, slider.Value + step);
                }                
            }
        }
        

        /// <summary>
        /// Name of the AppSettings property this row edits; while it is null, every read and write
        /// path returns early.
        /// </summary>
        public static readonly DependencyProperty SettingKeyProperty =
            DependencyProperty.Register("SettingKey", typeof(string), typeof(SettingRowCtrl), new PropertyMetadata(null, OnSettingKeyChanged));

        public string SettingKey
        {
            get => (string)GetValue(SettingKeyProperty);
            set => SetValue(SettingKeyProperty, value);
        }

        private static void OnSettingKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { }

        /// <summary>
        /// Setting Value from code or a binding saves it through the same path as the child
        /// controls. The default null does not invoke the callback.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(SettingRowCtrl), new PropertyMetadata(null, OnValueChanged));

        public object Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Raised with the new value after each save, whether it came from the child control or
        /// from Value.
        /// </summary>
        public event Action<object> ValueChangedExternally;

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SettingRowCtrl ctrl && ctrl.SettingKey != null)
            {
                PropertyInfo? prop = typeof(AppSettings).GetProperty(ctrl.SettingKey);
                if (prop != null)
                {
                    // Convert.ChangeType returns null for a null value only when the target is a
                    // reference type; for a value-type property it throws.
                    ProfileRuntime.Mutate(
                        g => prop.SetValue(g, Convert.ChangeType(e.NewValue, prop.PropertyType)),
                        _ => { });

                    ctrl.ValueChangedExternally?.Invoke(e.NewValue);

                    if (ctrl.ValueChangedCommand?.CanExecute(e.NewValue) == true)
                        ctrl.ValueChangedCommand.Execute(e.NewValue);
                }
            }
        }

        /// <summary>
        /// Optional command that runs with the new value after each save, only when CanExecute
        /// returns true.
        /// </summary>
        public static readonly DependencyProperty ValueChangedCommandProperty =
            DependencyProperty.Register(nameof(ValueChangedCommand), typeof(ICommand), typeof(SettingRowCtrl), new PropertyMetadata(null));
        public ICommand ValueChangedCommand
        {
            get => (ICommand)GetValue(ValueChangedCommandProperty);
            set => SetValue(ValueChangedCommandProperty, value);
        }
        /// <summary>
        /// Child found by ControlName; null until a template with matching content has been
        /// applied.
        /// </summary>
        private FrameworkElement _control;       // final ToggleControl / Slider

        static SettingRowCtrl()
        {
            // Makes the row use the default style keyed to its own type, which supplies the
            // template holding PART_Content.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(SettingRowCtrl),
                new FrameworkPropertyMetadata(typeof(SettingRowCtrl)));
        }
    }
}
