/*
 * Runs a single WPF overlay window that hosts a live graph, with static helpers that do all their
 * work on the UI dispatcher. The constructor hooks SourceInitialized to add tool-window and
 * no-activate styles to the native handle, and ContentRendered to place the window from saved
 * settings or a top-right default. Dragging the border moves the window and saves its position
 * through SettingsManager. Showing starts the graph and hiding or closing stops it. The static
 * _instance is shared by every helper and is cleared only on close, so a hidden window is reused
 * by the next Toggle.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;

namespace RaceDirector.Views.popups
{
    public partial class OverlayLiveGraph : Window
    {
        // P/Invoke für toolwindow & no-activate (verhindert Alt-Tab-Fokus)
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        /// <summary>
        /// GWL_EXSTYLE selects the extended-style slot that GetWindowLong reads and SetWindowLong
        /// writes.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 128;
        private const int WS_EX_NOACTIVATE = 134217728;

        public static bool ShowPedals { get; set; } = false;

        public static bool ArePedalsConnected
        {
            get
            {
                // Returns false both when no XP_1Pedals manager is registered and when one exists
                // but reports itself disconnected.
                var xpedals = HardwareManager.DeviceManagers.FirstOrDefault(d => d is XP_1Pedals);
                return xpedals != null && xpedals.IsConnected;
            }
        }
        private static OverlayLiveGraph _instance;
        /// <summary>
        /// Guards placement so it runs once per window instance, and later shows keep the position
        /// the window already has.
        /// </summary>
        private bool _positioned;

        public OverlayLiveGraph()
        {
            InitializeComponent();
            // Set toolwindow & no-activate flags once the HWND is created
            SourceInitialized += OnSourceInitialized;
            // ContentRendered fires after the window has actual layout dimensions.
            ContentRendered += OnContentRendered;
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // The handle is valid here because SourceInitialized is raised after the native window
            // has been created.
            var hwnd = new WindowInteropHelper(this).Handle;
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            // OR-ing onto the current value keeps the existing extended styles and only adds the
            // two flags.
            SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        }

        private void OnContentRendered(object sender, EventArgs e)
        {
            if (!_positioned)
            {
                SettingsManager.Settings settings = SettingsManager.ActiveSettings;
                // NaN in either saved coordinate is treated as having no saved position, so the
                // default is used.
                if (!double.IsNaN(settings.OverlayGraphLeft) && !double.IsNaN(settings.OverlayGraphTop))
                {
                    Left = settings.OverlayGraphLeft;
                    Top  = settings.OverlayGraphTop;
                }
                else
                {
                    // Default: top-right of work area
                    var area = SystemParameters.WorkArea;
                    // For example, a work-area right edge of 1920 and a Width of 400 give Left =
                    // 1920 - 400 - 20 = 1500.
                    Left = area.Right - Width - 20;
                    Top  = area.Top + 60;
                }
                _positioned = true;
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove returns only after the mouse button is released, so the Left and Top
                // read next hold the final position.
                DragMove();
                // Save position after drag
                SettingsManager.ActiveSettings.OverlayGraphLeft = Left;
                SettingsManager.ActiveSettings.OverlayGraphTop  = Top;
                // Settings are written to storage after every drag.
                SettingsManager.Save();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Logging.Info("OverlayLiveGraph: closed via X button");
            // The X button hides rather than closes, so _instance stays alive and Toggle can show
            // it again.
            Graph.Stop();
            Hide();
        }

        protected override void OnClosed(EventArgs e)
        {
            Graph.Stop();
            // Clearing the field makes the next Toggle build a new window.
            _instance = null;
            base.OnClosed(e);
        }

        // -------------------------------------------------------------------
        // Static helpers
        // -------------------------------------------------------------------

        /// <summary>
        /// Toggle the overlay. Returns true if visible (shown or started graph).
        /// </summary>
        public static bool Toggle()
        {
            bool isVisible = false;
            // Invoke runs synchronously, so isVisible is set before the return. With no
            // Application.Current, nothing happens and false is returned.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (_instance != null && _instance.IsVisible)
                {
                    Logging.Info("OverlayLiveGraph: Toggle -> hiding");
                    _instance.Graph.Stop();
                    _instance.Hide();
                    isVisible = false;
                }
                else
                {
                    if (_instance == null)
                    {
                        _instance = new OverlayLiveGraph();
                    }

                    _instance.Graph.Start();
                    _instance.Show();
                    // Ensure always-on-top even if settings say otherwise
                    _instance.Topmost = false;
                    _instance.Topmost = true;
                    _instance.InvalidateVisual();
                    _instance.EnsureOnScreen();
                    Logging.Info($"OverlayLiveGraph: Toggle -> shown (IsVisible={_instance.IsVisible}, " +
                                 $"pos={_instance.Left:F0},{_instance.Top:F0}, size={_instance.ActualWidth:F0}x{_instance.ActualHeight:F0})");
                    isVisible = true;
                }
            });
            return isVisible;
        }

        private void EnsureOnScreen()
        {
            // Clamp the window into the bounds of the virtual screen.
            double minX = SystemParameters.VirtualScreenLeft;
            double minY = SystemParameters.VirtualScreenTop;
            double maxX = minX + SystemParameters.VirtualScreenWidth;
            double maxY = minY + SystemParameters.VirtualScreenHeight;

            // An unset (NaN) position is left alone, since there is nothing to clamp yet.
            if (double.IsNaN(Left) || double.IsNaN(Top)) return;

            // For example, with a virtual screen from 0 to 1920, a Width of 400 and a Left of
            // 1800, Min gives 1520 and Max keeps 1520.
            double clampedLeft = Math.Max(minX, Math.Min(Left, maxX - Width));
            double clampedTop  = Math.Max(minY, Math.Min(Top,  maxY - Height));

            // The 0.5 tolerance stops sub-pixel differences from triggering a move or a warning.
            if (Math.Abs(clampedLeft - Left) > 0.5 || Math.Abs(clampedTop - Top) > 0.5)
            {
                Logging.Warn($"OverlayLiveGraph: saved position {Left:F0},{Top:F0} is off-screen — clamped to {clampedLeft:F0},{clampedTop:F0}");
                Left = clampedLeft;
                Top  = clampedTop;
            }
        }

        public static void CloseOverlay()
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (_instance != null)
                {
                    _instance.Graph.Stop();
                    // Close raises OnClosed, which stops the graph and clears _instance as well.
                    _instance.Close();
                    _instance = null;
                }
            });
        }

        public static bool IsOverlayVisible
        {
            get
            {
                bool visible = false;
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Reading IsVisible inside the dispatcher call keeps the access on the
                    // window's own thread.
                    visible = _instance != null && _instance.IsVisible;
                });
                return visible;
            }
        }

        public static void RefreshPedalVisibility()
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // A hidden window is not updated here.
                if (_instance != null && _instance.IsVisible)
                    _instance.Graph.UpdatePedalVisibility();
            });
        }
    }
}
