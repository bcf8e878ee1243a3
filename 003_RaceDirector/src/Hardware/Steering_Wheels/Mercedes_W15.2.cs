using System;
using System.Windows.Controls;

namespace RaceDirector
{
    namespace Hardware
    {
        namespace Steering_Wheels
        {
            public partial class Mercedes_W15 : GridDevice, ILedProfileDevice, IDisplayProfileDevice
            {
                private static readonly string _dashesPath = AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\Dash\\DDUDash";
                private static readonly string _ledProfilesPath = AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\Wheels\\W15";
            }
        }
    }
}
