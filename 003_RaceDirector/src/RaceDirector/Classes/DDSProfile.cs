using System.Runtime.Serialization;

namespace RaceDirector.Classes
{
    // Serializable DDS profile for wheelbase configuration
    public class DDSProfile
    {
        public string ProfileName { get; set; }

        // On-disk schema version of this profile's values. Old files without the field are version 1.
        // Bumped (and the values remapped) by DDSProfileMigrations when a stored range changes.
        public int SchemaVersion { get; set; } = DDSProfileMigrations.CurrentVersion;

        // Files that carry no schema version are read as version 1.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SchemaVersion = 1;
        }

        public bool IsProtected { get; set; } = false;

        // Torque controller (DDS-specific)
        public double CurrentLimit { get; set; } = 10.0;
        public double CurrentControllerKp { get; set; } = 0.0;
        public double CurrentControllerKi { get; set; } = 0.0;
        public double TorqueSync { get; set; } = 50.0;

        // Position
        public double Bumpstop { get; set; } = 67;
        public double EndStop { get; set; } = 900;
        public double SpeedLimit { get; set; } = 400;
        public double SlewRate { get; set; } = 0;
        public double HidPositionResolution { get; set; } = 31;

        // Effects
        public double SmoothingFilter { get; set; } = 0;
        public double SpringCentering { get; set; } = 0;
        public double FrictionEffect { get; set; } = 0.0;
        public double InertiaEffect { get; set; } = 0.0;
        public double NonlinearDamping { get; set; } = 0.0;

        // Telemetry FFB master gain
        public double TfbMasterGain { get; set; } = 0;

        // Effect groups (0-100) and their expander state (UI)
        public double TfbRoadGroupGain { get; set; } = 100.0;
        public double TfbCarGroupGain { get; set; } = 100.0;
        public double TfbTireGroupGain { get; set; } = 100.0;
        public double TfbForceGroupGain { get; set; } = 100.0;
        public bool TfbRoadGroupExpanded { get; set; } = true;
        public bool TfbCarGroupExpanded { get; set; } = true;
        public bool TfbTireGroupExpanded { get; set; } = true;
        public bool TfbForceGroupExpanded { get; set; } = true;

        // Telemetry FFB
        public double TfbRoadTexture { get; set; } = 50;
        public double TfbEngineVibration { get; set; } = 50;
        public double TfbRumbleStrip { get; set; } = 50;
        public double TfbAbs { get; set; } = 50;
        public double TfbAbsFreq { get; set; } = 50;
        public double TfbGearChange { get; set; } = 50;
        public double TfbRevLimiter { get; set; } = 50;

        // Telemetry FFB expansion
        public double TfbTractionControl { get; set; } = 0;
        public double TfbPitLimiter { get; set; } = 0;
        public double TfbPitLimiterFreq { get; set; } = 20;
        public double TfbLockup { get; set; } = 0;
        public double TfbWheelSpin { get; set; } = 0;
        public double TfbUndersteer { get; set; } = 0;
        public double TfbOversteer { get; set; } = 0;
        public double TfbCorneringForce { get; set; } = 0;
        public double TfbSurfaceRumble { get; set; } = 0;
        public double TfbBottoming { get; set; } = 0;

        // Overlays (visibility only)
        public bool OverlayNotifications { get; set; } = true;
        public bool OverlayGraph { get; set; } = false;
        public bool OverlayPedals { get; set; } = false;
        public bool OverlayTuning { get; set; } = false;
        public bool AdvancedMode { get; set; } = false;

        public bool TfbClippingWarning { get; set; } = true;

        // Master switch for telemetry sound effects
        public bool TfbSoundEffects { get; set; } = true;

        // Wheel LED control
        public bool TfbLedRing { get; set; } = true;                     // Master enable
        public bool TfbLedShowFlags { get; set; } = true;                // Flag colors on the ring
        public bool TfbLedShowForce { get; set; } = true;                // Mirror force feedback on the ring

        // Force-feedback mirror
        public string TfbLedForceColor { get; set; } = "#0000FF";        // Blue (CSS 'blue')
        public bool TfbLedForceRainbow { get; set; } = false;            // Rotate hue over time instead of fixed color

        // Fixed color: "Always" or a specific game
        public bool TfbLedFixed { get; set; } = false;                   // Master toggle
        public string TfbLedFixedWhen { get; set; } = "Always";
        public string TfbLedFixedColor { get; set; } = "#FFFFFF";        // White (CSS 'white')
        public bool TfbLedFixedRainbow { get; set; } = false;            // Rotate hue over time instead of fixed color

        // Heartbeat pulse
        public bool TfbLedHeartbeat { get; set; } = false;              // Master toggle for the pulse
        public string TfbLedHeartbeatColor { get; set; } = "#FF0000";  // Red (CSS 'red')
        public bool TfbLedHeartbeatRainbow { get; set; } = false;       // Rotate hue over time instead of fixed color
        public int TfbLedHeartbeatBpm { get; set; } = 20;              // Beats per minute

        // Rainbow speed setting, default 80.
        public int TfbLedRainbowSeconds { get; set; } = 80;

        // Brightness 0-100, default 100.
        public int TfbLedBrightness { get; set; } = 100;

        public DDSProfile()
        {
        }
    }
}
