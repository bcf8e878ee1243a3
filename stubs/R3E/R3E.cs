// Stand-in for the RaceRoom shared-memory sample's R3E / R3E.Data (r3e-api, not served here): the "$R3E"
// map's Shared struct in the published order (Pack 1), from the start up to TireOnMtrl, the last field the
// program reads; and the unit helpers. RaceRoomRacingExperience opens the map itself (SharedMemoryObject).
using System;
using System.Runtime.InteropServices;

namespace R3E
{
    public static class Utilities
    {
        public static float MpsToKph(float metersPerSecond)
        {
            return metersPerSecond * 3.6f;
        }

        public static float RpsToRpm(float radiansPerSecond)
        {
            return radiansPerSecond * (60 / (2 * (float)Math.PI));
        }
    }

    namespace Data
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Vector3Double
        {
            public double X, Y, Z;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Vector3Single
        {
            public float X, Y, Z;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TireDataDouble
        {
            public double FrontLeft, FrontRight, RearLeft, RearRight;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TireDataSingle
        {
            public float FrontLeft, FrontRight, RearLeft, RearRight;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TireDataInt
        {
            public int FrontLeft, FrontRight, RearLeft, RearRight;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TireTemperature
        {
            public float Left, Center, Right;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TireTempInformation
        {
            public TireTemperature CurrentTemp;
            public float OptimalTemp, ColdTemp, HotTemp;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TireTempData
        {
            public TireTempInformation FrontLeft, FrontRight, RearLeft, RearRight;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BrakeTemp
        {
            public float CurrentTemp, OptimalTemp, ColdTemp, HotTemp;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BrakeTempData
        {
            public BrakeTemp FrontLeft, FrontRight, RearLeft, RearRight;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Sectors
        {
            public float Sector1, Sector2, Sector3;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SectorsInt
        {
            public int Sector1, Sector2, Sector3;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RaceDuration
        {
            public int Race1, Race2, Race3;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PlayerData
        {
            public int GameSimulationTicks;
            public double GameSimulationTime;
            public Vector3Double Position;
            public Vector3Double Velocity;
            public Vector3Double LocalVelocity;
            public Vector3Double Acceleration;
            public Vector3Double LocalAcceleration;
            public Vector3Double Orientation;
            public Vector3Double Rotation;
            public Vector3Double AngularAcceleration;
            public Vector3Double AngularVelocity;
            public Vector3Double LocalAngularVelocity;
            public Vector3Double LocalGforce;
            public double SteeringForce;
            public double SteeringForcePercentage;
            public double EngineTorque;
            public double CurrentDownforce;
            public double Voltage;
            public double ErsLevel;
            public double PowerMguH;
            public double PowerMguK;
            public double TorqueMguK;
            public TireDataDouble SuspensionDeflection;
            public TireDataDouble SuspensionVelocity;
            public TireDataDouble Camber;
            public TireDataDouble RideHeight;
            public double FrontWingHeight;
            public double FrontRollAngle;
            public double RearRollAngle;
            public double ThirdSpringSuspensionDeflectionFront;
            public double ThirdSpringSuspensionVelocityFront;
            public double ThirdSpringSuspensionDeflectionRear;
            public double ThirdSpringSuspensionVelocityRear;
            public double Unused1;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Flags
        {
            public int Yellow;
            public int YellowCausedIt;
            public int YellowOvertake;
            public int YellowPositionsGained;
            public SectorsInt SectorYellow;
            public float ClosestYellowDistanceIntoTrack;
            public int Blue;
            public int Black;
            public int Green;
            public int Checkered;
            public int White;
            public int BlackAndWhite;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PitMenuState
        {
            public int Preset, Penalty, Driverchange, Fuel, FrontTires, RearTires, FrontWing, RearWing, Suspension, ButtonTop, ButtonBottom;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CutTrackPenalties
        {
            public int DriveThrough, StopAndGo, PitStop, TimeDeduction, SlowDown;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DRS
        {
            public int Equipped, Available, NumActivationsLeft, Engaged;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PushToPass
        {
            public int Available, Engaged, AmountLeft;
            public float EngagedTimeLeft, WaitTimeLeft;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct AidSettings
        {
            public int Abs, Tc, Esp, Countersteer, Cornering;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DriverInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] Name;
            public int CarNumber, ClassId, ModelId, TeamId, LiveryId, ManufacturerId, UserId, SlotId, ClassPerformanceIndex, EngineType;
            public float CarWidth, CarLength;
        }

        /// <summary>
        /// Ends at TireOnMtrl, while the sample's Shared goes on with more fields. Marshal.SizeOf
        /// of this type is therefore smaller than the sample's, and a read into it fills only this
        /// leading part of the map.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Shared
        {
            // Version
            public int VersionMajor;
            public int VersionMinor;
            public int AllDriversOffset;
            public int DriverDataSize;

            // Game state
            public int GamePaused;
            public int GameInMenus;
            public int GameInReplay;
            public int GameUsingVr;
            public int GameUnused1;

            public PlayerData Player;

            // Event and session
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] TrackName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] LayoutName;
            public int TrackId;
            public int LayoutId;
            public float LayoutLength;
            public Sectors SectorStartFactors;
            public RaceDuration RaceSessionLaps;
            public RaceDuration RaceSessionMinutes;
            public int EventIndex;
            public int SessionType;
            public int SessionIteration;
            public int SessionLengthFormat;
            public float SessionPitSpeedLimit;
            public int SessionPhase;
            public int StartLights;
            public int TireWearActive;
            public int FuelUseActive;
            public int NumberOfLaps;
            public float SessionTimeDuration;
            public float SessionTimeRemaining;
            public int MaxIncidentPoints;
            public float EventUnused2;

            // Pit
            public int PitWindowStatus;
            public int PitWindowStart;
            public int PitWindowEnd;
            public int InPitlane;
            public int PitMenuSelection;
            public PitMenuState PitMenuState;
            public int PitState;
            public float PitTotalDuration;
            public float PitElapsedTime;
            public int PitAction;
            public int NumPitstopsPerformed;
            public float PitMinDurationTotal;
            public float PitMinDurationLeft;

            // Scoring and timings
            public Flags Flags;
            public int Position;
            public int PositionClass;
            public int FinishStatus;
            public int CutTrackWarnings;
            public CutTrackPenalties Penalties;
            public int NumPenalties;
            public int CompletedLaps;
            public int CurrentLapValid;
            public int TrackSector;
            public float LapDistance;
            public float LapDistanceFraction;
            public float LapTimeBestLeader;
            public float LapTimeBestLeaderClass;
            public Sectors SectorTimesSessionBestLap;
            public float LapTimeBestSelf;
            public Sectors SectorTimesBestSelf;
            public float LapTimePreviousSelf;
            public Sectors SectorTimesPreviousSelf;
            public float LapTimeCurrentSelf;
            public Sectors SectorTimesCurrentSelf;
            public float LapTimeDeltaLeader;
            public float LapTimeDeltaLeaderClass;
            public float TimeDeltaFront;
            public float TimeDeltaBehind;
            public float TimeDeltaBestSelf;
            public Sectors BestIndividualSectorTimeSelf;
            public Sectors BestIndividualSectorTimeLeader;
            public Sectors BestIndividualSectorTimeLeaderClass;
            public int IncidentPoints;
            public int LapValidState;
            public float ScoreUnused1;
            public float ScoreUnused2;

            // Vehicle information
            public DriverInfo VehicleInfo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] PlayerName;

            // Vehicle state
            public int ControlType;
            public float CarSpeed;
            public float EngineRps;
            public float MaxEngineRps;
            public float UpshiftRps;
            public int Gear;
            public int NumGears;
            public Vector3Single CarCgLocation;
            public Vector3Single CarOrientation;
            public Vector3Single LocalAcceleration;
            public float TotalMass;
            public float FuelLeft;
            public float FuelCapacity;
            public float FuelPerLap;
            public float EngineWaterTemp;
            public float EngineOilTemp;
            public float FuelPressure;
            public float EngineOilPressure;
            public float TurboPressure;
            public float Throttle;
            public float ThrottleRaw;
            public float Brake;
            public float BrakeRaw;
            public float Clutch;
            public float ClutchRaw;
            public float SteerInputRaw;
            public int SteerLockDegrees;
            public int SteerWheelRangeDegrees;
            public AidSettings AidSettings;
            public DRS Drs;
            public int PitLimiter;
            public PushToPass PushToPass;
            public float BrakeBias;
            public int DrsNumActivationsTotal;
            public int PtpNumActivationsTotal;
            public float BatterySoC;
            public float WaterLeft;
            public Vector3Single VehicleUnused1;

            // Tires
            public int TireType;
            public TireDataSingle TireRps;
            public TireDataSingle TireSpeed;
            public TireDataSingle TireGrip;
            public TireDataSingle TireWear;
            public TireDataInt TireFlatspot;
            public TireDataSingle TirePressure;
            public TireDataSingle TireDirt;
            public TireTempData TireTemp;
            public int TireTypeFront;
            public int TireTypeRear;
            public int TireSubtypeFront;
            public int TireSubtypeRear;
            public BrakeTempData BrakeTemp;
            public TireDataSingle BrakePressure;
            public int TractionControlSetting;
            public int EngineMapSetting;
            public int EngineBrakeSetting;
            public float TractionControlPercent;
            public TireDataInt TireOnMtrl;
        }
    }
}
