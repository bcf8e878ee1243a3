using System;
using System.Linq;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Per-output settings for the LED ring rule engine. One instance per configured
    /// LED Ring device.
    /// </summary>
    internal struct LedRingSettings
    {
        /// <summary>Whether yellow / checkered flag overrides are applied.</summary>
        public bool ShowFlags;

        /// <summary>Whether FFB force coloring is applied.</summary>
        public bool ShowForce;

        /// <summary>Single color used by FORCE coloring when rainbow isn't on. 0x00RRGGBB.</summary>
        public uint ForceColorRgb;

        /// <summary>
        /// When true, FORCE lights are drawn from a rainbow rather than a single
        /// <see cref="ForceColorRgb"/>.
        /// </summary>
        public bool ForceRainbow;

        /// <summary>Whether the fixed-color preset is enabled at all.</summary>
        public bool FixedEnabled;

        /// <summary>Trigger condition for the fixed-color preset (Always / Sim running / Sim not running).</summary>
        public LedFixedWhen FixedWhen;

        /// <summary>RGB used by the fixed-color preset when not rainbow. 0x00RRGGBB.</summary>
        public uint FixedColorRgb;

        /// <summary>
        /// When true, FIXED uses a rainbow across all lights instead of a single color.
        /// </summary>
        public bool FixedRainbow;

        /// <summary>Whether the heartbeat preset is enabled at all.</summary>
        public bool HeartbeatEnabled;

        /// <summary>
        /// Color used by the heartbeat preset when not in rainbow mode.
        /// </summary>
        public uint HeartbeatColorRgb;

        /// <summary>
        /// When true, the heartbeat strobe draws the lights as a rainbow.
        /// </summary>
        public bool HeartbeatRainbow;

        /// <summary>
        /// Heartbeat strobe rate.
        /// </summary>
        public int HeartbeatBpm;

        /// <summary>
        /// Seconds for one full hue revolution of the rainbow modes.
        /// </summary>
        public int RainbowSeconds;

        /// <summary>
        /// LED ring brightness in percent.
        /// </summary>
        public int Brightness;
    }
}
