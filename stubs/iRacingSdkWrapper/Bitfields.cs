// Stand-in for iRacingSdkWrapper.Bitfields (not served here): iRacing's published irsdk_Flags,
// irsdk_EngineWarnings and irsdk_TrkLoc values.
using System;

namespace iRacingSdkWrapper.Bitfields
{
    [Flags]
    public enum SessionFlags : uint
    {
        Checkered = 0x00000001,
        White = 0x00000002,
        Green = 0x00000004,
        Yellow = 0x00000008,
        Red = 0x00000010,
        Blue = 0x00000020,
        Debris = 0x00000040,
        Crossed = 0x00000080,
        YellowWaving = 0x00000100,
        OneLapToGreen = 0x00000200,
        GreenHeld = 0x00000400,
        TenToGo = 0x00000800,
        FiveToGo = 0x00001000,
        RandomWaving = 0x00002000,
        Caution = 0x00004000,
        CautionWaving = 0x00008000,
        Black = 0x00010000,
        Disqualify = 0x00020000,
        Servicible = 0x00040000,
        Furled = 0x00080000,
        Repair = 0x00100000
    }

    [Flags]
    public enum EngineWarnings : uint
    {
        WaterTemperatureWarning = 0x01,
        FuelPressureWarning = 0x02,
        OilPressureWarning = 0x04,
        EngineStalled = 0x08,
        PitSpeedLimiter = 0x10,
        RevLimiterActive = 0x20,
        OilTemperatureWarning = 0x40
    }

    public enum TrackSurfaces
    {
        NotInWorld = -1,
        OffTrack = 0,
        InPitStall = 1,
        AproachingPits = 2,
        OnTrack = 3
    }

    public sealed class SessionFlag
    {
        public SessionFlag(int value)
        {
            Value = (SessionFlags)(uint)value;
        }

        public SessionFlags Value { get; }

        public bool Contains(SessionFlags flag)
        {
            return (Value & flag) == flag;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public sealed class EngineWarning
    {
        public EngineWarning(int value)
        {
            Value = (EngineWarnings)(uint)value;
        }

        public EngineWarnings Value { get; }

        public bool Contains(EngineWarnings warning)
        {
            return (Value & warning) == warning;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
