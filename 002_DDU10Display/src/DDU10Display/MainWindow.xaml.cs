/*
 * Serves as the render surface for every dash driver. The constructor sizes and places it by
 * driver kind, and Start hooks a 20 ms timer. Each tick reads the shared static data and reacts to
 * changes in brightness, dash, page and device status. Only while the status is Running does it
 * then read telemetry, re-evaluate the bindings that are due, and have the driver render the
 * screen. A lock makes overlapping ticks skip, and Shutdown runs its body once, whether called
 * from a tick, a Shutdown status or Program's parent-process watcher.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using DDU10Display.DDUDrivers;
using DDU10Display.SimConnector;
using SimDataStruct;

namespace DDU10Display
{
    /// <summary>
    /// The display window. An HDMI screen shows it; for a USB screen it stays off the desktop and its screen grid is
    /// drawn into the frames the driver sends. DDU10DataTimer reads RaceDirector's StaticData and telemetry and
    /// updates the dash.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Timer period in milliseconds; UpdateBindings also divides binding rates by it to get a
        /// count of ticks.
        /// </summary>
        private const int DataInterval = 20;

        /// <summary>
        /// Static, so every window in the process shares it; Elapsed fires on a thread-pool thread,
        /// which is why UI work goes through Dispatcher.Invoke.
        /// </summary>
        public static readonly System.Timers.Timer DDU10DataTimer = new System.Timers.Timer(DataInterval);

        private readonly DDUBase _driver;
        private readonly HandleData _handleData = new HandleData();
        /// <summary>
        /// Held for a whole tick; a tick that outlasts 20 ms makes the next Elapsed return at once
        /// instead of running alongside it.
        /// </summary>
        private readonly object _tickLock = new object();
        /// <summary>
        /// Starts at Initializing, so the first status read runs its switch case only if it differs
        /// from that.
        /// </summary>
        private DeviceStatus _deviceStatus = DeviceStatus.Initializing;
        /// <summary>
        /// Null at start, so the first non-null usedDash loads a dash, while a null one matches and
        /// loads nothing.
        /// </summary>
        private string _usedDash;
        private int _dashDisplayIndex;
        /// <summary>
        /// Starts at 0, so a first brightness of 0 is never sent to the driver.
        /// </summary>
        private byte _brightness;
        /// <summary>
        /// Counts UpdateBindings calls, one per Running tick; UpdateBindings compares it against
        /// each binding's rate.
        /// </summary>
        private long _tick;
        /// <summary>
        /// Starts at 0; Shutdown swaps it to 1 atomically so only the first caller does the work.
        /// </summary>
        private int _shutdownStarted;

        internal MainWindow(DDUBase driver)
        {
            InitializeComponent();
            Globals.display = this;
            _driver = driver;

            if (driver is DDU5)
            {
                // The VoCore panel is 480 x 854 portrait, mounted landscape
                canvas.Width = 854;
                // A LayoutTransform, unlike a RenderTransform, makes layout measure the rotated
                // size.
                canvas.LayoutTransform = new RotateTransform(270);
            }

            if (driver is DDU5 || driver is DDUDrivers.AlnonorLCD)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                // Not activating the window keeps it from taking focus when it is shown.
                ShowActivated = false;
                Left = -10000;
                Top = -10000;
            }
            else if (driver is DDU10)
            {
                // DDU10.Initialise moves the window onto the DDU10's display
                WindowState = WindowState.Maximized;
            }
        }

        internal void Start()
        {
            // Each call adds another handler, so Start must run only once per window.
            DDU10DataTimer.Elapsed += DDU10DataTimer_Elapsed;
            DDU10DataTimer.Start();
        }

        private void DDU10DataTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Checked before taking the lock, so a pending shutdown is acted on even while another
            // tick holds it.
            if (Globals.shuttingDown)
            {
                // a driver that lost its device stops the plugin
                Shutdown();
                return;
            }

            // A zero-timeout TryEnter drops the tick instead of queuing it behind a busy one.
            if (!Monitor.TryEnter(_tickLock))
            {
                return;
            }

            try
            {
                // Static data is read on every tick, so Idle, Identify or Shutdown still arrive
                // while no dash is running.
                IPCManager.Read();
                HandleStaticData(IPCManager.StaticData);

                // Checked again because HandleStaticData may have just started a shutdown.
                if (_deviceStatus != DeviceStatus.Running || Globals.shuttingDown)
                {
                    return;
                }

                SimData.Read();
                UpdateBindings();
                _driver.Render(screen);
            }
            catch (Exception ex)
            {
                // An exception ends only this tick; the finally block releases the lock, so the
                // next tick runs normally.
                Logging.Error("Display update error: " + ex);
            }
            finally
            {
                Monitor.Exit(_tickLock);
            }
        }

        private void HandleStaticData(StaticDataStruct staticData)
        {
            if (staticData.brightness != _brightness)
            {
                _brightness = staticData.brightness;
                _driver.SetBrightness(_brightness);
            }

            // A new dash name loads from scratch with the page index from the same read, so the
            // else branch only switches page within the same dash. An empty name is passed on as
            // null.
            if (staticData.usedDash != _usedDash)
            {
                _usedDash = staticData.usedDash;
                _dashDisplayIndex = staticData.dashDisplayIndex;
                Logging.Info("Loading dash " + _usedDash);
                if (!_handleData.LoadDash(string.IsNullOrEmpty(_usedDash) ? null : _usedDash, _dashDisplayIndex))
                {
                    Logging.Warn("No dash loaded from " + _usedDash);
                }
            }
            else if (staticData.dashDisplayIndex != _dashDisplayIndex)
            {
                _dashDisplayIndex = staticData.dashDisplayIndex;
                _handleData.SwitchPage(_dashDisplayIndex);
            }

            // Status actions run once per change; Idle followed by Idle shows the logo only once.
            if (staticData.deviceStatus == _deviceStatus)
            {
                return;
            }

            _deviceStatus = staticData.deviceStatus;
            Logging.Info("Device status: " + _deviceStatus);
            switch (_deviceStatus)
            {
                case DeviceStatus.Idle:
                    _driver.DisplayLogo();
                    break;
                case DeviceStatus.Running:
                    // The logo images are WPF elements, so hiding them is marshalled to the UI
                    // thread; the driver calls here stay on the timer thread.
                    Dispatcher.Invoke(HideLogos);
                    break;
                case DeviceStatus.Identify:
                    _driver.Identify();
                    break;
                case DeviceStatus.Shutdown:
                    Shutdown();
                    break;
            }
        }

        // Each binding is evaluated every updateInterval ms (every tick when it is shorter)
        private void UpdateBindings()
        {
            _tick++;
            // ToList iterates a snapshot, so the element list can change without breaking this
            // loop.
            foreach (var dynamicElement in _handleData.dynamicElements.ToList())
            {
                foreach (var binding in dynamicElement.Bindings)
                {
                    // Worked example: an UpdateRate of 100 gives 100/20 = 5, so the binding
                    // updates every 5th tick. A rate of 30 gives 1 by integer division, so it
                    // updates every tick. The first test also keeps the divisor from being 0 for
                    // rates below 20.
                    if (binding.UpdateRate <= DataInterval || _tick % (binding.UpdateRate / DataInterval) == 0)
                    {
                        binding.Binding.Update(binding.GetValue());
                    }
                }
            }
        }

        private void HideLogos()
        {
            imgLogoW15.Visibility = Visibility.Hidden;
            imgLogoDDU5.Visibility = Visibility.Hidden;
            imgLogoDDU10.Visibility = Visibility.Hidden;
            imgLogoP911.Visibility = Visibility.Hidden;
            imgLogoP911V2.Visibility = Visibility.Hidden;
            imgLogoP963.Visibility = Visibility.Hidden;
        }

        internal void Shutdown()
        {
            if (Interlocked.Exchange(ref _shutdownStarted, 1) != 0)
            {
                return;
            }

            Logging.Info("Display plugin shutting down");
            // Set before the timer stops, so a tick already past the lock returns before reading
            // telemetry.
            Globals.shuttingDown = true;
            DDU10DataTimer.Stop();
            _driver.Shutdown();

            // The drivers' shutdown sequences take up to a second
            Task.Delay(1000).ContinueWith(_ => Dispatcher.Invoke(() => Application.Current.Shutdown()));
        }
    }
}
