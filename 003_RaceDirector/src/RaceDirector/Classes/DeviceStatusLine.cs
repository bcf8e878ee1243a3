using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using RaceDirector.Hardware;

namespace RaceDirector.Classes
{
    /// <summary>
    /// The device status line as pure logic: the text and color for each availability state,
    /// plus the firmware row.
    /// </summary>
    internal static class DeviceStatusLine
    {
        internal static readonly Color Green = Color.FromRgb(0x00, 0xFF, 0x19);
        internal static readonly Color Blue = Color.FromRgb(0x00, 0xAA, 0xFF);
        internal static readonly Color Orange = Color.FromRgb(0xFF, 0x80, 0x00);
        internal static readonly Color Red = Color.FromRgb(0xFF, 0x1A, 0x1A);
        internal static readonly Color Grey = Color.FromRgb(0x9A, 0x9A, 0x9A);
        internal static readonly Color Yellow = Color.FromRgb(0xFF, 0xFF, 0x00);

        internal static string StatusText(DeviceAvailability availability)
        {
            switch (availability)
            {
                case DeviceAvailability.Connected: return "Connected";
                case DeviceAvailability.UpdateAvailable: return "Update available";
                case DeviceAvailability.UpdatingFirmware: return "Updating firmware";
                case DeviceAvailability.Unavailable:
                case DeviceAvailability.PartiallyUnavailable:
                case DeviceAvailability.Virtual:
                case DeviceAvailability.Demo:
                    return "Not connected";
                // NotChecked/Checking: no conclusion reached yet.
                default: return "Connecting";
            }
        }

        internal static Color StatusColor(DeviceAvailability availability)
        {
            switch (availability)
            {
                case DeviceAvailability.Connected: return Green;
                case DeviceAvailability.UpdateAvailable: return Blue;
                case DeviceAvailability.UpdatingFirmware: return Orange;
                case DeviceAvailability.Unavailable:
                case DeviceAvailability.PartiallyUnavailable:
                    return Red;
                case DeviceAvailability.Virtual:
                case DeviceAvailability.Demo:
                    return Grey;
                // NotChecked/Checking: no conclusion reached yet.
                default: return Yellow;
            }
        }

        /// <summary>
        /// The dashboard (DDS) row: the partial, virtual, demo and not-yet-checked states stay
        /// as they are; every other state follows the info API — connected or unavailable.
        /// </summary>
        internal static DeviceAvailability DdsAvailability(DeviceAvailability availability,
            bool apiConnected)
        {
            switch (availability)
            {
                case DeviceAvailability.PartiallyUnavailable:
                case DeviceAvailability.Virtual:
                case DeviceAvailability.Demo:
                case DeviceAvailability.NotChecked:
                    return availability;
            }
            return apiConnected ? DeviceAvailability.Connected : DeviceAvailability.Unavailable;
        }

        /// <summary>
        /// The firmware row: empty unless the device is really there (Connected or
        /// UpdateAvailable) and some version could be read; each distinct entry appears once,
        /// labeled with its key when there are several.
        /// </summary>
        internal static string FirmwareText(DeviceAvailability availability,
            IEnumerable<KeyValuePair<string, string>> entries)
        {
            switch (availability)
            {
                case DeviceAvailability.Connected:
                case DeviceAvailability.UpdateAvailable:
                    break;
                default:
                    return string.Empty;
            }

            var known = (entries ?? Enumerable.Empty<KeyValuePair<string, string>>())
                .Where(e => !string.IsNullOrWhiteSpace(e.Value) && e.Value != "unknown")
                .Distinct()
                .ToList();
            if (known.Count == 0) return string.Empty;
            if (known.Count == 1) return "FW " + known[0].Value;
            return string.Join("   ", known.Select(e =>
                string.IsNullOrWhiteSpace(e.Key) ? "FW " + e.Value : (e.Key + " FW " + e.Value)));
        }
    }
}
