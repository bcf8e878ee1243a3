/*
 * Holds the state of one display unit, keyed by a serial number fixed at construction, and raises
 * PropertyChanged so bound views refresh. Each setter returns early when the value is unchanged.
 * Otherwise it notifies its own property and any computed property that reads it, because
 * DisplayLabel and OrientationAngle have no setters of their own to raise the event.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RaceDirector.Classes;

namespace RaceDirector.Hardware.Miscellaneous;

internal class MldUnit : INotifyPropertyChanged
{
    private string _displayName;
    private MldOrientation _orientation;
    private LedDevice _ledDevice;
    private bool _isConnected;

    public string SerialNumber { get; }

    /// <summary>The LED effect edit suspended while another unit is shown (MLD_leds resumes it).</summary>
    internal RaceDirector.Classes.LedEffects.LedEffect SuspendedEdit { get; set; }

    public string DisplayName
    {
        get => _displayName;
        set
        {
            // Reassigning the same name raises no events, because of this equality guard.
            if (_displayName == value) return;
            _displayName = value;
            OnPropertyChanged();
            // DisplayLabel is computed from DisplayName, so without this line bound labels would
            // keep showing the old text.
            OnPropertyChanged(nameof(DisplayLabel));
        }
    }

    public MldOrientation Orientation
    {
        get => _orientation;
        set
        {
            if (_orientation == value) return;
            _orientation = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OrientationAngle));
        }
    }

    /// <summary>
    /// Returns the enum member's underlying integer as a double; for example, a member with value
    /// 90 gives 90.0.
    /// </summary>
    public double OrientationAngle => (int)Orientation;

    public string RoleId { get; set; }

    public LedDevice LedDevice
    {
        get => _ledDevice;
        set
        {
            if (_ledDevice == value) return;
            _ledDevice = value;
            OnPropertyChanged();
        }
    }

    public MLD Parent { get; set; }

    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (_isConnected == value) return;
            _isConnected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayLabel));
        }
    }

    /// <summary>
    /// DisplayName wins when it is non-empty; after that an empty serial gives the placeholder
    /// text, and any other serial gives its last six characters. For example, "ABC1234567" gives
    /// "MLD (234567)" and "1234" gives "MLD (1234)".
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            if (!string.IsNullOrEmpty(DisplayName))
                return DisplayName;

            // The constructor rejects null, so only an empty serial reaches this branch.
            if (string.IsNullOrEmpty(SerialNumber))
                return "MLD (unknown)";

            var tail = SerialNumber.Length <= 6 ? SerialNumber : SerialNumber.Substring(SerialNumber.Length - 6);
            return $"MLD ({tail})";
        }
    }

    public MldUnit(string serialNumber)
    {
        SerialNumber = serialNumber ?? throw new ArgumentNullException(nameof(serialNumber));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // When there are no subscribers, the null-conditional makes this call do nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
