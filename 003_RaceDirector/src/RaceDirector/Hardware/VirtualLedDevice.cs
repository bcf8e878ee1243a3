using RaceDirector.Classes;
using static RaceDirector.Classes.SettingsManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using static RaceDirector.Hardware.DeviceProperties;

namespace RaceDirector.Hardware
{
    /// <summary>
    /// Virtual LED device: the LED logic (profile selection, colour rendering) lives in
    /// <see cref="LedDevice"/> exactly as for a real board, only the colours go to a
    /// software panel instead of a transport. Every transport and hardware query is a
    /// harmless no-op.
    /// </summary>
    public class VirtualLedDevice : LedDevice, IDisposable
    {
        private readonly ushort _numLeds;
        private bool _disposed;

        public VirtualLedDevice(ushort numLeds, uint vid, uint pid, bool isHidDevice = false)
            : base(numLeds, vid, pid, isHidDevice)
        {
            _numLeds = numLeds;
            _disposed = false;

            // LedDevice's render loop, as for a real board: the selected profile reaches LedColours (SetLed and the UI frame).
            Task.Run(async () =>
            {
                while (!_disposed)
                {
                    try { await base.RenderLedEffects(); } catch (Exception) { }
                    await Task.Delay(UpdateFrequency);
                }
            });
        }

        /// The virtual panel isn't found by searching.
        public override Task<List<LedDevice>> SearchForAvailableDevices()
        {
            return Task.FromResult(new List<LedDevice>());
        }

        /// Nothing to connect to — always ready.
        public override Task<bool> Connect()
        {
            IsConnected = true;
            return Task.FromResult(IsConnected);
        }

        public override Task Disconnect()
        {
            if (IsConnected)
            {
                IsConnected = false;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Selects the LED profile: the configured one for the parent device if it still
        /// exists, otherwise the per-device default profile, otherwise the first profile.
        /// </summary>
        internal override async Task<bool> Initialise()
        {
            if (LedProfiles != null && LedProfiles.Any())
            {
                string deviceTypeName = ParentDevice?.GetType().Name ?? "";
                string defaultProfileName = LedProfile.GetDefaultProfileName(deviceTypeName);
                LedProfile defaultProfile = LedProfiles.FirstOrDefault(p => p.Name == defaultProfileName);

                if (ActiveSettings.EnabledDevices.TryGetValue(ParentDevice.GetType(), out SettingsManager.DeviceProperties device)
                    && !string.IsNullOrEmpty(device.SelectedLedProfile))
                {
                    LedProfile configuredProfile = LedProfiles.FirstOrDefault(p => p.Name == device.SelectedLedProfile);
                    SelectedLedProfile = configuredProfile ?? defaultProfile ?? LedProfiles.First();
                }
                else
                {
                    SelectedLedProfile = defaultProfile ?? LedProfiles.First();
                }
            }

            return await Task.FromResult(true);
        }

        internal override Version GetFirmwareVersion()
        {
            return new Version(1, 2, 3);
        }

        // Per-key: apply brightness and write the LED into the colour buffer
        // (LedDevice.LedColours) so the preview can render it. No device, so no push.
        protected override async Task SetLed(int index, Color color, bool draw)
        {
            byte r = (byte)(color.R * Brightness / 255);
            byte g = (byte)(color.G * Brightness / 255);
            byte b = (byte)(color.B * Brightness / 255);

            Color colour = Color.FromArgb(255, r, g, b);

            if (index >= 0 && index < LedColours.Length)
            {
                var brush = new SolidColorBrush(colour);
                brush.Freeze(); // written from the render loop's thread, shown by the UI thread
                LedColours[index] = brush;
            }

            await Task.CompletedTask;
        }

        // No hardware buffer to flush — the panel reads LedDevice.LedColours directly.
        protected override Task RenderLeds()
        {
            return Task.CompletedTask;
        }

        protected void RenderLedEffects()
        {
            if (!BlockLedsStatus && SelectedLedProfile != null)
            {
                Dictionary<int, Color> effects = SelectedLedProfile.GetColours(null);
                for (int i = 0; i < LedColours.Length; i++)
                {
                    if (effects.ContainsKey(i))
                    {
                        var colour = effects.First(x => x.Key == i);
                        SetLed(i, colour.Value, false);
                    }
                    else
                    {
                        SetLed(i, Color.FromRgb(0, 0, 0), false); // Turn LED off if not in dictionary
                    }
                }
            }
        }

        internal override async Task<double> GetClutchBitePoint()
        {
            return 50;
        }

        internal override async Task<bool> SetClutchBitePoint(double value)
        {
            return true;
        }

        internal override async Task<DualClutchMode> GetDualClutchMode()
        {
            return DualClutchMode.BitePoint;
        }

        internal override async Task<bool> SetDualClutchMode(DualClutchMode value)
        {
            return true;
        }

        public bool CheckIfConnected()
        {
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                IsConnected = false;
            }

            _disposed = true;
        }
    }
}
