/*
 * Attaches drag scrolling with inertia to a ScrollViewer through the IsEnabled attached property.
 * The property hooks Loaded and Unloaded, which attach and detach the preview mouse handlers. Each
 * viewer has a State object held in a weak table. A press records the start point and the offsets.
 * A move past the threshold turns the press into a drag: it captures the mouse, scrolls by
 * per-move deltas converted to content units, and records samples in a ring buffer. Mouse-up,
 * leaving the viewer, or losing capture ends the drag. The recent samples then give a release
 * velocity, and CompositionTarget.Rendering applies it with decay until the speed falls below a
 * minimum, an edge is reached, another source scrolls the viewer, or a new press arrives.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SybeTix.Util
{
    /// <summary>
    /// Brings drag scrolling with inertia to a ScrollViewer, driven by the
    /// mouse events that touch and stylus input are promoted to. A press only
    /// becomes a drag after it travels past a threshold, so taps pass through
    /// as clicks.
    /// </summary>
    public static class TouchScroll
    {
        /// <summary>
        /// The weak table lets a viewer's state be collected with the viewer. The state is created
        /// only on a press; the move, up and leave handlers use TryGetValue, so they never create
        /// one.
        /// </summary>
        private static readonly ConditionalWeakTable<ScrollViewer, State> _states =
            new ConditionalWeakTable<ScrollViewer, State>();

        /// <summary>
        /// Acts only when set on a ScrollViewer; on any other element it is logged and ignored.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(TouchScroll),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Vertical moves only the vertical offset and Horizontal only the horizontal one. Any
        /// other value moves both and measures travel as straight-line distance.
        /// </summary>
        public static readonly DependencyProperty AxisProperty =
            DependencyProperty.RegisterAttached("Axis", typeof(TouchScrollAxis), typeof(TouchScroll),
                new PropertyMetadata(TouchScrollAxis.Vertical));

        /// <summary>
        /// Travel must be strictly greater than 10 px, so a press that moves exactly 10 px still
        /// counts as a tap.
        /// </summary>
        private const double DragThresholdPx = 10;
        // Friction per 16 ms frame. Offsets are clamped to the viewer's range
        // every frame, so this never over-travels the edge.
        private const double DecayPer16Ms = 0.94;
        /// <summary>
        /// Below 0.05 px/ms (50 px/s), inertia is not started, or a running one stops.
        /// </summary>
        private const double MinSpeedPxPerMs = 0.05;
        // Release speed = total pixels moved in the last VelocityWindowMs /
        // time since the oldest sample in that window.
        private const double VelocityWindowMs = 100;
        /// <summary>
        /// The ring buffer holds five slots, so at most the last five moves count towards the
        /// release velocity, and only those that also fall inside the time window.
        /// </summary>
        private const int VelocitySampleCount = 5;
        /// <summary>
        /// Floors the divisor so one quick sample cannot give a huge velocity. For example, 12 px
        /// recorded 2 ms ago would give 6 px/ms, but with the floor it gives 12 / 8 = 1.5 px/ms.
        /// </summary>
        private const double MinVelocitySpanMs = 8;
        /// <summary>
        /// Caps how much time a single inertia frame may apply.
        /// </summary>
        private const double MaxFrameMs = 100;
        // More than this between our offset and the live one (both already
        // converted to device pixels) means someone else is scrolling.
        private const double ExternalScrollTolerancePx = 1;

        /// <summary>
        /// Stopwatch ticks converted to milliseconds. Only differences between two readings are
        /// used.
        /// </summary>
        private static double NowMs() =>
            Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

        private static double Clamp(double v, double min, double max) =>
            v < min ? min : (v > max ? max : v);

        /// <summary>
        /// Stable label for diagnostics: x:Name when set, otherwise the type of
        /// the nearest UserControl ancestor (or the templated parent).
        /// Cached per viewer.
        /// </summary>
        private static string Describe(ScrollViewer sv, State st)
        {
            // The label is computed once and cached in the state.
            if (st.Id != null)
            {
                return st.Id;
            }

            if (!string.IsNullOrEmpty(sv.Name))
            {
                return st.Id = sv.Name;
            }

            // Prefers the logical parent and falls back to the visual parent. The walk stops at
            // the first UserControl, or at the root, when node becomes null.
            DependencyObject node = sv;
            while (node != null && !(node is UserControl))
            {
                node = LogicalTreeHelper.GetParent(node) ?? VisualTreeHelper.GetParent(node);
            }

            var host = node != null ? node.GetType().Name : sv.TemplatedParent?.GetType().Name ?? "?";
            return st.Id = "(unnamed)@" + host;
        }

        // Content units per device pixel. Virtualized lists scroll in items
        // rather than pixels, so dragging has to be scaled into units.
        private static double UnitsPerPixel(ScrollViewer sv, bool horizontal)
        {
            // Without content scrolling, the offsets are in the same units as the pointer
            // position, so the scale is 1.
            if (!sv.CanContentScroll)
            {
                return 1;
            }

            // Content units per viewport pixel: the same measure on both sides,
            // which is what keeps scrollable range == scrollable pixels.
            double viewport = horizontal ? sv.ViewportWidth : sv.ViewportHeight;
            double pixels = horizontal ? sv.ActualWidth : sv.ActualHeight;
            if (viewport <= 0 || pixels <= 0)
            {
                return 1;
            }

            // For example, 10 items shown in a 400 px tall viewer give 0.025 items per pixel, so a
            // 40 px drag moves one item.
            var scale = viewport / pixels;
            return double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0 ? 1 : scale;
        }

        public static void SetIsEnabled(DependencyObject element, bool value) =>
            element.SetValue(IsEnabledProperty, value);

        public static bool GetIsEnabled(DependencyObject element) =>
            (bool)element.GetValue(IsEnabledProperty);

        public static void SetAxis(DependencyObject element, TouchScrollAxis value) =>
            element.SetValue(AxisProperty, value);

        public static TouchScrollAxis GetAxis(DependencyObject element) =>
            (TouchScrollAxis)element.GetValue(AxisProperty);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ScrollViewer sv))
            {
                Logger.Instance.Log($"[TouchScroll] IsEnabled set on {d?.GetType().Name ?? "(null)"}, which is not a ScrollViewer — ignored.");
                return;
            }

            // Enabling subscribes to Loaded and Unloaded, and attaches at once if the viewer is
            // already loaded.
            if ((bool)e.NewValue)
            {
                sv.Loaded += OnLoaded;
                sv.Unloaded += OnUnloaded;
                if (sv.IsLoaded)
                {
                    Attach(sv);
                }
            }
            else
            {
                // Disabling unsubscribes and detaches, which also stops any inertia that is
                // running.
                sv.Loaded -= OnLoaded;
                sv.Unloaded -= OnUnloaded;
                Detach(sv);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                Attach(sv);
            }
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is ScrollViewer sv)
            {
                Detach(sv);
            }
        }

        private static void Attach(ScrollViewer sv)
        {
            // Detaching first means a repeated Loaded event leaves exactly one subscription to
            // each handler, never a stacked pair.
            Detach(sv);
            sv.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            sv.PreviewMouseMove += OnPreviewMouseMove;
            sv.PreviewMouseUp += OnPreviewMouseUp;
            sv.MouseLeave += OnMouseLeave;
            sv.LostMouseCapture += OnLostMouseCapture;
        }

        private static void Detach(ScrollViewer sv)
        {
            sv.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            sv.PreviewMouseMove -= OnPreviewMouseMove;
            sv.PreviewMouseUp -= OnPreviewMouseUp;
            sv.MouseLeave -= OnMouseLeave;
            sv.LostMouseCapture -= OnLostMouseCapture;

            // Also resets the state, so a gesture cut short by unloading does not resume on the
            // next load.
            if (_states.TryGetValue(sv, out var st))
            {
                StopInertia(st);
                st.IsPressed = false;
                st.IsDragging = false;
            }
        }

        private static State GetState(ScrollViewer sv) =>
            _states.GetValue(sv, _ => new State());

        /// <summary>
        /// Controls that take mouse capture themselves; a press that starts on
        /// one of them is left to that control.
        /// </summary>
        private static bool IsCaptureOwningChild(object originalSource, ScrollViewer sv)
        {
            // Walks from the element that was hit up to the viewer. Visuals go through their
            // visual parent and other elements, such as text content elements, through their
            // logical parent.
            var current = originalSource as DependencyObject;
            while (current != null && !ReferenceEquals(current, sv))
            {
                if (current is ScrollBar
                    || current is Slider
                    || current is Thumb
                    || current is TextBox
                    || current is ComboBox)
                {
                    return true;
                }

                if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                {
                    current = VisualTreeHelper.GetParent(current);
                }
                else
                {
                    current = LogicalTreeHelper.GetParent(current);
                }
            }

            return false;
        }

        private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ScrollViewer sv))
            {
                return;
            }

            var st = GetState(sv);
            // Any press stops inertia that is running, so touching the list halts a fling.
            StopInertia(st);

            if (IsCaptureOwningChild(e.OriginalSource, sv))
            {
                // Not tracked: the child control handles this press itself.
                st.IsPressed = false;
                st.IsDragging = false;
                Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] down ignored — capture-owning child: {e.OriginalSource?.GetType().Name ?? "(null)"}");
                return;
            }

            // The current offsets are copied into the state so the drag builds on the existing
            // scroll position.
            st.IsPressed = true;
            st.IsDragging = false;
            st.Start = e.GetPosition(sv);
            st.Previous = st.Start;
            st.OffsetX = sv.HorizontalOffset;
            st.OffsetY = sv.VerticalOffset;
            // Samples and velocity are reset so the previous gesture's moves do not affect this
            // one.
            st.SampleCount = 0;
            st.SampleWrite = 0;
            st.VelocityX = 0;
            st.VelocityY = 0;
            Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] down at {st.Start} offset:{st.OffsetY:F1} stylus:{e.StylusDevice != null}");
        }

        private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is ScrollViewer sv))
            {
                return;
            }

            // Mouse moves with no tracked press are ignored.
            if (!_states.TryGetValue(sv, out var st) || !st.IsPressed)
            {
                return;
            }

            // The button was released somewhere these handlers did not see. The drag ends with no
            // event, so nothing is marked handled.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndDrag(sv, st, null, "ButtonReleasedElsewhere");
                return;
            }

            var current = e.GetPosition(sv);
            var axis = GetAxis(sv);

            // Until the drag starts, travel is measured from the press point along the configured
            // axis only.
            if (!st.IsDragging)
            {
                var dx = current.X - st.Start.X;
                var dy = current.Y - st.Start.Y;
                var travel = axis == TouchScrollAxis.Vertical ? Math.Abs(dy)
                           : axis == TouchScrollAxis.Horizontal ? Math.Abs(dx)
                           : Math.Sqrt(dx * dx + dy * dy);
                if (travel <= DragThresholdPx)
                {
                    return;
                }

                st.IsDragging = true;
                // Previous is reset to the current point, so the distance covered while crossing
                // the threshold is not scrolled; this move only starts the drag. The scales are
                // fixed for the rest of the drag, and capturing the mouse keeps the moves coming
                // to the viewer.
                st.Previous = current;
                st.ScaleX = UnitsPerPixel(sv, horizontal: true);
                st.ScaleY = UnitsPerPixel(sv, horizontal: false);
                sv.CaptureMouse();
                Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] drag start travel:{travel:F1} axis:{axis} scale:{st.ScaleY:F4}");
                return;
            }

            ApplyDrag(sv, st, current, axis);
        }

        private static void ApplyDrag(ScrollViewer sv, State st, Point current, TouchScrollAxis axis)
        {
            // Direct manipulation: content follows the finger, so moving the
            // finger left shows content to the right. Per-move delta, not
            // accumulated from the drag start, so stopping at an edge and
            // pulling back away reverses immediately.
            var stepX = st.Previous.X - current.X;
            // For example, a finger moving up by 20 px gives stepY = +20, so the vertical offset
            // grows by 20 * ScaleY.
            var stepY = st.Previous.Y - current.Y;
            st.Previous = current;

            if (axis != TouchScrollAxis.Horizontal)
            {
                // The offset is kept in the state and clamped to 0..ScrollableHeight, so each move
                // builds on the value last written rather than on the viewer's reported offset.
                st.OffsetY = Clamp(st.OffsetY + stepY * st.ScaleY, 0, sv.ScrollableHeight);
                sv.ScrollToVerticalOffset(st.OffsetY);
            }

            if (axis != TouchScrollAxis.Vertical)
            {
                st.OffsetX = Clamp(st.OffsetX + stepX * st.ScaleX, 0, sv.ScrollableWidth);
                sv.ScrollToHorizontalOffset(st.OffsetX);
            }

            // Samples record raw pixel steps. Velocity stays in px/ms, and each inertia frame
            // converts it with the scale.
            PushSample(st, stepX, stepY);
        }

        private static void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ScrollViewer sv))
            {
                return;
            }

            // Only the left button ends the gesture.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            if (!_states.TryGetValue(sv, out var st) || !st.IsPressed)
            {
                return;
            }

            // The event is passed on so that ending a drag can mark the release as handled.
            EndDrag(sv, st, e, "MouseUp");
        }

        private static void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (!(sender is ScrollViewer sv))
            {
                return;
            }

            if (!_states.TryGetValue(sv, out var st) || !st.IsPressed)
            {
                return;
            }

            // Leaving the viewer ends the press. If a drag was in progress, inertia starts from
            // the recorded samples.
            EndDrag(sv, st, null, "MouseLeave");
        }

        private static void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            if (!(sender is ScrollViewer sv))
            {
                return;
            }

            // Only react to the viewer's own capture loss, not one bubbling up
            // from a child.
            if (!ReferenceEquals(e.OriginalSource, sv))
            {
                return;
            }

            // Only an active drag matters here, since capture is taken only once a drag starts.
            if (!_states.TryGetValue(sv, out var st) || !st.IsDragging)
            {
                return;
            }

            Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] drag ended without mouse-up (reason:LostCapture)");
            st.IsPressed = false;
            st.IsDragging = false;
            if (sv.IsMouseCaptured)
            {
                sv.ReleaseMouseCapture();
            }

            // Velocity comes from the samples the moves already recorded.
            StartInertia(sv, st);
        }

        private static void EndDrag(ScrollViewer sv, State st, MouseButtonEventArgs e, string reason)
        {
            // Read before the flags are cleared below.
            var wasDragging = st.IsDragging;

            if (wasDragging && e == null)
            {
                Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] drag ended without mouse-up (reason:{reason})");
            }

            // The flags are cleared before the capture is released. The LostMouseCapture that the
            // release raises then finds IsDragging false and returns, so inertia is not started
            // twice.
            st.IsPressed = false;
            st.IsDragging = false;

            if (sv.IsMouseCaptured)
            {
                sv.ReleaseMouseCapture();
            }

            // A tap leaves the event unhandled, so the click reaches the child under the finger.
            if (!wasDragging)
            {
                Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] up — tap, click passes through");
                return;
            }

            if (e != null)
            {
                // Marking the release handled keeps a drag from acting as a click on the content
                // under the finger.
                e.Handled = true;
            }

            Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] up — drag, handled:{e != null} offset:{st.OffsetY:F1}");

            StartInertia(sv, st);
        }

        private static void PushSample(State st, double dx, double dy)
        {
            // Once all five slots are full, each new sample overwrites the oldest. For example,
            // after seven pushes SampleWrite is 2 and SampleCount is 5.
            st.Samples[st.SampleWrite] = new Sample { Dx = dx, Dy = dy, T = NowMs() };
            st.SampleWrite = (st.SampleWrite + 1) % VelocitySampleCount;
            if (st.SampleCount < VelocitySampleCount)
            {
                st.SampleCount++;
            }
        }

        private static void ComputeVelocity(State st, out double vx, out double vy)
        {
            vx = 0;
            vy = 0;
            var now = NowMs();

            // A stalled finger means the samples age out of the window and stop
            // counting.
            var sumX = 0.0;
            var sumY = 0.0;
            var oldest = double.MaxValue;
            var count = 0;
            // Slot order does not matter, because the steps are summed and the oldest time is
            // found as a minimum.
            for (var i = 0; i < st.SampleCount; i++)
            {
                var sample = st.Samples[i];
                if (now - sample.T > VelocityWindowMs)
                {
                    continue;
                }

                sumX += sample.Dx;
                sumY += sample.Dy;
                if (sample.T < oldest)
                {
                    oldest = sample.T;
                }

                count++;
            }

            if (count == 0)
            {
                return;
            }

            // For example, three samples inside the window that add up to 60 px, the oldest taken
            // 30 ms ago, give 60 / 30 = 2 px/ms.
            var span = Math.Max(now - oldest, MinVelocitySpanMs);
            vx = sumX / span;
            vy = sumY / span;
        }

        private static void StartInertia(ScrollViewer sv, State st)
        {
            ComputeVelocity(st, out var vx, out var vy);
            var axis = GetAxis(sv);
            // The velocity on any axis that is not enabled is zeroed.
            if (axis == TouchScrollAxis.Vertical)
            {
                vx = 0;
            }

            if (axis == TouchScrollAxis.Horizontal)
            {
                vy = 0;
            }

            st.VelocityX = vx;
            st.VelocityY = vy;
            // The buffer is cleared for the next gesture, and the scales are recomputed for the
            // inertia phase.
            st.SampleCount = 0;
            st.SampleWrite = 0;
            st.ScaleX = UnitsPerPixel(sv, horizontal: true);
            st.ScaleY = UnitsPerPixel(sv, horizontal: false);

            if (Math.Sqrt(vx * vx + vy * vy) < MinSpeedPxPerMs)
            {
                Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] inertia skipped (below min speed)");
                return;
            }

            // With HasFrameBaseline false, the first frame resyncs the offsets from the viewer and
            // checks nothing.
            st.LastFrameMs = NowMs();
            st.HasFrameBaseline = false;
            // The delegate is stored so StopInertia can unsubscribe this exact instance.
            st.Rendering = (_, _) => OnRendering(sv, st);
            CompositionTarget.Rendering += st.Rendering;
            Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] inertia start vx:{vx:F3} vy:{vy:F3}");
        }

        private static void StopInertia(State st)
        {
            // Calling this when no inertia is running does nothing.
            if (st.Rendering == null)
            {
                return;
            }

            CompositionTarget.Rendering -= st.Rendering;
            st.Rendering = null;
            st.VelocityX = 0;
            st.VelocityY = 0;
        }

        private static void OnRendering(ScrollViewer sv, State st)
        {
            // A frame that arrives after StopInertia does nothing.
            if (st.Rendering == null)
            {
                return;
            }

            var now = NowMs();
            var elapsed = now - st.LastFrameMs;
            st.LastFrameMs = now;
            // A frame with no elapsed time applies no movement.
            if (elapsed <= 0)
            {
                return;
            }

            // A stalled frame is capped rather than applying all of its travel
            // at once.
            if (elapsed > MaxFrameMs)
            {
                elapsed = MaxFrameMs;
            }

            var axis = GetAxis(sv);

            // First frame only resyncs. A later frame differing from what we
            // wrote means another input source scrolled, and writing ours on
            // top of theirs would snap back between their events.
            if (st.HasFrameBaseline)
            {
                // The one-pixel tolerance is converted to content units. For example, at a scale
                // of 0.025 items per pixel, a difference of more than 0.025 items counts as an
                // external scroll.
                var drifted = (axis != TouchScrollAxis.Horizontal && Math.Abs(sv.VerticalOffset - st.OffsetY) > ExternalScrollTolerancePx * st.ScaleY)
                           || (axis != TouchScrollAxis.Vertical && Math.Abs(sv.HorizontalOffset - st.OffsetX) > ExternalScrollTolerancePx * st.ScaleX);
                if (drifted)
                {
                    Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] inertia aborted (external scroll)");
                    StopInertia(st);
                    return;
                }
            }
            else
            {
                st.OffsetY = sv.VerticalOffset;
                st.OffsetX = sv.HorizontalOffset;
                st.HasFrameBaseline = true;
            }

            if (axis != TouchScrollAxis.Horizontal && st.VelocityY != 0)
            {
                // For example, 2 px/ms over a 16 ms frame at scale 1 moves the offset by 32 px.
                var desired = st.OffsetY + st.VelocityY * elapsed * st.ScaleY;
                var clamped = Clamp(desired, 0, sv.ScrollableHeight);
                st.OffsetY = clamped;
                sv.ScrollToVerticalOffset(clamped);

                // Zero on the frame that reaches the edge, not on the next.
                if (clamped != desired)
                {
                    st.VelocityY = 0;
                }
            }

            if (axis != TouchScrollAxis.Vertical && st.VelocityX != 0)
            {
                var desired = st.OffsetX + st.VelocityX * elapsed * st.ScaleX;
                var clamped = Clamp(desired, 0, sv.ScrollableWidth);
                st.OffsetX = clamped;
                sv.ScrollToHorizontalOffset(clamped);

                // Same reasoning as vertical above.
                if (clamped != desired)
                {
                    st.VelocityX = 0;
                }
            }

            // Decay follows the real frame time: 16 ms multiplies by 0.94 and 32 ms by about
            // 0.884. Starting from 2 px/ms, the speed falls below 0.05 after about 60 frames of 16
            // ms, roughly one second.
            var decay = Math.Pow(DecayPer16Ms, elapsed / 16.0);
            st.VelocityX *= decay;
            st.VelocityY *= decay;

            // The stop check uses the combined speed of both axes.
            if (Math.Sqrt(st.VelocityX * st.VelocityX + st.VelocityY * st.VelocityY) < MinSpeedPxPerMs)
            {
                Logger.Instance.Log($"[TouchProbe] TouchScroll[{Describe(sv, st)}] inertia stop offset:{st.OffsetY:F1}");
                StopInertia(st);
            }
        }

        private struct Sample
        {
            /// <summary>
            /// A per-move pixel step and the time it was recorded.
            /// </summary>
            public double Dx;
            public double Dy;
            public double T;
        }

        private sealed class State
        {
            /// <summary>
            /// IsPressed covers the whole press, from down to up. IsDragging becomes true only
            /// after the threshold is crossed.
            /// </summary>
            public bool IsPressed;
            public bool IsDragging;
            public Point Start;
            public Point Previous;
            public double OffsetX;
            public double OffsetY;
            /// <summary>
            /// SampleWrite is the next slot to write; SampleCount is the number of valid slots, at
            /// most five.
            /// </summary>
            public int SampleWrite;
            public int SampleCount;
            public readonly Sample[] Samples = new Sample[VelocitySampleCount];
            public double VelocityX;
            public double VelocityY;
            public double LastFrameMs;
            /// <summary>
            /// Non-null exactly while inertia is subscribed to the Rendering event.
            /// </summary>
            public EventHandler Rendering;
            public double ScaleX = 1;
            public double ScaleY = 1;
            /// <summary>
            /// False until the first inertia frame has copied the viewer's offsets.
            /// </summary>
            public bool HasFrameBaseline;
            /// <summary>
            /// Cached diagnostic label, filled in by Describe.
            /// </summary>
            public string Id;
        }
    }
}
