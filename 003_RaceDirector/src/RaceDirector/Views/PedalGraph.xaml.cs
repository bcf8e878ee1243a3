/*
 * Shows a pedal response curve on a 300-by-300 pixel canvas. Each ChartPoints value is a 0-100
 * percentage multiplied by 3, with Y flipped so that 0% sits at the bottom. Assigning CurvePoints
 * subscribes to that collection's changes, and each change goes through RedrawPoints, which
 * redraws the curve lines and draggable markers and rebuilds the two edge indicators. Dragging a
 * marker moves it through the mouse handlers; on release its pixel position is turned back into
 * percentages, kept between its neighbours, written into the collection and reported through
 * PedalPointsChanged. Preset tiles and calibrate buttons raise events carrying the pedal type from
 * setPedalType, and the ProgressBar shades the area under the curve.
 */
using RaceDirector.Hardware;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RaceDirector.Views.Pedals;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using static RaceDirector.Hardware.ButtonDevice;
using RaceDirector.Views.Handbrake;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;

namespace RaceDirector.Views
{
    public partial class PedalGraph : UserControl, INotifyPropertyChanged
    {
        // Definieer kleurvariabelen
        private Color gridLineColor = Color.FromRgb(48, 48, 48);
        private Color black = Color.FromRgb(0, 0, 0);
        private Color white = Color.FromRgb(255, 255, 255);
        /// <summary>
        /// Passed by RedrawPoints as DrawPoints' colour argument.
        /// </summary>
        private Color pointColor = Color.FromRgb(51, 153, 204);

        private Color PointColor = Color.FromRgb(51, 153, 204);
        /// <summary>
        /// Backing store for CurvePoints; a finished drag edits this same collection in place, so
        /// whoever supplied it sees the moved point.
        /// </summary>
        private ObservableCollection<ChartPoints> _curvePoints;
        private Color LineColor = Color.FromRgb(51, 153, 204);

        /// <summary>
        /// The preset and points events carry a new list built with ToList, so handlers get a
        /// snapshot of the points rather than the live collection.
        /// </summary>
        internal event EventHandler<PedalGraphEventArgs> PedalPointsChanged;
        internal event EventHandler<PedalPresetEventArgs> PedalPresetChanged;
        internal event EventHandler<DeadZoneEventArgs> DzChanged;
        internal event EventHandler<CalibrateEventArgs> CalibrateClicked;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Assigns the value and raises PropertyChanged only when the default equality comparer
        /// reports a difference, and returns whether anything changed.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Marker side in pixels; half of it, 5 by integer division, is the gap between a marker's
        /// top-left corner and the point it stands for, which is where the -5 limits in the drag
        /// code come from.
        /// </summary>
        const int MarkerSize = 10;

        /// <summary>
        /// A drag runs from MouseDown through the move handlers to MouseUp or MouseLeave, and this
        /// flag gates each of them.
        /// </summary>
        private bool drag = false; // Flag om aan te geven of één van de rechthoeken gesleept wordt.
        /// <summary>
        /// Last mouse position seen during a drag, in Graph coordinates; PointMarker_MouseMove
        /// moves a marker by the difference from it.
        /// </summary>
        private Point startPoint;
        /// <summary>
        /// Name of the pressed marker in the t_X_Y form that DrawPointMarkers gives;
        /// do_PointMarker_MouseUp parses it to find the point being moved.
        /// </summary>
        private string source;
        private Rectangle currentlyDraggedRectangle = null;
        /// <summary>
        /// Marker centre minus mouse position at press time, so UpdateRectanglePosition keeps the
        /// grip point under the cursor instead of snapping the centre to it.
        /// </summary>
        private Point dragOffset = new Point(0, 0);
        private bool isOutsideGraph = false;

        private Canvas _pointIndicatorDzBottom;
        private Canvas _pointIndicatorDzTop;
        /// <summary>
        /// Pixels by which the two indicators sit past the left and right edges of the graph.
        /// </summary>
        private const int INDICATOR_MARGIN = -26;

        private double _pedalValue;
        private string _pedalRawValue;
        private Polygon _fillPolygon;
        /// <summary>
        /// Semi-transparent brush, frozen and static, so one instance serves the fill polygon of
        /// every PedalGraph.
        /// </summary>
        private static readonly Brush FillBrush = CreateFillBrush();

        /// <summary>
        /// Pedal type attached to the preset, points and calibrate events; it stays Clutch until
        /// setPedalType is called.
        /// </summary>
        private ButtonDevice.PedalType UsedPedal = ButtonDevice.PedalType.Clutch;

