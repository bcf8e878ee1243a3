using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using HidSharp;
using RaceDirector.Classes;
using Version = System.Version;

namespace RaceDirector.Hardware;

/// <summary>
/// HID transport of the USB (v2) devices, twin of <see cref="SerialDevice"/>: LED frames, wheel settings
/// and pedal curves go to the device as 64-byte reports over HidSharp.
/// The maker's report layout is not in the code base; this class uses its own plain layout, built around
/// the command reports ButtonDevice already sends (report 0x02, 0x02 = write, setting 0x21-0x29):
///   LED report      [0x01, first LED, count, flags (bit 0 = draw), r, g, b, ...] (up to 20 LEDs a report)
///   command report  [0x02, 0x01 = read / 0x02 = write, setting, value ...]; the device answers a read
///                   with the same three bytes and the values, and sends the properties unasked when they
///                   change on the device (bite point dialled on the wheel).
/// The firmware version is the USB release number of the device.
/// </summary>
public class HidDevice : HardwareInterface
{
    private const int ReportLength = 64;

    private const byte REPORT_LEDS = 0x01;
    private const byte REPORT_COMMAND = 0x02;
    private const byte COMMAND_READ = 0x01;
    private const byte COMMAND_WRITE = 0x02;

    private const byte SETTING_DRAW = 0x02;
    private const byte SETTING_PROPERTIES = 0x10;   // [clutch mode, bite point, wheel mode, encoder count, encoder settings ...]
    private const byte SETTING_CLUTCH_MODE = 0x11;
    private const byte SETTING_BITEPOINT = 0x12;
    private const byte SETTING_WHEEL_MODE = 0x13;
    private const byte SETTING_ENCODER_MODES = 0x14;
    private const byte SETTING_ENCODER_POSITIONS = 0x15;
    private const byte SETTING_CURVE_CLUTCH = 0x25;   // ButtonDevice writes the curves under these settings
    private const byte SETTING_CURVE_BRAKE = 0x26;
    private const byte SETTING_CURVE_THROTTLE = 0x27;
    private const byte SETTING_BRAKE_RAW = 0x28;
    private const byte SETTING_CURVE_HANDBRAKE = 0x29;
    private const byte SETTING_CURRENT_PAGE = 0x30;
    private const byte SETTING_BOOTLOADER = 0x7F;

    private const int LedsPerReport = (ReportLength - 4) / 3;
    private const int MaxLeds = 256;   // the first LED of a report is one byte; the MLD has 150
    private const int ReplyTimeoutMs = 1000;

    /// <summary>Raised when a device reports its properties (bite point, wheel mode, clutch mode, encoders).</summary>
    public static event Action DevicePropertiesChanged;

    /// <summary>Raised when a device's firmware version has been read.</summary>
    public static event Action FirmwareVersionReceived;

    /// <summary>Pause between back-to-back LED reports (0 = none).</summary>
    internal int LedReportGapMs { get; set; }

    /// <summary>Firmware from which the device draws on the draw flag of the last LED report; older firmware gets a draw command.</summary>
    internal Version LedDrawFlagMinFirmware { get; set; }

    private readonly HidSharp.HidDevice _device;
    private HidStream _stream;
    private volatile bool _connected;
    private readonly object _writeLock = new object();

    private readonly byte[] _ledColours = new byte[MaxLeds * 3];
    private readonly byte[] _sentLedColours = new byte[MaxLeds * 3];
    private readonly bool[] _ledSent = new bool[MaxLeds];
    private int _ledCount;

    private CancellationTokenSource _readerCancellation;
    private readonly ConcurrentDictionary<byte, TaskCompletionSource<bool>> _pendingReads = new();

    internal HidDevice(HidSharp.HidDevice device)
    {
        _device = device;
        DevicePath = device?.DevicePath;
        DeviceProperties = new DeviceProperties();
    }

    internal override string DevicePath { get; set; }

    internal override async Task<bool> Connect()
    {
        if (!Open())
            return false;
        await GetDeviceProperties();
        return true;
    }

