using System.Collections.Generic;
using RaceDirector.Hardware.Miscellaneous;
using Xunit;

namespace RaceDirector.Tests.Buttonbox
{
    public class AlnonorButtonboxTests
    {
        // The overlay lights a cell while its button is down: each joystick button raises one press when it
        // goes down and one release when it comes up, under its physical index, and nothing while it is held.
        [Fact]
        public void JoystickButtonsAreRaisedAsPhysicalPressesAndReleases()
        {
            var device = new AlnonorButtonbox();
            var events = new List<string>();
            device.PhysicalButtonPressed += button => events.Add("down " + button);
            device.PhysicalButtonReleased += button => events.Add("up " + button);

            var joystick = new bool[32];
            joystick[6] = true;
            device.HandleButtons(joystick);
            device.HandleButtons(joystick);
            joystick[6] = false;
            joystick[24] = true;
            device.HandleButtons(joystick);

            Assert.Equal(new[] { "down 6", "up 6", "down 24" }, events);
        }
    }
}
