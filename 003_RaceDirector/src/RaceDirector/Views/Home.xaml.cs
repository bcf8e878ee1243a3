using System;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using Wpf.Ui.Input;

namespace RaceDirector.Views
{
    /// <summary>
    /// Interaction logic for Home.xaml
    /// </summary>
    public partial class Home : UserControl
    {
        /// <summary>Minimum tile width. Together with the gap this gives a 332 px column pitch.</summary>
        public const double TileMinWidth = 290.0;
        public const double TileGap = 42.0;

        public static readonly DependencyProperty TileColumnsProperty =
            DependencyProperty.Register(nameof(TileColumns), typeof(int), typeof(Home),
                new PropertyMetadata(1));

        public int TileColumns
        {
            get => (int)GetValue(TileColumnsProperty);
            set => SetValue(TileColumnsProperty, value);
        }

        /// <summary>Pure, unit-testable calculation of how many tiles fit per row.</summary>
        public static int TileColumnsFor(double width, double minWidth = TileMinWidth, double gap = TileGap)
        {
            // NaN or a non-positive width, as before the first layout, falls back to a single
            // column.
            if (double.IsNaN(width) || width <= 0) return 1;
            // Each column takes minWidth + gap, trailing gap included. Example: 700 / 332 = 2.1
            // gives 2 columns, and 664 gives exactly 2.
            return Math.Max(1, (int)Math.Floor(width / (minWidth + gap)));
        }

        private void TilesScroller_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.WidthChanged) return;
            // Reserve the vertical scrollbar width so adding/removing a tile never
            // toggles the bar and feeds back into the width.
            var cols = TileColumnsFor(TilesScroller.ActualWidth - SystemParameters.VerticalScrollBarWidth);
            if (cols != TileColumns) TileColumns = cols;
        }
        public Home()
        {
            InitializeComponent();
            DeviceSelected = new RelayCommand<GridDevice>(OnDeviceSelected);
            SettingsManager.Read();
            Logging.Info("Homepage loaded");

            // News items are inserted into the same list, which the binding does not see: refresh on every change
            NewsManager.StaticPropertyChanged += OnNewsChanged;
            // The static event keeps a reference to this control, so the handler is removed when
            // the control unloads.
            Unloaded += (s, e) => NewsManager.StaticPropertyChanged -= OnNewsChanged;
        }

        private void OnNewsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NewsManager.News))
            {
                // The refresh is posted to this control's dispatcher rather than run inline on the
                // raising thread.
                Dispatcher.BeginInvoke(NewsFlash.Items.Refresh);
            }
        }

        private void HeaderBar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                System.Windows.Application.Current.MainWindow?.DragMove();
        }

        private void OpenShopLink(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute makes the shell open the URL in the default browser instead of
                // treating it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://shop.example/products/racing-wheel") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logging.Error(ex.ToString());
            }
        }

        /// <summary>Select a device from the supported grid by clicking or tapping a tile.</summary>
        public RelayCommand<GridDevice> DeviceSelected { get; set; }

        private void OnDeviceSelected(GridDevice device)
        {
            HardwareManager.SelectedDevice = device;
        }
    }
}
