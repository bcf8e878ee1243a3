/*
 * Drives a direct-drive wheel base that is reached through a local SOLO API server: it finds the
 * base on USB, starts the server, connects the COM port, pushes profile and machine settings to
 * the drive, and then runs a WebSocket watchdog and an LED ring loop as background tasks. Connect
 * state lives mostly in static fields, so Initialise, SearchForAvailableDevices and Disconnect
 * coordinate through flags such as _soloInitialized and _hostStateLoaded rather than through the
 * instance. Disconnect and the firmware update both cancel the watchdog, wait for any stream
 * restart it started and stop the LED loop before writing zero outputs to the drive. The firmware
 * path picks a release from the CDN list or a local zip, makes sure the SOLO server holds the
 * package, switches the base to update mode, polls the server's flash status, then reconnects and
 * compares the reported version with the package number.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Views;
using RaceDirector.Views.DDS;
using RaceDirector.Views.popups;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Usb.Events;

namespace RaceDirector.Hardware.Miscellaneous
{
    /// <summary>
    /// The connection flags below are static, so they are shared by every DDS instance, while the
    /// cancellation sources, the restart task and the cached tabs belong to one instance; code that
    /// creates a second instance still sees the first one's connect state.
    /// </summary>
    class DDS : GridDevice
    {
        // Cache TabItems so we always return the same instances (required by GridBase)
        private List<TabItem> _cachedTabs;

        /// <summary>
        /// Vector path data for the device outline; it is only passed on through IconPathData and
        /// nothing in this class reads it.
        /// </summary>
        private const string IconOutline =
            "M114.35,90.2A4.25,4.25,0,1,0,122.85,90.2A4.25,4.25,0,1,0,114.35,90.2Z M118.6,92.51L120.6,91.35L120.6,89.05L118.6,87.89L116.6,89.05L116.6,91.35L118.6,92.51Z M114.35,40.8A4.25,4.25,0,1,0,122.85,40.8A4.25,4.25,0,1,0,114.35,40.8Z M116.6,41.95L118.6,43.11L120.6,41.95L120.6,39.65L118.6,38.49L116.6,39.65L116.6,41.95Z M8.15,90.2A4.25,4.25,0,1,0,16.65,90.2A4.25,4.25,0,1,0,8.15,90.2Z M12.4,92.51L14.4,91.35L14.4,89.05L12.4,87.89L10.4,89.05L10.4,91.35L12.4,92.51Z M17,65.5A48.5,48.5,0,1,0,114,65.5A48.5,48.5,0,1,0,17,65.5Z M6.07,51.75C6.85,48.4,5.84,44.88,3.41,42.44 M6.07,51.75C3.98,60.79,3.98,70.2,6.07,79.24 M3.41,88.56C5.84,86.12,6.84,82.6,6.07,79.25 M124.93,79.25C124.15,82.6,125.16,86.12,127.59,88.56 M124.93,79.25C127.02,70.21,127.02,60.8,124.93,51.76 M127.59,42.44C125.16,44.88,124.16,48.4,124.93,51.75 M9.98,116.77A4.25,4.25,0,1,0,18.48,116.77A4.25,4.25,0,1,0,9.98,116.77Z M112.52,14.23A4.25,4.25,0,1,0,121.02,14.23A4.25,4.25,0,1,0,112.52,14.23Z M112.52,116.77A4.25,4.25,0,1,0,121.02,116.77A4.25,4.25,0,1,0,112.52,116.77Z M126.95,111.2C126.95,111.75,126.5,112.2,125.95,112.2L123.86,112.2C123.59,112.2,123.34,112.09,123.15,111.91L119.49,108.25C119.3,108.06,119.2,107.81,119.2,107.54L119.2,101.87C119.2,101.6,119.31,101.35,119.49,101.16L123.15,97.5C123.34,97.31,123.59,97.21,123.86,97.21L125.95,97.21C126.5,97.21,126.95,97.66,126.95,98.21L126.95,100.06C126.95,100.34,127.17,100.56,127.45,100.56L129.5,100.56C130.05,100.56,130.5,100.11,130.5,99.56L130.5,95.62C130.5,92.98,129.45,90.44,127.59,88.56 M126.95,111.2L126.95,109.35 M25.5,65.5A40,40,0,1,0,105.5,65.5A40,40,0,1,0,25.5,65.5Z M28.4,65.5A2.1,2.1,0,1,0,32.6,65.5A2.1,2.1,0,1,0,28.4,65.5Z M45.9,95.81A2.1,2.1,0,1,0,50.1,95.81A2.1,2.1,0,1,0,45.9,95.81Z M80.9,95.81A2.1,2.1,0,1,0,85.1,95.81A2.1,2.1,0,1,0,80.9,95.81Z M98.4,65.5A2.1,2.1,0,1,0,102.6,65.5A2.1,2.1,0,1,0,98.4,65.5Z M80.9,35.19A2.1,2.1,0,1,0,85.1,35.19A2.1,2.1,0,1,0,80.9,35.19Z M45.9,35.19A2.1,2.1,0,1,0,50.1,35.19A2.1,2.1,0,1,0,45.9,35.19Z M35.5,65.5A30,30,0,1,0,95.5,65.5A30,30,0,1,0,35.5,65.5Z M47,65.5A18.5,18.5,0,1,0,84,65.5A18.5,18.5,0,1,0,47,65.5Z M54.5,65.5A11,11,0,1,0,76.5,65.5A11,11,0,1,0,54.5,65.5Z M8.15,40.8A4.25,4.25,0,1,0,16.65,40.8A4.25,4.25,0,1,0,8.15,40.8Z M12.4,43.11L14.4,41.95L14.4,39.65L12.4,38.49L10.4,39.65L10.4,41.95L12.4,43.11Z M9.98,14.23A4.25,4.25,0,1,0,18.48,14.23A4.25,4.25,0,1,0,9.98,14.23Z M126.95,109.35C126.95,109.07,127.17,108.85,127.45,108.85L129.5,108.85C130.05,108.85,130.5,109.3,130.5,109.85L130.5,120.5C130.5,126.02,126.02,130.5,120.5,130.5L109.85,130.5C109.3,130.5,108.85,130.05,108.85,129.5L108.85,127.45C108.85,127.17,109.07,126.95,109.35,126.95L111.2,126.95C111.75,126.95,112.2,126.5,112.2,125.95L112.2,123.86C112.2,123.59,112.09,123.34,111.91,123.15L108.25,119.49C108.06,119.3,107.81,119.2,107.54,119.2L101.87,119.2C101.6,119.2,101.35,119.31,101.16,119.49L97.5,123.15C97.31,123.34,97.21,123.59,97.21,123.86L97.21,125.95C97.21,126.5,97.66,126.95,98.21,126.95L100.06,126.95C100.34,126.95,100.56,127.17,100.56,127.45L100.56,129.5C100.56,130.05,100.11,130.5,99.56,130.5L95.84,130.5C93.6,130.5,91.43,129.75,89.67,128.37C87.23,126.46,84.04,125.79,81.04,126.55C70.85,129.14,60.17,129.14,49.97,126.55C46.97,125.79,43.78,126.46,41.34,128.37C39.58,129.75,37.41,130.5,35.17,130.5L31.45,130.5C30.9,130.5,30.45,130.05,30.45,129.5L30.45,127.45C30.45,127.17,30.67,126.95,30.95,126.95L32.8,126.95C33.35,126.95,33.8,126.5,33.8,125.95L33.8,123.86C33.8,123.59,33.69,123.34,33.51,123.15L29.85,119.49C29.66,119.3,29.41,119.2,29.14,119.2L23.47,119.2C23.2,119.2,22.95,119.31,22.76,119.49L19.1,123.15C18.91,123.34,18.81,123.59,18.81,123.86L18.81,125.95C18.81,126.5,19.26,126.95,19.81,126.95L21.66,126.95C21.94,126.95,22.16,127.17,22.16,127.45L22.16,129.5C22.16,130.05,21.71,130.5,21.16,130.5L10.51,130.5C4.99,130.5,0.51,126.02,0.51,120.5L0.51,109.85C0.51,109.3,0.96,108.85,1.51,108.85L3.56,108.85C3.84,108.85,4.06,109.07,4.06,109.35L4.06,111.2C4.06,111.75,4.51,112.2,5.06,112.2L7.15,112.2C7.42,112.2,7.67,112.09,7.86,111.91L11.52,108.25C11.71,108.06,11.81,107.81,11.81,107.54L11.81,101.87C11.81,101.6,11.7,101.35,11.52,101.16L7.86,97.5C7.67,97.31,7.42,97.21,7.15,97.21L5.06,97.21C4.51,97.21,4.06,97.66,4.06,98.21L4.06,100.06C4.06,100.34,3.84,100.56,3.56,100.56L1.5,100.56C0.95,100.56,0.5,100.11,0.5,99.56L0.5,95.62C0.5,92.98,1.55,90.44,3.41,88.56 M3.41,42.44C1.54,40.57,0.5,38.03,0.5,35.38L0.5,31.44C0.5,30.89,0.95,30.44,1.5,30.44L3.55,30.44C3.83,30.44,4.05,30.66,4.05,30.94L4.05,32.79C4.05,33.34,4.5,33.79,5.05,33.79L7.14,33.79C7.41,33.79,7.66,33.68,7.85,33.5L11.51,29.84C11.7,29.65,11.8,29.4,11.8,29.13L11.8,23.46C11.8,23.19,11.69,22.94,11.51,22.75L7.85,19.09C7.66,18.9,7.41,18.8,7.14,18.8L5.05,18.8C4.5,18.8,4.05,19.25,4.05,19.8L4.05,21.65C4.05,21.93,3.83,22.15,3.55,22.15L1.5,22.15C0.95,22.15,0.5,21.7,0.5,21.15L0.5,10.5C0.5,4.98,4.98,0.5,10.5,0.5L21.15,0.5C21.7,0.5,22.15,0.95,22.15,1.5L22.15,3.55C22.15,3.83,21.93,4.05,21.65,4.05L19.8,4.05C19.25,4.05,18.8,4.5,18.8,5.05L18.8,7.14C18.8,7.41,18.91,7.66,19.09,7.85L22.75,11.51C22.94,11.7,23.19,11.8,23.46,11.8L29.13,11.8C29.4,11.8,29.65,11.69,29.84,11.51L33.5,7.85C33.69,7.66,33.79,7.41,33.79,7.14L33.79,5.05C33.79,4.5,33.34,4.05,32.79,4.05L30.94,4.05C30.66,4.05,30.44,3.83,30.44,3.55L30.44,1.5C30.44,0.95,30.89,0.5,31.44,0.5L35.16,0.5C37.4,0.5,39.57,1.25,41.33,2.63C43.77,4.54,46.96,5.21,49.96,4.45C60.15,1.86,70.83,1.86,81.03,4.45C84.03,5.21,87.22,4.54,89.66,2.63C91.42,1.25,93.59,0.5,95.83,0.5L99.55,0.5C100.1,0.5,100.55,0.95,100.55,1.5L100.55,3.55C100.55,3.83,100.33,4.05,100.05,4.05L98.2,4.05C97.65,4.05,97.2,4.5,97.2,5.05L97.2,7.14C97.2,7.41,97.31,7.66,97.49,7.85L101.15,11.51C101.34,11.7,101.59,11.8,101.86,11.8L107.53,11.8C107.8,11.8,108.05,11.69,108.24,11.51L111.9,7.85C112.09,7.66,112.19,7.41,112.19,7.14L112.19,5.05C112.19,4.5,111.74,4.05,111.19,4.05L109.34,4.05C109.06,4.05,108.84,3.83,108.84,3.55L108.84,1.5C108.84,0.95,109.29,0.5,109.84,0.5L120.49,0.5C126.01,0.5,130.49,4.98,130.49,10.5L130.49,21.15C130.49,21.7,130.04,22.15,129.49,22.15L127.44,22.15C127.16,22.15,126.94,21.93,126.94,21.65L126.94,19.8C126.94,19.25,126.49,18.8,125.94,18.8L123.85,18.8C123.58,18.8,123.33,18.91,123.14,19.09L119.48,22.75C119.29,22.94,119.19,23.19,119.19,23.46L119.19,29.13C119.19,29.4,119.3,29.65,119.48,29.84L123.14,33.5C123.33,33.69,123.58,33.79,123.85,33.79L125.94,33.79C126.49,33.79,126.94,33.34,126.94,32.79L126.94,30.94C126.94,30.66,127.16,30.44,127.44,30.44L129.49,30.44C130.04,30.44,130.49,30.89,130.49,31.44L130.49,35.38C130.49,38.02,129.44,40.56,127.58,42.44";

        // Connect bookkeeping shared by every instance
        private static int _initialiseCount;
        /// <summary>
        /// Set true at the end of a complete connect and not cleared by Disconnect, so after the
        /// first success every later Initialise counts as a reconnect that keeps the host-side
        /// gains held in memory instead of reloading them from the profile.
        /// </summary>
        private static bool _hostStateLoaded;
        /// <summary>
        /// Set once profile overlays have been applied; nothing in this class resets it, so
        /// ApplyProfileOverlaysOnce changes the overlays at most once per process run, whether from
        /// a first connect or from virtual mode.
        /// </summary>
        private static bool _overlaysApplied;

        /// <summary>
        /// Replaced each time DDSWatchDog starts; cancelled by Disconnect, by the firmware update
        /// and by a new watchdog, which cancels its predecessor before creating its own source.
        /// </summary>
        private System.Threading.CancellationTokenSource _ddsWatchDogCts;
        /// <summary>
        /// The WebSocket reconnect task most recently started by the watchdog;
        /// WaitForStreamRestartAsync awaits it so a restart still in flight cannot reopen the
        /// stream after Disconnect or the update has torn it down.
        /// </summary>
        private Task _streamRestartTask;
        /// <summary>
        /// Source for the LED ring loop; Initialise cancels the old one before starting a new loop,
        /// so one instance keeps a single loop writing the LED slot.
        /// </summary>
        private System.Threading.CancellationTokenSource _ledLoopCts;

        /// <summary>
        /// Bit 8 of the error register, the bit whose name in ErrorBitNames is the STO entry; the
        /// LED loop tries an automatic reset only when the register equals exactly this value, not
        /// when other bits are set alongside it.
        /// </summary>
        public const uint StoErrorBit = 0x100;
        /// <summary>
        /// Read to fetch the drive error register; ErrorOverwriteSet is written with 0 to clear it,
        /// as TryAutoResetStoAsync does before reading the register back.
        /// </summary>
        private const string ErrorRegisterGet = "0xA1";
        private const string ErrorOverwriteSet = "0x20";

        // USB device identifiers (shared with UI)
        private const uint vid = 0x3982;
        /// <summary>
        /// The vid/pid pair feeds the USB presence checks, the COM port lookup, the Windows
        /// calibration registry path and the ButtonDevice.
        /// </summary>
        private const uint pid = 0x0009;

        /// <summary>
        /// Hardware codes are matched as substrings of the hardware text read from 0xA3, and they
        /// form the prefix of both package names and local firmware file names.
        /// </summary>
        internal const string Hardware39 = "DD350390";
        internal const string Hardware26 = "DD350260";
        /// <summary>
        /// Caps how many times FlashOnceAsync is called in one update; any attempt after the first
        /// also requires the previous failure to be retryable and the base to still show in update
        /// mode.
        /// </summary>
        private const int MaxFlashAttempts = 1;

        /// <summary>
        /// Last reconnect-search summary sent to the recorder, so only changes are logged; setting
        /// it to null forces the next search to log again.
        /// </summary>
        private static string _lastSearchState;
        /// <summary>
        /// Guards against repeating the update-mode notice while the same stuck episode lasts; it
        /// is cleared once a search no longer sees the base in update mode.
        /// </summary>
        private static bool _updateModeNoticeShown;

        /// <summary>Seconds the base must stay in update mode before the user gets asked to restart it.</summary>
        private const int UpdateModeNoticeDelaySeconds = 10;

        /// <summary>
        /// Read when the drive state cache has no current limit; its data type string is also used
        /// for the 0x3D master gain and the 0x41 TorqueSync writes.
        /// </summary>
        private const string CurrentLimitGet = "0x8C";
        private const string CurrentLimitSet = "0x03";
        private const string CurrentLimitDataType = "SFXT";

        /// <summary>
        /// Per instance; together with Available it lets SearchForAvailableDevices return
        /// immediately. Set after a successful search or by virtual mode, cleared by Disconnect.
        /// </summary>
        private bool _deviceConfigured = false;
        /// <summary>
        /// Static: set only after a full connect succeeded, so a repeated Initialise returns early;
        /// Disconnect clears it so the next search connects again.
        /// </summary>
        private static bool _soloInitialized = false;

        // LED ring settings, taken from the profile on first connect
        public static volatile bool LedRingEnabled = true;
        /// <summary>
        /// These fields are written by the connect path and read by the LED loop task on another
        /// thread, hence volatile.
        /// </summary>
        public static volatile bool LedShowFlags = true;
        public static volatile bool LedShowForce = true;
        /// <summary>
        /// Stored as 0xRRGGBB, the form ParseRgb returns; the default holds blue in the low byte.
        /// </summary>
        public static volatile uint LedForceColorRgb = 0x000000FF;

        // Every error bit except bit 12 (end stop violation) counts as fatal for the LED ring
        public static volatile uint LedErrorMask = 0xFFFFEFFF;

        /// <summary>
        /// Indexed by bit number: 19 names cover bits 0 to 18, and any set bit above that is
        /// reported as unknown. ErrorBitDescriptions must keep the same length and order, because
        /// DescribeErrorRegisterDetail indexes both arrays with the same bit.
        /// </summary>
        private static readonly string[] ErrorBitNames =
        {
            "Overcurrent", "Bus overvoltage", "Overtemperature", "Encoder calibration timeout",
            "Hall sensor calibration timeout", "CAN communication lost", "Stall timeout", "General hardware error",
            "STO (emergency stop)", "Bus overcurrent protection", "Power error", "Overspeed", "End stop violation",
            "Hands off wheel", "Encoder configuration mismatch", "Encoder no data", "Encoder CRC error", "E-fuse",
            "Overtemperature protection"
        };

        /// <summary>
        /// One description per entry of ErrorBitNames, in the same order; adding a name without a
        /// description here makes DescribeErrorRegisterDetail index past this array.
        /// </summary>
        private static readonly string[] ErrorBitDescriptions =
        {
            "Motor current exceeded the allowed current limit.",
            "DC bus voltage exceeded the allowed maximum voltage.",
            "Board temperature exceeded the allowed operating limit.",
            "Encoder calibration did not complete within the allowed time.",
            "Hall sensor calibration did not complete within the allowed time.",
            "CAN communication was lost or the configured lifetime expired.",
            "Motor remained in a stall condition longer than the allowed time.",
            "A general hardware fault was detected.",
            "A Safe Torque Off (STO) fault was detected.",
            "DC bus overcurrent protection was triggered.",
            "A power supply or power stage fault was detected.",
            "Motor speed exceeded the configured maximum speed.",
            "The configured position end stop was exceeded.",
            "A hands-off-wheel condition was detected.",
            "The detected encoder configuration does not match the configured settings.",
            "No valid data was received from the encoder.",
            "Encoder data failed the CRC integrity check.",
            "The electronic fuse protection was triggered or an e-fuse fault was detected.",
            "Thermal protection is active to protect the system from excessive temperature."
        };

        /// <summary>
        /// Matches file names such as DD350260_DD00ABCD.zip in any letter case: group 1 is the
        /// hardware code, group 2 the six hex digits of the build number.
        /// </summary>
        private static readonly Regex LocalPackagePattern = new Regex(
            @"^(" + Hardware39 + "|" + Hardware26 + @")_DD([0-9A-F]{6})\.zip$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// DateTime.MinValue means the base is not currently seen in update mode; otherwise it
        /// holds when the current update-mode episode was first seen.
        /// </summary>
        static DateTime _updateModeSinceUtc = DateTime.MinValue;

        /// <summary>The DDS controller page (tuning/devices), created with the tabs.
        /// Null until the device pages have been created.</summary>
        internal DDS_controller ControllerPage => _cachedTabs?.OfType<TabItem>().Select(t => t.Content).OfType<DDS_controller>().FirstOrDefault();

        /// <summary>
        /// GridBase needs the same TabItem instances on every call, so the list is built on the
        /// first call and returned from the cache afterwards.
        /// </summary>
        public override List<TabItem> GetDeviceTabs()
        {
            // Built only once, so the Controller tab's visibility reflects DebugMode at first
            // creation; changing the setting later does not show or hide the tab.
            if (_cachedTabs == null)
            {
                // Create DDS_controller first; the other tabs share it
                var ddsController = new DDS_controller(this);
                // Tuning, Effects, Advanced and Device share the one DDS_controller, which is also
                // the content of the Controller tab; Presets, Live data and Support get no
                // controller, and the Firmware tab gets this device.
                _cachedTabs = new List<TabItem>
                {
                    new TabItem { Header = "Tuning", Content = new DDS_tuning(ddsController) },
                    new TabItem { Header = "Effects", Content = new DDS_effects(ddsController) },
                    new TabItem { Header = "Advanced", Content = new DDS_advanced(ddsController) },
                    new TabItem { Header = "Device", Content = new DDS_device(ddsController) },
                    new TabItem { Header = "Presets", Content = new DDS_presets() },
                    new TabItem { Header = "Live data", Content = new DDS_livedata() },
                    new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) },
                    new TabItem { Header = "Support", Content = new DDS_support() },
                    new TabItem
                    {
                        Header = "Controller",
                        Content = ddsController,
                        Visibility = (SettingsManager.ActiveSettings?.DebugMode == true) 
                            ? Visibility.Visible 
                            : Visibility.Collapsed
                    }
                };
            }
            // The same list instance on every call, which is what ControllerPage searches for the
            // DDS_controller.
            return _cachedTabs;
        }


        /// <summary>Parse a #AARRGGBB or AARRGGBB hex string into 0xAARRGGBB, or the fallback on anything unparseable.</summary>
        private static uint ParseRgb(string hex, uint fallback)
        {
            // Null, empty or whitespace returns the fallback unchanged, so the LED force colour
            // keeps its previous value.
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            hex = hex.Trim().TrimStart('#');
            // An eight-digit value drops its first two digits as alpha: "#80FF8800" becomes
            // "FF8800" and parses to 0xFF8800; a six-digit value is parsed as it is.
            if (hex.Length == 8) hex = hex.Substring(2);
            if (hex.Length != 6) return fallback;
            // Any other length, such as "F80", or a non-hex character returns the fallback.
            return uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var rgb) ? rgb : fallback;
        }

        internal static void ApplyProfileOverlaysOnce(DDSProfile profile, string why)
        {
            // A null profile or an earlier successful application does nothing, which makes the
            // method safe to call from both the connect path and virtual mode.
            if (profile == null || _overlaysApplied) return;
            try
            {
                // Invoke blocks until the UI thread has run the body. Toggle is called only when
                // the current state differs from the profile, because a toggle flips state and
                // calling it unconditionally would invert a matching one.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    OverlayNotification.Enabled = profile.OverlayNotifications;
                    if (profile.OverlayGraph != OverlayLiveGraph.IsOverlayVisible) OverlayLiveGraph.Toggle();
                    OverlayLiveGraph.ShowPedals = profile.OverlayPedals;
                    OverlayLiveGraph.RefreshPedalVisibility();
                    if (profile.OverlayTuning != DDSTuningOverlay.IsShown) DDSTuningOverlay.Toggle();
                });
                // Reached only when Invoke returned without throwing; if it throws, the flag stays
                // false and a later call tries again. Without a running Application the body is
                // skipped but the flag is still set.
                _overlaysApplied = true;
                Logging.Info($"DDS: overlays from profile '{profile.ProfileName}' applied ({why})");
            }
            catch (Exception ex)
            {
                Logging.Warn($"DDS: failed to apply profile overlays ({why}): {ex.Message}");
            }
        }

        /// <summary>The last profile that was shown in the UI, read straight from disk.
        /// Used when no base is connected, so its overlay wishes are not lost.</summary>
        private static DDSProfile LastSelectedProfile()
        {
            try
            {
                // With no saved selection the empty name is passed on; a failed read is logged and
                // null returned, which ApplyProfileOverlaysOnce ignores.
                var name = SettingsManager.ActiveSettings?.DDSSelectedProfile ?? "";
                return DDSProfileManager.ReadProfileReadOnly(name);
            }
            catch (Exception ex)
            {
                Logging.Warn($"DDS: failed to read the last-selected profile: {ex.Message}");
                return null;
            }
        }

        /// <summary>Wait (at most 10 s) for a WebSocket stream restart started by the watchdog.</summary>
        private async Task WaitForStreamRestartAsync()
        {
            // The field is copied first so a restart started meanwhile by the watchdog does not
            // change which task is awaited; null or completed returns at once.
            Task restart = _streamRestartTask;
            if (restart == null || restart.IsCompleted) return;
            Logging.Info("DDS: waiting for a running WebSocket stream restart to finish");
            // Whichever finishes first wins: the restart is not cancelled, the caller simply stops
            // waiting after 10 s.
            await Task.WhenAny(restart, Task.Delay(10000));
        }

        /// <summary>Names of the set error bits, comma separated; empty when no error.</summary>
        public static string DescribeErrorRegister(uint errorRegister)
        {
            // Zero gives an empty string, which callers can use as the no-error case.
            if (errorRegister == 0) return "";
            var sb = new StringBuilder();
            for (int bit = 0; bit < 32; bit++)
            {
                // Bits are visited from 0 upward, so names appear in bit order: 0x101 gives
                // "Overcurrent, STO (emergency stop)".
                if ((errorRegister & (1u << bit)) == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                // Bits 19 to 31 have no name and show as "Unknown (bit n)", for example "Unknown
                // (bit 20)".
                sb.Append(bit < ErrorBitNames.Length ? ErrorBitNames[bit] : $"Unknown (bit {bit})");
            }
            return sb.ToString();
        }

        /// <summary>Name and description of each set error bit, one per line.</summary>
        public static string DescribeErrorRegisterDetail(uint errorRegister)
        {
            if (errorRegister == 0) return "";
            var sb = new StringBuilder();
            for (int bit = 0; bit < 32; bit++)
            {
                if ((errorRegister & (1u << bit)) == 0) continue;
                // A line break goes between entries but not after the last one, so a single set
                // bit gives one line with no trailing newline.
                if (sb.Length > 0) sb.AppendLine();
                // Same bit-to-index mapping as DescribeErrorRegister; an unnamed bit produces
                // "Unknown error bit n." instead of a name and description.
                if (bit < ErrorBitNames.Length) sb.Append(ErrorBitNames[bit] + ": " + ErrorBitDescriptions[bit]);
                else sb.Append($"Unknown error bit {bit}.");
            }
            return sb.ToString();
        }

        /// <summary>True when Windows holds a calibration for the device's first axis.</summary>
        public static bool IsWindowsCalibrated()
        {
            try
            {
                // The DirectInput calibration key path under the current user's hive, built from
                // the USB VID and PID as four-digit uppercase hex, for calibration set 0, axis 0.
                string keyPath = string.Format(
                    @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\DirectInput\VID_{0:X4}&PID_{1:X4}\Calibration\0\Type\Axes\0",
                    vid, pid);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
                {
                    // True only when the key exists and holds a Calibration value; a missing key
                    // gives null and false, and any exception, such as a registry access error,
                    // also returns false.
                    return key?.GetValue("Calibration") != null;
                }
            }
            catch
            {
                return false;
            }
        }

        public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

        /// <summary>
        /// No device components: the base is handled through the SOLO API rather than through
        /// per-component USB handling.
        /// </summary>
        protected override IDeviceComponent[] DeviceComponents => Array.Empty<IDeviceComponent>();

        /// <summary>The firmware package the SOLO server holds for the connected base.</summary>
        public static string InstalledFirmwarePackage { get; private set; }

        /// <summary>
        /// The firmware tab is shown whenever the SOLO connection is up, independent of the
        /// availability state the grid uses elsewhere.
        /// </summary>
        public override bool AlwaysShowFirmwareTab => RaceDirector.Classes.SoloManager.IsConnected;

        /// <summary>
        /// The 39 code is checked before the 26 code; null or text containing neither returns null,
        /// which FindReleases and AvailableReleases treat as having no releases.
        /// </summary>
        internal static string HardwareCodeOf(string hardware)
            => hardware == null ? null : hardware.Contains(Hardware39) ? Hardware39 : hardware.Contains(Hardware26) ? Hardware26 : null;

        /// <summary>
        /// The number becomes six uppercase hex digits: DD350390 with 4100 (0x1004) gives
        /// "DD350390_DD001004".
        /// </summary>
        internal static string PackageName(string hardwareCode, int number) => $"{hardwareCode}_DD{number:X6}";

        /// <summary>Parse the CDN build number: decimal "101", hex "001004" or "DD001004", -1 when unparseable.</summary>
        internal static int ParseListBuild(string build)
        {
            // Null or blank input gives -1 without calling the parser.
            if (string.IsNullOrWhiteSpace(build)) return -1;
            string hex = build.Trim();
            // A leading "DD" in any case is removed, then the rest is padded to six digits and
            // given the prefix again: "DD001004" and "001004" both become "DD001004", and "101"
            // becomes "DD000101", before ParseSoloFirmwareNumber reads it.
            if (hex.StartsWith("DD", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
            return RaceDirector.Classes.SoloManager.ParseSoloFirmwareNumber("DD" + hex.PadLeft(6, '0'));
        }

        /// <summary>
        /// Newest CDN release for the connected base, or null when there is none.
        /// </summary>
        internal static SoloRelease FindRelease(string hardware, IEnumerable<RaceDirector.Classes.FirmwareVersion> list)
            => FindReleases(hardware, list).FirstOrDefault();

        /// <summary>
        /// All CDN releases for the connected base, newest first.
        /// </summary>
        internal static List<SoloRelease> FindReleases(string hardware, IEnumerable<RaceDirector.Classes.FirmwareVersion> list)
        {
            // An empty list, not null, is the result for unknown hardware or no CDN list, so
            // callers can enumerate it directly.
            var releases = new List<SoloRelease>();
            string hardwareCode = HardwareCodeOf(hardware);
            if (hardwareCode == null || list == null) return releases;
            // The CDN list names device types in lower case, so the hardware code is mapped to
            // that naming before filtering.
            string deviceType = hardwareCode == Hardware39 ? "dds39" : "dds26";
            foreach (var entry in list)
            {
                if (entry == null || entry.DeviceType != deviceType) continue;
                // An entry without a hash is dropped because the download in
                // RunSoloFirmwareUpdateAsync checks the file against this hash.
                if (string.IsNullOrWhiteSpace(entry.Filehash)) continue; // no hash -> cannot be verified
                int number = ParseListBuild(entry.Build);
                // A duplicate build number keeps the first entry in list order; unparseable
                // builds, which ParseListBuild reports as -1, are skipped.
                if (number < 0 || releases.Any(r => r.Number == number)) continue;
                releases.Add(new SoloRelease { HardwareCode = hardwareCode, Number = number,
                    Package = PackageName(hardwareCode, number), Hash = entry.Filehash });
            }
            // Sorted newest first, so FindRelease's FirstOrDefault is the highest build number.
            return releases.OrderByDescending(r => r.Number).ToList();
        }

        /// <summary>
        /// A firmware file in the firmware folder, recognised by its name (hardware code and build number).
        /// </summary>
        internal static SoloRelease ParseLocalPackage(string path)
        {
            // Only the file name part is matched, so the folder path does not affect recognition;
            // null, blank or a non-matching name gives null.
            if (string.IsNullOrWhiteSpace(path)) return null;
            var m = LocalPackagePattern.Match(Path.GetFileName(path));
            if (!m.Success) return null;
            // Upper-casing makes a lower-case file name compare equal to the hardware codes in
            // AvailableReleases.
            string hardwareCode = m.Groups[1].Value.ToUpperInvariant();
            // Group 2 is guaranteed six hex digits by the pattern, so the conversion cannot fail:
            // "00ABCD" gives 43981.
            int number = Convert.ToInt32(m.Groups[2].Value, 16);
            return new SoloRelease
            {
                HardwareCode = hardwareCode, Number = number,
                Package = PackageName(hardwareCode, number), IsLocal = true, LocalPath = path,
            };
        }

        /// <summary>
        /// CDN releases plus any local file for the same hardware that is not already listed.
        /// Number clash: the CDN entry stays and the duplicate local file is dropped.
        /// </summary>
        internal static List<SoloRelease> AvailableReleases(string hardware, IEnumerable<RaceDirector.Classes.FirmwareVersion> list, IEnumerable<string> localFiles)
        {
            // Starts from the CDN releases, which already carry hashes; local files are only added
            // on top.
            var releases = FindReleases(hardware, list);
            string hardwareCode = HardwareCodeOf(hardware);
            // Without a known hardware code or any local file list, the CDN releases are returned
            // unchanged.
            if (hardwareCode == null || localFiles == null) return releases;
            foreach (var path in localFiles)
            {
                var local = ParseLocalPackage(path);
                // Local files for the other hardware code are ignored, so a DDS-26 package is
                // never offered to a DDS-39 base.
                if (local == null || local.HardwareCode != hardwareCode) continue;
                // On a number clash the CDN entry stays, so a verifiable download is preferred
                // over an unchecked local file.
                if (releases.Any(r => r.Number == local.Number)) continue; // CDN has this number already
                releases.Add(local);
            }
            // Re-sorted because appended local files can be newer than CDN releases.
            return releases.OrderByDescending(r => r.Number).ToList();
        }

        /// <summary>Size + MD5 of a local file, for the log only — nothing is compared against anything.</summary>
        static string LocalFileDescription(string path)
        {
            try
            {
                // Both the hash object and the stream are disposed at the end of the block.
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                {
                    // The hash bytes are turned into lowercase hex without separators; the result
                    // only goes to the log.
                    string md5Hex = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    // The stream length is read after hashing, while the stream is still open.
                    return $"{stream.Length} bytes, md5 {md5Hex}";
                }
            }
            catch (Exception ex) { return $"not readable: {ex.Message}"; }
        }

        /// <summary>Zip files in the firmware folder. Missing folder is an empty list.</summary>
        internal static string[] ScanLocalFirmwareFiles()
        {
            try
            {
                // Passing an empty file name yields the firmware folder itself.
                string folder = FirmwareUpdateManager.LocalFirmwarePath("");
                // A missing folder returns an empty array rather than throwing, and a read failure
                // is logged and also returns an empty array.
                return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip") : new string[0];
            }
            catch (Exception ex)
            {
                Logging.FirmwareWarn($"DDS: firmware folder could not be read: {ex.Message}");
                return new string[0];
            }
        }

        /// <summary>Display text of a release with its tags (local file / latest / installed).</summary>
        internal static string ReleaseLabel(SoloRelease release, int installed, int latestCdn)
        {
            var tags = new List<string>();
            // A local file is tagged "local file" and never "latest", even when its number equals
            // the newest CDN build.
            if (release.IsLocal) tags.Add("local file");
            else if (release.Number == latestCdn) tags.Add("latest");
            // "installed" is added to the other tag: a CDN release that is both newest and
            // installed reads like "DD001004 (latest, installed)".
            if (release.Number == installed) tags.Add("installed");
            // With no tags the bare version text is shown.
            return tags.Count == 0 ? release.VersionText : release.VersionText + " (" + string.Join(", ", tags) + ")";
        }

        /// <summary>Button text for installing the release.</summary>
        internal static string ReleaseAction(SoloRelease release, int installed)
        {
            // A negative installed number means the installed version is unknown, and the first
            // two checks then fall through to plain "Install".
            if (release == null) return null;
            if (installed >= 0 && release.Number == installed) return "Reinstall " + release.VersionText;
            // An older release than the installed one also falls through to "Install"; the warning
            // for it comes from ReleaseConfirm.
            if (installed >= 0 && release.Number > installed) return "Update to " + release.VersionText;
            return "Install " + release.VersionText;
        }

        /// <summary>Title, message and button text of the confirmation the install needs, or null when none is needed.</summary>
        internal static (string Title, string Body, string Confirm)? ReleaseConfirm(SoloRelease release, int installed, string installedText)
        {
            if (release == null) return null;
            // Appended to each confirmation text so every dialog carries the same warning about
            // not unplugging during update mode.
            const string UpdateModeWarning = "\n\nThe base is in update mode for up to 10 minutes. Do not unplug or power off the base during the update.";
            string version = release.VersionText;
            // A local file always needs confirmation, whatever its number, because it has no
            // published hash to check.
            if (release.IsLocal)
                return ("Install from a local file",
                    "Install " + version + " from the file " + Path.GetFileName(release.LocalPath) + "? RaceDirector cannot check this file. Only install files you received from Alnonor." + UpdateModeWarning,
                    "Install " + version);
            // Same number as installed asks for a reinstall confirmation.
            if (installed >= 0 && release.Number == installed)
                return ("Reinstall firmware",
                    "The base already runs " + version + ". Install it again?" + UpdateModeWarning,
                    "Reinstall " + version);
            // Lower than installed is a downgrade and gets its own warning; installedText is the
            // raw firmware string shown to the user.
            if (installed >= 0 && release.Number < installed)
                return ("Install an older version",
                    "The base runs " + installedText + ". Go back to " + version + "? Features that need the newer firmware may stop working." + UpdateModeWarning,
                    "Install " + version);
            // A newer CDN release, or any CDN release when the installed version is unknown, needs
            // no confirmation.
            return null;
        }

        /// <summary>Newest CDN release (local files are never the default).</summary>
        internal static SoloRelease DefaultRelease(IEnumerable<SoloRelease> releases)
            => releases?.Where(r => !r.IsLocal).OrderByDescending(r => r.Number).FirstOrDefault();

        /// <summary>The firmware package for the given hardware among the server's packages,
        /// newest release number wins.</summary>
        internal static string PickFirmwarePackage(IEnumerable<string> packages, string hardwareCode)
        {
            // Null packages or a blank hardware code returns null, which InstalledFirmwarePackage
            // keeps as "none".
            if (packages == null || string.IsNullOrWhiteSpace(hardwareCode)) return null;
            // The prefix ends in an underscore so the hardware code must be followed by "_" in the
            // package name, matched in any letter case.
            string prefix = hardwareCode.Trim() + "_";
            // Packages whose number does not parse are excluded, then the highest number wins: of
            // "DD350390_DD001002" and "DD350390_DD001004" the second is picked.
            return packages
                .Where(p => p != null && p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                            && RaceDirector.Classes.SoloManager.ParseSoloFirmwareNumber(p) >= 0)
                .OrderByDescending(p => RaceDirector.Classes.SoloManager.ParseSoloFirmwareNumber(p))
                .FirstOrDefault();
        }

        /// <summary>
        /// The driver check runs on a background task so picking the device in the UI does not wait
        /// for it; failures are only logged.
        /// </summary>
        protected override void OnActivatedByUser()
        {
            // Make sure the update driver is present once the user picks the device
            _ = Task.Run(async () =>
            {
                try
                {
                    // Making sure the update driver exists here means it is normally in place
                    // before RunSoloFirmwareUpdateAsync checks for it.
                    await SoloDfuDriver.EnsureInstalledAsync();
                }
                catch (Exception ex)
                {
                    Logging.FirmwareWarn($"DDS update driver: check on activation failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Read which firmware package the SOLO server holds for the connected base and
        /// log whether the update driver is installed.
        /// </summary>
        private async Task RefreshInstalledFirmwarePackageAsync()
        {
            try
            {
                // Asks the server which packages it holds, then keeps only the one for the
                // connected hardware.
                var packages = await RaceDirector.Classes.SoloManager.GetFirmwarePackagesAsync();
                InstalledFirmwarePackage = PickFirmwarePackage(packages, RaceDirector.Classes.SoloManager.HardwareVersion);
                RaceDirector.Classes.Logging.FirmwareInfo($"DDS: installed firmware packages [{string.Join(", ", packages)}] -> for {RaceDirector.Classes.SoloManager.HardwareVersion}: {InstalledFirmwarePackage ?? "(none)"}");
                // The driver state is only logged here; RunSoloFirmwareUpdateAsync checks it again
                // before flashing.
                string dfuInf = RaceDirector.Classes.SoloDfuDriver.FindInstalledInf();
                RaceDirector.Classes.Logging.FirmwareInfo($"DDS: update driver {(dfuInf != null ? "installed (" + Path.GetFileName(dfuInf) + ")" : "NOT installed")}");
                // Raising the change makes the firmware UI rebuild its entry from the new version
                // values.
                OnPropertyChanged(nameof(FirmwareUpdates));
                RefreshDeviceAvailability();
            }
            catch (Exception ex)
            {
                // A failed check keeps the previous InstalledFirmwarePackage.
                RaceDirector.Classes.Logging.FirmwareWarn($"DDS: firmware package check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Firmware entry for the generic firmware UI.
        /// </summary>
        public override GridDevice.FirmwareVersion[] FirmwareUpdates =>
            new GridDevice.FirmwareVersion[]
            {
                BuildFirmwareEntry(RaceDirector.Classes.SoloManager.HardwareVersion, RaceDirector.Classes.SoloManager.FirmwareVersion, RaceDirector.Classes.UpdateProgram.FirmwareVersions)
            };

        /// <summary>Installed version from the drive, latest version from the CDN list.</summary>
        internal static GridDevice.FirmwareVersion BuildFirmwareEntry(string hardware, string fwText, IEnumerable<RaceDirector.Classes.FirmwareVersion> list)
        {
            // The installed number comes from the drive's firmware text, the latest from the CDN
            // list through FindRelease.
            int installedNum = RaceDirector.Classes.SoloManager.ParseSoloFirmwareNumber(fwText);
            SoloRelease latest = FindRelease(hardware, list);
            // Versions are built with the build number as the major part, so build 4100 compares
            // as Version 4100.0.
            Version latestVersion = latest != null ? new Version(latest.Number, 0) : null;
            string hardwareCode = HardwareCodeOf(hardware);
            // The display name depends on the hardware code; an unknown or unread hardware gets
            // the generic name.
            return new GridDevice.FirmwareVersion
            {
                Name = hardwareCode == Hardware39 ? "Drive firmware (DDS-39)"
                     : hardwareCode == Hardware26 ? "Drive firmware (DDS-26)"
                     : "Drive firmware",
                DeviceType = DeviceType.Serial,
                LatestVersion = latestVersion,
                DeviceVersion = installedNum >= 0 ? new Version(installedNum, 0) : string.IsNullOrEmpty(fwText) ? latestVersion : null,
                DeviceVersionText = !string.IsNullOrEmpty(fwText) ? fwText : null,
                LatestVersionText = latest?.VersionText,
                Filename = latest?.Package,
                Filehash = latest?.Hash
            };
        }

        /// <summary>Run the update while the device is connected and then disconnect.</summary>
        /// <param name="chosen">null = newest release for the connected base; a page pick or a local file overrides it.</param>
        public async Task<bool> RunSoloFirmwareUpdateAsync(IProgress<string> progress, SoloRelease chosen = null)
        {
            // Every step goes to the firmware log and to the caller
            void Say(string m)
            {
                // Every message goes to the firmware log, the comms log and the recorder through
                // FirmwareLog, and to the caller's progress when one was given.
                FirmwareLog(m);
                progress?.Report(m);
            }

            // Without a connection the update cannot begin; the bootloader check only decides
            // which message the user sees.
            if (!SoloManager.IsConnected)
            {
                bool inUpdateMode = await SoloDfuDriver.IsBaseInUpdateModeAsync();
                Say(inUpdateMode
                    ? "The base is still in update mode from an earlier attempt. Switch it off, wait 10 seconds, switch it on again and retry the update once it is connected."
                    : "The base is not connected.");
                return false;
            }

            // Up to four reads of 0xA3 with 300 ms between them, about 0.9 s of waiting at most.
            object hardwareRead = null;
            for (int attempt = 0; attempt < 4 && hardwareRead == null; attempt++)
            {
                if (attempt > 0) await Task.Delay(300);
                hardwareRead = await SoloManager.ReadParameterAsync("0xA3", "NONE");
            }
            if (hardwareRead == null)
            {
                Say("The base's hardware type could not be read.");
                return false;
            }
            string hardware = hardwareRead.ToString();

            // A caller's choice wins; otherwise the newest CDN release for the hardware just read
            // is used.
            SoloRelease release = chosen ?? FindRelease(hardware, UpdateProgram.FirmwareVersions);
            if (release == null)
            {
                Say($"There is no firmware available for this base ({hardware}).");
                return false;
            }
            // Protects against a choice made for the other hardware: a local DD350260 file is
            // refused on a base whose hardware text contains DD350390.
            if (release.HardwareCode != HardwareCodeOf(hardware))
            {
                Say($"{release.Package} is not for this base ({hardware}). The update was not started.");
                return false;
            }

            string package = release.Package;
            // The log line records the source, and for a local file also its size and MD5 from
            // LocalFileDescription.
            FirmwareLog("chosen version " + package + " (" + (release.IsLocal ? "local file " + release.LocalPath + ", " + LocalFileDescription(release.LocalPath) : "CDN") + ")");

            // The SOLO server needs the package before it can flash it
            var packages = await SoloManager.GetFirmwarePackagesAsync();
            // The package name is compared in any letter case; when the server already holds it,
            // the download and install steps are skipped.
            if (!packages.Any(p => string.Equals(p, package, StringComparison.OrdinalIgnoreCase)))
            {
                string zipName = package + ".zip";
                string zip;
                if (release.IsLocal)
                {
                    // The local file may have been removed since the list was built, so its
                    // presence is checked again.
                    if (!File.Exists(release.LocalPath))
                    {
                        Say($"{Path.GetFileName(release.LocalPath)} is no longer in the firmware folder.");
                        return false;
                    }
                    zip = release.LocalPath;
                }
                else
                {
                    // A CDN package is fetched and checked against the release hash; a dummy
                    // progress object is passed when the caller gave none.
                    if (!await FirmwareUpdateManager.EnsureFirmwareFile(zipName, zipName, release.Hash, progress ?? new Progress<string>()))
                    {
                        Say($"{zipName} could not be downloaded or does not match the published checksum.");
                        return false;
                    }
                    zip = FirmwareUpdateManager.LocalFirmwarePath(zipName);
                }

                Say("Installing the firmware package in the SOLO server...");
                // The zip is served over a short-lived local file server so the SOLO server can
                // fetch it by URL; the server is disposed after the install call.
                using (var server = LocalFileServer.Start(zip))
                {
                    // The SHA-256 of the zip is sent with the URL for the server's own integrity
                    // check.
                    var (installed, msg) = await SoloManager.DownloadFirmwareAsync(server.Url, package, LocalFileServer.Sha256Hex(zip));
                    if (!installed)
                    {
                        Logging.FirmwareWarn($"DDS firmware update: SOLO reply to the install: {Shorten(msg)}");
                        Say($"The SOLO server could not install the package: {SoloReplyText(msg)}");
                        return false;
                    }
                }
            }
            // Recorded whether the package was just installed or was already present.
            InstalledFirmwarePackage = package;

            // The version is read from the drive first; when that read returns null, the cached
            // firmware text is used for the message.
            string current = (await SoloManager.ReadParameterAsync("0xA2", "NONE"))?.ToString() ?? SoloManager.FirmwareVersion;
            // The package number is kept so the version the base reports after reconnecting can be
            // compared with it.
            int pkgNum = RaceDirector.Classes.SoloManager.ParseSoloFirmwareNumber(package);

            // Checked before anything is stopped, so a missing driver leaves the running
            // connection untouched.
            if (!await RaceDirector.Classes.SoloDfuDriver.IsInstalledAsync())
            {
                Say("The DDS update driver is not installed on this PC. The update was not started.");
                return false;
            }

            Say($"Updating {hardware} from {(string.IsNullOrEmpty(current) ? "unknown" : current)} with {package}. Do not unplug or power off the base.");

            // While this flag is set, the watchdog does not restart the stream and
            // SearchForAvailableDevices does not treat update mode as a stuck base.
            FirmwareUpdateManager.SetUpdating(this, true);

            bool success = false;
            try
            {
                try
                {
                    Say("Preparing the base for the update...");
                    // The watchdog is stopped first and any restart it started is awaited, so no
                    // stream reopens while the connection is being taken down.
                    try { _ddsWatchDogCts?.Cancel(); } catch { }
                    await WaitForStreamRestartAsync(); // no second WS-open from the restart task after the cancel
                    // The LED loop and the button handler are stopped so nothing writes to the
                    // drive during the update.
                    try { _ledLoopCts?.Cancel(); } catch { }
                    DirectInputManager.ControllerAction -= HandleController;
                    // Mmap streaming is stopped before the zero writes below, the same order
                    // Disconnect uses.
                    if (FFBManager.IsConnected)
                    {
                        await SoloManager.StopMmapAsync();
                        FFBManager.Disconnect();
                    }
                    // Each zero write and the WebSocket disconnect swallow their errors, so one
                    // failed step does not stop the preparation.
                    try { await SoloManager.WriteParameterAsync("0x3C", 0, "INT32"); } catch { }
                    try { await SoloManager.WriteParameterAsync("0x3D", 0.0, CurrentLimitDataType); } catch { }
                    try { await SoloManager.DisconnectWebSocketAsync(); } catch { }
                    // Streaming is switched off last, after the WebSocket is closed.
                    await TryStopFirmwareStreamAsync("firmware update");

                    Say("Switching the base to update mode...");
                    // The write that switches the base to update mode; an error is ignored because
                    // the USB check below decides what happened.
                    try { await SoloManager.WriteParameterAsync("0x3B", "00000002", "NONE"); } catch { }
                    // 4 s first, then up to 11 checks one second apart: about 15 s in all, which
                    // is what the log line reports.
                    await Task.Delay(4000);
                    bool seenInUpdateMode = await SoloDfuDriver.IsBaseInUpdateModeAsync();
                    for (int i = 0; i < 11 && !seenInUpdateMode; i++)
                    {
                        await Task.Delay(1000);
                        seenInUpdateMode = await SoloDfuDriver.IsBaseInUpdateModeAsync();
                    }
                    Logging.FirmwareInfo($"DDS firmware update: base in update mode on USB: {(seenInUpdateMode ? "yes" : "NOT seen after 15 s")}");

                    // A retry only makes sense while the base is still in update mode
                    for (int attempt = 1; attempt <= MaxFlashAttempts; attempt++)
                    {
                        // Attempts after the first run only while the base still shows in update
                        // mode; otherwise the loop ends with a message.
                        if (attempt > 1)
                        {
                            if (!await SoloDfuDriver.IsBaseInUpdateModeAsync())
                            {
                                Say(seenInUpdateMode
                                    ? "The base is no longer in update mode, so the update is not retried."
                                    : "The base never went into update mode, so the update is not retried.");
                                break;
                            }
                            Say($"The base is still in update mode. Retrying the update (attempt {attempt} of {MaxFlashAttempts})...");
                            await Task.Delay(3000);
                        }
                        // Say is passed on so FlashOnceAsync's messages reach both the logs and
                        // the caller.
                        var (flashed, retryable) = await FlashOnceAsync(package, progress, Say);
                        if (flashed)
                        {
                            success = true;
                            break;
                        }
                        // A non-retryable failure ends the loop even when more attempts remain.
                        if (!retryable) break;
                    }
                    // A base left in update mode after a failure is reported with power-cycle
                    // instructions.
                    if (!success && await RaceDirector.Classes.SoloDfuDriver.IsBaseInUpdateModeAsync())
                        Say("The base is still in update mode. Switch it off, wait 10 seconds, switch it on again and retry the update once it is connected.");
                }
                catch (Exception ex)
                {
                    Say($"The update stopped with an error: {ex.Message}");
                }
            }
            finally
            {
                // The user only sees the reconnect message after a success; after a failure it
                // goes to the logs only.
                if (success) Say("Reconnecting the base..."); else FirmwareLog("Reconnecting the base...");
                // The 5 s pause gives the base time to restart before the session is torn down.
                await Task.Delay(5000);
                // Disconnect(false) stops the server and clears the connect flags, so the
                // following Reconnect runs a full fresh connect.
                try { await Disconnect(false); } catch (Exception ex) { Logging.FirmwareWarn($"DDS firmware update: disconnect after flash: {ex.Message}"); }
                // The updating flag is cleared before the reconnect starts, so the watchdog and
                // search behave normally again.
                FirmwareUpdateManager.SetUpdating(this, false);
                // Reconnect runs on a background task; this method continues without waiting for
                // it.
                _ = Task.Run(() => Reconnect());
            }

            // A failed flash returns false here, after the reconnect has already been started in
            // the finally block.
            if (!success) return false;

            // Wait for the reconnect to read the new firmware version
            RaceDirector.Classes.SoloManager.FirmwareVersion = "";
            // FirmwareVersion was cleared just before, so it becomes non-empty only when a
            // reconnect has read the new version; the loop checks once a second for up to 60 s.
            var until = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < until && string.IsNullOrEmpty(RaceDirector.Classes.SoloManager.FirmwareVersion)) await Task.Delay(1000);

            // A negative number means no version was read in time; the comparison below uses it as
            // "not known yet".
            int after = RaceDirector.Classes.SoloManager.ParseSoloFirmwareNumber(RaceDirector.Classes.SoloManager.FirmwareVersion);
            // Success requires the reported number to equal the package number, for example 4100
            // from "DD001004".
            if (after == pkgNum)
            {
                Say($"Done - the base now runs {RaceDirector.Classes.SoloManager.FirmwareVersion}.");
                return true;
            }
            Say(after < 0
                ? "Firmware written, but the base has not reconnected yet - check it on the DDS page."
                : $"The base reports {RaceDirector.Classes.SoloManager.FirmwareVersion}, expected {package}. Contact Alnonor support.");
            // No reading yet returns true with an advice to check the page; a different version
            // returns false.
            return after < 0;
        }

        /// <summary>One flash through the SOLO server, polled until it reports a result (at most 12 minutes).</summary>
        /// <returns>Whether the firmware was written, and whether a failure may be retried.</returns>
        private static async Task<(bool Flashed, bool Retryable)> FlashOnceAsync(string package, IProgress<string> progress, Action<string> say)
        {
            // The status before starting is kept as compact JSON, so a result left over from an
            // earlier flash can be recognised later.
            string statusBefore = (await SoloManager.GetFirmwareFlashStatusAsync())?.ToString(Newtonsoft.Json.Formatting.None);
            DateTime startedUtc = DateTime.UtcNow;
            bool seenRunning = false;

            // The server's start reply alone is not trusted; a failed reply is checked against the
            // live status.
            var (started, startMsg) = await SoloManager.StartFirmwareFlashAsync(package);
            if (!started)
            {
                JObject statusNow = await SoloManager.GetFirmwareFlashStatusAsync();
                // If the server reports running despite an error reply, the flash is followed as
                // started and counted as seen running.
                if (((bool?)statusNow?["running"]).GetValueOrDefault())
                {
                    Logging.FirmwareWarn($"DDS firmware update: flash start reply was an error ({Shorten(startMsg)}), but the server is flashing - following it");
                    started = true;
                    seenRunning = true;
                }
            }
            if (!started)
            {
                Logging.FirmwareWarn($"DDS firmware update: SOLO reply to the flash start: {Shorten(startMsg)}");
                say("The update could not be started: " + SoloReplyText(startMsg));
                // A refused start is retryable unless the reply was empty or a 404, which points
                // to a server without update support.
                return (false, !string.IsNullOrEmpty(startMsg) && !startMsg.Contains("404 Not Found"));
            }

            string result = null;
            string errorCode = null;
            string message = null;
            // Polled every 2 s for up to 12 minutes; a null status only skips that round.
            DateTime deadline = DateTime.UtcNow.AddMinutes(12);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(2000);
                JObject status = await SoloManager.GetFirmwareFlashStatusAsync();
                if (status == null) continue;

                // A missing progress value counts as 0, and negative values are shown as 0.
                int pct = ((int?)status["progress"]).GetValueOrDefault();
                progress?.Report(string.Format("Updating firmware... {0}% ({1})", Math.Max(0, pct), (string)status["phase"]));
                // Once running has been seen, a later result counts as belonging to this flash.
                if (((bool?)status["running"]).GetValueOrDefault()) seenRunning = true;

                // A result is accepted only when running is explicitly false and a result field
                // exists.
                if ((bool?)status["running"] == false && status["result"] != null)
                {
                    // A result left over from an earlier flash only counts once this flash ran,
                    // the status changed or 20 s have passed.
                    bool fresh = seenRunning
                                 || status.ToString(Newtonsoft.Json.Formatting.None) != statusBefore
                                 || (DateTime.UtcNow - startedUtc).TotalSeconds > 20;
                    // A stale result is skipped until this flash ran, the status text changed from
                    // the snapshot or 20 s have passed.
                    if (!fresh) continue;
                    result = (string)status["result"];
                    errorCode = (string)status["error_code"];
                    message = (string)status["message"];
                    break;
                }
            }

            // "OK" is the only success result; success is not retryable because there is nothing
            // to retry.
            if (result == "OK")
            {
                say("Firmware written. The base restarts by itself.");
                return (true, false);
            }
            // A null result after the loop means the deadline passed without a result, and this is
            // not retried.
            if (result == null)
            {
                say("The update did not finish within 12 minutes. Do not power-cycle repeatedly; contact Alnonor support.");
                return (false, false);
            }
            say($"The update failed ({errorCode}): {SoloFlashErrorAdvice(errorCode)} {message}");
            // Other results are retryable unless their error code is in IsRetryableFlashError's
            // list.
            return (false, IsRetryableFlashError(errorCode));
        }

        internal static bool IsRetryableFlashError(string code)
        {
            // Listed codes cover validation failure, a missing or damaged package and a tool that
            // could not start; any other code, including null or empty, counts as retryable.
            switch ((code ?? "").ToUpperInvariant())
            {
                case "003CFE":
                case "000FNF":
                case "007EXT":
                case "009INT":
                case "SPAWN":
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Replies longer than 200 characters are cut to 200 and end in "...", so a full HTML error
        /// page does not fill the log.
        /// </summary>
        private static string Shorten(string s)
            => string.IsNullOrEmpty(s) ? "" : s.Length > 200 ? s.Substring(0, 200) + "..." : s;

        /// <summary>A server reply in words the user can act on.</summary>
        internal static string SoloReplyText(string reply)
        {
            // Empty replies, 404 pages and any reply containing an html tag get fixed texts; other
            // replies are shown shortened.
            if (string.IsNullOrEmpty(reply)) return "no reply from the server.";
            if (reply.Contains("404 Not Found")) return "this SOLO server version does not support firmware updates.";
            if (reply.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0) return "the server sent an unexpected reply.";
            return Shorten(reply);
        }

        internal static string SoloFlashErrorAdvice(string code)
        {
            // The code is compared in upper case, so lower-case codes from the server map the
            // same; unknown codes get the generic retry advice.
            switch ((code ?? "").ToUpperInvariant())
            {
                case "001AFE":
                    return "The base was not found in update mode - check the USB cable and drivers, power-cycle the base and try again.";
                case "002BFE":
                case "008ERS":
                    return "Writing the firmware failed - power-cycle the base and try again.";
                case "003CFE":
                    return "Validation failed.";
                case "000FNF":
                case "007EXT":
                case "009INT":
                    return "The firmware package is missing or corrupted - reinstall it in the SOLO server.";
                case "SPAWN":
                    return "The update tool could not start - reinstall the package and check the antivirus.";
                default:
                    return "Retry once; if it keeps failing, contact Alnonor support with this code.";
            }
        }

        /// <summary>
        /// One full connect: the port, drive parameters, profile and machine values, mmap,
        /// WebSocket, then the watchdog and LED loop. Returning true does not prove a connection,
        /// because SearchForAvailableDevices also checks _soloInitialized.
        /// </summary>
        public override async Task<bool> Initialise()
        {
            try
            {
                // Subscribe the button handler exactly once
                DirectInputManager.ControllerAction -= HandleController;
                DirectInputManager.ControllerAction += HandleController;

                // The connection is set up once; repeated Initialise() calls return right away.
                if (_soloInitialized)
                {
                    // Returns true while connected, so a repeated call only re-subscribes the
                    // button handler.
                    return true;
                }
                // The comms log starts before any drive traffic; the telemetry recorder only
                // starts when LogDds is on.
                SoloCommsLog.Initialize();
                if (SettingsManager.ActiveSettings?.LogDds == true) DdsTelemetryLog.Start();

                // Detect port
                string detectedPort = SoloManager.DetectDDSPort();
                // The diagnostic line records whether the SOLO server process is running at the
                // moment of the connect.
                ConnectDiag(string.IsNullOrEmpty(detectedPort)
                    ? "connect: no DDS COM port detected - connect aborted"
                    : $"connect: DDS on {detectedPort}, server " +
                      (SoloManager.IsServerProcessRunning ? $"running (PID {SoloManager.ServerPid})" : "NOT running"));

                // Without a port the method still returns true but leaves _soloInitialized false,
                // which the search treats as a failed attempt.
                if (!string.IsNullOrEmpty(detectedPort))
                {
                    // Init SOLO API
                    await SoloManager.InitializeAsync();

                    // Connect port via SOLO API
                    bool success = await SoloManager.ConnectPortAsync(detectedPort);
                    // A failed port connect is logged here and also reaches the final return true
                    // without setting _soloInitialized.
                    if (!success)
                        ConnectDiag($"connect: port {detectedPort} connect via SOLO server FAILED - server will be stopped and the search retries");

                    if (success)
                    {
                        // Streaming is switched off before the motor parameters are read.
                        await TryStopFirmwareStreamAsync("connect");
                        await SoloManager.UpdateMotorParametersAsync();

                        // Rev mode on (0x30 = 1) on every connect
                        if (!await WriteParameterWithRetryAsync("0x30", 1, "UINT32", 4, 400))
                        {
                            Logging.Error("DDS: 0x30 write failed after retries — device unresponsive");
                            ConnectDiag("connect: 0x30 write FAILED after retries - device unresponsive, port disconnected");
                            OverlayNotification.Show("DDS not responding, please power-cycle the device", false);
                            try { await SoloManager.DisconnectPortAsync(); } catch { }
                            return false;
                        }

                        // Counts connect passes that got past the rev mode write; the number
                        // appears in the log lines.
                        int applyPass = Interlocked.Increment(ref _initialiseCount);
                        string lastSelectedName = SettingsManager.ActiveSettings?.DDSSelectedProfile ?? "";
                        var profiles = new List<DDSProfile>();
                        DDSProfile initialProfile = null;
                        try
                        {
                            // Loading failures are logged and leave initialProfile null, which
                            // skips the profile-based tuning below.
                            profiles = DDSProfileManager.LoadProfilesSync("DDS");
                            // Last-used profile by name, falling back to "DDS Default"
                            initialProfile = profiles.FirstOrDefault(p => p.ProfileName == lastSelectedName) ??
                                             profiles.FirstOrDefault(p => p.ProfileName == "DDS Default");
                        }
                        catch (Exception ex)
                        {
                            Logging.Warn($"DDS: failed to load profile on init: {ex.Message}");
                        }

                        // Hardware (0xA3) and firmware (0xA2) versions, with retries
                        object hardwareVersion = null;
                        // Four attempts for the hardware version and three for the firmware
                        // version, 300 ms apart.
                        for (int attempt = 0; attempt < 4 && hardwareVersion == null; attempt++)
                        {
                            if (attempt > 0) await Task.Delay(300);
                            hardwareVersion = await SoloManager.ReadParameterAsync("0xA3", "NONE");
                        }
                        // An unread hardware version is stored as an empty string, as the log line
                        // below reports.
                        SoloManager.HardwareVersion = hardwareVersion?.ToString() ?? "";
                        if (hardwareVersion == null)
                            Logging.Error("DDS: hardware version (0xA3) unreadable after retries - using DDS-26 ceilings.");

                        object firmwareVersion = null;
                        for (int attempt = 0; attempt < 3 && firmwareVersion == null; attempt++)
                        {
                            if (attempt > 0) await Task.Delay(300);
                            firmwareVersion = await SoloManager.ReadParameterAsync("0xA2", "NONE");
                        }
                        // An unread firmware version is stored as empty; the firmware update waits
                        // on this field becoming non-empty after a reconnect.
                        SoloManager.FirmwareVersion = firmwareVersion?.ToString() ?? "";
                        Logging.Info($"DDS: hardware {SoloManager.HardwareVersion}, firmware {(firmwareVersion == null ? "(unreadable)" : SoloManager.FirmwareVersion)}");
                        // Runs without waiting, so the package check does not slow down the
                        // connect.
                        _ = RefreshInstalledFirmwarePackageAsync();

                        // One drive-reported state for the UI, telemetry FFB and autotune.
                        await DdsDriveState.ReadFromDriveAsync("connect");

                        // First connect since app start takes the host values from the profile;
                        // a reconnect keeps the host values held in memory.
                        bool firstConnect = !_hostStateLoaded;
                        double initialGain01;
                        // The first connect takes the master gain from the profile as a
                        // percentage: 75 becomes 0.75. A missing profile gives 0.
                        if (firstConnect)
                        {
                            initialProfile = DdsProfileSync.ResolveAtConnect(initialProfile, profiles);
                            initialGain01 = (initialProfile?.TfbMasterGain ?? 0) / 100.0;
                        }
                        else
                        {
                            // A reconnect reuses the gain held in memory, so changes made since
                            // the first connect survive a reconnect.
                            initialGain01 = FFBManager.TelemetryMasterGain;
                        }
                        string applyMsg = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "DDS: Initialise pass #{0} ({1}) profile '{2}' (last selected '{3}', {4}) — 0x3D master {5:0.00} ({6:0} %)",
                            applyPass,
                            firstConnect ? "first connect, host values from profile" : "reconnect, host values kept from memory",
                            firstConnect ? (initialProfile?.ProfileName ?? "<none>") : DdsProfileSync.ActiveProfileName,
                            lastSelectedName,
                            DdsProfileSync.IsSynced ? "synced" : "NOT synced",
                            initialGain01, initialGain01 * 100.0);
                        Logging.Info(applyMsg);
                        SoloCommsLog.Log(applyMsg);
                        // The write result is not checked: the host-side gain is set below even if
                        // every attempt failed.
                        await WriteParameterWithRetryAsync("0x3D", initialGain01, CurrentLimitDataType, 4, 400);
                        FFBManager.TelemetryMasterGain = (float)initialGain01;
                        // Only a reconnect re-checks the profile sync; the first connect resolved
                        // the profile above.
                        if (!firstConnect) DdsProfileSync.Evaluate("reconnect");

                        // 0xC0 must read 31; otherwise 0x35 is written with 31.
                        object hidRes = await SoloManager.ReadParameterAsync("0xC0", "UINT32");
                        // The read is accepted as 31 within half a unit; an unreadable value also
                        // leads to the write of 0x35.
                        bool hidResIs31 = SoloManager.TryToDouble(hidRes, out var hidResValue) && Math.Abs(hidResValue - 31) < 0.5;
                        if (!hidResIs31)
                        {
                            await WriteParameterWithRetryAsync("0x35", 31, "UINT32", 4, 400);
                        }


                        // Group / per-effect tuning from the profile, first connect only
                        if (firstConnect && initialProfile != null)
                        {
                            // Group and base gains apply only on the first connect with a profile;
                            // a reconnect keeps the in-memory values.
                            FFBManager.RoadGroupGain     = (float)(initialProfile.TfbRoadGroupGain     / 100.0);
                            FFBManager.CarGroupGain      = (float)(initialProfile.TfbCarGroupGain      / 100.0);
                            FFBManager.TireGroupGain     = (float)(initialProfile.TfbTireGroupGain     / 100.0);
                            FFBManager.ForceGroupGain    = (float)(initialProfile.TfbForceGroupGain    / 100.0);
                            // Some effects go through TfbSliderToGain with a second argument,
                            // while others divide by 100, as the group gains do.
                            FFBManager.RumbleStripBaseGain    = FFBManager.TfbSliderToGain(initialProfile.TfbRumbleStrip,     50.0);
                            FFBManager.RoadTextureBaseGain    = (float)(initialProfile.TfbRoadTexture    / 100.0);
                            FFBManager.EngineVibrationBaseGain= FFBManager.TfbSliderToGain(initialProfile.TfbEngineVibration,20.0);
                            FFBManager.AbsBaseGain            = (float)(initialProfile.TfbAbs            / 100.0);
                            // Frequencies are copied as they are, without scaling.
                            FFBManager.AbsFrequencyHz         = (float)(initialProfile.TfbAbsFreq);
                            FFBManager.GearChangeBaseGain     = FFBManager.TfbSliderToGain(initialProfile.TfbGearChange,      25.0);
                            FFBManager.RevLimiterBaseGain     = FFBManager.TfbSliderToGain(initialProfile.TfbRevLimiter,      30.0);
                            FFBManager.TractionControlBaseGain= FFBManager.TfbSliderToGain(initialProfile.TfbTractionControl, 40.0);
                            FFBManager.PitLimiterBaseGain     = FFBManager.TfbSliderToGain(initialProfile.TfbPitLimiter,      15.0);
                            FFBManager.PitLimiterFreqHz       = (float)initialProfile.TfbPitLimiterFreq;
                            FFBManager.LockupBaseGain         = FFBManager.TfbSliderToGain(initialProfile.TfbLockup,          40.0);
                            FFBManager.WheelSpinBaseGain      = FFBManager.TfbSliderToGain(initialProfile.TfbWheelSpin,       40.0);
                            FFBManager.UndersteerBaseGain     = FFBManager.TfbSliderToGain(initialProfile.TfbUndersteer,     100.0);
                            FFBManager.OversteerBaseGain      = FFBManager.TfbSliderToGain(initialProfile.TfbOversteer,      100.0);
                            FFBManager.CorneringForceBaseGain = FFBManager.TfbSliderToGain(initialProfile.TfbCorneringForce, 12.0);
                            FFBManager.SurfaceRumbleBaseGain  = FFBManager.TfbSliderToGain(initialProfile.TfbSurfaceRumble,  40.0);
                            FFBManager.BottomingBaseGain      = FFBManager.TfbSliderToGain(initialProfile.TfbBottoming,       50.0);

                            // LED ring — fields read by the LED loop.
                            LedRingEnabled = initialProfile.TfbLedRing;
                            LedShowFlags = initialProfile.TfbLedShowFlags;
                            LedShowForce = initialProfile.TfbLedShowForce;
                            // A blank or malformed colour keeps the current LED colour.
                            LedForceColorRgb = ParseRgb(initialProfile.TfbLedForceColor, LedForceColorRgb);

                            // After the LED fields are set, the ring module is also updated from
                            // the same profile.
                            DdsLedRing.ApplyFrom(initialProfile);
                        }

                        // TorqueSync: with autotune the drive's value is adopted (capped at 0.4),
                        // otherwise this machine's manual value is written.
                        bool tsAuto = SettingsManager.ActiveSettings.DdsTorqueSyncAutotune;
                        double initialTorqueSync;
                        if (tsAuto)
                        {
                            // With autotune, a failed or unparseable read leaves TorqueSync at 0.
                            initialTorqueSync = 0;
                            try
                            {
                                var tsRead = await SoloManager.ReadParameterAsync("0x41", CurrentLimitDataType);
                                if (SoloManager.TryToDouble(tsRead, out var tsVal))
                                {
                                    // The drive value is clamped to 0..0.4: 0.55 becomes 0.4, and
                                    // a negative value becomes 0.
                                    initialTorqueSync = Math.Max(0, Math.Min(0.4, tsVal));
                                    // Only a value above 0.4 is written back; a negative value is
                                    // clamped on the host side but not written.
                                    if (tsVal > 0.4)
                                    {
                                        await WriteParameterWithRetryAsync("0x41", initialTorqueSync, CurrentLimitDataType, 4, 400);
                                        SoloCommsLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                            "DDS: drive held TorqueSync {0:0.00}, above the {1:0.00} ceiling - wrote it down", tsVal, 0.4));
                                    }
                                }
                            }
                            catch { }
                            SoloCommsLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "DDS: adopted TorqueSync {0:0.00} from the drive (autotune owns it)", initialTorqueSync));
                            // The value is adopted without a write so the host matches what the
                            // drive already holds.
                            DdsTorqueSync.AdoptWithoutWrite(initialTorqueSync, "connect (drive readback)");
                        }
                        else
                        {
                            // Without autotune, this machine's manual value is written to the
                            // drive and then adopted.
                            initialTorqueSync = DdsTorqueSync.ManualReal;
                            await WriteParameterWithRetryAsync("0x41", initialTorqueSync, CurrentLimitDataType, 4, 400);
                            SoloCommsLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "DDS: applied this machine's manual TorqueSync {0:0.000} from settings.json", initialTorqueSync));
                            DdsTorqueSync.AdoptWithoutWrite(initialTorqueSync, "connect (machine setting)");
                        }
                        // Seed the autotune with what the drive now holds.
                        TorqueSyncAutotune.LastWrittenTs = initialTorqueSync;
                        // The autotune starts from the value the drive now holds, and is switched
                        // on or off by the setting.
                        TorqueSyncAutotune.AutoEnabled = tsAuto;
                        // Sync listeners are told the connect values are in place, with the
                        // connect kind as the reason.
                        DdsProfileSync.NotifyValuesLoaded(firstConnect ? "first connect" : "reconnect");

                        // ───────────────────────────────────────────────────────
                        // Start FFBManager and Mmap IPC
                        // ───────────────────────────────────────────────────────
                        bool mmfReady = FFBManager.Initialize(detectedPort, 3);
                        // Mmap streaming starts only when the memory-mapped file is ready;
                        // otherwise FFB via mmap stays off.
                        if (mmfReady)
                        {
                            // Cleared first, so WheelPositionMapped ends true only when the mmap
                            // list with 0x42 was accepted.
                            FFBManager.WheelPositionMapped = false;
                            bool mmapStarted = await SoloManager.StartMmapAsync(
                                new[] {
                                    ("0x3C", "int32"),
                                    ("0x2F", "raw"),
                                    // 0x42 = game wheel position
                                    ("0x42", "int32")
                                },
                                FFBManager.MemoryName);
                            // A successful start includes the game wheel position feed.
                            if (mmapStarted)
                            {
                                FFBManager.WheelPositionMapped = true;
                                Logging.Info("DDS: Mmap IPC started successfully (incl. 0x42 game wheel position)");
                            }
                            else
                            {
                                // A drive that rejects 0x42 must not also lose 0x3C/0x2F.
                                Logging.Warn("DDS: Mmap IPC start with 0x42 failed — retrying without the wheel position feed");
                                // The fallback leaves out 0x42 so that 0x3C and 0x2F still stream.
                                mmapStarted = await SoloManager.StartMmapAsync(
                                    new[] { ("0x3C", "int32"), ("0x2F", "raw") },
                                    FFBManager.MemoryName);
                                if (mmapStarted) Logging.Info("DDS: Mmap IPC started successfully (without 0x42 — server/firmware does not accept it)");
                                else Logging.Warn("DDS: Mmap IPC start failed — FFB will not work via mmap");
                            }
                            // The log shows whether the 0x42 feed ended up on.
                            SoloCommsLog.Log($"DDS: game wheel position feed (0x42) {(FFBManager.WheelPositionMapped ? "ON" : "OFF")}");
                        }

                        // Start WebSocket monitoring
                        bool wsStarted = await SoloManager.ConnectWebSocketAsync(null);
                        // The meters and probes start only when the stream is up; a failed stream
                        // is left to the watchdog to restart.
                        if (wsStarted)
                        {
                            Logging.Info("DDS: WebSocket monitoring stream started");
                            TorqueSyncSweepMeter.EnsureStarted();
                            TorqueSyncLagMeter.EnsureStarted();
                            TelemetryDelayProbe.EnsureStarted();
                            TorqueSyncLatencyProbe.EnsureStarted();
                            GameFfbScale.EnsureStarted();
                        }
                        else Logging.Warn("DDS: WebSocket monitoring stream failed to start");

                        // Profile overlays apply only on the first connect, and at most once per
                        // process.
                        if (firstConnect && initialProfile != null)
                            ApplyProfileOverlaysOnce(initialProfile, "first connect");
                        // Both flags are set only here, after every step above has run.
                        _soloInitialized = true;
                        _hostStateLoaded = true;
                        ConnectDiag($"connect COMPLETE (pass #{applyPass}, {(firstConnect ? "first connect" : "reconnect")}) - server PID {SoloManager.ServerPid}, mmap {(mmfReady ? "ready" : "NOT ready")}, WS {(SoloManager.IsWebSocketConnected ? "up" : "down")}");

                        // Start watchdog
                        _ = Task.Run(() => DDSWatchDog());

                        // LED ring loop
                        try { _ledLoopCts?.Cancel(); } catch { }
                        // The previous loop is cancelled first so only the new loop writes the LED
                        // slot; the token is captured before the task starts.
                        _ledLoopCts = new System.Threading.CancellationTokenSource();
                        var ledToken = _ledLoopCts.Token;
                        _ = Task.Run(() => LedLoopAsync(ledToken));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS: Error during initialization: {ex}");
                return false;
            }
        }

        /// <summary>Connect/reconnect diagnostics into the log and the DDS recorder.</summary>
        private static void ConnectDiag(string message)
        {
            // Every connect diagnostic goes to both the main log and the recorder.
            Logging.Info($"DDS: {message}");
            DdsTelemetryLog.Event("DDS: " + message);
        }

        /// <summary>Stop the drive's streaming (0x19 = 0); a failure is only logged.</summary>
        private static async Task TryStopFirmwareStreamAsync(string context)
        {
            // Write failures are logged and not thrown, so callers can keep going.
            try { await RaceDirector.Classes.SoloManager.WriteParameterAsync("0x19", 0, "UINT32"); }
            catch (Exception ex) { Logging.Warn($"DDS: stop-stream (0x19=0) on {context} threw: {ex.Message}"); }
        }

        /// <summary>Parameter write with retries.</summary>
        /// <returns>true once the write is confirmed; false if every attempt failed.</returns>
        private static async Task<bool> WriteParameterWithRetryAsync(string parameterId, object value, string dataType,
            int retries = 3, int delayMs = 300)
        {
            // retries counts extra attempts: retries 4 gives 5 attempts with delays between them
            // but not after the last.
            for (int attempt = 0; attempt <= retries; attempt++)
            {
                // Success means the SOLO write call reported true.
                if (await SoloManager.WriteParameterAsync(parameterId, value, dataType))
                {
                    // A success after the first attempt is logged with its attempt number.
                    if (attempt > 0) Logging.Info($"DDS: {parameterId} write succeeded on attempt {attempt + 1}");
                    return true;
                }
                if (attempt < retries) await Task.Delay(delayMs);
            }
            return false;
        }

        /// <summary>
        /// Switch to virtual mode (for headless servers/remote access)
        /// These are API-connected devices with no real USB/button controls
        /// </summary>
        public void SwitchToVirtualMode()
        {
            // Virtual mode needs no hardware: it applies the last profile's overlays and marks the
            // device Virtual.
            Logging.Info($"{this.GetType().Name}: Switching to virtual device components");
            
            // Runs synchronously here; the async variant runs the same method on a worker task.
            SetVirtualModeDefaults();
            // Marking configured stops SearchForAvailableDevices from reporting availability
            // through the quick path, since that also requires Available.
            _deviceConfigured = true;
            DeviceAvailability = DeviceAvailability.Virtual;
            Logging.Info($"{this.GetType().Name}: Successfully switched to virtual mode (API mode)");
        }

        /// <summary>
        /// Async version of SwitchToVirtualMode
        /// </summary>
        public async Task SwitchToVirtualModeAsync()
        {
            Logging.Info($"{this.GetType().Name}: Switching to virtual device components (async)");
            
            // The overlay work runs on a worker task, but ApplyProfileOverlaysOnce still switches
            // to the UI thread through the dispatcher.
            await Task.Run(() => SetVirtualModeDefaults());
            _deviceConfigured = true;
            DeviceAvailability = DeviceAvailability.Virtual;
            Logging.Info($"{this.GetType().Name}: Successfully switched to virtual mode (async, API mode)");
        }

        /// <summary>
        /// Set virtual mode settings
        /// </summary>
        private void SetVirtualModeDefaults()
        {
            // Any error is logged and swallowed, so virtual mode is still set by the caller.
            try
            {
                Logging.Info($"{this.GetType().Name}: Virtual mode defaults applied");

                // No base connected: use the overlays of the last profile the UI showed.
                ApplyProfileOverlaysOnce(LastSelectedProfile(), "virtual mode, no base connected");
            }
            catch (Exception ex)
            {
                Logging.Error($"{this.GetType().Name}: Error setting virtual mode defaults: {ex.Message}");
            }
        }
        /// <summary>
        /// A search attempt: detects the base on USB, logs state changes, and on finding a COM port
        /// starts the server and runs Initialise; a failure stops the server so the next search
        /// starts clean.
        /// </summary>
        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            // If already configured and available, return quickly
            if (_deviceConfigured && DeviceAvailability == DeviceAvailability.Available)
            {
                // Already connected and configured: no USB probe and no server start.
                return new List<GridDevice> { this };
            }
            // Any exception marks the device unavailable and returns an empty list.
            try
            {
                // Device presence on USB, then its SOLO COM port(s)
                bool present = UsbPresence.IsPresent(vid, pid) == true;
                // COM ports are looked up only when the device is present on USB.
                var comPorts = present ? SerialPortManager.GetCOMPortsFromVIDPID(vid, pid) : new List<string>();

                // A base left in update mode outside an update: ask the user to power-cycle it
                bool inUpdateMode = !present && !FirmwareUpdateManager.IsDeviceUpdatingFirmware(this) && SoloDfuDriver.IsBaseInUpdateMode();
                // Update mode counts only when the normal device is absent, no update is running
                // and the bootloader is seen; leaving that state resets the timer.
                if (!inUpdateMode) _updateModeSinceUtc = DateTime.MinValue;
                else if (_updateModeSinceUtc == DateTime.MinValue) _updateModeSinceUtc = DateTime.UtcNow;
                // The notice waits until the base has been in update mode for at least
                // UpdateModeNoticeDelaySeconds.
                bool stuckInUpdateMode = inUpdateMode && (DateTime.UtcNow - _updateModeSinceUtc).TotalSeconds >= UpdateModeNoticeDelaySeconds;
                // One notice per episode: the flag clears only after the base leaves update mode.
                if (stuckInUpdateMode && !_updateModeNoticeShown)
                {
                    _updateModeNoticeShown = true;
                    Logging.FirmwareWarn("DDS: base found in update mode (bootloader on USB) outside a firmware update - asking the user to power-cycle it");
                    OverlayNotification.Show("DDS is in update mode. Switch it off and on again", true);
                }
                else if (!inUpdateMode) _updateModeNoticeShown = false;

                // Connect only with the base present and at least one COM port.
                bool success = present && comPorts.Count > 0;
                // The summary text is built from the USB and port state, so two searches with the
                // same state log nothing new.
                string searchState = "reconnect search: base on USB " + (present ? "YES" : inUpdateMode ? "in UPDATE MODE" : "no")
                    + ", COM port(s) [" + string.Join(",", comPorts) + "]"
                    + (present && comPorts.Count > 0 ? " -> starting server + connect" : " -> waiting");
                if (searchState != _lastSearchState)
                {
                    _lastSearchState = searchState;
                    DdsTelemetryLog.Event("DDS: " + searchState);
                }
                if (success)
                {
                    // Start SOLO API server
                    bool serverStarted = await SoloManager.StartServerAsync();
                    // A server start failure is only logged; Initialise then fails the port
                    // connect and the attempt is counted as failed.
                    if (!serverStarted)
                    {
                        Logging.Warn("DDS: Failed to start SOLO API server");
                    }

                    // Both the return value and _soloInitialized are checked, since Initialise can
                    // return true without connecting.
                    bool initialized = await Initialise();
                    // On failure the last search state is cleared so the next search logs again.
                    if (!initialized || !_soloInitialized)
                    {
                        ConnectDiag("reconnect attempt FAILED - stopping the server, next search starts a fresh one");
                        _lastSearchState = null;
                    }

                    // Success marks the device available and configured so later searches take the
                    // quick path.
                    if (initialized && _soloInitialized)
                    {
                        // DDS found and initialized successfully
                        DeviceAvailability = DeviceAvailability.Available;

                        // API mode: Configure() is never called
                        _deviceConfigured = true;

                        return new List<GridDevice> { this };
                    }
                    // Failed init: stop the server so the next search starts a fresh one
                    SoloManager.StopServer("SearchForAvailableDevices");

                    // A failed connect after the server stopped reports the device as unavailable
                    // with an empty list.
                    DeviceAvailability = DeviceAvailability.Unavailable;
                    return new List<GridDevice>();
                }
                // No port
                else {
                    // No base or no port: the device is unavailable.
                    DeviceAvailability = DeviceAvailability.Unavailable;
                    return new List<GridDevice>();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack.
                Logging.Error($"DDS: Error searching for devices: {ex.Message}");
                DeviceAvailability = DeviceAvailability.Unavailable;
                return new List<GridDevice>();
            }
        }

        /// <summary>
        /// Runs every 500 ms while connected: it disconnects and reconnects when the base leaves
        /// USB, and restarts a silent WebSocket stream with growing back-off.
        /// </summary>
        private async Task DDSWatchDog()
        {
            // Cancelling any earlier watchdog before creating a new source keeps a single watchdog
            // per instance.
            try { _ddsWatchDogCts?.Cancel(); } catch { }
            _ddsWatchDogCts = new System.Threading.CancellationTokenSource();
            var token = _ddsWatchDogCts.Token;

            try
            {
                // The 2 s start delay can be cancelled, in which case the watchdog exits without
                // looping.
                await Task.Delay(2000, token); // Initial delay
            }
            catch (OperationCanceledException) { return; }
            // WebSocket-stream freshness watchdog: >3 s without a frame = restart the stream.
            DateTime streamArmedUtc = DateTime.UtcNow;
            // MinValue means no restart yet, so the first restart is not held back by the
            // back-off.
            DateTime lastStreamRestartUtc = DateTime.MinValue;
            // Counts restarts since the stream was last seen; it picks the back-off and resets
            // when frames return.
            int streamRestarts = 0;
            // The loop also ends once IsConnected becomes false.
            while (IsConnected && !token.IsCancellationRequested)
            {
                // Only an explicit false triggers the disconnect; null, an unknown presence
                // result, keeps the watchdog running.
                bool? binding = UsbPresence.IsPresent(vid, pid);
                if (binding == false) // Device no longer present
                {
                    Logging.Info("DDS: WatchDog - device no longer present (VID/PID), disconnecting and starting reconnect");
                    DdsTelemetryLog.Event("DDS: watchdog - base no longer on USB -> disconnect, then reconnect search every 1 s");
                    // Clearing the search state makes the next search log its state again.
                    _lastSearchState = null;
                    // Disconnect(true) cancels this watchdog's own token, so the watchdog returns
                    // after handing over to Reconnect.
                    await Disconnect(true);
                    await Task.Delay(2000);

                    try
                    {
                        // Reconnect errors are logged; the watchdog ends either way.
                        await Reconnect();
                    }
                    catch (Exception ex)
                    {
                        Logging.Error($"DDS: WatchDog - reconnect failed: {ex.Message}");
                    }
                    return;
                }

                // A firmware update owns the connection while it runs
                if (SoloManager.IsConnected
                    && !SoloManager.AutoReconnectSuppressed
                    && !FirmwareUpdateManager.IsDeviceUpdatingFirmware(this))
                {
                    // lastFrame is the later of the last real frame and the moment the watchdog
                    // armed, so an old or missing frame time cannot trigger a restart in the first
                    // 3 s.
                    DateTime now = DateTime.UtcNow;
                    DateTime lastFrameRaw = SoloManager.LastStreamFrameUtc;
                    DateTime lastFrame = lastFrameRaw > streamArmedUtc ? lastFrameRaw : streamArmedUtc;

                    // A frame newer than the last restart means the stream recovered, so the count
                    // and therefore the back-off reset.
                    if (streamRestarts > 0 && lastFrameRaw > lastStreamRestartUtc)
                    {
                        Logging.Info($"DDS: WatchDog - WebSocket stream back after {streamRestarts} restart(s)");
                        DdsTelemetryLog.Event($"DDS: watchdog - WS stream back after {streamRestarts} restart(s)");
                        streamRestarts = 0;
                    }
                    // Restarts happen when the stream is silent for over 3 s and the back-off
                    // since the last restart has passed: after restart 1 the next needs 10 s,
                    // after restart 2 30 s.
                    if ((now - lastFrame).TotalSeconds > 3.0 &&
                        (now - lastStreamRestartUtc).TotalSeconds > StreamRestartBackoffSeconds(streamRestarts))
                    {
                        lastStreamRestartUtc = now;
                        streamRestarts++;
                        Logging.Warn($"DDS: WatchDog - WebSocket stream silent >3 s, restart #{streamRestarts} (next one in {StreamRestartBackoffSeconds(streamRestarts)} s if still silent)");
                        DdsTelemetryLog.Event($"DDS: watchdog - WS stream silent >3 s -> restart #{streamRestarts}");
                        // The task is published before awaiting so Disconnect and the firmware
                        // update can wait on it.
                        var restart = SoloManager.ConnectWebSocketAsync(null);
                        _streamRestartTask = restart; // Disconnect waits on this
                        try { await restart; }
                        catch (Exception ex) { Logging.Warn($"DDS: WatchDog - WebSocket restart failed: {ex.Message}"); }
                        // A cancel during the restart ends the watchdog before the next round.
                        if (token.IsCancellationRequested) break;
                    }
                }
                try
                {
                    // The 500 ms delay honours the token, so a cancel ends the loop without
                    // waiting.
                    await Task.Delay(500, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            Logging.Info("DDS: WatchDog exited");
        }

        /// <summary>Seconds to wait before the next stream restart: 5, 10, 30, then 60.</summary>
        internal static int StreamRestartBackoffSeconds(int restarts)
        {
            // Zero or negative restarts gives 5 s; 1 gives 10, 2 gives 30, anything above gives
            // 60.
            if (restarts <= 0) return 5;
            switch (restarts)
            {
                case 1: return 10;
                case 2: return 30;
                default: return 60;
            }
        }


        /// <summary>
        /// Stop the API server and re-run the normal start+detect flow. Called from
        /// the Settings page after the API port changed.
        /// </summary>
        public async Task RestartApiServerAsync()
        {

            // The log shows the old port in use and the newly configured one.
            Logging.Info($"DDS: restarting the SOLO API server for a settings change " +
                         $"(port {SoloManager.ApiPort} -> {SoloManager.ConfiguredApiPort})");
            DdsTelemetryLog.Event($"DDS: API server restart requested from Settings " +
                         $"(port {SoloManager.ApiPort} -> {SoloManager.ConfiguredApiPort})");
            // Clearing the search state makes the restart's search log its state.
            _lastSearchState = null;
            // Disconnect tears the session down, including the API server process
            await Disconnect(forcePage: false);

            // Disconnect stops the server; Reconnect then runs a normal start and detect on the
            // new port in the background.
            _ = Task.Run(() => Reconnect());
        }

        /// <summary>Disconnect sequence - stop tasks, cleanup FFB, disconnect from SOLO device</summary>
        public override async Task<bool> Disconnect(bool forcePage)
        {
            // Each drive write is wrapped separately so a failing write does not stop later steps;
            // an outer exception is logged and the base disconnect still runs.
            try
            {
                // Stop DDS-specific background tasks
                try { _ddsWatchDogCts?.Cancel(); } catch { }
                // Waiting here keeps a restart started before the cancel from reopening the stream
                // after the teardown.
                await WaitForStreamRestartAsync(); // no second WS-open from the restart task after the cancel
                // Streaming is switched off only when the SOLO connection is still up.
                if (SoloManager.IsConnected) await TryStopFirmwareStreamAsync("disconnect");
                // Unsubscribing the handler stops bound buttons from writing to the drive while it
                // shuts down.
                DirectInputManager.ControllerAction -= HandleController;
                // Stop LED ring loop
                try { _ledLoopCts?.Cancel(); } catch { }

                if (SoloManager.IsConnected)
                {
                    // 0x2F is written as zero before mmap stops.
                    try { await SoloManager.WriteParameterAsync("0x2F", "00000000", "NONE"); } catch { }
                }

                // MMF streaming off first, so the writes below cannot fight the game-input writes.
                if (FFBManager.IsConnected)
                {
                    // Mmap stops before the zero writes below, so game-input writes cannot
                    // override them.
                    await SoloManager.StopMmapAsync();
                    FFBManager.Disconnect();
                }

                // Silence the drive explicitly
                if (SoloManager.IsConnected)
                {
                    // Zeroing 0x3C and the 0x3D master gain leaves the drive without output; rev
                    // mode is then switched off.
                    try { await SoloManager.WriteParameterAsync("0x3C", 0, "INT32"); } catch { }
                    try { await SoloManager.WriteParameterAsync("0x3D", 0.0, CurrentLimitDataType); } catch { }
                    // Rev mode off
                    try { await SoloManager.WriteParameterAsync("0x30", 0, "UINT32"); } catch { }
                }

                // The port is disconnected only when SOLO still reports a connection.
                if (SoloManager.IsConnected)
                {
                    await SoloManager.DisconnectPortAsync();
                }

                // Stop server
                SoloManager.StopServer("Disconnect");
                // The comms log closes, and the connect flags clear so the next search runs a full
                // Initialise.
                SoloCommsLog.Close();
                _soloInitialized = false;
                // _hostStateLoaded is left set, so the next connect counts as a reconnect and
                // keeps in-memory host values.
                _deviceConfigured = false;
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS: Error during disconnect: {ex.Message}");
            }

            // The base class disconnect runs even when the DDS teardown threw.
            return await base.Disconnect(forcePage);
        }

        /// <summary>
        /// Resetting STO errors, fired from the bound controller button.
        /// </summary>
        public static event Action OnResetErrorsTriggered;

        /// <summary>
        /// Marking a moment in the comms log, fired from the bound controller button.
        /// </summary>
        public static event Action OnMarkDataTriggered;

        /// <summary>
        /// Raised after a current limit button has been handled; the write itself runs without
        /// being awaited.
        /// </summary>
        public static event Action OnCurrentLimitUpTriggered;
        public static event Action OnCurrentLimitDownTriggered;

        /// <summary>Telemetry-FFB mute toggle (handlebar button path).
        /// DDSTuningOverlay subscribes to flip its checkbox without polling.</summary>
        public static event Action<bool> OnTfbMuteToggled;

        /// <summary>
        /// Bindings from other devices are ignored, so only actions bound on the DDS reach the
        /// switch.
        /// </summary>
        private void HandleController(DirectInputManager.BindingWithDevice action)
        {
            // Only bindings declared on the DDS
            if (action.DeviceName != "DDS")
                return;

            // Actions without a case are ignored.
            switch (action.Binding.Action)
            {
                case DirectInputManager.Action.DDS_RESET_ERRORS:
                    Logging.Info("DDS HandleController: Reset errors triggered via bound button");
                    OnResetErrorsTriggered?.Invoke();
                    break;

                case DirectInputManager.Action.DDS_MARK_DATA:
                    Logging.Info("DDS HandleController: Mark data triggered via bound button");
                    SoloCommsLog.Mark();
                    OnMarkDataTriggered?.Invoke();
                    break;

                case DirectInputManager.Action.DDS_CURRENT_LIMIT_UP:
                    // Each click asks for 0.1 Nm more; the change itself runs asynchronously, so
                    // the event fires before the write finishes.
                    HandleCurrentLimitChange(0.1); // 0.1 Nm per click
                    OnCurrentLimitUpTriggered?.Invoke();
                    break;

                case DirectInputManager.Action.DDS_CURRENT_LIMIT_DOWN:
                    HandleCurrentLimitChange(-0.1); // 0.1 Nm per click
                    OnCurrentLimitDownTriggered?.Invoke();
                    break;

                case DirectInputManager.Action.DDS_TFB_MUTE_TOGGLE:
                    // Flips the mute, shows the new state and tells subscribers such as the tuning
                    // overlay.
                    FFBManager.TelemetryFfbMuted = !FFBManager.TelemetryFfbMuted;
                    Logging.Info($"DDS HandleController: telemetry FFB muted = {FFBManager.TelemetryFfbMuted}");
                    OverlayNotification.Show(FFBManager.TelemetryFfbMuted ? "Telemetry FFB OFF" : "Telemetry FFB ON", false);
                    OnTfbMuteToggled?.Invoke(FFBManager.TelemetryFfbMuted);
                    break;

                case DirectInputManager.Action.DDS_TUNING_OVERLAY_TOGGLE:
                    // Toggle returns the new state, which only goes to the log.
                    bool tuningShown = DDSTuningOverlay.Toggle();
                    Logging.Info($"DDS HandleController: tuning overlay toggled via bound button -> {(tuningShown ? "shown" : "hidden")}");
                    break;
            }
        }

        /// <summary>Clear the error register and read it back.</summary>
        private static async Task TryAutoResetStoAsync()
        {
            // Errors are logged and not thrown, so the LED loop keeps running.
            try
            {
                // Writing 0 to the overwrite register clears it; the read-back then updates the
                // cached register the LED loop checks.
                await SoloManager.WriteParameterAsync(ErrorOverwriteSet, 0, "UINT32");
                object value = await SoloManager.ReadParameterAsync(ErrorRegisterGet, "UINT32");
                if (SoloManager.TryToDouble(value, out double errNum))
                {
                    // The register is read as a double and cast to uint for the cache.
                    SoloManager.UpdateErrorRegister((uint)errNum);
                }
            }
            catch (Exception ex)
            {
                Logging.Warn($"DDS: STO auto-reset attempt failed: {ex.Message}");
            }
        }

        /// <summary>Change the motor force by delta Nm (bound wheel buttons).</summary>
        private async void HandleCurrentLimitChange(double delta)
        {
            // Without a connection the button does nothing.
            if (!SoloManager.IsConnected) return;
            try
            {
                // The cached drive state is used first; the drive is read only when the cache has
                // no value, and a failed read ends the method.
                if (!DdsDriveState.TryGetReal(DdsDriveState.CurrentLimit, out double current))
                {
                    object currentValue = await SoloManager.ReadParameterAsync(CurrentLimitGet, CurrentLimitDataType);
                    if (currentValue == null || !SoloManager.TryToDouble(currentValue, out current)) return;
                }
                // The drive value is converted to slider Nm and rounded to one decimal before the
                // step is added.
                double currentNm = Math.Round(DDS_controller.RealToSliderCurrentLimit(current), 1);
                // The result is clamped between 0.5 Nm and the rated torque: 4.0 minus 0.1 gives
                // 3.9, and 0.5 minus 0.1 stays 0.5.
                double newNm = Math.Round(Math.Max(0.5, Math.Min(SoloManager.DdsRatedTorqueNm, currentNm + delta)), 1);
                // The Nm value is converted back to the drive's unit before writing.
                double newAmps = DdsDriveState.CurrentLimit.SliderToReal(newNm);
                // The overlay notice appears only when the write reports success.
                if (await DdsDriveState.WriteAsync(DdsDriveState.CurrentLimit, newAmps, "wheel button"))
                    OverlayNotification.Show($"Motor force: {newNm:F1} Nm", false);
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS: Error changing current limit: {ex.Message}");
            }
        }

        // LED ring loop: every 33 ms the ring colour goes to MMF slot 1 when it changed.
        // A fatal error shows solid red and pauses the telemetry FFB writes.
        private async Task LedLoopAsync(System.Threading.CancellationToken token)
        {
            // uint.MaxValue cannot equal a packed colour, which uses only the lower 24 bits, so
            // the first frame is always written.
            uint lastPacked = uint.MaxValue;
            var ledClock = Stopwatch.StartNew();
            bool prevFatalErrorPresent = false;
            // Counters of 33 ms ticks: 30 ticks is about 1 s for the STO reset and 45 ticks about
            // 1.5 s for the error refresh.
            int stoAutoResetTicks = 0;
            int errRefreshTicks = 0;

            // The start delay honours the token, so a cancel returns without looping.
            try { await Task.Delay(500, token); }
            catch (OperationCanceledException) { return; }
            // The loop also ends when the SOLO connection drops.
            while (!token.IsCancellationRequested && SoloManager.IsConnected)
            {
                try
                {
                    byte r = 0, g = 0, b = 0;

                    // A fatal error is any set bit inside LedErrorMask, which covers every bit
                    // except bit 12.
                    bool fatalErrorPresent = (SoloManager.LastErrorRegister & LedErrorMask) != 0;

                    // Work happens only on a change of fatal state, so the FFB writer is paused
                    // and resumed once per transition.
                    if (fatalErrorPresent != prevFatalErrorPresent)
                    {
                        prevFatalErrorPresent = fatalErrorPresent;
                        if (fatalErrorPresent)
                        {
                            // Slot 0 is zeroed before pausing so no last force value stays in the
                            // slot while paused.
                            FFBManager.WriteSlot(0, 0);
                            FFBManager.WriterPaused = true;
                            Logging.Info($"DDS: fatal error ({DescribeErrorRegister(SoloManager.LastErrorRegister)}) — pausing telemetry FFB MMF writes");
                        }
                        else
                        {
                            FFBManager.WriterPaused = false;
                            Logging.Info("DDS: error cleared — resuming telemetry FFB MMF writes");
                        }
                    }

                    // Only the STO bit set: try a reset about once a second
                    if (SoloManager.LastErrorRegister == StoErrorBit)
                    {
                        // The STO-only check runs before the fatal branch, so it still runs
                        // although STO is also fatal under the mask.
                        stoAutoResetTicks = stoAutoResetTicks + 1;
                        // The counter resets on each attempt, giving about one reset try per
                        // second while only STO is set.
                        if (stoAutoResetTicks >= 30) { stoAutoResetTicks = 0; await TryAutoResetStoAsync(); }
                    }
                    else
                        stoAutoResetTicks = 0;

                    // While a fatal error is shown, re-read the error register about every 1.5 s
                    if (fatalErrorPresent)
                    {
                        // During a fatal error the register is re-read about every 1.5 s, so a
                        // cleared error is noticed even without other updates.
                        errRefreshTicks = errRefreshTicks + 1;
                        if (errRefreshTicks >= 45)
                        {
                            errRefreshTicks = 0;
                            try
                            {
                                var errVal = await SoloManager.ReadParameterAsync(ErrorRegisterGet, "UINT32");
                                if (SoloManager.TryToDouble(errVal, out double errNum))
                                    SoloManager.UpdateErrorRegister((uint)errNum);
                            }
                            catch (Exception ex) { Logging.Warn($"DDS: error-register refresh poll failed: {ex.Message}"); }
                        }
                    }
                    else
                        errRefreshTicks = 0;

                    // PRIORITY 1 — fatal error: solid red, nothing else
                    if (fatalErrorPresent)
                    {
                        // In the packed layout red sits in the low byte, so 0xFF there is full
                        // red.
                        uint solidRed = 0x000000FF; // R=255 (digit0 = R)
                        // Slot 1 is written only on a change, and only while FFBManager is
                        // connected.
                        if (solidRed != lastPacked)
                        {
                            lastPacked = solidRed;
                            if (FFBManager.IsConnected) FFBManager.WriteSlot(1, (int)solidRed);
                        }
                        try { await Task.Delay(33, token); }
                        catch (OperationCanceledException) { break; }
                        // The fatal branch waits and loops itself, skipping the profile colour
                        // code.
                        continue;
                    }

                    // LED ring colour from the loaded profile
                    if (LedRingEnabled)
                    {
                        // The flag priority is yellow, then blue, then green; with none active the
                        // flag colour is null.
                        var sim = SimConnectorManager.SimDataStruct;

                        uint? flagRgb =
                            sim.yellowActive ? 0x00FFFF00u :  // yellow flag
                            sim.blueActive   ? 0x000000FFu :  // blue flag
                            sim.greenActive  ? 0x0000FF00u :  // green flag
                            (uint?)null;

                        float range = FFBManager.OutputRange;
                        // A near-zero output range is replaced with 1 so the division cannot blow
                        // up; the normalised force is capped at 1.
                        if (range < 0.001f) range = 1.0f;
                        double forceNorm = Math.Min(1.0, Math.Abs(sim.ingameFFB) / range);

                        bool simRunning = SimConnectorManager.IsSimRunning;
                        var settings = DdsLedRing.Snapshot(LedShowFlags, LedShowForce, LedForceColorRgb);
                        // Frame gets the elapsed time since the loop started, presumably for
                        // time-based effects; the result is 0xRRGGBB.
                        uint rgb = DdsLedRing.Frame(in settings, simRunning, flagRgb, forceNorm, ledClock.Elapsed.TotalSeconds);

                        // digit0=R, digit1=G, digit2=B
                        r = (byte)((rgb >> 16) & 0xFF);
                        g = (byte)((rgb >> 8) & 0xFF);
                        b = (byte)(rgb & 0xFF);
                    }

                    // Packed order is reversed to B, G, R from high to low: 0xFF8000 from Frame
                    // becomes 0x0080FF in slot 1.
                    uint packed = (uint)b << 16 | (uint)g << 8 | (uint)r;

                    // Unchanged colours are not rewritten, so the slot is written only when the
                    // colour changes.
                    if (packed != lastPacked)
                    {
                        lastPacked = packed;
                        // MMF slot 1 carries the LED colour
                        if (FFBManager.IsConnected)
                        {
                            FFBManager.WriteSlot(1, (int)packed);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and the loop continues after the usual 33 ms delay.
                    Logging.Error($"DDS LedLoop: {ex.Message}");
                }
                try { await Task.Delay(33, token); }
                catch (OperationCanceledException) { break; }
            }
        }

        public override void ResetInBootloader(DeviceType deviceType)
        {
            Logging.FirmwareInfo($"DDS.ResetInBootloader called - DeviceType: {deviceType}");
            Logging.FirmwareInfo($"DDS.ButtonDevice is null: {ButtonDevice == null}");
            // Without a ButtonDevice only an error is logged.
            if (ButtonDevice == null)
            {
                Logging.FirmwareError("ButtonDevice is null, cannot reset to bootloader!");
            }
            else
            {
                Logging.FirmwareInfo("Calling ButtonDevice.ResetInBootloaderMode()...");
                // The reset runs on a background task and this method returns before its result is
                // known; the result and any error go only to the firmware log.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        bool result = await ButtonDevice.ResetInBootloaderMode();
                        Logging.FirmwareInfo($"ButtonDevice.ResetInBootloaderMode() result: {result}");
                    }
                    catch (Exception ex)
                    {
                        Logging.FirmwareError($"DDS ResetInBootloader failed: {ex.Message}");
                    }
                });
            }
            return;
        }

        public override string Name { get; set; } = "Alnonor DDS TorqueSync";
        public override string FirmwareName { get; set; } = "dds";

        public override string SideBarName { get; set; } = "DDS TorqueSync";

        public override string ShortName { get; set; } = "DDS TorqueSync";

        public override string ImagePath { get; set; } = "/Assets/renders/dds_render.png";

        public override string IconPath { get; set; } = "/Assets/Icons/Normal/dds.png";

        public override string IconPathData { get; set; } = IconOutline;

        public override string BannerPath { get; set; } = "/Assets/banners/DDS_header.png";

        /// <summary>
        /// Created with the same VID and PID used for the USB presence checks.
        /// </summary>
        public ButtonDevice ButtonDevice { get; set; } = new ButtonDevice(vid, pid, false);

        /// <summary>One line per firmware update step into the firmware log, the comms log and the DDS recorder.</summary>
        internal static void FirmwareLog(string m)
        {
            // One message goes to three logs: the firmware log, the comms log and the recorder,
            // each with its own prefix.
            Logging.FirmwareInfo($"DDS firmware update: {m}");
            SoloCommsLog.Log($"FW UPDATE: {m}");
            DdsTelemetryLog.Event($"FW UPDATE: {m}");
        }

        /// <summary>A firmware release for a base: from the CDN list or a local file.</summary>
        internal sealed class SoloRelease
        {
            /// <summary>
            /// Matches HardwareCodeOf's codes, so AvailableReleases and the update path can compare
            /// it with the connected hardware.
            /// </summary>
            public string HardwareCode;
            /// <summary>
            /// Build number, used for sorting, deduplication and matching the installed version.
            /// </summary>
            public int Number;
            /// <summary>
            /// Built by PackageName from the code and number, for example "DD350390_DD001004"; the
            /// SOLO server knows the package by this name.
            /// </summary>
            public string Package;
            /// <summary>
            /// Set only for CDN releases and used to check the download; local files have none.
            /// </summary>
            public string Hash;
            /// <summary>
            /// Local releases carry the path to the zip; CDN releases leave LocalPath null.
            /// </summary>
            public bool IsLocal;
            public string LocalPath;

            /// <summary>
            /// The text after the last underscore of Package: "DD350390_DD001004" gives "DD001004".
            /// </summary>
            public string VersionText => Package.Substring(Package.LastIndexOf('_') + 1);
        }
    }
}
