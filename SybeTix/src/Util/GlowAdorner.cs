/*
 * Draws a glowing rounded frame around a WPF element as an adorner. The constructor builds one
 * Border with a drop-shadow glow, colored from application resources with fallbacks, and hosts it
 * as the adorner's only visual child. It also hooks the element's SizeChanged event, so the frame
 * is measured and arranged again whenever the element resizes. Detach removes that handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SybeTix.Util;

public class GlowAdorner : Adorner
{
    private readonly Border _glow;


        public GlowAdorner(UIElement adornedElement) : base(adornedElement)
        {
            // Clicks pass through the glow to the adorned element.
            IsHitTestVisible = false;

            // Escuchar cambios de tamaño
            if (adornedElement is FrameworkElement fe)
            {
                fe.SizeChanged += OnAdornedElementSizeChanged;
            }

            // Traemos el Brush y el Color desde recursos globales
            var selectionBrush = TryFindResource("zd_SelectionBrush") as Brush ?? Brushes.Gray;
            // The as Color? cast yields null for a missing or non-Color resource, in which case
            // Lime is used.
            var glowColorRes = TryFindResource("zd_GlowSelectionColor") as Color? ?? Colors.Lime;

            _glow = new Border
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(5),
                BorderBrush = selectionBrush,
                CornerRadius = new CornerRadius(6),
                Effect = new DropShadowEffect
                {
                    Color = glowColorRes,      // Color estático
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 1
                }
            };

            AddVisualChild(_glow);
        }

        private void OnAdornedElementSizeChanged(object sender, SizeChangedEventArgs e)
        {
            InvalidateMeasure();
            InvalidateArrange();
        }

        protected override int VisualChildrenCount => 1;
        /// <summary>
        /// The index is ignored, so only 0 is valid, matching the count of one.
        /// </summary>
        protected override Visual GetVisualChild(int index) => _glow;

        protected override Size MeasureOverride(Size constraint)
        {
            _glow.Measure(constraint);
            return _glow.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (AdornedElement is FrameworkElement fe)
            {
                double width = fe.ActualWidth;
                double height = fe.ActualHeight;

                // The extra 10 units plus the -5 offset place the 5-unit border just outside the
                // element. For example, a 100x40 element gets a 110x50 frame at (-5,-5).
                _glow.Width = width + 10;
                _glow.Height = height + 10;

                _glow.Arrange(new Rect(-5, -5, _glow.Width, _glow.Height));
            }
            return finalSize;
        }

        /// <summary>
        /// Call this when removing the adorner; until then the element's event keeps a reference to
        /// it.
        /// </summary>
        public void Detach()
        {
            if (AdornedElement is FrameworkElement fe)
            {
                fe.SizeChanged -= OnAdornedElementSizeChanged;
            }
        }
}
