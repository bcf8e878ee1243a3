using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Views;
using RaceDirector.Views.Pedals;

namespace RaceDirector.Hardware.Miscellaneous;

/// <summary>
/// XP-1 load-cell pedals. They run the firmware family of the XB-1 handbrake (serial V1 or HID, curves, presets,
/// dead zones and calibration through ButtonDevice), so they are an XB-1 with their own USB id, pages and profiles.
/// </summary>
internal class XP_1Pedals : XB_1Handbrake
{
    // The XP-1's USB product id is in no file of the code base: this one stands in until it is known.
    private const uint Vid = 0x4D8;
    private const uint Pid = 0xE75F;

    private static readonly string _pedalProfilesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Pedals");

    public XP_1Pedals()
    {
        ButtonDeviceSerial = new ButtonDevice(Vid, Pid, false);
        ButtonDeviceHid = new ButtonDevice(Vid, Pid, true);
        ButtonDevice = new ButtonDevice(Vid, Pid, false);
    }

    public override string Name { get; set; } = "XP1 Pedals";
    public override string FirmwareName { get; set; } = "pedals";
    public override string SideBarName { get; set; } = "Pedals";
    public override string ShortName { get; set; } = "XP1 Pedals";
    public override string ImagePath { get; set; } = "/Assets/Pedals/pedals.png";
    public override string IconPath { get; set; } = "/Assets/Icons/Normal/pedals.png";
    public override string IconPathData { get; set; } = null;
    public override string BannerPath { get; set; } = "/Assets/banners/Pedals_header.png";

    public override List<TabItem> GetDeviceTabs() =>
    [
        new TabItem { Header = "Controller", Content = new Pedals_controller(this) },
        new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) },
        new TabItem { Header = "Support", Content = new Pedals_support() }
    ];

    // The pedals are updated from their own firmware page (USB drive or the maker's updater), so the entry only tells whether one is due.
    public override FirmwareVersion[] FirmwareUpdates
    {
        get
        {
            var isVirtual = ButtonDevice is VirtualButtonDevice;
            var latest = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName);
            return
            [
                new FirmwareVersion
                {
                    Name = "Controller",
                    DeviceType = IsV1Device ? DeviceType.Serial : DeviceType.SingleHidCombined,
                    LatestVersion = latest?.Version,
                    DeviceVersion = isVirtual ? latest?.Version ?? new Version(1, 2, 3) : ButtonDevice?.GetFirmwareVersion(),
                    Filehash = latest?.Filehash
                }
            ];
        }
    }

    public override async Task<bool> Initialise()
    {
        if (ButtonDevice == null)
            return false;

        try
        {
            ButtonDevice.PedalProfiles = LoadPedalProfiles(_pedalProfilesPath);
            await ButtonDevice.Initialise();
            _ = Task.Run(WatchDog);
            return true;
        }
        catch (Exception ex)
        {
            Logging.Error($"{GetType().Name}: Error during device initialization: {ex}");
            return false;
        }
    }
}
