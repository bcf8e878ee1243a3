/*
 * A WPF editor for a GradientEffect that draws 25 LED rectangles on a canvas, paints them from the
 * effect's gradient preview and places start and end markers over them. Canvas mouse handlers
 * either drag a marker under mouse capture or jump the nearer marker to the clicked column,
 * writing zero-based positions into the effect. Color pickers, direction radios and the property
 * combo box also write to the effect, and the effect's own change events refresh the preview and
 * the one-based position texts. OnLoaded must build the rectangles first, because both update
 * methods return early while the rectangle list is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.popups;
using System.Runtime.CompilerServices;

namespace RaceDirector.Views.LedEffects
{
    public partial class GradientEffectView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Layout constants in canvas units: each LED slot is 12 + 1 = 13 wide, so the strip spans
        /// 25 * 12 + 24 * 1 = 324.
        /// </summary>
        private const int LedCount = 25;
        private const double LedWidth = 12;
        private const double LedSpacing = 1;
        private const double MarkerWidth = 12;
        /// <summary>
        /// Set by Canvas_MouseDown and both cleared by Canvas_MouseUp; while either is set, mouse
        /// moves reposition a marker, with the start flag checked first.
        /// </summary>
        private bool _isDraggingStart;
        private bool _isDraggingEnd;

        /// <summary>
        /// Serves as the combo box source and as the lookup table for matching a stored binding by
        /// RealPropertyName.
        /// </summary>
        public List<PropertyInfo> AvailableProperties { get; }
        /// <summary>
        /// Kept in left-to-right order; the left offset of index 0 is the reference for marker
        /// placement and hit testing.
        /// </summary>
        private List<Rectangle> _ledRectangles = new List<Rectangle>();

        public GradientEffectView()
        {
            InitializeComponent();
            AvailableProperties = PropertyInfo.GetAllProperties();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            InitializeLedPreview();
            PropertyComboBox.ItemsSource = AvailableProperties;
            
            if (DataContext is GradientEffect effect)
            {
                // Effect positions are zero-based but shown one-based, so StartPosition 0 displays
                // as "1".
                StartPositionText.Text = (effect.StartPosition + 1).ToString();
                EndPositionText.Text = (effect.EndPosition + 1).ToString();
                
                UpdateMarkerPositions();
                UpdateGradientPreview();
                RightToLeftRadio.IsChecked = !effect.LeftToRight;

                // Ensure property and panel visibility sync from binding
                LoadPropertyFromBinding(effect);

                // Subscribe to property changes
                effect.PropertyChanged += Effect_PropertyChanged;
            }
        }

        /// <summary>
        /// Restores the combo selection from a binding of the form "[dd.Name]": for "[dd.Speed]"
        /// the brackets sit at 0 and 9, giving Substring(4, 5) = "Speed". An empty or "alwaysOn"
        /// binding hides both panels; an unparsable or unknown name leaves the selection and panels
        /// as they were.
        /// </summary>
        private void LoadPropertyFromBinding(GradientEffect effect)
        {
            if (string.IsNullOrEmpty(effect.Binding) || effect.Binding.Contains("alwaysOn"))
            {
                MinMaxPanel.Visibility = Visibility.Collapsed;
                FadeTimePanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Extract property name from binding: [dd.PropertyName]
            int startIdx = effect.Binding.IndexOf("[dd.");
            int endIdx = startIdx >= 0 ? effect.Binding.IndexOf("]", startIdx) : -1;
            if (startIdx >= 0 && endIdx > startIdx)
            {
                string propName = effect.Binding.Substring(startIdx + 4, endIdx - startIdx - 4);
                var prop = AvailableProperties.Find(p => p.RealPropertyName == propName);
                if (prop != null)
                {
                    PropertyComboBox.SelectedItem = prop;
                    UpdatePanelVisibility(prop);
                }
            }
        }

        private void UpdatePanelVisibility(PropertyInfo prop)
        {
            if (prop == null)
            {
                MinMaxPanel.Visibility = Visibility.Collapsed;
                FadeTimePanel.Visibility = Visibility.Collapsed;
                return;
            }

            // A bool source shows the fade time panel; any other data type shows the min/max panel
            // instead.
            bool isBool = prop.DataType == "bool";
            MinMaxPanel.Visibility = isBool ? Visibility.Collapsed : Visibility.Visible;
            FadeTimePanel.Visibility = isBool ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only the five properties that change the preview trigger a refresh. Dispatcher.Invoke
        /// runs the UI work on the control's thread and blocks the raising thread until it
        /// finishes.
        /// </summary>
        private void Effect_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Color1" || e.PropertyName == "Color2" || 
                e.PropertyName == "StartPosition" || e.PropertyName == "EndPosition" ||
                e.PropertyName == "LeftToRight")
            {
                Dispatcher.Invoke(() =>
                {
                    UpdateGradientPreview();
                    UpdateMarkerPositions();
                    StartPositionText.Text = ((GradientEffect)sender).StartPosition + 1 + "";
                    EndPositionText.Text = ((GradientEffect)sender).EndPosition + 1 + "";
                });
            }
        }

        private void InitializeLedPreview()
        {
            _ledRectangles.Clear();
            // When the canvas is narrower than the strip, or still has ActualWidth 0 before
            // layout, the centring margin goes negative and is replaced by 5; a 400-wide canvas
            // gives (400 - 324) / 2 = 38.
            double totalLedWidth = LedCount * LedWidth + (LedCount - 1) * LedSpacing;
            double marginLeft = (LedPreviewCanvas.ActualWidth - totalLedWidth) / 2;
            if (marginLeft < 0) marginLeft = 5;

            for (int i = 0; i < LedCount; i++)
            {
                var rect = new Rectangle
                {
                    Width = LedWidth,
                    Height = 30,
                    Fill = new SolidColorBrush(Color.FromRgb(50, 50, 50)),
                    Stroke = Brushes.Black,
                    StrokeThickness = 0.5,
                    RadiusX = 2,
                    RadiusY = 2
                };

                // LED i starts at margin + i * 13, so with margin 38 the last LED (i = 24) starts
                // at 350.
                Canvas.SetLeft(rect, marginLeft + i * (LedWidth + LedSpacing));
                Canvas.SetTop(rect, 15);
                LedPreviewCanvas.Children.Add(rect);
                _ledRectangles.Add(rect);
            }

            UpdateGradientPreview();
            UpdateMarkerPositions();
        }

        /// <summary>
        /// Colors come from the effect's GetGradientPreview; looping to the shorter length means a
        /// preview array of a different size than the strip cannot index out of range.
        /// </summary>
        private void UpdateGradientPreview()
        {
            var effect = DataContext as GradientEffect;
            if (effect == null || _ledRectangles.Count == 0) return;

            var colors = effect.GetGradientPreview();
            for (int i = 0; i < Math.Min(_ledRectangles.Count, colors.Length); i++)
            {
                _ledRectangles[i].Fill = new SolidColorBrush(colors[i]);
            }
        }

        private void UpdateMarkerPositions()
        {
            var effect = DataContext as GradientEffect;
            if (effect == null || _ledRectangles.Count == 0) return;

            double ledLeft = Canvas.GetLeft(_ledRectangles[0]);
            // Because LedWidth equals MarkerWidth the centring offsets cancel, so a marker's left
            // equals the LED's left: position 3 with ledLeft 38 gives 38 + 39 = 77.
            double startX = ledLeft + (effect.StartPosition * (LedWidth + LedSpacing)) + (LedWidth / 2) - (MarkerWidth / 2);
            double endX = ledLeft + (effect.EndPosition * (LedWidth + LedSpacing)) + (LedWidth / 2) - (MarkerWidth / 2);

            Canvas.SetLeft(StartMarkerCanvas, startX);
            Canvas.SetLeft(EndMarkerCanvas, endX);
        }

        /// <summary>
        /// Maps a canvas x to an LED column by truncating (x - ledLeft) / 13 and clamping to 0..24;
        /// with ledLeft 38, x = 90 gives 52 / 13 = 4, the 1-unit gap after an LED counts as that
        /// LED, and points left of the strip clamp to 0.
        /// </summary>
        private int GetColumnFromX(double x)
        {
            if (_ledRectangles.Count == 0) return 0;

            double ledLeft = Canvas.GetLeft(_ledRectangles[0]);
            x -= ledLeft;

            int column = (int)(x / (LedWidth + LedSpacing));
            return Math.Max(0, Math.Min(24, column));
        }

        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(LedPreviewCanvas);
            var effect = DataContext as GradientEffect;
            if (effect == null) return;

            // Marker centres are their left edges plus half the marker width.
            double startMarkerX = Canvas.GetLeft(StartMarkerCanvas) + MarkerWidth / 2;
            double endMarkerX = Canvas.GetLeft(EndMarkerCanvas) + MarkerWidth / 2;

            // Check if clicking near a marker
            double distToStart = Math.Abs(pos.X - startMarkerX);
            double distToEnd = Math.Abs(pos.X - endMarkerX);

            // A press within 20 of a marker centre starts dragging the nearer marker, with ties
            // going to the end marker; capturing the mouse keeps move and up events arriving even
            // when the pointer leaves the canvas.
            if (distToStart < distToEnd && distToStart < 20)
            {
                _isDraggingStart = true;
                LedPreviewCanvas.CaptureMouse();
            }
            else if (distToEnd < 20)
            {
                _isDraggingEnd = true;
                LedPreviewCanvas.CaptureMouse();
            }
            else
            {
                // Click on canvas - move nearest marker
                int column = GetColumnFromX(pos.X);
                // Otherwise the marker whose column is nearer the clicked column jumps there;
                // equal distances move EndPosition.
                if (Math.Abs(column - effect.StartPosition) < Math.Abs(column - effect.EndPosition))
                    effect.StartPosition = column;
                else
                    effect.EndPosition = column;

                UpdateMarkerPositions();
                UpdateGradientPreview();
            }
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves without a drag in progress, such as plain hovering, are ignored.
            if (!_isDraggingStart && !_isDraggingEnd) return;

            var effect = DataContext as GradientEffect;
            if (effect == null) return;

            var pos = e.GetPosition(LedPreviewCanvas);
            int column = GetColumnFromX(pos.X);

            if (_isDraggingStart)
                effect.StartPosition = column;
            else if (_isDraggingEnd)
                effect.EndPosition = column;

            UpdateMarkerPositions();
            UpdateGradientPreview();
        }

        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Both flags are cleared and capture released whichever marker was being dragged, so a
            // drag always ends on button release.
            _isDraggingStart = false;
            _isDraggingEnd = false;
            LedPreviewCanvas.ReleaseMouseCapture();
        }

        private void Color1Picker_Click(object sender, MouseButtonEventArgs e)
        {
            var effect = DataContext as GradientEffect;
            if (effect == null) return;

            // The modal picker is seeded with the current color and its result is applied only
            // when ShowDialog returns true, so cancelling leaves Color1 unchanged.
            var picker = new Modals_ColorPicker();
            picker.SelectedColor = effect.Color1;
            picker.Owner = Application.Current.MainWindow;

            if (picker.ShowDialog() == true)
            {
                effect.Color1 = picker.SelectedColor;
                UpdateGradientPreview();
            }
        }

        private void Color2Picker_Click(object sender, MouseButtonEventArgs e)
        {
            var effect = DataContext as GradientEffect;
            if (effect == null) return;

            // Same flow as Color1Picker_Click, applied to Color2.
            var picker = new Modals_ColorPicker();
            picker.SelectedColor = effect.Color2;
            picker.Owner = Application.Current.MainWindow;

            if (picker.ShowDialog() == true)
            {
                effect.Color2 = picker.SelectedColor;
                UpdateGradientPreview();
            }
        }

        private void Direction_Changed(object sender, RoutedEventArgs e)
        {
            if (DataContext is GradientEffect effect && sender is RadioButton rb)
            {
                // Only the radio that is now checked writes the direction, so events from the
                // radio being unchecked change nothing; the preview is refreshed in every case.
                if (rb == RightToLeftRadio && RightToLeftRadio.IsChecked == true)
                    effect.LeftToRight = false;
                else if (rb == LeftToRightRadio && LeftToRightRadio.IsChecked == true)
                    effect.LeftToRight = true;
            }
            UpdateGradientPreview();
        }

        private void PropertyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var effect = DataContext as GradientEffect;
            if (effect == null) return;

            var selectedProp = PropertyComboBox.SelectedItem as PropertyInfo;
            if (selectedProp == null) return;

            // Writes the same "[dd.Name]" form that LoadPropertyFromBinding parses, so a saved
            // choice is restored when the view loads again, and recomputes Expression from that
            // binding. A null selection leaves Binding and Expression untouched.
            effect.Binding = "[dd." + selectedProp.RealPropertyName + "]";
            effect.Expression = LedBindings.EvaluateExpression(effect.Binding);
            UpdatePanelVisibility(selectedProp);
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no property name is passed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