    // ButtonDevice never calls Connect: its first call, GetDeviceProperties, opens the device.
    private bool Open()
    {
        if (_stream != null)
            return true;

        _stream = HidManager.Connect(_device);
        if (_stream == null)
            return false;

        _connected = true;
        GetFirmwareVersion();
        StartReader();
        return true;
    }

    internal override Task<bool> Disconnect()
    {
        _connected = false;
        _readerCancellation?.Cancel();
        HidManager.Disconnect(_device, _stream);
        _stream = null;
        return Task.FromResult(true);
    }

    internal override Task<Version> GetFirmwareVersion()
    {
        try
        {
            var release = _device.ReleaseNumber;
            DeviceProperties.FirmwareVersion = new Version(release.Major, Math.Max(release.Minor, 0), Math.Max(release.Build, 0));
            FirmwareVersionReceived?.Invoke();
        }
        catch (Exception ex)
        {
            Logging.Warn($"HidDevice: Failed to read firmware version: {ex.Message}");
        }
        return Task.FromResult(DeviceProperties.FirmwareVersion);
    }

    internal override string GetSerialNumber()
    {
        try
        {
            DeviceProperties.SerialNumber = _device.GetSerialNumber();
        }
        catch (Exception ex)
        {
            Logging.Warn($"HidDevice: Failed to read serial number: {ex.Message}");
        }
        return DeviceProperties.SerialNumber;
    }

    internal override bool WatchDog(string serialNumber) => _connected;

    #region LEDs

    internal override Task UpdateLeds(Color colour, int index)
    {
        if (index < 0 || index >= MaxLeds)
            return Task.CompletedTask;

        _ledColours[index * 3] = colour.R;
        _ledColours[index * 3 + 1] = colour.G;
        _ledColours[index * 3 + 2] = colour.B;
        _ledCount = Math.Max(_ledCount, index + 1);
        return Task.CompletedTask;
    }

    /// <summary>Sends the LEDs that changed since the last frame, then has the device draw them.</summary>
    internal override async Task Draw()
    {
        var changed = new List<int>();
        for (var i = 0; i < _ledCount; i++)
        {
            if (!_ledSent[i] || _ledColours[i * 3] != _sentLedColours[i * 3] || _ledColours[i * 3 + 1] != _sentLedColours[i * 3 + 1] || _ledColours[i * 3 + 2] != _sentLedColours[i * 3 + 2])
                changed.Add(i);
        }
        if (changed.Count == 0)
            return;

        var drawFlag = LedDrawFlagMinFirmware == null || DeviceProperties.FirmwareVersion >= LedDrawFlagMinFirmware;
        var start = 0;
        while (start < changed.Count)
        {
            // one report holds a run of neighbouring LEDs from the first changed one on
            var first = changed[start];
            var count = 1;
            while (start + count < changed.Count && changed[start + count] - first < LedsPerReport)
                count++;
            var last = changed[start + count - 1];
            start += count;

            var report = new byte[ReportLength];
            report[0] = REPORT_LEDS;
            report[1] = (byte)first;
            report[2] = (byte)(last - first + 1);
            report[3] = (byte)(drawFlag && start >= changed.Count ? 1 : 0);
            Array.Copy(_ledColours, first * 3, report, 4, (last - first + 1) * 3);
            if (!await Send(report))
                return;

            for (var i = first; i <= last; i++)
                _ledSent[i] = true;
            Array.Copy(_ledColours, first * 3, _sentLedColours, first * 3, (last - first + 1) * 3);

            if (LedReportGapMs > 0)
                await Task.Delay(LedReportGapMs);
        }

        if (!drawFlag)
            await Send(Command(COMMAND_WRITE, SETTING_DRAW));
    }

    internal override void ForgetSentLedState()
    {
        Array.Clear(_ledSent);
    }

    #endregion

    #region Wheel settings

    internal override Task<double> GetClutchBitePoint() => Task.FromResult(DeviceProperties.BitePoint);

