// Stand-in for the private ACRSharedMemory library (Assetto Corsa family shared memory; not served here):
// the pages in Kunos' published order. Physics/Graphics/StaticInfo: "Local\acpmf_physics/graphics/static"
// of AC, ACC and AC Rally (SPageFilePhysics, SPageFileGraphic (ACC layout), SPageFileStatic, Pack 4, wchar
// strings). *Evo: "Local\acevo_pmf_*" of AC EVO (SPageFileGraphicEvo / SPageFileStaticEvo, char strings);
// its physics page has the ACC layout. Each ends after the last field the program reads; sub-blocks it does
// not read are kept as bytes of their published size.
using System.Runtime.InteropServices;

namespace ACRSharedMemory
{
    /// <summary>
    /// Declares status, flag and car-location enums and data-only structs laid out sequentially
    /// with Pack 4, so that Marshal can map each struct onto the bytes of one shared memory page.
    /// The structs have no methods, so there is no call order to keep. Each field's byte offset
    /// follows from the order, types and SizeConst of every field before it. ByValTStr sizes count
    /// characters including the terminator, so a SizeConst of 15 takes 30 bytes under
    /// CharSet.Unicode in the first three pages and 15 bytes under CharSet.Ansi in the Evo pages.
    /// Moving, adding or resizing any field shifts every later one.
    /// </summary>
    public enum AC_STATUS
    {
        AC_OFF = 0,
        AC_REPLAY = 1,
        AC_LIVE = 2,
        AC_PAUSE = 3
    }

    public enum AC_FLAG_TYPE
    {
        AC_NO_FLAG = 0,
        AC_BLUE_FLAG = 1,
        AC_YELLOW_FLAG = 2,
        AC_BLACK_FLAG = 3,
        AC_WHITE_FLAG = 4,
        AC_CHECKERED_FLAG = 5,
        AC_PENALTY_FLAG = 6,
        AC_GREEN_FLAG = 7,
        AC_ORANGE_FLAG = 8
    }

    public enum ACEVO_STATUS
    {
        ACEVO_OFF = 0,
        ACEVO_REPLAY = 1,
        ACEVO_LIVE = 2,
        ACEVO_PAUSE = 3
    }

