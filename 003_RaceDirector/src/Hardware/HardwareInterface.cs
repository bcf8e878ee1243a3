/*
 * Defines the abstract contract that each hardware device class implements: connecting, drawing
 * and LED updates, firmware and serial queries, clutch, wheel and encoder modes, and pedal and
 * handbrake curves. Nearly every member is abstract, so each subclass supplies its own device
 * behaviour, and only DeviceProperties and ForgetSentLedState have base implementations.
 */
using System;
using System.Threading.Tasks;
using RaceDirector.Classes;

namespace RaceDirector.Hardware;

public abstract class HardwareInterface
{
    internal abstract string DevicePath { get; set; }

    internal abstract Task<bool> Connect();
    internal abstract Task<bool> Disconnect();
    internal abstract Task Draw();
    internal abstract Task<Version> GetFirmwareVersion();
    internal abstract string GetSerialNumber();
    internal abstract bool WatchDog(string serialNumber);
    internal abstract Task UpdateLeds(System.Windows.Media.Color colour, int index);
    internal DeviceProperties DeviceProperties { get; set; }
    internal abstract Task<double> GetClutchBitePoint();
    internal abstract Task<bool> SetClutchBitePoint(double value);
    internal abstract Task<bool> SetDualClutchMode(DeviceProperties.DualClutchMode value);
    internal abstract DeviceProperties.DualClutchMode GetDualClutchMode();
    internal abstract Task<bool> SetWheelMode(DeviceProperties.WheelMode value);
    internal abstract DeviceProperties.WheelMode GetWheelMode();
    internal abstract DeviceProperties.EncoderSetting[] GetEncoderSettings();
    /// <summary>
    /// Returns a plain Task with no value, unlike the other getters, which return their result.
    /// </summary>
    internal abstract Task GetDeviceProperties();
    internal abstract Task<bool> SetEncoderMode(DeviceProperties.EncoderSetting[] value);

    /// <summary>
    /// Virtual with an empty body, so calling it on a subclass that does not override it has no
    /// effect.
    /// </summary>
    internal virtual void ForgetSentLedState()
    {
        // default no-op
    }

    /// <summary>
    /// returns an array of encoder positions
    /// </summary>
    internal abstract int[] GetEncoderPosition(bool refresh);

    internal abstract Task<bool> ResetInBootLoader();

    internal abstract Task<PedalProfile> GetPedalCurvePoints();
    internal abstract Task<HandbrakeProfile> GetHandbrakeCurvePoints();

    /// <summary>
    /// Takes raw bytes, whereas the matching getters return PedalProfile and HandbrakeProfile
    /// objects.
    /// </summary>
    internal abstract Task<bool> setPedalCurvePoints(byte[] data);


}
