using System;
using System.Windows;
using System.Windows.Threading;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.Buttonbox;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Owns the buttonbox's live status overlay for the application.
    ///
    /// One device is attached at a time; it drives the overlay window through its toggle and
    /// edit requests, and the simulator status is passed on to the window.
    /// </summary>
    internal static class ButtonboxOverlayManager
    {
        private static AlnonorButtonbox _device;
        private static ButtonboxOverlayWindow _window;
        private static SimConnectorManager.SimulatorStatusChanged _simStatusHandler;

        /// <summary>True while the shown overlay window is visible.</summary>
        public static bool IsOverlayVisible => _window != null && _window.IsVisible;

        /// <summary>
        /// Attaches the device to the overlay, replacing any previously attached device.
        /// </summary>
        public static void Attach(AlnonorButtonbox device)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                if (_device == device) return;

                DetachInternal();
                _device = device;
                _device.OverlayTogglePressed += OnOverlayTogglePressed;
                _device.OverlayEditRequested += OnOverlayEditRequested;
                _simStatusHandler = OnSimulatorStatusChanged;
                SimConnectorManager.OnSimulatorStatusChanged += _simStatusHandler;

                // Restore the overlay as the user had it after a fresh start or board re-plug.
                if (_device.OverlayEnabled && _device.OverlayVisible) ShowOverlay();
            }));
        }

        /// <summary>Releases the device — called on disconnect and for a Buttonbox the user deleted.</summary>
        public static void Detach(AlnonorButtonbox device)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                if (_device != device) return;

                DetachInternal();
            }));
        }

        private static void DetachInternal()
        {
            if (_device != null)
            {
                _device.OverlayTogglePressed -= OnOverlayTogglePressed;
                _device.OverlayEditRequested -= OnOverlayEditRequested;
            }
            _device = null;
            if (_simStatusHandler != null)
            {
                SimConnectorManager.OnSimulatorStatusChanged -= _simStatusHandler;
                _simStatusHandler = null;
            }
            // The window is attached to this device's state — a forced close (delete) takes it down too; a new device gets one lazily.
            _window?.Close();
            _window = null;
        }

        public static void ShowOverlay()
        {
            if (_device == null) return;
            if (_window == null) _window = new ButtonboxOverlayWindow(_device);
            _window.Show();
            _window.SetSimRunning(SimConnectorManager.IsSimRunning);
            SetVisibleState(true);
        }

        public static void HideOverlay()
        {
            if (_window == null) return;
            _window.SetEditMode(false);
            _window.Hide();
            SetVisibleState(false);
        }

        public static void ToggleOverlay()
        {
            if (IsOverlayVisible) HideOverlay();
            else ShowOverlay();
        }

        private static void SetVisibleState(bool visible)
        {
            if (_device == null || _device.OverlayVisible == visible) return;

            _device.OverlayVisible = visible;
            _device.SavePageConfigToFile();
        }

        /// <summary>The device's toggle button — toggles the overlay on the UI dispatcher.</summary>
        private static void OnOverlayTogglePressed()
        {
            if (_device == null || !_device.OverlayEnabled) return;
            Application.Current?.Dispatcher.BeginInvoke(new Action(ToggleOverlay));
        }

        /// <summary>
        /// Edit request from the device. Shows the overlay in edit mode if it was hidden;
        /// otherwise toggles edit mode.
        /// </summary>
        private static void OnOverlayEditRequested()
        {
            if (_device == null || !_device.OverlayEnabled) return;
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_device == null) return;

                bool wasVisible = IsOverlayVisible;
                if (!wasVisible) ShowOverlay();
                _window?.SetEditMode(!wasVisible || !_window.IsEditMode);
            }));
        }

        private static void OnSimulatorStatusChanged(bool running)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                _window?.SetSimRunning(running);
            }));
        }
    }
}
