// Values of the F1 24 UDP fields that F1_24 compares by name.
namespace F24
{
    /// <summary>
    /// Invalid is -1 because the flag arrives as a signed byte; unknown flags map there.
    /// </summary>
    public enum FiaFlags
    {
        Invalid = -1,
        None = 0,
        Green = 1,
        Blue = 2,
        Yellow = 3
    }

    public enum PitLimiterStatus
    {
        Off = 0,
        On = 1
    }

    /// <summary>
    /// Values match the byte in each car's lap data.
    /// </summary>
    public enum DriverStatus
    {
        InGarage = 0,
        FlyingLap = 1,
        InLap = 2,
        OutLap = 3,
        OnTrack = 4
    }

    public enum ERSDeployMode
    {
        None = 0,
        Medium = 1,
        Hotlap = 2,
        Overtake = 3
    }

    /// <summary>
    /// Pitting and InPitArea both mean the car is in the pit lane.
    /// </summary>
    public enum PitStatus
    {
        None = 0,
        Pitting = 1,
        InPitArea = 2
    }
}