    public enum ACEVO_CAR_LOCATION
    {
        ACEVO_NONE = 0,
        ACEVO_TRACK = 1,
        ACEVO_PIT_LANE = 2,
        ACEVO_PIT_BOX = 3
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    public struct Physics
    {
        public int PacketId;
        public float Gas;
        public float Brake;
        public float Fuel;
        public int Gear;
        public int Rpms;
        public float SteerAngle;
        public float SpeedKmh;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] Velocity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] AccG;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelSlip;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelLoad;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelsPressure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelAngularSpeed;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreWear;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreDirtyLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreCoreTemperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] CamberRad;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionTravel;
        public float Drs;
        public float TC;
        public float Heading;
        public float Pitch;
        public float Roll;
        public float CgHeight;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public float[] CarDamage;
        public int NumberOfTyresOut;
        public int PitLimiterOn;
        public float Abs;
        public float KersCharge;
        public float KersInput;
        public int AutoShifterOn;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public float[] RideHeight;
        public float TurboBoost;
        public float Ballast;
        public float AirDensity;
        public float AirTemp;
        public float RoadTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalAngularVelocity;
        public float FinalFF;
        public float PerformanceMeter;
        public int EngineBrake;
        public int ErsRecoveryLevel;
        public int ErsPowerLevel;
        public int ErsHeatCharging;
        public int ErsIsCharging;
        public float KersCurrentKJ;
        public int DrsAvailable;
        public int DrsEnabled;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakeTemp;
        public float Clutch;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempI;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempM;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempO;
        public int IsAIControlled;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactPoint;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactNormal;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactHeading;
        public float BrakeBias;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalVelocity;
        public int P2PActivations;
        public int P2PStatus;
        public int CurrentMaxRpm;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Mz;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fx;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fy;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipRatio;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipAngle;
        public int TcInAction;
        public int AbsInAction;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionDamage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTemp;
        public float WaterTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakePressure;
        public int FrontBrakeCompound;
        public int RearBrakeCompound;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] PadLife;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] DiscLife;
        public int IgnitionOn;
        public int StarterEngineOn;
        public int IsEngineRunning;
        public float KerbVibration;
        public float SlipVibrations;
        public float RoadVibrations;
        public float AbsVibrations;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    public struct Graphics
    {
        public int PacketId;
        public AC_STATUS Status;
        public int Session;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string CurrentTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string LastTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string BestTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string Split;
        public int CompletedLaps;
        public int Position;
        public int iCurrentTime;
        public int iLastTime;
        public int iBestTime;
        public float SessionTimeLeft;
        public float DistanceTraveled;
        public int IsInPit;
        public int CurrentSectorIndex;
        public int LastSectorTime;
        public int NumberOfLaps;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TyreCompound;
        public float ReplayTimeMultiplier;
        public float NormalizedCarPosition;
        public int ActiveCars;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 180)] public float[] CarCoordinates;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] public int[] CarID;
        public int PlayerCarID;
        public float PenaltyTime;
        public AC_FLAG_TYPE Flag;
        public int Penalty;
        public int IdealLineOn;
        public int IsInPitLane;
        public float SurfaceGrip;
        public int MandatoryPitDone;
        public float WindSpeed;
        public float WindDirection;
        public int IsSetupMenuVisible;
        public int MainDisplayIndex;
        public int SecondaryDisplayIndex;
        public int TC;
        public int TCCut;
        public int EngineMap;
        public int ABS;
        public float FuelXLap;
        public int RainLights;
        public int FlashingLights;
        public int LightsStage;
        public float ExhaustTemperature;
        public int WiperLV;
        public int DriverStintTotalTimeLeft;
        public int DriverStintTimeLeft;
        public int RainTyres;
        public int SessionIndex;
        public float UsedFuel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string DeltaLapTime;
        public int iDeltaLapTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string EstimatedLapTime;
        public int iEstimatedLapTime;
        public int IsDeltaPositive;
        public int iSplit;
        public int IsValidLap;
        public float FuelEstimatedLaps;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TrackStatus;
        public int MissingMandatoryPits;
        public float Clock;
        public int DirectionLightsLeft;
        public int DirectionLightsRight;
        public int GlobalYellow;
        public int GlobalYellow1;
        public int GlobalYellow2;
        public int GlobalYellow3;
        public int GlobalWhite;
        public int GlobalGreen;
        public int GlobalChequered;
        public int GlobalRed;

        // Not on the graphics page: the reader copies the physics page's water temperature here.
        [field: System.NonSerialized] public float WaterTemp { get; internal set; }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    public struct StaticInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string SMVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string ACVersion;
        public int NumberOfSessions;
        public int NumCars;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string CarModel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string Track;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerSurname;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerNick;
        public int SectorCount;
        public float MaxTorque;
        public float MaxPower;
        public int MaxRpm;
        public float MaxFuel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionMaxTravel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreRadius;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PhysicsEvo
    {
        public int PacketId;
        public float Gas;
        public float Brake;
        public float Fuel;
        public int Gear;
        public int Rpms;
        public float SteerAngle;
        public float SpeedKmh;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] Velocity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] AccG;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelSlip;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelLoad;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelsPressure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelAngularSpeed;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreWear;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreDirtyLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreCoreTemperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] CamberRad;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionTravel;
        public float Drs;
        public float TC;
        public float Heading;
        public float Pitch;
        public float Roll;
        public float CgHeight;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public float[] CarDamage;
        public int NumberOfTyresOut;
        public int PitLimiterOn;
        public float Abs;
        public float KersCharge;
        public float KersInput;
        public int AutoShifterOn;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public float[] RideHeight;
        public float TurboBoost;
        public float Ballast;
        public float AirDensity;
        public float AirTemp;
        public float RoadTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalAngularVelocity;
        public float FinalFF;
        public float PerformanceMeter;
        public int EngineBrake;
        public int ErsRecoveryLevel;
        public int ErsPowerLevel;
        public int ErsHeatCharging;
        public int ErsIsCharging;
        public float KersCurrentKJ;
        public int DrsAvailable;
        public int DrsEnabled;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakeTemp;
        public float Clutch;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempI;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempM;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempO;
        public int IsAIControlled;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactPoint;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactNormal;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactHeading;
        public float BrakeBias;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalVelocity;
        public int P2PActivations;
        public int P2PStatus;
        public int CurrentMaxRpm;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Mz;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fx;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fy;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipRatio;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipAngle;
        public int TcInAction;
        public int AbsInAction;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionDamage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTemp;
        public float WaterTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakePressure;
        public int FrontBrakeCompound;
        public int RearBrakeCompound;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] PadLife;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] DiscLife;
        public int IgnitionOn;
        public int StarterEngineOn;
        public int IsEngineRunning;
        public float KerbVibration;
        public float SlipVibrations;
        public float RoadVibrations;
        public float AbsVibrations;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct GraphicsEvo
    {
        public int PacketId;
        public ACEVO_STATUS Status;
        public ulong FocusedCarIdA;
        public ulong FocusedCarIdB;
        public ulong PlayerCarIdA;
        public ulong PlayerCarIdB;
        public ushort Rpm;
        [MarshalAs(UnmanagedType.I1)] public bool IsRpmLimiterOn;
        [MarshalAs(UnmanagedType.I1)] public bool IsChangeUpRpm;
        [MarshalAs(UnmanagedType.I1)] public bool IsChangeDownRpm;
        [MarshalAs(UnmanagedType.I1)] public bool TcActive;
        [MarshalAs(UnmanagedType.I1)] public bool AbsActive;
        [MarshalAs(UnmanagedType.I1)] public bool EscActive;
        [MarshalAs(UnmanagedType.I1)] public bool LaunchActive;
        [MarshalAs(UnmanagedType.I1)] public bool IsIgnitionOn;
        [MarshalAs(UnmanagedType.I1)] public bool IsEngineRunning;
        [MarshalAs(UnmanagedType.I1)] public bool KersIsCharging;
        [MarshalAs(UnmanagedType.I1)] public bool IsWrongWay;
        [MarshalAs(UnmanagedType.I1)] public bool IsDrsAvailable;
        [MarshalAs(UnmanagedType.I1)] public bool BatteryIsCharging;
        [MarshalAs(UnmanagedType.I1)] public bool IsMaxKjPerLapReached;
        [MarshalAs(UnmanagedType.I1)] public bool IsMaxChargeKjPerLapReached;
        public short DisplaySpeedKmh;
        public short DisplaySpeedMph;
        public short DisplaySpeedMs;
        public float PitspeedingDelta;
        public short GearInt;
        public float RpmPercent;
        public float GasPercent;
        public float BrakePercent;
        public float HandbrakePercent;
        public float ClutchPercent;
        public float SteeringPercent;
        public float FfbStrength;
        public float CarFfbMultiplier;
        public float WaterTemperaturePercent;
        public float WaterPressureBar;
        public float FuelPressureBar;
        public sbyte WaterTemperatureC;
        public sbyte AirTemperatureC;
        public float OilTemperatureC;
        public float OilPressureBar;
        public float ExhaustTemperatureC;
        public float GForcesX;
        public float GForcesY;
        public float GForcesZ;
        public float TurboBoost;
        public float TurboBoostLevel;
        public float TurboBoostPerc;
        public int SteerDegrees;
        public float CurrentKm;
        public uint TotalKm;
        public uint TotalDrivingTimeS;
        public int TimeOfDayHours;
        public int TimeOfDayMinutes;
        public int TimeOfDaySeconds;
        public int DeltaTimeMs;
        public int CurrentLapTimeMs;
        public int PredictedLapTimeMs;
        public float FuelLiterCurrentQuantity;
        public float FuelLiterCurrentQuantityPercent;
        public float FuelLiterPerKm;
        public float KmPerFuelLiter;
        public float CurrentTorque;
        public int CurrentBhp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4 * 256)] public byte[] TyreStates;
        public float Npos;
        public float KersChargePerc;
        public float KersCurrentPerc;
        public float ControlLockTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] CarDamage;
        public ACEVO_CAR_LOCATION CarLocation;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] PitInfo;
        public float FuelLiterUsed;
        public float FuelLiterPerLap;
        public float LapsPossibleWithFuel;
        public float BatteryTemperature;
        public float BatteryVoltage;
        public float InstantaneousFuelLiterPerKm;
        public float InstantaneousKmPerFuelLiter;
        public float GearRpmWindow;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7 * 128)] public byte[] InstrumentationAndElectronics;
        public int TotalLapCount;
        public uint CurrentPos;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct StaticInfoEvo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string SMVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string ACEvoVersion;
        public int Session;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string SessionName;
        public byte EventId;
        public byte SessionId;
        public int StartingGrip;
        public float StartingAmbientTemperatureC;
        public float StartingGroundTemperatureC;
        [MarshalAs(UnmanagedType.I1)] public bool IsStaticWeather;
        [MarshalAs(UnmanagedType.I1)] public bool IsTimedRace;
        [MarshalAs(UnmanagedType.I1)] public bool IsOnline;
        public int NumberOfSessions;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string Nation;
        public float Longitude;
        public float Latitude;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string Track;
    }
}