    internal override async Task<bool> SetClutchBitePoint(double value)
    {
        if (!await Send(Command(COMMAND_WRITE, SETTING_BITEPOINT, (byte)Math.Clamp(value, 0, 100))))
            return false;
        DeviceProperties.BitePoint = value;
        return true;
    }

    internal override async Task<bool> SetDualClutchMode(DeviceProperties.DualClutchMode value)
    {
        if (!await Send(Command(COMMAND_WRITE, SETTING_CLUTCH_MODE, (byte)value)))
            return false;
        DeviceProperties.ClutchMode = value;
        return true;
    }

    internal override DeviceProperties.DualClutchMode GetDualClutchMode() => DeviceProperties.ClutchMode;

    internal override async Task<bool> SetWheelMode(DeviceProperties.WheelMode value)
    {
        if (!await Send(Command(COMMAND_WRITE, SETTING_WHEEL_MODE, (byte)value)))
            return false;
        DeviceProperties.ActiveWheelMode = value;
        return true;
    }

    internal override DeviceProperties.WheelMode GetWheelMode() => DeviceProperties.ActiveWheelMode;

    internal override DeviceProperties.EncoderSetting[] GetEncoderSettings() =>
        DeviceProperties.EncoderSettings ?? new DeviceProperties.EncoderSetting[0];

    internal override async Task<bool> SetEncoderMode(DeviceProperties.EncoderSetting[] value)
    {
        var data = new byte[value.Length + 1];
        data[0] = (byte)value.Length;
        for (var i = 0; i < value.Length; i++)
            data[i + 1] = (byte)value[i];
        if (!await Send(Command(COMMAND_WRITE, SETTING_ENCODER_MODES, data)))
            return false;
        DeviceProperties.EncoderSettings = value;
        return true;
    }

    internal override int[] GetEncoderPosition(bool refresh)
    {
        if (refresh)
            Task.Run(() => Read(SETTING_ENCODER_POSITIONS)).Wait(ReplyTimeoutMs); // off the caller's (UI) context
        return DeviceProperties.EncoderPosition ?? new int[0];
    }

    internal override async Task GetDeviceProperties()
    {
        if (Open())
            await Read(SETTING_PROPERTIES);
    }

    /// <summary>Shows the given page (1-8) on the device (buttonbox advanced mode).</summary>
    internal async Task SetCurrentPage(byte page)
    {
        if (await Send(Command(COMMAND_WRITE, SETTING_CURRENT_PAGE, page)))
            DeviceProperties.CurrentPage = page;
    }

    internal override async Task<bool> ResetInBootLoader()
    {
        Logging.FirmwareInfo("HidDevice: Resetting device to bootloader mode");
        return await Send(Command(COMMAND_WRITE, SETTING_BOOTLOADER));
    }

    #endregion

    #region Pedals

    /// <summary>Sends a command report that ButtonDevice built (curve points, calibration).</summary>
    internal override async Task<bool> setPedalCurvePoints(byte[] data)
    {
        var report = new byte[ReportLength];
        Array.Copy(data, report, Math.Min(data.Length, ReportLength));
        return await Send(report);
    }

    internal override async Task<PedalProfile> GetPedalCurvePoints()
    {
        await Read(SETTING_CURVE_CLUTCH);
        await Read(SETTING_CURVE_BRAKE);
        await Read(SETTING_CURVE_THROTTLE);
        await Read(SETTING_BRAKE_RAW);
        return DeviceProperties.PedalProfile;
    }

    internal override async Task<HandbrakeProfile> GetHandbrakeCurvePoints()
    {
        await Read(SETTING_CURVE_HANDBRAKE);
        return DeviceProperties.HandbrakeProfile;
    }

    #endregion

    #region Reports

    private static byte[] Command(byte direction, byte setting, params byte[] values)
    {
        var report = new byte[ReportLength];
        report[0] = REPORT_COMMAND;
        report[1] = direction;
        report[2] = setting;
        Array.Copy(values, 0, report, 3, Math.Min(values.Length, ReportLength - 3));
        return report;
    }

