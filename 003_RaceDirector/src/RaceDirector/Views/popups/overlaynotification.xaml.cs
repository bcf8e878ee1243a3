/*
 * Shows a small overlay window with a message that fades out after four seconds. At most one
 * overlay is shown at a time: the static Show method reuses the current window by swapping its
 * text and restarting its timer, and creates a new window only when none exists. Extended window
 * styles keep the overlay out of the taskbar and stop it from taking focus. Its position comes
 * from saved settings or defaults to the top centre of the work area, and dragging it saves the
 * new position.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RaceDirector.Classes;

namespace RaceDirector.Views.popups
{
    public partial class OverlayNotification : Window
    {
        /// <summary>
        /// While false, Show ignores every call that does not pass force.
        /// </summary>
        public static bool Enabled { get; set; } = true;

        private readonly DispatcherTimer _dismissTimer;
        /// <summary>
        /// Points to the overlay now showing. It is cleared when that overlay finishes fading.
        /// </summary>
        private static OverlayNotification? _current;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        public OverlayNotification()
        {
            InitializeComponent();

            _dismissTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            _dismissTimer.Tick += (s, e) =>
            {
                // Stopping on the first tick makes the timer fire only once per start.
                _dismissTimer.Stop();
                FadeOut();
            };

            SourceInitialized += OnSourceInitialized;
            ContentRendered += OnContentRendered;
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            var handle = new WindowInteropHelper(this).Handle;
            int exStyle = GetWindowLong(handle, GWL_EXSTYLE);
            // ORs the new flags into the existing extended style so that flags already set are
            // kept.
            SetWindowLong(handle, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        }

        private void OnContentRendered(object sender, EventArgs e)
        {
            var settings = SettingsManager.ActiveSettings;
            // A NaN in either coordinate means no position has been saved. For example, with a
            // work area 1920 wide at left 0 and a window 400 wide, the default is Left 760 and Top
            // 60 below the work area's top.
            if (!double.IsNaN(settings.OverlayNotificationLeft) && !double.IsNaN(settings.OverlayNotificationTop))
            {
                Left = settings.OverlayNotificationLeft;
                Top = settings.OverlayNotificationTop;
            }
            else
            {
                var wa = SystemParameters.WorkArea;
                Left = (wa.Width - ActualWidth) / 2 + wa.Left;
                Top = wa.Top + 60;
            }
        }

        private void Border_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // The timer is paused so the overlay cannot fade during a drag. DragMove returns
                // after the button is released, and the final position is then saved and a full
                // four-second countdown restarts.
                _dismissTimer.Stop();
                DragMove();
                SettingsManager.ActiveSettings.OverlayNotificationLeft = Left;
                SettingsManager.ActiveSettings.OverlayNotificationTop = Top;
                SettingsManager.Save();
                _dismissTimer.Start();
            }
        }

        private void FadeOut()
        {
            var animation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
            animation.Completed += (s, e) =>
            {
                // Clears the shared reference only if it still points to this window.
                if (_current == this) _current = null;
                Close();
            };
            BeginAnimation(OpacityProperty, animation);
        }

        public static void Show(string message, bool force = false)
        {
            if (!Enabled && !force) return;
            if (Application.Current == null) return;

            // Marshals the work onto the UI thread, so Show can be called from any thread, and it
            // returns before the window is updated.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_current != null)
                {
                    try
                    {
                        _current._dismissTimer.Stop();
                        _current.OverlayText.Text = message;
                        // Passing null removes any fade in progress. Without it, the Opacity
                        // assignment would be overridden by the running animation.
                        _current.BeginAnimation(OpacityProperty, null);
                        _current.Opacity = 1;
                        _current._dismissTimer.Start();
                        return;
                    }
                    catch
                    {
                        // Any failure while reusing the window drops the reference, and execution
                        // falls through to create a new overlay.
                        _current = null;
                    }
                }

                var notification = new OverlayNotification();
                notification.OverlayText.Text = message;
                _current = notification;
                notification.Show();
                notification._dismissTimer.Start();
            }));
        }
    }
}
