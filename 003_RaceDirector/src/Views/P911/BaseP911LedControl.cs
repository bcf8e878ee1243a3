/*
 * Adapts the shared LED control to the Porsche_911_RSR wheel. It supplies the rev settings folder
 * under the application's base directory and the "P911" type name, enables encoder effects and RSR
 * shift lights, and returns the active device's LED device.
 */
using RaceDirector.Hardware;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.LedEffects;
using RaceDirector.Views.Shared;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Path = System.Windows.Shapes.Path;

namespace RaceDirector.Views.P911
{
    /// <summary>
    /// Base class for the P911 LED control
    /// </summary>
    class BaseP911LedControl : BaseLedControl<Porsche_911_RSR>
    {
        /// <summary>
        /// The path ends with a backslash, so a file name appended to it lands inside the P911
        /// folder.
        /// </summary>
        protected override string RevPath => AppDomain.CurrentDomain.BaseDirectory + "Settings\\Wheels\\P911\\";
        protected override string DeviceTypeName => "P911";
        public override bool SupportsEncoderEffects => true;
        public override bool SupportsRSRShiftLights => true;

        /// <summary>
        /// Returns null when no device is active, because of the null-conditional access.
        /// </summary>
        public override LedDevice GetLedDevice() => ActiveDevice?.LedDevice;
    }
}
