using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RaceDirector.Hardware;

namespace RaceDirector.Views.Shared
{
    /// <summary>
    /// Drag selection for the per-LED editor.
    ///
    /// <para>
    /// Attaches to the editor's shared root element, hit-tests the press, drag and
    /// release with <c>InputHitTest</c>, and resolves the hovered shape's led index by
    /// reading the index out of its fill <c>Binding</c> (<c>LedColours[n]</c>).
    /// Dragging from an unselected led adds leds; dragging from a selected led removes them.
    /// </para>
    /// </summary>
    internal sealed class LedDragSelect
    {
        // Matches the led index in a Fill binding path such as LedColours[12].
        private static readonly Regex IndexPattern =
           new Regex(@"LedColours\[(\d+)\]", RegexOptions.Compiled);

        private const double SampleStepPx = 2.0;

        private readonly UIElement _root;
        private readonly Func<LedDevice> _getLedDevice;

        private bool _active, _adding;
        private Point _lastPoint;

        // Leds already handled during the current drag.
        private readonly HashSet<int> _visited = new HashSet<int>();

        // Resolve the led index from a shape's fill binding once, not per mouse move.
        private readonly Dictionary<Shape, int> _indexCache = new Dictionary<Shape, int>();

        private LedDragSelect(UIElement root, Func<LedDevice> getLedDevice)
        {
            _root = root;
            _getLedDevice = getLedDevice;

            _root.PreviewMouseLeftButtonDown += Root_PreviewMouseLeftButtonDown;
            _root.PreviewMouseMove += Root_PreviewMouseMove;
            _root.PreviewMouseLeftButtonUp += (s, e) => _active = false;
            _root.MouseLeave += Root_MouseLeave;
        }

        /// <summary>Attaches drag selection to the given root element.</summary>
        public static LedDragSelect Attach(UIElement root, Func<LedDevice> getLedDevice) =>
           new LedDragSelect(root, getLedDevice);

        // ====================================================================
        // Gesture
        // ====================================================================

        // Preview = tunnel: on the shared root this runs before any children,
        // so the press is seen regardless of which shape is beneath it.
        private void Root_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _active = false;

            var led = _getLedDevice();
            if (led == null || !led.IsEditingLeds)
                return;

            int index = LedIndexAt(e.GetPosition(_root));
            if (index < 0)                // press was on background / label / gap
                return;

            // Start dragging a bulb that is already selected ⇒ drag-remove.
            _adding = !led.IsLedInEditedEffect(index);
            _visited.Clear();
            _visited.Add(index);          // leave it exactly as it is
            _lastPoint = e.GetPosition(_root);
            _active = true;
        }

        // End the drag if the button is no longer held.
        private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_active) return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _active = false;
                return;
            }

            var led = _getLedDevice();
            if (led == null || !led.IsEditingLeds)
            {
                _active = false;
                return;
            }

            Point cur = e.GetPosition(_root);
            if (double.IsNaN(_lastPoint.X)) _lastPoint = cur;

            // Sample the whole path so a fast drag cannot jump over small bulbs.
            Vector step = cur - _lastPoint;
            int samples = Math.Max(1, (int)Math.Ceiling(step.Length / SampleStepPx));

            for (int i = 1; i <= samples; i++)
            {
                int index = LedIndexAt(_lastPoint + step * ((double)i / samples));
                if (index < 0 || !_visited.Add(index))
                    continue;

                bool alreadyFalse = led.IsLedInEditedEffect(index) == _adding;
                if (!alreadyFalse)
                    led.AddLed(index);   // public toggle toward the drag's target state
            }

            _lastPoint = cur;
        }

        // Pause (rather than end) the drag while the pointer is outside the image, so
        // wandering back in continues from that viewport edge instead of jumping.
        private void Root_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_active) _lastPoint = new Point(double.NaN, double.NaN);
            if (_active && e.LeftButton != MouseButtonState.Pressed)
                _active = false;
        }

        // ====================================================================
        // Hit testing
        // ====================================================================

        // InputHitTest on the root returns the topmost element under the point.
        private int LedIndexAt(Point point)
        {
            var hovered = _root.InputHitTest(point) as DependencyObject;

            // Walk up from the hit element to the first shape with a led index.
            for (var d = hovered; d != null && d != (DependencyObject)_root;
                      d = VisualTreeHelper.GetParent(d))
            {
                if (d is Shape shape)
                {
                    int index = IndexOf(shape);
                    if (index >= 0) return index;
                }
                if (!(d is Visual)) break;
            }
            return -1;
        }

        private int IndexOf(Shape shape)
        {
            if (_indexCache.TryGetValue(shape, out int cached)) return cached;

            int index = -1;
            // Read the path from the Fill binding's ParentBinding.
            string path = BindingOperations
               .GetBindingExpression(shape, Shape.FillProperty)
               ?.ParentBinding?.Path?.Path;

            if (path != null)
            {
                var m = IndexPattern.Match(path);
                if (m.Success) index = int.Parse(m.Groups[1].Value);
            }

            // Cache the result, misses included.
            _indexCache[shape] = index;
            return index;
        }
    }
}
