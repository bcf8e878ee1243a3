/*
 * Describes the Alnonor MK3 wheel by reusing Porsche_963 behaviour and supplying its own USB
 * identifiers, firmware file names, LED profile folder, display type and interface text. The base
 * class reads the protected id overrides, while the public device properties are built directly
 * from the same constants, so both routes point at the same hardware.
 */
using System;
using RaceDirector.Hardware.Displays;

namespace RaceDirector.Hardware.Steering_Wheels;

public class Alnonor_MK3 : Porsche_963
{
    /// <summary>
    /// Controller and LED share a vendor id but differ in product id; the display has a separate
    /// pair.
    /// </summary>
    private const uint MK3VidController = 0x04D8;
    private const uint MK3PidController = 0xE403;
    private const uint MK3VidLed = 0x04D8;
    private const uint MK3PidLed = 0xE402;
    private const uint MK3VidDisplay = 0x2ADD;
    private const uint MK3PidDisplay = 0x1005;

    public Alnonor_MK3()
    {
    }

    protected override uint VidController => MK3VidController;
    protected override uint PidController => MK3PidController;
    protected override uint VidLed => MK3VidLed;
    protected override uint PidLed => MK3PidLed;
    protected override uint VidDisplay => MK3VidDisplay;
    protected override uint PidDisplay => MK3PidDisplay;

    /// <summary>
    /// Built by plain string concatenation onto the application base directory, with Windows-style
    /// separators.
    /// </summary>
    public override string LedProfilesPath => AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\Wheels\\MK3";

    protected override string DisplayTypeName => "MK3";
    protected override string ControllerFirmwareFilename => "Alnonor_MK3_Controls.X.production";
    protected override string LedFirmwareFilename => "Alnonor_MK3_Leds.X.production";

    /// <summary>
    /// 28 LEDs. These devices take the private constants, not the overridable id properties, so a
    /// subclass that overrides VidLed or PidLed leaves these instances unchanged.
    /// </summary>
    public override LedDevice LedDevice { get; set; } = new(28, MK3VidLed, MK3PidLed, true);
    public override DisplayDevice DisplayDevice { get; set; } = new AlnonorLCDDevice(MK3VidDisplay, MK3PidDisplay);
    public override ButtonDevice ButtonDevice { get; set; } = new(MK3VidController, MK3PidController, true);
    public override string Name { get; set; } = "Alnonor MK3 Steering Wheel";
    public override string FirmwareName { get; set; } = "MK3";

    public override string SideBarName { get; set; } = "MK3";
    public override string ShortName { get; set; } = "Alnonor MK3";
    public override string ImagePath { get; set; } = "/Assets/renders/963_render.png";
    public override string IconPath { get; set; } = "/Assets/Icons/Normal/rsr911.png";
    public override string BannerPath { get; set; } = "/Assets/banners/P911_header.png";
}
