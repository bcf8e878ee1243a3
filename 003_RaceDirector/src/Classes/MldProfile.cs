using RaceDirector;
using RaceDirector.Wcf;
using RaceDirector.Views.Miscellaneous;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Hardware.Lights;
using RaceDirector.Hardware.Steering;
using RaceDirector.Hardware.Telemetry;
using RaceDirector.Views.Miscellaneous.Mld;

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
