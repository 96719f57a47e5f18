using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SybeTix.Interface;

namespace SybeTix.Controls.Onboarding
{
    // Toggle del tutorial (P2/P3). Célula clicable que alterna un ToggleControl inline;
    // el estado no lo gestiona el foco, así que IsOn vive fuera de IsSelectedProperty.
    public partial class OnboardingToggle : UserControl, INavigableItem
    {
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(OnboardingToggle),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public OnboardingToggle()
        {
            InitializeComponent();
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public void SetSelected(bool selected) => IsSelected = selected;

        /// <summary>
        /// Intentionally empty: selection is shown through IsSelected, not keyboard focus.
        /// </summary>
        public void FocusItem()
        {
        }

        public string Label
        {
            get => LabelText.Text;
            set => LabelText.Text = value;
        }

        /// <summary>
        /// On/off state lives in the inner ToggleControl, independent of IsSelected.
        /// </summary>
        public bool IsOn => Inner.IsChecked;

        public void SetOn(bool state) => Inner.SetChecked(state);

        public void Toggle() => Inner.Toggle();

        /// <summary>
        /// Handlers attach directly to the inner control, so they fire for taps and for Toggle or
        /// SetOn calls alike.
        /// </summary>
        public event Action<bool> ValueChanged
        {
            add { Inner.ValueChanged += value; }
            remove { Inner.ValueChanged -= value; }
        }

        // Célula completa clicable: el tap (ratón o táctil) sobre Root alterna el ToggleControl.
        private void Root_Tap(object sender, InputEventArgs e)
        {
            if (e is MouseButtonEventArgs { StylusDevice: not null }) return;
            Inner.Toggle();
        }
    }
}
