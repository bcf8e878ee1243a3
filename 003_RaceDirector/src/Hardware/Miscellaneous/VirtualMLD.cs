/*
 * Stands in for a connected MLD: the constructor creates a 150-LED virtual device. Initialise then
 * attaches that device to this parent, loads and shares its LED profiles, initialises it, and
 * registers and selects one unit wrapping it. Initialise has to run before any unit exists and
 * returns false only when LedDevice is null. FirmwareUpdates builds a single entry from
 * UpdateProgram's version list, matched on FirmwareName.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RaceDirector.Classes;

namespace RaceDirector.Hardware.Miscellaneous;

internal class VirtualMLD : MLD
{
    private const uint Vid  = 1240;
    private const uint Pid  = 58508;
    private const ushort NumLeds = 150;

    public override string Name { get; set; } = "Multi LED Display (Demo)";
    public override string ShortName { get; set; } = "MLD (Demo)";

    public  VirtualMLD() : base()
    {
        LedDevice = new VirtualLedDevice(NumLeds, Vid, Pid, false);
    }
    
    public override async Task<bool> Initialise()
    {
        if (LedDevice == null)
        {
            return false;
        }

        IsConnected = true;
        LedDevice.ParentDevice = this;
        LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath, "C:\\Users\\user\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\VirtualMLD.cs");
        // The device and SharedLedProfiles end up referring to the same profile collection.
        SharedLedProfiles = LedDevice.LedProfiles;
        
        await LedDevice.Initialise();
        
        // This unit wraps the same LedDevice instance, so anything done through the unit acts on
        // this MLD's device.
        var virtualUnit = new MldUnit("VIRTUAL")
        {
            LedDevice = LedDevice,
            Parent = this,
            IsConnected = true,
            DisplayName = "Virtual MLD"
        };
        
        Units.Add(virtualUnit);
        SelectedUnit = virtualUnit;
        
        // The configured flag is set only after the unit has been added and selected.
        _deviceConfigured = true;
        
        return true;
    }

    /// <summary>
    /// Because this property is expression-bodied, every read builds a new array and repeats the
    /// version lookup.
    /// </summary>
    public override FirmwareVersion[] FirmwareUpdates => new[]
    {
        new FirmwareVersion
        {
            // When FirmwareVersions is null or has no match, DeviceVersion falls back to 1.2.3,
            // while LatestVersion and Filehash become null.
            Name        = "LEDs",
            DeviceType  = DeviceType.SingleHidLed,
            DeviceVersion = UpdateProgram.FirmwareVersions?
                                .FirstOrDefault(x => x.DeviceType == FirmwareName)?
                                .Version ?? new Version(1,2,3),
            LatestVersion  = UpdateProgram.FirmwareVersions?
                                .FirstOrDefault(x => x.DeviceType == FirmwareName)?
                                .Version,
            Filename    = "Alnonor_MLD.X.production",
            Filehash    = UpdateProgram.FirmwareVersions?
                                .FirstOrDefault(x => x.DeviceType == FirmwareName)?
                                .Filehash
        }
    };
}