    private async Task<bool> Send(byte[] report)
    {
        if (_stream == null || !_connected)
            return false;

        Task<bool> send;
        lock (_writeLock)
        {
            send = HidManager.SendBytes(_stream, report);
        }
        return await send;
    }

    /// <summary>Asks the device for a setting and waits for its answer (or the timeout).</summary>
    private async Task Read(byte setting)
    {
        var reply = _pendingReads.GetOrAdd(setting, _ => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        if (!await Send(Command(COMMAND_READ, setting)))
        {
            _pendingReads.TryRemove(setting, out _);
            return;
        }
        await Task.WhenAny(reply.Task, Task.Delay(ReplyTimeoutMs));
        _pendingReads.TryRemove(setting, out _);
    }

    private void StartReader()
    {
        _readerCancellation?.Cancel();
        _readerCancellation = new CancellationTokenSource();
        var token = _readerCancellation.Token;
        var stream = _stream;
        Task.Run(() =>
        {
            var buffer = new byte[ReportLength];
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var length = stream.Read(buffer, 0, buffer.Length);
                    if (length >= 3 && buffer[0] == REPORT_COMMAND)
                        HandleReply(buffer);
                }
                catch (TimeoutException)
                {
                    // no report within the read timeout: keep listening
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    if (!token.IsCancellationRequested)
                    {
                        Logging.Warn($"HidDevice: Device stopped answering: {ex.Message}");
                        _connected = false;
                    }
                    return;
                }
            }
        }, token);
    }

    /// <summary>Stores the values of an input report in DeviceProperties.</summary>
    private void HandleReply(byte[] report)
    {
        var setting = report[2];
        switch (setting)
        {
            case SETTING_PROPERTIES:
                DeviceProperties.ClutchMode = (DeviceProperties.DualClutchMode)report[3];
                DeviceProperties.BitePoint = report[4];
                DeviceProperties.ActiveWheelMode = (DeviceProperties.WheelMode)report[5];
                var encoders = new DeviceProperties.EncoderSetting[Math.Min((int)report[6], ReportLength - 7)];
                for (var i = 0; i < encoders.Length; i++)
                    encoders[i] = (DeviceProperties.EncoderSetting)report[7 + i];
                DeviceProperties.EncoderSettings = encoders;
                DevicePropertiesChanged?.Invoke();
                break;
            case SETTING_ENCODER_POSITIONS:
                var positions = new int[Math.Min((int)report[3], ReportLength - 4)];
                for (var i = 0; i < positions.Length; i++)
                    positions[i] = report[4 + i];
                DeviceProperties.EncoderPosition = positions;
                break;
            case SETTING_CURVE_CLUTCH:
            case SETTING_CURVE_BRAKE:
            case SETTING_CURVE_THROTTLE:
                DeviceProperties.PedalProfile.Pedals[setting - SETTING_CURVE_CLUTCH].chartPoints = CurvePoints(report, 7);
                break;
            case SETTING_CURVE_HANDBRAKE:
                DeviceProperties.HandbrakeProfile.Pedals[0].chartPoints = CurvePoints(report, 5);
                break;
            case SETTING_BRAKE_RAW:
                DeviceProperties.BrakeRawValue = (report[3] | report[4] << 8).ToString();
                break;
            case SETTING_CURRENT_PAGE:   // the buttonbox reports its page when it is changed on the box
                DeviceProperties.CurrentPage = report[3];
                break;
        }

        if (_pendingReads.TryGetValue(setting, out var reply))
            reply.TrySetResult(true);
    }

    /// <summary>The curve's points (seven for a pedal, five for the handbrake) as X, Y bytes from byte 3 on.</summary>
    private static List<ChartPoints> CurvePoints(byte[] report, int count)
    {
        var points = new List<ChartPoints>(count);
        for (var i = 0; i < count; i++)
            points.Add(new ChartPoints { X = report[3 + i * 2], Y = report[4 + i * 2] });
        return points;
    }

    #endregion
}