        public PedalGraph()
        {
            InitializeComponent();
            // Makes this control the binding source for its own XAML, so properties such as
            // PedalValue and PedalRawValue can be bound.
            DataContext = this;

            // Hier koppel jij de click-events aan je UserControls
            CurvePresetLinear.MouseLeftButtonDown += CurvePresetLinear_MouseLeftButtonDown;
            CurvePresetAggressive.MouseLeftButtonDown += CurvePresetAggressive_MouseLeftButtonDown;
            CurvePresetProgressive.MouseLeftButtonDown += CurvePresetProgressive_MouseLeftButtonDown;

            // Stel de cursor in op 'Hand' of een ander geschikt teken.
            CurvePresetLinear.Cursor = Cursors.Hand;
            CurvePresetAggressive.Cursor = Cursors.Hand;
            CurvePresetProgressive.Cursor = Cursors.Hand;

            Line line1 = new Line
            {
                X1 = 10,
                Y1 = 0,
                X2 = 290,
                Y2 = 0,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            Line line2 = new Line
            {
                X1 = 10,
                Y1 = 75,
                X2 = 290,
                Y2 = 75,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            Line line3 = new Line
            {
                X1 = 10,
                Y1 = 150,
                X2 = 290,
                Y2 = 150,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            Line line4 = new Line
            {
                X1 = 10,
                Y1 = 225,
                X2 = 290,
                Y2 = 225,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            Line line5 = new Line
            {
                X1 = 10,
                Y1 = 300,
                X2 = 290,
                Y2 = 300,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            Line line6 = new Line
            {
                X1 = 0,
                Y1 = 10,
                X2 = 0,
                Y2 = 290,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            Line line7 = new Line
            {
                X1 = 75,
                Y1 = 10,
                X2 = 75,
                Y2 = 290,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            Line line8 = new Line
            {
                X1 = 150,
                Y1 = 10,
                X2 = 150,
                Y2 = 290,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            Line line9 = new Line
            {
                X1 = 225,
                Y1 = 10,
                X2 = 225,
                Y2 = 290,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            Line line10 = new Line
            {
                X1 = 300,
                Y1 = 10,
                X2 = 300,
                Y2 = 290,
                Stroke = new SolidColorBrush(gridLineColor),
                StrokeThickness = 0.5,
            };

            // Voeg lijn toe aan Canvas
            Graph.Children.Add(line2);
            Graph.Children.Add(line3);
            Graph.Children.Add(line4);
            Graph.Children.Add(line7);
            Graph.Children.Add(line8);
            Graph.Children.Add(line9);

            // Voeg tekst "0" toe bij 0%
            addTextToGraph(-10, 300, "0", 12, Graph, gridLineColor, 0);

            // Voeg tekst toe bij 100%
            addTextToGraph(-25, -5, "100", 12, Graph, gridLineColor, 0);
            // Places this 100 at the right end of the horizontal axis, just below the 300-pixel
            // baseline, while the previous label marks the top of the vertical axis.
            addTextToGraph(290, 305, "100", 12, Graph, gridLineColor, 0);

            // Voeg x as title toe
            addTextToGraph(125, 305, "Output (%)", 12, Graph, gridLineColor, 0);

            // Voeg y as title toe
            addTextToGraph(-20, 175, "Travel (%)", 12, Graph, gridLineColor, 270);

            // Catches a button release over the canvas, so a drag can still end when the marker's
            // own MouseUp handler did not end it.
            Graph.MouseUp += Graph_MouseUp;

            // Creates the two hidden edge indicators; RedrawPoints replaces them each time the
            // curve changes.
            InitializePointIndicator();
        }

        /// <summary>
        /// Stores the pedal type that later events report and shows its name in the Pedal text
        /// block; the handbrake overload below does the same.
        /// </summary>
        internal void setPedalType(ButtonDevice.PedalType type, Pedals_controller controller)
        {
            this.UsedPedal = type;
            this.Pedal.Text = UsedPedal.ToString();
        }

        internal void setPedalType(ButtonDevice.PedalType type, Handbrake_controller controller)
        {
            this.UsedPedal = type;
            this.Pedal.Text = UsedPedal.ToString();
        }

        /// <summary>
        /// Places a label at canvas pixel (x, y) and rotates it about its top-left corner by
        /// rotation degrees; 270 turns the vertical axis title so it reads bottom to top.
        /// </summary>
        private void addTextToGraph(double x, double y, string text, int size, Canvas canvas, Color color, int rotation)
        {
            TextBlock label = new TextBlock();
            label.Text = text;
            label.FontSize = size;
            label.Foreground = new SolidColorBrush(color);

            // Pas de marges aan om de tekst te positioneren op de gewenste plek
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);

            // Draai de tekst om de opgegeven hoek.
            label.RenderTransformOrigin = new Point(0, 0);
            label.RenderTransform = new RotateTransform
            {
                Angle = rotation
            };

            canvas.Children.Add(label);
        }

        // GUI
        private void presetColorActive(object sender, MouseEventArgs e)
        {
            // Hover highlight for a preset tile; it expects the routed event source to be a
            // Canvas.
            var canvas = e.Source as Canvas;

            canvas.Background = new SolidColorBrush(Color.FromRgb(204, 204, 204));
        }
        private void presetColorBack(object sender, MouseEventArgs e)
        {
            var canvas = e.Source as Canvas;

            // Paints the source Canvas with the lighter grey, the counterpart of
            // presetColorActive.
            canvas.Background = new SolidColorBrush(Color.FromRgb(232, 232, 232));
        }

        private void CurvePresetLinear_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Does nothing until a curve is loaded; otherwise it raises the chosen preset with a
            // copy of the current points. The control itself does not change the curve here.
            if (_curvePoints == null || _curvePoints.Count == 0) return;

            OnPedalPresetChanged(new PedalPresetEventArgs(UsedPedal, PresetType.Linear, _curvePoints.ToList()));
        }

        private void CurvePresetAggressive_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same pattern as the linear preset, with the aggressive preset type.
            if (_curvePoints == null || _curvePoints.Count == 0) return;

            OnPedalPresetChanged(new PedalPresetEventArgs(UsedPedal, PresetType.Aggressive, _curvePoints.ToList()));
        }

        private void CurvePresetProgressive_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same pattern again, with the progressive preset type.
            if (_curvePoints == null || _curvePoints.Count == 0) return;

            OnPedalPresetChanged(new PedalPresetEventArgs(UsedPedal, PresetType.Progressive, _curvePoints.ToList()));
        }

        // Create an event for when the curve is changed
        internal virtual void OnPedalPresetChanged(PedalPresetEventArgs e)
        {
            // The null-conditional invoke makes raising with no subscribers a no-op; the other
            // On... methods follow the same rule.
            PedalPresetChanged?.Invoke(this, e);
        }

        // Create an event for when the points are moved
        internal virtual void OnPedalPointsChanged(PedalGraphEventArgs e)
        {
            PedalPointsChanged?.Invoke(this, e);
        }

        public double PedalValue
        {
            get => _pedalValue;
            set
            {
                // Raises PropertyChanged on every set, even for an unchanged value, unlike
                // SetField.
                _pedalValue = value;
                OnPropertyChanged(nameof(PedalValue));
            }
        }

        public string PedalRawValue
        {
            get => _pedalRawValue;
            set
            {
                _pedalRawValue = value;
                OnPropertyChanged(nameof(PedalRawValue));
            }
        }

        public ObservableCollection<ChartPoints> CurvePoints
        {
            get { return _curvePoints; }
            set
            {
                // Moves the CollectionChanged subscription from the old collection to the new one,
                // so a replaced collection stops redrawing this graph. Assigning null leaves the
                // drawn curve on screen, because DrawPoints returns early for null.
                if (_curvePoints != value)
                {
                    if (_curvePoints != null)
                    {
                        _curvePoints.CollectionChanged -= CurvePoints_CollectionChanged;
                    }

                    _curvePoints = value;

                    if (_curvePoints != null)
                    {
                        _curvePoints.CollectionChanged += CurvePoints_CollectionChanged;
                    }

                    RedrawPoints();
                    OnPropertyChanged(nameof(CurvePoints));
                }
            }
        }

        /// <summary>
        /// Any add, remove or clear redraws the whole graph. Changing X or Y on an existing
        /// ChartPoints does not raise CollectionChanged, so it does not redraw.
        /// </summary>
        private void CurvePoints_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RedrawPoints();
        }

        public void RedrawPoints()
        {
            // Lines and markers are drawn first, then the indicators are rebuilt and placed, which
            // also puts the indicators after the markers in the canvas child order, so they draw
            // above them.
            DrawPoints(CurvePoints, Graph, pointColor);
            InitializePointIndicator();
            UpdatePointIndicator();
        }

        // Create an event for when the dz is changed
        internal virtual void OnDzChanged(DeadZoneEventArgs e)
        {
            DzChanged?.Invoke(this, e);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void calibrate_Click(object sender, RoutedEventArgs e)
        {
            // Starts calibration for this pedal and swaps the start button for the stop button.
            OnCalibrateClicked(new CalibrateEventArgs(UsedPedal, true));
            calibrate.Visibility = Visibility.Collapsed;
            calibrateStop.Visibility = Visibility.Visible;
        }

        private void calibrateStop_Click(object sender, RoutedEventArgs e)
        {
            // Ends calibration and shows the start button again; the stop button is hidden and
            // keeps its layout space, whereas start was collapsed.
            OnCalibrateClicked(new CalibrateEventArgs(UsedPedal, false));
            calibrate.Visibility = Visibility.Visible;
            calibrateStop.Visibility = Visibility.Hidden;
        }


        public void SetRawValueVisibility(bool visible)
        {
            // Hidden rather than Collapsed, so the surrounding layout does not shift when the raw
            // value is toggled.
            pedalRawValue.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }


        private void OnCalibrateClicked(CalibrateEventArgs e)
        {
            CalibrateClicked?.Invoke(this, e);
        }

        private void DrawPoints(IEnumerable<ChartPoints> points, Canvas canvas, System.Windows.Media.Color lineColor)
        {
            // Returns before removing anything when there are no points, so an empty or null curve
            // leaves the old drawing in place. Otherwise it clears the previous curve so repeated
            // calls keep a single set; segments use the LineColor field and markers the PointColor
            // field.
            if (points == null) return;
            var pointsList = new List<ChartPoints>(points);
            if (pointsList.Count == 0) return;

            RemoveExistingGraphElements(canvas);
            DrawCurveLines(pointsList, canvas, LineColor, 3, 300);
            DrawPointMarkers(pointsList, canvas, PointColor, 3, 300, MarkerSize);
        }

        private void RemoveExistingGraphElements(Canvas canvas)
        {
            // Walks backwards so RemoveAt does not shift children that have not been visited yet.
            // Only segments named graphLine and markers, whose names contain an underscore, are
            // removed; grid lines, labels, indicators and the fill polygon stay.
            for (int i = canvas.Children.Count - 1; i >= 0; i--)
            {
                if (canvas.Children[i] is Line lineElement && lineElement.Name == "graphLine" ||
                    canvas.Children[i] is Rectangle rectangleElement && rectangleElement.Name.Contains("_"))
                {
                    canvas.Children.RemoveAt(i);
                }
            }
        }

        private void DrawCurveLines(List<ChartPoints> points, Canvas canvas, System.Windows.Media.Color lineColor, int scaleFactor, int canvasHeight)
        {
            // Maak lijn van x = 0 en y = 300 tot x = eerste punt in de lijst
            System.Windows.Media.Color orange = System.Windows.Media.Color.FromRgb(255, 125, 0);
            // Orange lead-in from the bottom-left corner (0, 300) to the first point; for a first
            // point (0, 5) it runs from (0, 300) to (0, 285).
            Line firstaxisLine = new Line { X1 = 0, Y1 = canvasHeight, X2 = points[0].X * scaleFactor, Y2 = canvasHeight - (points[0].Y * scaleFactor), Stroke = new SolidColorBrush(orange), StrokeThickness = 3, Name = "graphLine" };
            canvas.Children.Add(firstaxisLine);

            // Maak lijn van eerste punt in de lijst naar het laatste punt
            for (int i = 1; i < points.Count; i++)
            {
                // Joins consecutive points in list order, so the list is expected to be sorted by
                // X; from (20, 10) to (60, 50) the line runs from pixel (60, 270) to (180, 150).
                Line line = new Line { X1 = points[i - 1].X * scaleFactor, Y1 = canvasHeight - (points[i - 1].Y * scaleFactor), X2 = points[i].X * scaleFactor, Y2 = canvasHeight - (points[i].Y * scaleFactor), Stroke = new SolidColorBrush(lineColor), StrokeThickness = 3, Name = "graphLine" };
                canvas.Children.Add(line);
            }

            // Maak lijn van laatste punt in de lijst naar x = {canvasHeight} en y = 0
            Line lastaxisLine = new Line { X1 = points[points.Count - 1].X * scaleFactor, Y1 = canvasHeight - (points[points.Count - 1].Y * scaleFactor), X2 = canvasHeight, Y2 = 0, Stroke = new SolidColorBrush(orange), StrokeThickness = 3, Name = "graphLine" };
            // Orange tail from the last point to the top-right corner; X2 reuses canvasHeight
            // because the graph is square.
            canvas.Children.Add(lastaxisLine);
        }

        private void DrawPointMarkers(List<ChartPoints> points, Canvas canvas, System.Windows.Media.Color color, int scaleFactor, int canvasHeight, int markerSize)
        {
            for (int i = 0; i < points.Count; i++)
            {
                // The name encodes the point's data coordinates as t_X_Y. A released marker is
                // matched back to its ChartPoints through it, and the underscore lets
                // RemoveExistingGraphElements find the marker.
                Rectangle rectangle = new Rectangle
                {
                    Width = markerSize,
                    Height = markerSize,
                    Stroke = new SolidColorBrush(Colors.Black),
                    Fill = new SolidColorBrush(color),
                    Name = $"t_{points[i].X}_{points[i].Y}",
                    RadiusX = 3,
                    RadiusY = 3
                };

                // Uid tags the two ends so the drag code lets them move only vertically; a single
                // point is tagged first.
                if (i == 0) rectangle.Uid = "first";
                else if (i == points.Count - 1) rectangle.Uid = "last";

                // Centres the marker on its point: for (50, 40), left is 150 - 5 = 145 and top is
                // 300 - 120 - 5 = 175.
                Canvas.SetLeft(rectangle, (points[i].X * scaleFactor) - (markerSize / 2));
                Canvas.SetTop(rectangle, canvasHeight - (points[i].Y * scaleFactor) - (markerSize / 2));

                // Handlers voor drag-en-drop
                rectangle.MouseEnter += PointMarker_MouseEnter;
                // Markers are created anew on every redraw, so each new one gets its own drag
                // handlers and the old ones leave the canvas with theirs.
                rectangle.MouseDown += PointMarker_MouseDown;
                rectangle.MouseMove += PointMarker_MouseMove;
                rectangle.MouseUp += PointMarker_MouseUp;
                rectangle.MouseLeave += PointMarker_MouseLeave;

                canvas.Children.Add(rectangle);
            }
        }

        private void InitializePointIndicator()
        {
            // Removes the previous indicators first; every redraw builds new ones, so without
            // this, copies would pile up on the canvas.
            if (_pointIndicatorDzBottom != null)
            {
                Graph.Children.Remove(_pointIndicatorDzBottom);
            }
            if (_pointIndicatorDzTop != null)
            {
                Graph.Children.Remove(_pointIndicatorDzTop);
            }

            // Each indicator is a 12-pixel canvas holding an arrow shape and a percentage label;
            // UpdatePointIndicator uses its Height of 12 to centre it on a point.
            _pointIndicatorDzBottom = new Canvas
            {
                Width = 12,
                Height = 12,
            };

            _pointIndicatorDzTop = new Canvas
            {
                Width = 12,
                Height = 12
            };

            // Maak 2 stackpanel bij elkaar
            StackPanel stackPanelBottom = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };

            // StackPanel voor de bovenste DZ
            StackPanel stackPanelTop = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };


            // Maak de driehoek
            Path triangleBottom = new Path
            {
                Fill = new SolidColorBrush(Color.FromRgb(51, 153, 204)),
                Stroke = Brushes.Black,
                StrokeThickness = 0.5,
                Data = Geometry.Parse("M4,8 L9,3 L14,8 L14,13 L4,13 Z"),
                Margin = new Thickness(INDICATOR_MARGIN + 48, -2, 0, 6)
            };

            // Maak de driehoek
            Path triangleTop = new Path
            {
                Fill = new SolidColorBrush(Color.FromRgb(51, 153, 204)),
                Stroke = Brushes.Black,
                StrokeThickness = 0.5,
                Data = Geometry.Parse("M4,8 L9,3 L14,8 L14,13 L4,13 Z"),
                Margin = new Thickness(-10, 16, 0, 0)
            };

            // Roteer
            TransformGroup turnBottom = new TransformGroup();
            // The shape's apex points up; rotating it 90 degrees about its origin makes it point
            // right from the left side, and 270 degrees makes the top one point left from the
            // right side.
            turnBottom.Children.Add(new RotateTransform(90));
            triangleBottom.RenderTransform = turnBottom;

            // Roteer
            TransformGroup turnTop = new TransformGroup();
            turnTop.Children.Add(new RotateTransform(270));
            triangleTop.RenderTransform = turnTop;

            // Use existing FontStyleDarkSmall style for TextBlocks
            TextBlock textDzBottom = new TextBlock
            {
                Text = "0%",
                Style = FindResource("FontStyleDarkSmall") as Style,
                Margin = new Thickness(0, -30, 0, 0)
            };

            // Both labels use the FontStyleDarkSmall resource, and FindResource throws if that key
            // cannot be found from this control. UpdatePointIndicator replaces the placeholder 0%.
            TextBlock textDzTop = new TextBlock
            {
                Text = "0%",
                Style = FindResource("FontStyleDarkSmall") as Style,
                Margin = new Thickness(-10, -16, 0, 0)
            };

            // Voeg de driehoeken en tekst toe aan stackPanels
            stackPanelBottom.Children.Add(triangleBottom);
            // Child order matters: UpdatePointIndicator reads Children[1] of each StackPanel as
            // the label.
            stackPanelBottom.Children.Add(textDzBottom);

            stackPanelTop.Children.Add(triangleTop);
            stackPanelTop.Children.Add(textDzTop);

            _pointIndicatorDzBottom.Children.Add(stackPanelBottom);
            _pointIndicatorDzTop.Children.Add(stackPanelTop);

            // Voeg indicator toe aan graph canvas
            Graph.Children.Add(_pointIndicatorDzBottom);
            Graph.Children.Add(_pointIndicatorDzTop);

            // Both indicators start hidden and are shown only by UpdatePointIndicator once points
            // exist.
            _pointIndicatorDzBottom.Visibility = Visibility.Hidden;
            _pointIndicatorDzTop.Visibility = Visibility.Hidden;
        }

        private void UpdatePointIndicator()
        {
            // The indicators mark the lowest-X and highest-X points, which are found by sorting
            // rather than by position in the list.
            if (CurvePoints == null || CurvePoints.Count == 0)
            {
                _pointIndicatorDzBottom.Visibility = Visibility.Hidden;
                return;
            }

            var firstPoint = CurvePoints.OrderBy(p => p.X).First();
            // Centres the 12-pixel indicator on the point's pixel height; for a first point with Y
            // 5, top is 300 - 15 - 6 = 279 and the label reads 5%.
            var newPositionY = 300 - (firstPoint.Y * 3) - _pointIndicatorDzBottom.Height / 2;

            // A left offset of -26 keeps the indicator outside the graph's left edge.
            Canvas.SetLeft(_pointIndicatorDzBottom, INDICATOR_MARGIN);
            Canvas.SetTop(_pointIndicatorDzBottom, newPositionY);

            // Der Textteil des Bottom-Indikators
            var textBlockBottom = (((_pointIndicatorDzBottom.Children[0] as StackPanel).Children[1]) as TextBlock);
            // Relies on the layout built in InitializePointIndicator; the bottom label shows the
            // first point's Y directly.
            textBlockBottom.Text = $"{firstPoint.Y}%";

            _pointIndicatorDzBottom.Visibility = Visibility.Visible;

            // Top indicator
            if (CurvePoints == null || CurvePoints.Count == 0)
            {
                _pointIndicatorDzTop.Visibility = Visibility.Hidden;
                return;
            }

            var lastPoint = CurvePoints.OrderBy(p => p.X).Last();
            var newTopPositionY = 300 - (lastPoint.Y * 3) - _pointIndicatorDzTop.Height / 2;

            // SetRight anchors this indicator 26 pixels past the canvas's right edge, mirroring
            // the bottom one.
            Canvas.SetRight(_pointIndicatorDzTop, INDICATOR_MARGIN);
            Canvas.SetTop(_pointIndicatorDzTop, newTopPositionY);

            var textBlockTop = (((_pointIndicatorDzTop.Children[0] as StackPanel).Children[1]) as TextBlock);
            // The top label shows the distance to 100%: a last point with Y 95 reads 5%, and its
            // top is 300 - 285 - 6 = 9.
            textBlockTop.Text = $"{100 - lastPoint.Y}%";

            _pointIndicatorDzTop.Visibility = Visibility.Visible;
        }

        private void PointMarker_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Rectangle rectangle = sender as Rectangle;
            rectangle.Cursor = Cursors.Hand; // Cursor naar hand veranderen
        }

        private void PointMarker_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Rectangle rectangle = sender as Rectangle;

            // Sets the flag that the move, leave and release handlers all check.
            drag = true;

            startPoint = Mouse.GetPosition(Graph);
            double left = Canvas.GetLeft(rectangle);
            double top = Canvas.GetTop(rectangle);
            // Offset from cursor to marker centre; pressing 3 pixels right of centre gives an X
            // offset of -3, which later absolute moves keep.
            dragOffset = new Point(left + (rectangle.Width / 2) - startPoint.X,
                                   top + (rectangle.Height / 2) - startPoint.Y);

            // Marks the dragged marker red; the colour goes away only when the markers are
            // redrawn.
            rectangle.Fill = new SolidColorBrush(Colors.Red);

            FrameworkElement fe = e.Source as FrameworkElement;
            // Records the name at press time, so after the marker has moved it still identifies
            // the original data point.
            source = fe.Name;

            currentlyDraggedRectangle = rectangle;
            isOutsideGraph = false;

            // Capture keeps move and release events coming to this marker even when the pointer
            // runs off it; Graph_MouseMove is subscribed here and removed again on release.
            rectangle.CaptureMouse();
            Graph.MouseMove += Graph_MouseMove;
        }

        private void Graph_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // MouseMove bubbles from the captured marker up to Graph, so for the same move this
            // runs after PointMarker_MouseMove, and its absolute placement is the position that
            // stands.
            if (drag && currentlyDraggedRectangle != null)
            {
                Point currentPosition = e.GetPosition(Graph);
                UpdateRectanglePosition(currentlyDraggedRectangle, currentPosition);
                startPoint = currentPosition;
                // Prüfen, ob die Mausposition außerhalb des Graph-Bereichs ist
                isOutsideGraph = currentPosition.X < 0 || currentPosition.X > Graph.ActualWidth ||
                                 currentPosition.Y < 0 || currentPosition.Y > Graph.ActualHeight;
            }
        }

