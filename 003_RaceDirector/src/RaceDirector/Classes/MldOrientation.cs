using System.ComponentModel;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Clockwise rotation applied to the MLD output, so the device can be mounted sideways
    /// or upside-down. Values are the rotation in degrees.
    /// </summary>
    public enum MldOrientation
    {
        [Description("0°")]
        Normal = 0,

        [Description("90°")]
        Rotated90CW = 90,

        [Description("180°")]
        Rotated180 = 180,

        [Description("270°")]
        Rotated270CW = 270
    }
}
