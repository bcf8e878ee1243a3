/*
 * Per-unit display settings identified by serial number, with orientation defaulting to Normal,
 * plus a role id and display name.
 */
using RaceDirector;
using RaceDirector.Hardware.Miscellaneous;

namespace RaceDirector.Classes
{
    public class MldUnitSettings
    {
        public string SerialNumber { get; set; }
        public MldOrientation Orientation { get; set; } = MldOrientation.Normal;
        public string RoleId { get; set; }
        public string DisplayName { get; set; }
    }
}