        private void PointMarker_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Moves the marker by the mouse delta since startPoint and clamps its top-left to
            // -5..292, keeping the centre within 0..297 pixels; the curve ends keep their X and
            // move only vertically.
            if (drag)
            {
                Rectangle selectedRectangle = sender as Rectangle;
                Point currentPosition = Mouse.GetPosition(Graph);

                double left = Canvas.GetLeft(selectedRectangle);
                double top = Canvas.GetTop(selectedRectangle);

                // X & Y constraints voor het eerste en laatste punt
                if (selectedRectangle.Uid != "first" && selectedRectangle.Uid != "last")
                {
                    // Dragging 6 pixels right from left 145 gives 151, which the release later
                    // maps to X 52.
                    double newLeft = left + (currentPosition.X - startPoint.X);
                    newLeft = newLeft > 292 ? 292 : newLeft;
                    newLeft = newLeft < -5 ? -5 : newLeft;

                    double newTop = top + (currentPosition.Y - startPoint.Y);
                    newTop = newTop > 292 ? 292 : newTop;
                    newTop = newTop < -5 ? -5 : newTop;

                    Canvas.SetLeft(selectedRectangle, newLeft);
                    Canvas.SetTop(selectedRectangle, newTop);
                }
                else // Y constraints voor het eerste en laatste punt
                {
                    double newTop = top + (currentPosition.Y - startPoint.Y);
                    newTop = newTop > 292 ? 292 : newTop;
                    newTop = newTop < -5 ? -5 : newTop;

                    Canvas.SetTop(selectedRectangle, newTop);
                }

                startPoint = currentPosition;
            }
        }

