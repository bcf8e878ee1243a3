/*
 * Represents a handbrake peripheral in the device grid: it finds the physical unit over HID or
 * serial, binds it to a ButtonDevice component, and supplies the UI tabs, firmware details and
 * pedal-curve tools for it. SearchForAvailableDevices probes HID first and then serial, adopts the
 * first hit into this same instance, and starts initialize_runtime in the background. That task
 * connects, runs Initialise (which loads saved profiles and starts the watchdog) and then
 * refreshes availability. The ButtonDevice property is the state most members work through;
 * virtual mode swaps it for a VirtualButtonDevice, and FirmwareUpdates then reports the latest
 * known version instead of reading the hardware. The preset and dead-zone methods rewrite the
 * caller's curve points in place and push them to ButtonDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Views;
using RaceDirector.Views.Handbrake;
using static RaceDirector.Views.PedalGraph;
using MessageBox = System.Windows.MessageBox;
using ChartPoints = RaceDirector.Views.PedalGraph.ChartPoints;

namespace RaceDirector.Hardware.Miscellaneous;

/// <summary>
/// Grid device for the handbrake; one instance is kept and re-pointed at whatever hardware the
/// search finds, rather than handing out new instances.
/// </summary>
internal class XB_1Handbrake : GridDevice
{
    // Connection state flag
    private bool _deviceConfigured = false;

    /// <summary>
    /// Vector path geometry for the device outline, held as one literal string.
    /// </summary>
    private const string IconOutline =
        "M89.76,228.21L90.05,227.57L100.98,223.41L102.02,223.87L111.75,249.49L111.29,250.52L100.35,254.68L99.71,254.39L89.76,228.21Z M156.74,140.71L129.74,140.71 M16.34,269.58A4,4,0,1,0,24.34,269.58A4,4,0,1,0,16.34,269.58Z M11.23,263.42L8.26,264.55L7.97,265.19L9.36,268.85 M20.46,259.91L24.62,258.33 M28.37,273.24C30.39,268.8,28.43,263.57,23.99,261.55C23.09,261.14,22.12,260.88,21.13,260.79 M32.94,243.4L35.34,242.49 M75.07,264.16C75.07,264.16,75.04,264.19,75.03,264.2C74.87,264.34,74.66,264.46,74.45,264.52C74.25,264.58,74.04,264.6,73.85,264.59C73.66,264.58,73.47,264.52,73.32,264.46C73.15,264.39,73.02,264.31,72.91,264.22C72.74,264.1,72.62,263.97,72.5,263.85C72.19,263.52,71.93,263.13,71.62,262.63C71.34,262.18,71.03,261.65,70.7,261.04C70.18,260.1,69.59,258.96,68.95,257.71C68.37,256.57,67.74,255.3,67.11,254.03C66.48,252.76,65.86,251.48,65.24,250.24C64.62,249,64.03,247.8,63.48,246.71C62.93,245.62,62.42,244.64,61.97,243.82C61.52,243,61.15,242.36,60.86,241.92C60.73,241.72,60.62,241.57,60.54,241.48C60.49,241.42,60.46,241.39,60.46,241.39 M68.15,263.18C68.31,263.95,68.4,264.58,68.43,265.12C68.45,265.48,68.47,265.82,68.27,266.31C68.23,266.41,68.17,266.52,68.1,266.63C67.99,266.8,67.82,266.96,67.62,267.09 M65.12,260.52C65.56,261.36,65.97,262.13,66.32,262.75C66.72,263.46,67.07,264.02,67.3,264.34C67.4,264.48,67.48,264.57,67.5,264.59C67.5,264.59,67.5,264.59,67.5,264.59 M59.81,242.81C59.8,242.74,59.78,242.68,59.77,242.62C59.61,241.79,59.51,241.17,59.52,240.58C59.52,240.39,59.54,240.2,59.59,239.97C59.62,239.85,59.67,239.71,59.74,239.57C59.8,239.46,59.87,239.34,59.97,239.22C60.11,239.05,60.31,238.9,60.53,238.8C60.72,238.71,60.93,238.66,61.13,238.66C61.33,238.66,61.53,238.68,61.69,238.73C61.87,238.78,62.01,238.86,62.13,238.94C62.29,239.04,62.41,239.14,62.52,239.25C62.75,239.47,62.93,239.7,63.12,239.98C63.6,240.66,64.16,241.63,64.82,242.86C65.38,243.9,66.01,245.14,66.68,246.46C67.27,247.64,67.9,248.92,68.53,250.2C69.16,251.48,69.78,252.74,70.38,253.96C70.98,255.18,71.56,256.33,72.09,257.36C72.55,258.26,72.99,259.08,73.37,259.76 M66.22,240.91L65.58,240.62 M71.23,262L66.86,263.67 M65.58,240.62L63.93,241.24 M61.1,242.32L58.57,243.28 M30.61,274.09L29.14,270.22 M46.09,277.98L32.23,241.53L31.58,241.24L28.09,242.57C27.67,242.73,27.4,243.16,27.45,243.61L28.27,251.64C28.45,253.44,27.4,255.14,25.71,255.78L24.37,256.29L24.08,256.94L26.49,263.27 M39.3,279.27L38.19,277.74C37.13,276.27,35.22,275.7,33.52,276.34 M137,265.71A5.55,5.55,0,1,0,148.1,265.71A5.55,5.55,0,1,0,137,265.71Z M19.11,265.78C19.55,265.64,19.95,265.41,20.3,265.12C20.65,264.83,20.94,264.46,21.15,264.05C21.31,263.74,21.42,263.4,21.48,263.06C21.5,262.95,21.51,262.85,21.52,262.74C21.56,262.28,21.5,261.82,21.36,261.38C21.22,260.94,20.99,260.54,20.7,260.19C20.41,259.84,20.04,259.55,19.63,259.34C19.22,259.13,18.77,259,18.32,258.97C17.87,258.94,17.4,258.99,16.96,259.13C11.89,260.76,8.71,265.8,9.43,271.08C10.32,277.66,9,284.35,5.68,290.1L2.43,295.73C1.84,296.45,1.46,297.22,1.21,297.8C1.17,297.9,1.12,298,1.09,298.08C0.91,298.49,0.8,298.73,0.7,298.73L0.7,301.73L166.45,301.73L166.45,298.73L160.7,298.73C160.7,298.73,160.62,298.56,160.56,298.24C160.54,298.15,160.52,298.05,160.5,297.95C160.39,297.38,160.21,296.55,159.9,295.73L151.24,263.4C150.06,259.01,145.8,256.19,141.31,256.82L68.92,266.89C66.47,267.23,64.23,268.47,62.64,270.36C61.54,271.66,60.13,272.67,58.54,273.27L44.18,278.73C40.37,280.18,36.06,279.17,33.29,276.17C31.07,273.77,27.81,272.6,24.57,273.06L20.89,273.57 M121.29,289.21C122.07,289.21,122.77,288.76,123.1,288.06L130.96,271.31C131.43,270.31,131,269.12,130,268.65C129.67,268.5,129.3,268.43,128.94,268.47L124.29,268.96C123.59,269.03,122.99,269.47,122.69,270.1L115.06,286.37C114.59,287.37,115.02,288.56,116.02,289.03C116.29,289.15,116.58,289.22,116.87,289.22L121.29,289.22Z M108.11,289.04C108.89,289.04,109.59,288.59,109.92,287.89L114.04,279.1C114.51,278.1,114.08,276.91,113.08,276.44C112.77,276.29,112.43,276.23,112.08,276.26L109.22,276.47C108.5,276.52,107.86,276.96,107.56,277.62L103.53,286.2C103.06,287.2,103.49,288.39,104.49,288.86C104.76,288.98,105.05,289.05,105.34,289.05L108.1,289.05Z M136.96,283.71A4.75,4.75,0,1,0,146.46,283.71A4.75,4.75,0,1,0,136.96,283.71Z M9.66,276.8L9.08,276.54L7.3,271.87L7.59,271.22L9.38,270.54 M105.46,232.94L110.8,230.91 M108.31,240.42L113.65,238.39 M141.05,264.84L142.55,263.98L144.05,264.84L144.05,266.57L142.55,267.44L141.05,266.57L141.05,264.84Z M131.24,235.98L131.24,258.2 M140.46,282.99L141.71,282.27L142.96,282.99L142.96,284.43L141.71,285.15L140.46,284.43L140.46,282.99Z M99.17,252.98L84.68,258.5 M90.29,229.62L75.8,235.13 M121.3,236.01L124.81,234.68 M126.29,235.19L126.47,235.66L143.05,229.35C146.15,228.17,147.7,224.71,146.53,221.61C145.36,218.51,141.89,216.96,138.79,218.13L122.21,224.44L122.39,224.91L122.39,224.91C122.58,225.43,122.33,226,121.82,226.2L121.62,226.28L118.11,227.62 M126.29,235.18C126.1,234.67,125.53,234.41,125.02,234.61 M125.01,234.6L124.81,234.68 M149.97,228.86C149.82,222.59,148.34,218.69,144.28,213.9 M109.57,227.63L117.05,224.79L122.81,239.94L115.33,242.78Z M124.99,237.28L125.67,238.09L151.08,228.43C151.49,221.28,150.45,218.55,145.39,213.47L119.98,223.13L120.01,224.19 M124.99,237.28L122.19,238.35 M120.02,224.2L117.22,225.26 M75.73,265.92L64.09,235.3L64.38,234.65L65.96,234.05C66.63,233.8,67.38,233.92,67.93,234.37C68.48,234.82,69.24,234.94,69.9,234.69L74.43,232.97L75.08,233.26L85.39,260.37L85.1,261.02L80.57,262.74C79.9,262.99,79.42,263.58,79.31,264.29C79.23,264.78,78.98,265.22,78.59,265.53 M2.44,295.71L159.9,295.71 M95.8,225.38L106.1,252.49 M128.23,121.3L158.24,121.3 M128.24,8.71L158.23,8.71 M138.79,223.74A2.13,2.13,0,1,0,143.05,223.74A2.13,2.13,0,1,0,138.79,223.74Z M67.64,267.13L56.62,238.14L55.97,237.85L53.26,238.88C51.65,239.49,49.82,239,48.73,237.66C47.64,236.32,45.82,235.83,44.2,236.44L34.92,239.97L34.63,240.62L48.49,277.07 M131.24,218.86L131.24,215.7C131.24,212.79,130.99,209.88,130.48,207.02L130,204.29C129.49,201.42,129.24,198.52,129.24,195.61L129.24,141.2L129.74,140.7L129.15,140.21L127.54,131.08C127.34,129.93,127.24,128.77,127.24,127.61L127.24,122.86L127.72,122.24C128.2,121.97,128.38,121.36,128.11,120.88C127.93,120.56,127.6,120.36,127.23,120.36L127.23,9.71C127.78,9.71,128.23,9.26,128.23,8.71C128.23,8.35,128.03,8.01,127.71,7.83L127.23,7.21L127.23,4.71C127.23,2.5,129.02,0.71,131.23,0.71L155.23,0.71C157.44,0.71,159.23,2.5,159.23,4.71L159.23,7.21L158.75,7.83C158.27,8.1,158.09,8.71,158.36,9.19C158.54,9.51,158.87,9.71,159.24,9.71L159.24,120.37C158.69,120.37,158.24,120.82,158.24,121.37C158.24,121.73,158.44,122.07,158.76,122.25L159.24,122.87L159.24,127.62C159.24,128.78,159.14,129.95,158.94,131.09L157.33,140.22L156.74,140.71L157.24,141.21L157.24,195.62C157.24,198.53,156.99,201.44,156.48,204.3L156,207.03C155.49,209.9,155.24,212.8,155.24,215.71L155.24,278.28 M155.99,207.03C148.4,208.35,145.32,201.08,142.25,195.62C138.42,189.41,134.11,183.26,129.23,177.97";

    public override string Name { get; set; } = "XB1 Handbrake";

    /// <summary>
    /// Used as the key matched against DeviceType in UpdateProgram.FirmwareVersions, so it must
    /// equal the entry name in that list or no latest version or hash is found.
    /// </summary>
    public override string FirmwareName { get; set; } = "handbrake";

    public override string SideBarName { get; set; } = "Handbrake";

    public override string ShortName { get; set; } = "XB1 Handbrake";

    public override List<TabItem> GetDeviceTabs()
    {
        // Each call builds fresh view objects, so every caller gets its own tab controls bound to
        // this device instance.
        var tabs = new List<TabItem>(2);
        // The controller view receives this device so it can read and drive its state, such as
        // Brake and the pedal-profile methods.
        tabs.Add(new TabItem { 
            Header = "Controller", 
            Content = new Handbrake_controller(this) 
        });
        // The firmware view receives this device, which gives it access to FirmwareUpdates and
        // ResetInBootloader.
        tabs.Add(new TabItem { 
            Header = "Firmware", 
            Content = new FirmwareUpdate(this) 
        });
        // The support view is built without a device reference.
        tabs.Add(new TabItem { Header = "Support", Content = new Handbrake_support() });
        return tabs;
    }

    public override string ImagePath { get; set; } = "/Assets/Handbrake/handbrake.png";

    public override string IconPath { get; set; } = "/Assets/Icons/Normal/handbrake.png";

    /// <summary>
    /// Vector path text exposed through the base-class IconPathData property.
    /// </summary>
    public override string IconPathData { get; set; } =
        "M89.76,228.21L90.05,227.57L100.98,223.41L102.02,223.87L111.75,249.49L111.29,250.52L100.35,254.68L99.71,254.39L89.76,228.21Z M156.74,140.71L129.74,140.71 M16.34,269.58A4,4,0,1,0,24.34,269.58A4,4,0,1,0,16.34,269.58Z M11.23,263.42L8.26,264.55L7.97,265.19L9.36,268.85 M20.46,259.91L24.62,258.33 M28.37,273.24C30.39,268.8,28.43,263.57,23.99,261.55C23.09,261.14,22.12,260.88,21.13,260.79 M32.94,243.4L35.34,242.49 M75.07,264.16C75.07,264.16,75.04,264.19,75.03,264.2C74.87,264.34,74.66,264.46,74.45,264.52C74.25,264.58,74.04,264.6,73.85,264.59C73.66,264.58,73.47,264.52,73.32,264.46C73.15,264.39,73.02,264.31,72.91,264.22C72.74,264.1,72.62,263.97,72.5,263.85C72.19,263.52,71.93,263.13,71.62,262.63C71.34,262.18,71.03,261.65,70.7,261.04C70.18,260.1,69.59,258.96,68.95,257.71C68.37,256.57,67.74,255.3,67.11,254.03C66.48,252.76,65.86,251.48,65.24,250.24C64.62,249,64.03,247.8,63.48,246.71C62.93,245.62,62.42,244.64,61.97,243.82C61.52,243,61.15,242.36,60.86,241.92C60.73,241.72,60.62,241.57,60.54,241.48C60.49,241.42,60.46,241.39,60.46,241.39 M68.15,263.18C68.31,263.95,68.4,264.58,68.43,265.12C68.45,265.48,68.47,265.82,68.27,266.31C68.23,266.41,68.17,266.52,68.1,266.63C67.99,266.8,67.82,266.96,67.62,267.09 M65.12,260.52C65.56,261.36,65.97,262.13,66.32,262.75C66.72,263.46,67.07,264.02,67.3,264.34C67.4,264.48,67.48,264.57,67.5,264.59C67.5,264.59,67.5,264.59,67.5,264.59 M59.81,242.81C59.8,242.74,59.78,242.68,59.77,242.62C59.61,241.79,59.51,241.17,59.52,240.58C59.52,240.39,59.54,240.2,59.59,239.97C59.62,239.85,59.67,239.71,59.74,239.57C59.8,239.46,59.87,239.34,59.97,239.22C60.11,239.05,60.31,238.9,60.53,238.8C60.72,238.71,60.93,238.66,61.13,238.66C61.33,238.66,61.53,238.68,61.69,238.73C61.87,238.78,62.01,238.86,62.13,238.94C62.29,239.04,62.41,239.14,62.52,239.25C62.75,239.47,62.93,239.7,63.12,239.98C63.6,240.66,64.16,241.63,64.82,242.86C65.38,243.9,66.01,245.14,66.68,246.46C67.27,247.64,67.9,248.92,68.53,250.2C69.16,251.48,69.78,252.74,70.38,253.96C70.98,255.18,71.56,256.33,72.09,257.36C72.55,258.26,72.99,259.08,73.37,259.76 M66.22,240.91L65.58,240.62 M71.23,262L66.86,263.67 M65.58,240.62L63.93,241.24 M61.1,242.32L58.57,243.28 M30.61,274.09L29.14,270.22 M46.09,277.98L32.23,241.53L31.58,241.24L28.09,242.57C27.67,242.73,27.4,243.16,27.45,243.61L28.27,251.64C28.45,253.44,27.4,255.14,25.71,255.78L24.37,256.29L24.08,256.94L26.49,263.27 M39.3,279.27L38.19,277.74C37.13,276.27,35.22,275.7,33.52,276.34 M137,265.71A5.55,5.55,0,1,0,148.1,265.71A5.55,5.55,0,1,0,137,265.71Z M19.11,265.78C19.55,265.64,19.95,265.41,20.3,265.12C20.65,264.83,20.94,264.46,21.15,264.05C21.31,263.74,21.42,263.4,21.48,263.06C21.5,262.95,21.51,262.85,21.52,262.74C21.56,262.28,21.5,261.82,21.36,261.38C21.22,260.94,20.99,260.54,20.7,260.19C20.41,259.84,20.04,259.55,19.63,259.34C19.22,259.13,18.77,259,18.32,258.97C17.87,258.94,17.4,258.99,16.96,259.13C11.89,260.76,8.71,265.8,9.43,271.08C10.32,277.66,9,284.35,5.68,290.1L2.43,295.73C1.84,296.45,1.46,297.22,1.21,297.8C1.17,297.9,1.12,298,1.09,298.08C0.91,298.49,0.8,298.73,0.7,298.73L0.7,301.73L166.45,301.73L166.45,298.73L160.7,298.73C160.7,298.73,160.62,298.56,160.56,298.24C160.54,298.15,160.52,298.05,160.5,297.95C160.39,297.38,160.21,296.55,159.9,295.73L151.24,263.4C150.06,259.01,145.8,256.19,141.31,256.82L68.92,266.89C66.47,267.23,64.23,268.47,62.64,270.36C61.54,271.66,60.13,272.67,58.54,273.27L44.18,278.73C40.37,280.18,36.06,279.17,33.29,276.17C31.07,273.77,27.81,272.6,24.57,273.06L20.89,273.57 M121.29,289.21C122.07,289.21,122.77,288.76,123.1,288.06L130.96,271.31C131.43,270.31,131,269.12,130,268.65C129.67,268.5,129.3,268.43,128.94,268.47L124.29,268.96C123.59,269.03,122.99,269.47,122.69,270.1L115.06,286.37C114.59,287.37,115.02,288.56,116.02,289.03C116.29,289.15,116.58,289.22,116.87,289.22L121.29,289.22Z M108.11,289.04C108.89,289.04,109.59,288.59,109.92,287.89L114.04,279.1C114.51,278.1,114.08,276.91,113.08,276.44C112.77,276.29,112.43,276.23,112.08,276.26L109.22,276.47C108.5,276.52,107.86,276.96,107.56,277.62L103.53,286.2C103.06,287.2,103.49,288.39,104.49,288.86C104.76,288.98,105.05,289.05,105.34,289.05L108.1,289.05Z M136.96,283.71A4.75,4.75,0,1,0,146.46,283.71A4.75,4.75,0,1,0,136.96,283.71Z M9.66,276.8L9.08,276.54L7.3,271.87L7.59,271.22L9.38,270.54 M105.46,232.94L110.8,230.91 M108.31,240.42L113.65,238.39 M141.05,264.84L142.55,263.98L144.05,264.84L144.05,266.57L142.55,267.44L141.05,266.57L141.05,264.84Z M131.24,235.98L131.24,258.2 M140.46,282.99L141.71,282.27L142.96,282.99L142.96,284.43L141.71,285.15L140.46,284.43L140.46,282.99Z M99.17,252.98L84.68,258.5 M90.29,229.62L75.8,235.13 M121.3,236.01L124.81,234.68 M126.29,235.19L126.47,235.66L143.05,229.35C146.15,228.17,147.7,224.71,146.53,221.61C145.36,218.51,141.89,216.96,138.79,218.13L122.21,224.44L122.39,224.91L122.39,224.91C122.58,225.43,122.33,226,121.82,226.2L121.62,226.28L118.11,227.62 M126.29,235.18C126.1,234.67,125.53,234.41,125.02,234.61 M125.01,234.6L124.81,234.68 M149.97,228.86C149.82,222.59,148.34,218.69,144.28,213.9 M109.57,227.63L117.05,224.79L122.81,239.94L115.33,242.78Z M124.99,237.28L125.67,238.09L151.08,228.43C151.49,221.28,150.45,218.55,145.39,213.47L119.98,223.13L120.01,224.19 M124.99,237.28L122.19,238.35 M120.02,224.2L117.22,225.26 M75.73,265.92L64.09,235.3L64.38,234.65L65.96,234.05C66.63,233.8,67.38,233.92,67.93,234.37C68.48,234.82,69.24,234.94,69.9,234.69L74.43,232.97L75.08,233.26L85.39,260.37L85.1,261.02L80.57,262.74C79.9,262.99,79.42,263.58,79.31,264.29C79.23,264.78,78.98,265.22,78.59,265.53 M2.44,295.71L159.9,295.71 M95.8,225.38L106.1,252.49 M128.23,121.3L158.24,121.3 M128.24,8.71L158.23,8.71 M138.79,223.74A2.13,2.13,0,1,0,143.05,223.74A2.13,2.13,0,1,0,138.79,223.74Z M67.64,267.13L56.62,238.14L55.97,237.85L53.26,238.88C51.65,239.49,49.82,239,48.73,237.66C47.64,236.32,45.82,235.83,44.2,236.44L34.92,239.97L34.63,240.62L48.49,277.07 M131.24,218.86L131.24,215.7C131.24,212.79,130.99,209.88,130.48,207.02L130,204.29C129.49,201.42,129.24,198.52,129.24,195.61L129.24,141.2L129.74,140.7L129.15,140.21L127.54,131.08C127.34,129.93,127.24,128.77,127.24,127.61L127.24,122.86L127.72,122.24C128.2,121.97,128.38,121.36,128.11,120.88C127.93,120.56,127.6,120.36,127.23,120.36L127.23,9.71C127.78,9.71,128.23,9.26,128.23,8.71C128.23,8.35,128.03,8.01,127.71,7.83L127.23,7.21L127.23,4.71C127.23,2.5,129.02,0.71,131.23,0.71L155.23,0.71C157.44,0.71,159.23,2.5,159.23,4.71L159.23,7.21L158.75,7.83C158.27,8.1,158.09,8.71,158.36,9.19C158.54,9.51,158.87,9.71,159.24,9.71L159.24,120.37C158.69,120.37,158.24,120.82,158.24,121.37C158.24,121.73,158.44,122.07,158.76,122.25L159.24,122.87L159.24,127.62C159.24,128.78,159.14,129.95,158.94,131.09L157.33,140.22L156.74,140.71L157.24,141.21L157.24,195.62C157.24,198.53,156.99,201.44,156.48,204.3L156,207.03C155.49,209.9,155.24,212.8,155.24,215.71L155.24,278.28 M155.99,207.03C148.4,208.35,145.32,201.08,142.25,195.62C138.42,189.41,134.11,183.26,129.23,177.97";

    public override string BannerPath { get; set; } = "/Assets/banners/Handbrake_header.png";

    /// <summary>
    /// Backing field for Brake; it starts at 0 and is reset to 0 when virtual defaults are applied.
    /// </summary>
    private double _brake
=    0;

    /// <summary>
    /// USB vendor and product ids passed to ButtonDevice when it probes for serial hardware.
    /// </summary>
    private const uint vid = 0x4D8;
    private const uint pid = 0xE760;

    /// <summary>
    /// Ids for the HID probe; they hold the same values as the serial pair, so the two probes
    /// differ only by the flag passed to ButtonDevice.
    /// </summary>
    private const uint vidHid = 0x4D8;
    private const uint pidHid = 0xE760;

    /// <summary>
    /// Two fixed probe objects, one per transport: the serial one is built with false and the HID
    /// one with true. SearchForAvailableDevices scans with both and copies the first hit into
    /// ButtonDevice.
    /// </summary>
    public ButtonDevice ButtonDeviceSerial { get; set; } = new(vid, pid, false);
    public ButtonDevice ButtonDeviceHid { get; set; } = new(vidHid, pidHid, true);

    /// <summary>
    /// The active component that connection, initialisation, profiles, firmware reads and
    /// bootloader reset all go through. It starts as a serial-flagged instance and is replaced by a
    /// search hit or by a VirtualButtonDevice.
    /// </summary>
    public ButtonDevice ButtonDevice { get; set; } = new(vid, pid, false);

    /// <summary>
    /// True when the adopted device came from the serial probe and false when it came from HID;
    /// FirmwareUpdates maps it to DeviceType.Handbrake or DeviceType.Handbrake2.
    /// </summary>
    public override bool IsV1Device { get; set; } = false;

    /// <summary>
    /// Current handbrake reading; SetField stores it in _brake.
    /// </summary>
    public double Brake
    {
        get => _brake;
        set => SetField(ref _brake, value);
    }

    /// <summary>
    /// Has no initialiser, so it stays null until something assigns it.
    /// </summary>
    public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

    /// <summary>
    /// Rebuilt on every read from the current ButtonDevice, so it always reflects the latest swap;
    /// FirmwareUpdates checks it for a virtual component.
    /// </summary>
    protected override IDeviceComponent[] DeviceComponents => [ButtonDevice];

    /// <summary>
    /// Folder that holds the saved handbrake curves, found under the application base directory;
    /// Initialise loads profiles from here before the device is initialised.
    /// </summary>
    private static readonly string _pedalProfilesPath = AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\Handbrake";

    /// <summary>
    /// Builds a one-entry list that describes the controller firmware: its device type, the latest
    /// published version and hash, and the version on the device.
    /// </summary>
    public override FirmwareVersion[] FirmwareUpdates
    {
        get
        {
            // Because DeviceComponents holds only ButtonDevice, this is true just when
            // ButtonDevice is a VirtualButtonDevice.
            var usingVirtual = DeviceComponents != null && DeviceComponents.Any(c => c != null && c is VirtualButtonDevice);
            DeviceType deviceType = IsV1Device ? DeviceType.Handbrake : DeviceType.Handbrake2;
            // Null when the version list is missing or has no entry whose DeviceType matches
            // FirmwareName.
            var firmwareVersion = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName)?.Version;
            Version? deviceVersion = null;
            // A real device is asked for its firmware version. A virtual device reports the latest
            // published version, or 1.2.3 when none is listed, so the firmware tab has a value to
            // compare. If ButtonDevice is null, DeviceVersion stays null.
            if (ButtonDevice != null)
                deviceVersion = !usingVirtual ? ButtonDevice.GetFirmwareVersion() : firmwareVersion ?? new Version(1, 2, 3);
            // Looked up with the same key as the version, so the hash and version come from one
            // list entry when it exists.
            var firmwareHash = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName)?.Filehash;
            return
            [
                new FirmwareVersion
                {
                    Name = "Controller",
                    DeviceType = deviceType,
                    LatestVersion = firmwareVersion,
                    DeviceVersion = deviceVersion,
                    Filename = "Alnonor_Handbrake.X.production",
                    Filehash = firmwareHash
                }
            ];
        }
    }

    /// <summary>
    /// Returns false without trying anything when no component is present. Otherwise it loads
    /// profiles, initialises the component and starts the watchdog, and any exception becomes a
    /// logged false.
    /// </summary>
    public override async Task<bool> Initialise()
    {
        if (ButtonDevice == null)
            return false;

        try
        {
            // First load pedal profiles
            ButtonDevice.PedalProfiles = LoadPedalProfiles(_pedalProfilesPath);
            await ButtonDevice.Initialise();
            try
            {
                // The watchdog runs on the thread pool and is not awaited, so Initialise returns
                // true as soon as it has been scheduled.
                _ = Task.Run(WatchDog);
            }
            catch (OperationCanceledException)
            {
                Logging.Info("Watchdog for " + ShortName + " stopped");
            }

            return true;
        }
        catch (Exception ex)
        {
            Logging.Error($"Error during device initialization: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Replaces the active component with a VirtualButtonDevice built with the HID ids and resets
    /// Brake. Setting _deviceConfigured lets a later search reuse this instance when availability
    /// is Available.
    /// </summary>
    public void SwitchToVirtualMode()
    {
        Logging.Info($"{GetType().Name}: Switching to virtual device components");
        
        ButtonDevice = new VirtualButtonDevice(vidHid, pidHid, false);
        
        SetVirtualModeDefaults();
        
        _deviceConfigured = true;
        Logging.Info($"{GetType().Name}: Successfully switched to virtual mode");
    }

    /// <summary>
    /// Same steps as SwitchToVirtualMode, except the defaults run on the thread pool and are
    /// awaited; ButtonDevice is swapped before the await, so readers see the virtual component at
    /// once.
    /// </summary>
    public async Task SwitchToVirtualModeAsync()
    {
        Logging.Info($"{GetType().Name}: Switching to virtual device components (async)");
        
        ButtonDevice = new VirtualButtonDevice(vidHid, pidHid, false);
        
        await Task.Run(() => SetVirtualModeDefaults());
        
        _deviceConfigured = true;
        Logging.Info($"{GetType().Name}: Successfully switched to virtual mode (async)");
    }

    /// <summary>
    /// Only Brake is reset here. A failure is logged with its message and not rethrown, so both
    /// switch methods still mark the device as configured.
    /// </summary>
    private void SetVirtualModeDefaults()
    {
        try
        {
            Brake = 0;
            Logging.Info($"{GetType().Name}: Virtual mode defaults applied");
        }
        catch (Exception ex)
        {
            Logging.Error($"{GetType().Name}: Error setting virtual mode defaults: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns this instance in a one-item list when hardware or a virtual device is bound, and an
    /// empty list when nothing is found. As a side effect it updates ButtonDevice, IsV1Device and
    /// DeviceAvailability.
    /// </summary>
    public override async Task<List<GridDevice>> SearchForAvailableDevices()
    {
        // Check if we already have a configured device
        if (_deviceConfigured && DeviceAvailability == DeviceAvailability.Available && DeviceAvailability != DeviceAvailability.Unavailable)
        {
            // Fast path: while the device is configured and marked Available, no probing is done
            // and this instance is returned as is.
            return new List<GridDevice> { this };
        }
        
        // If unavailable, reset and search again
        if (DeviceAvailability == DeviceAvailability.Unavailable)
        {
            // Once marked Unavailable, the configured flag is cleared so that this and later calls
            // do a full scan.
            _deviceConfigured = false;
        }
        
        // Captured before the probes change DeviceAvailability to Unknown, so the failure branch
        // below compares against the state from before this call.
        var previousAvailability = DeviceAvailability;

        // The HID probe is awaited before the serial probe, which starts only after the HID scan
        // has finished.
        List<ButtonDevice> buttonDevicesHid = await ButtonDeviceHid.SearchForAvailableDevices();
        List<ButtonDevice> buttonDevicesSerial = await ButtonDeviceSerial.SearchForAvailableDevices();

        // Prefer HID devices over serial (USB)
        if (buttonDevicesHid.Count > 0)
        {
            DeviceAvailability = DeviceAvailability.Unknown;
            ButtonDevice = buttonDevicesHid[0];
            // A HID hit marks the unit as the newer model; a serial hit below marks it as V1.
            IsV1Device = false;
        }
        else if (buttonDevicesSerial.Count > 0)
        {
            DeviceAvailability = DeviceAvailability.Unknown;
            ButtonDevice = buttonDevicesSerial[0];
            IsV1Device = true;
        }
        
        // Scans again with whichever component is now active. If neither probe found anything,
        // this is the component from before, either the previous hit or the initial serial-flagged
        // instance.
        var buttonDevices = await ButtonDevice.SearchForAvailableDevices();
        
        if (buttonDevices.Count == 0)
        {
            // Nothing found: Unknown becomes Unavailable, and any other earlier state is kept. For
            // example, an earlier Available stays Available, while a first scan that starts at
            // Unknown ends Unavailable.
            DeviceAvailability = previousAvailability == DeviceAvailability.Unknown ? DeviceAvailability.Unavailable : previousAvailability;
            return await Task.FromResult(new List<GridDevice>());
        }
        
        // A temporary instance used only to carry the found component and model flag; its values
        // are copied into this instance below.
        var foundDevice = new XB_1Handbrake
        {
            ButtonDevice = buttonDevices[0],
            IsV1Device = IsV1Device
        };

        // foundDevice was just created, so it is never the same object as this, and this block
        // runs on every successful scan. It adopts the device, marks it Available and configured,
        // and starts runtime setup.
        if (!ReferenceEquals(foundDevice, this))
        {
            ButtonDevice = foundDevice.ButtonDevice;
            IsV1Device = foundDevice.IsV1Device;
            DeviceAvailability = DeviceAvailability.Available;
            _deviceConfigured = true;

            // Started without awaiting, so the search returns while connection and initialisation
            // are still running; callers cannot assume the device is connected yet.
            _ = Task.Run(initialize_runtime);
        }
        return await Task.FromResult(new List<GridDevice>{this});
    }
    
    /// <summary>
    /// Background setup chain run after adoption: a short delay, then Connect, then Initialise,
    /// then RefreshDeviceAvailability. Each step runs only if the one before succeeded. Failures
    /// are only logged, because no caller awaits this task.
    /// </summary>
    private async Task initialize_runtime()
    {
        try
        {
            // A 100 ms pause before connecting to the newly adopted device.
            await Task.Delay(100);
            bool connected = await Connect();
            
            if (connected)
            {
                bool initialized = await Initialise();
                if (initialized)
                {
                    Logging.Info(ShortName + ": Runtime initialization completed successfully, watchdog should be running");
                    // Availability is refreshed only after a successful Initialise, so a failed
                    // connect or initialise leaves the Available state that the search set.
                    RefreshDeviceAvailability();
                }
                else
                {
                    Logging.Error(ShortName + ": Runtime initialization failed");
                }
            }
            else
            {
                Logging.Error(ShortName + ": Runtime connection failed");
            }
        }
        catch (Exception ex)
        {
            Logging.Error(ShortName + ": Error during runtime initialization: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends the given curve to the active component and always reports true; it has no awaits, so
    /// it finishes before returning.
    /// </summary>
    public virtual async Task<bool> SetPedalProfile(ButtonDevice.PedalType pedalType,
        List<RaceDirector.Views.PedalGraph.ChartPoints> curvePoints)
    {
        ButtonDevice.SetPedalProfile(pedalType, curvePoints);
        return true;
    }

    /// <summary>
    /// Dispatches to the preset builder for Linear, Aggressive or Progressive. Each builder
    /// rewrites curvePoints in place, sends them to the device, and returns the same list. Any
    /// other preset type returns null and leaves the curve and device untouched.
    /// </summary>
    public virtual async Task<List<RaceDirector.Views.PedalGraph.ChartPoints>> SetPedalPreset(
        ButtonDevice.PedalType pedalType, List<RaceDirector.Views.PedalGraph.ChartPoints> curvePoints,
        ButtonDevice.PresetType presetType)
    {
        List<RaceDirector.Views.PedalGraph.ChartPoints> newCurve = null;
        if (presetType == ButtonDevice.PresetType.Linear)
        {
            newCurve = await presetLinear(pedalType, curvePoints);
        }
        else if (presetType == ButtonDevice.PresetType.Aggressive)
        {
            newCurve = await presetAggressive(pedalType, curvePoints);
        }
        else if (presetType == ButtonDevice.PresetType.Progressive)
        {
            newCurve = await presetProgressive(pedalType, curvePoints);
        }

        return newCurve;
    }
    
    /// <summary>
    /// newCurve is the caller's list itself, so the caller's first and last points change too.
    /// </summary>
    public virtual async Task<List<RaceDirector.Views.PedalGraph.ChartPoints>> SetPedalDeadZones(
        ButtonDevice.PedalType pedalType, List<RaceDirector.Views.PedalGraph.ChartPoints> curvePoints, int dzBottom, int dzTop)
    {
        List<RaceDirector.Views.PedalGraph.ChartPoints> newCurve = curvePoints;
        // Sets the first point's Y to the bottom dead zone and the last point's Y to 100 minus the
        // top dead zone. For example, dzBottom 5 and dzTop 10 give end values 5 and 90. An empty
        // list throws on the index.
        newCurve[0].Y = dzBottom;
        newCurve[newCurve.Count - 1].Y = 100 - dzTop;
        ButtonDevice.SetPedalProfile(pedalType, newCurve);

        return newCurve;
    }
    
    /// <summary>
    /// Spaces the inner points evenly between the two end Y values and evenly across X from 0 to
    /// 100, whatever X values the end points have. The end points themselves are not moved.
    /// </summary>
    private async Task<List<RaceDirector.Views.PedalGraph.ChartPoints>> presetLinear(ButtonDevice.PedalType pedalType,
        List<RaceDirector.Views.PedalGraph.ChartPoints> curvePoints)
    {
        int startPoint = curvePoints[0].Y;
        int endPoint = curvePoints[curvePoints.Count - 1].Y;
        // The number of segments between points; with one point this is 0, the loop below does not
        // run, and the curve is sent unchanged.
        int partAmount = curvePoints.Count - 1;
        
        
        double pointDiffY = (double)(endPoint-startPoint)/partAmount;
        double pointDiffX = (double)100/partAmount;
        
        Logging.Info($"Going to adjust curve to lineair in between {startPoint} and {endPoint}");
        
        // Example with 4 points whose end Y values are 10 and 90: there are 3 segments, so
        // pointDiffY is about 26.67 and pointDiffX is about 33.33. Point 1 becomes (34, 37) and
        // point 2 becomes (67, 64), because Math.Ceiling rounds each value up.
        for (int i=1; i<partAmount; i++)
        {
            curvePoints[i].Y = (int)Math.Ceiling(startPoint + (pointDiffY * i));
            curvePoints[i].X = (int)Math.Ceiling(0 + (pointDiffX * i));
        }
        
        ButtonDevice.SetPedalProfile(pedalType, curvePoints);
        return curvePoints;
    }
    
    /// <summary>
    /// Places the inner points on a quarter circle that rises steeply at first and then flattens,
    /// scaled between the first and last points. It builds a new list, sorts it by X, and copies
    /// the values back into the caller's point objects.
    /// </summary>
    private async Task<List<RaceDirector.Views.PedalGraph.ChartPoints>> presetAggressive(ButtonDevice.PedalType pedalType,
        List<RaceDirector.Views.PedalGraph.ChartPoints> curvePoints)
    {
        int startX = curvePoints[0].X;
        int startY = curvePoints[0].Y;
        int endX = curvePoints[curvePoints.Count - 1].X;
        int endY = curvePoints[curvePoints.Count - 1].Y;
        int xRange = endX - startX;
        int yRange = endY - startY;

        List<RaceDirector.Views.PedalGraph.ChartPoints> tempPoints = new List<RaceDirector.Views.PedalGraph.ChartPoints>();
        tempPoints.Add(new RaceDirector.Views.PedalGraph.ChartPoints(curvePoints[0].X, curvePoints[0].Y));
        for (int i = 1; i < curvePoints.Count - 1; i++)
        {
            // Parameter t runs over (0, 1) across the inner points, and the angle goes from near
            // π/2 down to near 0. As t grows, x gets smaller, so the points come out in reverse X
            // order.
            double t = (double)i / (curvePoints.Count - 1);
            double angle = (1 - t) * Math.PI / 2;

            double quarterCircleX = 1 - Math.Cos(angle);
            double quarterCircleY = Math.Sin(angle);

            // Casting to int truncates. For 5 points from (0,0) to (100,100): i=1 gives (61,92),
            // i=2 gives (29,70) and i=3 gives (7,38).
            int x = startX + (int)(quarterCircleX * xRange);
            int y = startY + (int)(quarterCircleY * yRange);
            
            tempPoints.Add(new RaceDirector.Views.PedalGraph.ChartPoints(x,y));
        }
        tempPoints.Add(new RaceDirector.Views.PedalGraph.ChartPoints(curvePoints[curvePoints.Count - 1].X, curvePoints[curvePoints.Count - 1].Y));
        
        // The sort restores ascending X. In the 5-point example the result is (0,0), (7,38),
        // (29,70), (61,92), (100,100), and these values are copied onto curvePoints by index. The
        // list has the same count, so every index lines up.
        tempPoints = tempPoints.OrderBy(p => p.X).ToList();

        for (int i = 0; i < curvePoints.Count; i++)
        {
            curvePoints[i].X = tempPoints[i].X;
            curvePoints[i].Y = tempPoints[i].Y;
        }

        ButtonDevice.SetPedalProfile(pedalType, curvePoints);
        return curvePoints;
    }
    
    /// <summary>
    /// Mirror of the aggressive preset: the inner points lie on a quarter circle that rises slowly
    /// and then steeply. Here X already increases with i, so the points are written straight into
    /// curvePoints without sorting. The end points stay as given.
    /// </summary>
    private async Task<List<RaceDirector.Views.PedalGraph.ChartPoints>> presetProgressive(ButtonDevice.PedalType pedalType,
        List<RaceDirector.Views.PedalGraph.ChartPoints> curvePoints)
    {
        int startX = curvePoints[0].X;
        int startY = curvePoints[0].Y;
        int endX = curvePoints[curvePoints.Count - 1].X;
        int endY = curvePoints[curvePoints.Count - 1].Y;
        int xRange = endX - startX;
        int yRange = endY - startY;

        for (int i = 1; i < curvePoints.Count - 1; i++)
        {
            double t = (double)i / (curvePoints.Count - 1);
            double angle = t * Math.PI / 2;

            double quarterCircleX = Math.Sin(angle);
            double quarterCircleY = 1 - Math.Cos(angle);
            

            // Truncated to int. For 5 points from (0,0) to (100,100): i=1 gives (38,7), i=2 gives
            // (70,29) and i=3 gives (92,61).
            int x = startX + (int)(quarterCircleX * xRange);
            int y = startY + (int)(quarterCircleY * yRange);
            curvePoints[i].X = x;
            curvePoints[i].Y = y;
        }
        
        ButtonDevice.SetPedalProfile(pedalType, curvePoints);
        return curvePoints;
    }

    /// <summary>
    /// Returns at once. The deviceType argument is only logged, and the reset itself runs on the
    /// thread pool, so callers get no result or error back. A null component is logged and nothing
    /// is sent.
    /// </summary>
    public override void ResetInBootloader(DeviceType deviceType)
    {
        Logging.FirmwareInfo($"Handbrake.ResetInBootloader called - DeviceType: {deviceType}");
        Logging.FirmwareInfo($"Handbrake.ButtonDevice is null: {ButtonDevice == null}");
        
        if (ButtonDevice == null)
        {
            Logging.FirmwareError("ButtonDevice is null, cannot reset to bootloader!");
            return;
        }
        
        Logging.FirmwareInfo($"Calling ButtonDevice.ResetInBootloaderMode()...");
        
        // The lambda reads the ButtonDevice property when it runs, so it uses whatever component
        // is active at that time. Its result and any exception are only written to the firmware
        // log.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await ButtonDevice.ResetInBootloaderMode();
                Logging.FirmwareInfo($"ButtonDevice.ResetInBootloaderMode() result: {result}");
            }
            catch (Exception ex)
            {
                Logging.FirmwareError($"Handbrake ResetInBootloader failed: {ex.Message}");
            }
        });
    }
}
