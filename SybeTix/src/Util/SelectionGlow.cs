/*
 * Shows a glow adorner on any element whose attached IsSelected property is true, and removes it
 * when the property turns false. A static map from element to adorner keeps at most one glow per
 * element. An element that is not yet loaded gets its glow from its Loaded event, because its
 * adorner layer can only be found once it sits in a loaded tree.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Collections.Generic;

namespace SybeTix.Util
{
    public static class SelectionGlow
    {
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.RegisterAttached("IsSelected", typeof(bool), typeof(SelectionGlow),
                new PropertyMetadata(false, OnIsSelectedChanged));

        /// <summary>
        /// Keeps each glowing element until it is deselected; RemoveGlow uses this to find the
        /// adorner to take down.
        /// </summary>
        private static readonly Dictionary<UIElement, GlowAdorner> _adornerMap = new();

        public static void SetIsSelected(UIElement element, bool value) =>
            element.SetValue(IsSelectedProperty, value);

        public static bool GetIsSelected(UIElement element) =>
            (bool)element.GetValue(IsSelectedProperty);

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement element) return;

            if ((bool)e.NewValue)
            {
                // A UIElement that is not a FrameworkElement gets no glow when set to true.
                if (element is FrameworkElement fe)
                {
                    if (fe.IsLoaded)
                        ApplyOrRemoveGlow(element, (bool)e.NewValue);
                    else
                    {
                        // Removing the handler before adding it keeps a repeated true value from
                        // subscribing it twice.
                        fe.Loaded -= OnElementLoaded;
                        fe.Loaded += OnElementLoaded;
                    }
                }
            }
            else
            {
                if (element is FrameworkElement fe)
                    fe.Loaded -= OnElementLoaded;
                RemoveGlow(element);
            }
        }

        private static void ApplyOrRemoveGlow(UIElement element, bool isSelected)
        {
            if (isSelected)
                ApplyGlow(element);
            else
                RemoveGlow(element);
        }

        private static void OnElementLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is UIElement element)
                ApplyGlow(element);
        }

        private static void ApplyGlow(UIElement element)
        {
            var layer = AdornerLayer.GetAdornerLayer(element);
            // Without an adorner layer nothing is stored, so a later true value or Loaded event
            // can try again.
            if (layer == null) return;

            // Stops a second adorner from stacking when Loaded fires again, since the handler
            // stays subscribed until deselection.
            if (!_adornerMap.ContainsKey(element))
            {
                var glow = new GlowAdorner(element);
                layer.Add(glow);
                _adornerMap[element] = glow;
            }
        }

        private static void RemoveGlow(UIElement element)
        {
            if (_adornerMap.TryGetValue(element, out var adorner))
            {
                var layer = AdornerLayer.GetAdornerLayer(element);
                layer?.Remove(adorner);
                adorner.Detach();
                _adornerMap.Remove(element);
            }
        }
    }

    public static class SharedEffects
    {
        /// <summary>
        /// Builds a new effect on each read, so elements never share one instance. The colour comes
        /// from the brush resource, which must exist and be a SolidColorBrush, or the getter
        /// throws. ShadowDepth 0 spreads the blur evenly around the element.
        /// </summary>
        public static System.Windows.Media.Effects.DropShadowEffect XboxGlow =>
            new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = ((SolidColorBrush)Application.Current.FindResource("zd_GlowSelectionBrush")).Color,
                BlurRadius = 30,
                ShadowDepth = 0,
                Direction = 0,
                Opacity = 1,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
            };
    }

}
