using System.Globalization;
using System.Windows.Media;
using RaceDirector.Hardware.Miscellaneous;

namespace RaceDirector.Classes
{
    /// <summary>
    /// The DDS part of the status line as pure logic: STO state text and color, and the error text.
    /// </summary>
    internal static class DdsStatusLine
    {
        internal static string StoText(bool connected, uint error)
        {
            if (!connected) return "STO: Unknown";
            return (error & DDS.StoErrorBit) != 0 ? "STO: Active (emergency stop)" : "STO: OK";
        }

        internal static Color StoColor(bool connected, uint error)
        {
            if (!connected) return DeviceStatusLine.Grey;
            return (error & DDS.StoErrorBit) != 0 ? DeviceStatusLine.Red : DeviceStatusLine.Green;
        }

        /// <summary>The set error bits by name; the raw register only in debug mode; empty when clear.</summary>
        internal static string ErrorText(bool connected, uint error, bool debug)
        {
            if (!connected || error == 0) return "";
            string text = DDS.DescribeErrorRegister(error);
            return debug ? text + " (ERR_STATUS 0x" + error.ToString("X8", CultureInfo.InvariantCulture) + ")" : text;
        }
    }
}