        private void PointMarker_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Acts only during a drag, because a fast drag can outrun the marker and the pointer
            // then leaves it.
            if (!drag) return;

            var rectangle = sender as Rectangle;
            // Synthetic left-button arguments, used only to end the drag through the normal
            // release path below.
            var fakeEventArgs = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left);

            FrameworkElement fe = e.Source as FrameworkElement;
            // During a drag the leaving element is the dragged marker, so this stores the same
            // t_X_Y key again.
            source = fe.Name;

            // Drag kann irgendwann verloren gehen. 
            // Um sicherzustellen dass der punkt an der richtigen position liegt, überprüfen wir nochmal im "MouseLeave event" ob der punkt richtig liegt.
            var left = e.GetPosition(Graph).X;
            // Puts the marker's top-left at the pointer, clamped to -5..292 across and -5..295
            // down; the lower bottom limit lets a release here map Y down to 0.
            left = left > 292 ? 292 : left;
            left = left < -5 ? -5 : left;

            var top = e.GetPosition(Graph).Y;
            top = top > 295 ? 295 : top;
            top = top < -5 ? -5 : top;

            Canvas.SetLeft(rectangle, left);
            Canvas.SetTop(rectangle, top);

            // Once the pointer is past 291 pixels on either axis, the drag ends here and is
            // committed as a release.
            if (left > 291 || left < -7 || top > 291 || top < -7)
            {
                PointMarker_MouseUp(sender, fakeEventArgs);
            }
        }

        private void PointMarker_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Guards against a release that arrives after the drag was already committed, for
            // example by PointMarker_MouseLeave.
            if (!drag) return;

            if (currentlyDraggedRectangle != null)
            {
                // Releases capture and unsubscribes Graph_MouseMove before committing, so no later
                // move repositions the marker.
                currentlyDraggedRectangle.ReleaseMouseCapture();
                currentlyDraggedRectangle = null;
            }
            Graph.MouseMove -= Graph_MouseMove;

            // Commits the marker's current canvas position into the shared point collection.
            do_PointMarker_MouseUp(sender, e, _curvePoints, Graph);

            drag = false;
            isOutsideGraph = false;
        }

        private void Graph_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Acts only if a drag is still active after the marker's own handler; it then routes
            // through PointMarker_MouseUp with the dragged marker as sender.
            if (drag && currentlyDraggedRectangle != null)
            {
                currentlyDraggedRectangle.ReleaseMouseCapture();
                Graph.MouseMove -= Graph_MouseMove;
                PointMarker_MouseUp(currentlyDraggedRectangle, e);
            }
        }

        private void UpdateRectanglePosition(Rectangle rect, Point mousePos)
        {
            // Absolute placement: the top-left becomes cursor minus half the size plus the offset,
            // clamped to -5..292; with an offset of -3 and the cursor at x 100, left becomes 92.
            double left = Canvas.GetLeft(rect);
            double top = Canvas.GetTop(rect);

            if (rect.Uid == "first" || rect.Uid == "last")
            {
                // update nur Y von first und last rects
                double newTop = mousePos.Y - (rect.Height / 2) + dragOffset.Y;
                newTop = Math.Max(-5, Math.Min(292, newTop));
                Canvas.SetTop(rect, newTop);
            }
            else
            {
                double newLeft = mousePos.X - (rect.Width / 2) + dragOffset.X;
                newLeft = Math.Max(-5, Math.Min(292, newLeft));

                double newTop = mousePos.Y - (rect.Height / 2) + dragOffset.Y;
                newTop = Math.Max(-5, Math.Min(292, newTop));

                Canvas.SetLeft(rect, newLeft);
                Canvas.SetTop(rect, newTop);
            }
        }

        private void do_PointMarker_MouseUp(object sender, MouseButtonEventArgs e, ObservableCollection<ChartPoints> pedalPoints, Canvas Pedal)
        {
            // Finds the point by its t_X_Y key, turns the marker's pixels into percentages, keeps
            // the point strictly between its neighbours, replaces it, re-sorts by X, redraws and
            // notifies. Because pedalPoints is the CurvePoints collection, each Remove, Add and
            // Clear below also fires CollectionChanged and redraws through RedrawPoints.
            drag = false;

            // Aktualisierung der Werte in der Datenliste
            string pointKey = source;
            // source must have the t_X_Y form; a name without two numeric parts makes the indexing
            // or int.Parse throw.
            var keyParts = pointKey.Split('_');
            int sourceX = int.Parse(keyParts[1]);
            int sourceY = int.Parse(keyParts[2]);

            // Matches on both coordinates captured at press time; with duplicate points the first
            // match is used, and if no point matches, the commit ends without changes.
            var indexPoints = pedalPoints.ToList().FindIndex(a => a.X == sourceX && a.Y == sourceY);
            if (indexPoints < 0) return;

            var rect = sender as Rectangle;

            var left = System.Windows.Controls.Canvas.GetLeft(rect);
            var top = System.Windows.Controls.Canvas.GetTop(rect);

            // Pixels to percent, the inverse of DrawPointMarkers: top 175 gives ceil((295 - 175) /
            // 3) = 40. The drag limits -5..292 give 100 down to 1, and 295 from MouseLeave gives
            // 0.
            int newHeightPercentage = (int)Math.Ceiling((300 - 5 - top) / 3);

            if (rect.Uid == "first")
            {
                // End points keep their X. The first point's Y stays at least one below the next
                // point's, so with a next Y of 30, a drag to 45 stores 29.
                int sourceLeftPercentage = pedalPoints[indexPoints].X;

                if (indexPoints < pedalPoints.Count - 1 && newHeightPercentage > pedalPoints[indexPoints + 1].Y - 1)
                {
                    newHeightPercentage = pedalPoints[indexPoints + 1].Y - 1;
                }

                pedalPoints.Remove(pedalPoints[indexPoints]);
                pedalPoints.Add(new ChartPoints(sourceLeftPercentage, newHeightPercentage));
            }
            else if (rect.Uid == "last")
            {
                int sourceLeftPercentage = pedalPoints[indexPoints].X;

                // The last point's Y stays at least one above the previous point's.
                if (indexPoints > 0 && newHeightPercentage < pedalPoints[indexPoints - 1].Y + 1)
                {
                    newHeightPercentage = pedalPoints[indexPoints - 1].Y + 1;
                }

                pedalPoints.Remove(pedalPoints[indexPoints]);
                pedalPoints.Add(new ChartPoints(sourceLeftPercentage, newHeightPercentage));
            }
            else
            {
                // Left pixels to percent: left 145 gives ceil(150 / 3) = 50, and the range -5..292
                // maps to 0..99.
                int newLeftPercentage = (int)Math.Ceiling((left - (-5)) / 3);
                // Keeps the point strictly inside its neighbours on both axes: between (20, 10)
                // and (60, 50), a drop at (70, 55) is stored as (59, 49). Upper limits are applied
                // before lower ones, so when the neighbours leave no room, the lower limit wins.
                if (indexPoints < pedalPoints.Count - 1 && newHeightPercentage > pedalPoints[indexPoints + 1].Y - 1)
                {
                    newHeightPercentage = pedalPoints[indexPoints + 1].Y - 1;
                }

                if (indexPoints < pedalPoints.Count - 1 && newLeftPercentage > pedalPoints[indexPoints + 1].X - 1)
                {
                    newLeftPercentage = pedalPoints[indexPoints + 1].X - 1;
                }

                if (indexPoints > 0 && newHeightPercentage < pedalPoints[indexPoints - 1].Y + 1)
                {
                    newHeightPercentage = pedalPoints[indexPoints - 1].Y + 1;
                }

                if (indexPoints > 0 && newLeftPercentage < pedalPoints[indexPoints - 1].X + 1)
                {
                    newLeftPercentage = pedalPoints[indexPoints - 1].X + 1;
                }

                // Remove followed by Add puts the point at the end of the collection, which is why
                // the sort below is needed.
                pedalPoints.Remove(pedalPoints[indexPoints]);
                pedalPoints.Add(new ChartPoints(newLeftPercentage, newHeightPercentage));
            }

            // Sortierte Liste
            var sortedPoints = pedalPoints.OrderBy(item => item.X).ToList();

            // Aktualisieren der Punkte in der Liste
            pedalPoints.Clear();
            // Rebuilds the collection in X order by clearing and re-adding, so the collection
            // object that CurvePoints and its owner hold stays the same.
            foreach (var point in sortedPoints)
            {
                pedalPoints.Add(point);
            }

            // Ziehen der Linien
            for (int i = Pedal.Children.Count - 1; i >= 0; i += -1)
            {
                // Same backward removal as RemoveExistingGraphElements, clearing markers and
                // segments before the final draw.
                var element = Pedal.Children[i];
                if (element is Line lineElement && lineElement.Name == "graphLine" ||
                    element is Rectangle rectangleElement && rectangleElement.Name.Contains("_"))
                {
                    Pedal.Children.Remove(element);
                }
            }

            System.Windows.Media.Color dark_green = System.Windows.Media.Color.FromRgb(41, 181, 108);
            DrawPoints(pedalPoints, Pedal, dark_green);

            // Notifies with a new list of the final sorted points.
            OnPedalPointsChanged(new PedalGraphEventArgs(UsedPedal, pedalPoints.ToList()));

            // Moves the end indicators to the new first and last points.
            UpdatePointIndicator();
        }

        private void ProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ProgressBar progressBar = sender as ProgressBar;

            // Converts the bar's value to a percentage of its maximum; 512 of 1024 gives 50.
            double percentage = (progressBar.Value / progressBar.Maximum) * 100;

            if (_curvePoints != null && _curvePoints.Count > 0)
            {
                // No fill until a curve exists, because the interpolation below reads the points.
                FillGraphToValue(percentage);
            }
        }

        private static Brush CreateFillBrush()
        {
            // An alpha of 80 out of 255 lets the curve and grid show through the fill.
            var brush = new SolidColorBrush(Color.FromArgb(80, 51, 153, 204));
            brush.Freeze();
            return brush;
        }

        private void FillGraphToValue(double value)
        {
            // Convert the input percentage (0-100) to a canvas position (0-300)
            double yPos = value * 3;

            // Create points array with starting points
            PointCollection points = new PointCollection(yPos > 0 ? (int)(yPos / 3) + 4 : 4)
            {
                // First point at bottom left
                new Point(0, 300),
            };

            // Add points along the curve
            for (int x = 0; x <= yPos; x += 3)
            {
                // Convert canvas x position to percentage for interpolation
                double percentage = (double)x / 3;
                // x / 3 turns the pixel back into a percentage for the lookup, and the result is
                // flipped to canvas Y.
                double interpolatedY = GetYValueAtPosition(percentage);
                points.Add(new Point(x, 300 - (interpolatedY * 3)));
            }

            // Add final point at exact position
            if (yPos % 3 != 0)
            {
                double finalPercentage = yPos / 3;
                double finalY = GetYValueAtPosition(finalPercentage);
                points.Add(new Point(yPos, 300 - (finalY * 3)));
            }

            // Bottom point
            points.Add(new Point(yPos, 300));

            // Freeze the PointCollection for better performance
            points.Freeze();

            // Update or create fill polygon
            if (_fillPolygon == null)
            {
                // One polygon is created once and reused; later updates only replace its points.
                _fillPolygon = new Polygon
                {
                    Fill = FillBrush,
                    Tag = "fill"
                };
            }

            // Update the polygon points
            _fillPolygon.Points = points;

            // Add to canvas if not already added (and at correct z-index)
            if (_fillPolygon.Parent != Graph)
            {
                // Inserted at index 0 so it draws beneath the grid, curve and markers;
                // RemoveExistingGraphElements leaves polygons alone, so it survives redraws.
                Graph.Children.Insert(0, _fillPolygon);
            }
        }

        private double GetYValueAtPosition(double x)
        {
            // Find the two points that we're between
            for (int i = 0; i < _curvePoints.Count - 1; i++)
            {
                if (x >= _curvePoints[i].X && x <= _curvePoints[i + 1].X)
                {
                    // Linear interpolation between the two points
                    return LinearInterpolate(
                        _curvePoints[i].X, _curvePoints[i + 1].X,
                        _curvePoints[i].Y, _curvePoints[i + 1].Y,
                        x);
                }
            }

            // Handle edge cases
            if (x < _curvePoints[0].X)
            {
                return _curvePoints[0].Y;
            }
            else if (x > _curvePoints[_curvePoints.Count - 1].X)
            {
                return _curvePoints[_curvePoints.Count - 1].Y;
            }

            return 0;
        }

        private double LinearInterpolate(double x1, double x2, double y1, double y2, double x)
        {
            // Handles a vertical segment, where two points share an X, without dividing by zero.
            if (x2 - x1 == 0)
                return y1;
            return y1 + ((x - x1) * (y2 - y1) / (x2 - x1));
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // The pattern accepts text that starts with a digit or ends with a dot or comma;
            // anything else is marked handled, so it is not entered.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]|[.,]$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Integer percentage pair for one curve point. The setters raise PropertyChanged only on a
        /// real change, while the two-argument constructor sets the fields without notifying.
        /// </summary>
        public class ChartPoints : INotifyPropertyChanged
        {
            private int _x;
            private int _y;

            public event PropertyChangedEventHandler PropertyChanged;

            public int X
            {
                get { return _x; }
                set
                {
                    if (_x != value)
                    {
                        _x = value;
                        OnPropertyChanged(nameof(X));
                    }
                }
            }

            public int Y
            {
                get { return _y; }
                set
                {
                    if (_y != value)
                    {
                        _y = value;
                        OnPropertyChanged(nameof(Y));
                    }
                }
            }

            /// <summary>
            /// Leaves both coordinates at 0.
            /// </summary>
            public ChartPoints()
            {
            }

            public ChartPoints(int x, int y)
            {
                _x = x;
                _y = y;
            }

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
