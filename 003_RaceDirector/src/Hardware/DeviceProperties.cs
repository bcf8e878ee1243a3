/*
 * Holds the state kept for one connected device as settable properties, with no logic of its own;
 * other code fills and reads them. It covers identity and firmware, clutch, wheel and encoder
 * settings, and pedal and handbrake profiles. The pedal profile is seeded with clutch, brake and
 * throttle entries and the handbrake profile with one handbrake entry, each with an empty
 * chart-point list. The rest is raw page-navigation bytes, lighting data and button or
 * function-selection event state.
 */
using RaceDirector.Classes;
using System;
using System.Collections.Generic;

namespace RaceDirector.Hardware
{
    public class DeviceProperties
    {
        /// <summary>
        /// Both strings start empty rather than null, unlike BrakeRawValue, which stays null until
        /// assigned.
        /// </summary>
        internal string DeviceType { get; set; } = string.Empty;
        internal string SerialNumber { get; set; } = string.Empty;

        /// <summary>
        /// Version is a reference type, so this stays null until a firmware version is assigned,
        /// and readers must allow for that.
        /// </summary>
        internal Version FirmwareVersion { get; set; }
        internal int LedAmount { get; set; }

        /// <summary>
        /// Enum properties without an initializer start at their first member, so ClutchMode begins
        /// as None and ActiveWheelMode as Expert.
        /// </summary>
        internal DualClutchMode ClutchMode { get; set; }
        internal double BitePoint { get; set; }
        internal WheelMode ActiveWheelMode { get; set; }
        /// <summary>
        /// Both encoder arrays stay null until assigned.
        /// </summary>
        internal EncoderSetting[] EncoderSettings { get; set; }
        internal int[] EncoderPosition { get; set; }

        // Pedal raw values
        internal PedalProfile PedalProfile { get; set; } = new PedalProfile
        {
            ProfileName = "CurrentProfile",
            Pedals = new List<Pedal>()
            {
                new Pedal() {PedalName = "clutch", chartPoints = new List<ChartPoints>()},
                new Pedal() {PedalName = "brake", chartPoints = new List<ChartPoints>()},
                new Pedal() {PedalName = "throttle", chartPoints = new List<ChartPoints>()}
            }
        };
        internal string BrakeRawValue { get; set; }

        // Handbrake raw values
        internal HandbrakeProfile HandbrakeProfile { get; set; } = new HandbrakeProfile
        {
            ProfileName = "CurrentProfile",
            Pedals = new List<Pedal>()
            {
                new Pedal() {PedalName = "handbrake", chartPoints = new List<ChartPoints>()}
            }
        };

        // Page navigation raw values
        internal byte PageNavMethod { get; set; }
        internal byte PageNavBtn1 { get; set; }
        internal byte PageNavBtn2 { get; set; }
        internal byte EncoderAlsoJoystick { get; set; }

        // ==================== Lighting State ====================

        // Current page (1-8)
        internal int CurrentPage { get; set; } = 1;
        // Page count and bitmask of populated pages
        internal byte PageCount { get; set; } = 1;
        /// <summary>
        /// With pages numbered 1 to 8, 0xFF sets all eight bits, so every page counts as populated
        /// by default even though PageCount starts at 1.
        /// </summary>
        internal byte PageActiveMask { get; set; } = 0xFF;

        // Page map data (8x25 = 200 bytes)
        internal byte[] PageMapData { get; set; }

        // LED firmware data (fw=1)
        internal byte[] FwLedData { get; set; }

        // Funky effects data
        internal byte[] FunkyModData { get; set; }
        internal byte[] FunkyModColorData { get; set; }
        internal int FunkyModColorValueCount { get; set; }
        /// <summary>
        /// -1 means no index or press yet, here and in RawButtonPressSequence, RawButtonPressed and
        /// BtnColorChunkIndex, so 0 stays a valid first index.
        /// </summary>
        internal int FunkyModActiveIndex { get; set; } = -1;

        // Button press event state (for CommandPacket)
        internal bool OverlayBtnPressed { get; set; }
        internal int RawButtonPressSequence { get; set; } = -1;

        // General Function Selection state
        internal bool FunctionSelEnabled { get; set; }
        internal int FunctionSelCount { get; set; }
        internal int FunctionSelIndex { get; set; }
        internal bool FunctionSelSelecting { get; set; }
        internal int FunctionSelSeq { get; set; }
        internal char FunctionSelEventKind { get; set; }
        internal int FunctionSelEventCounter { get; set; }

        // Raw button pressed
        internal int RawButtonPressed { get; set; } = -1;

        // Per-button LED color chunk state
        internal byte[] BtnColorChunkData { get; set; }
        internal int BtnColorChunkIndex { get; set; } = -1;

        public enum WheelMode
        {
            Expert,
            Simple
        }

        public enum EncoderSetting
        {
            Incremental,
            Absolute
        }

        public enum DualClutchMode
        {
            None,
            BitePoint,
            DualAxis,
            Button
        }
    }
}
