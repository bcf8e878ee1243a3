/*
 * Defines the fixed binary layout of telemetry and dash state exchanged as raw memory. A large
 * DataStruct holds per-frame values and embeds three small record structs as fixed-length arrays,
 * while StaticDataStruct holds device and connection state. Sequential layout with Pack = 4 means
 * field order alone sets each byte offset, and 8-byte doubles sit on 4-byte boundaries. Unicode
 * CharSet makes each ByValTStr string an inline block of 2-byte characters, and bool fields
 * marshal as 4 bytes by default. Changing any field's order, type or SizeConst shifts every later
 * offset, so both sides of the memory must change together.
 */
using System.Runtime.InteropServices;

namespace SimDataStruct{
  //Mapped memory
  [System.Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
  public struct DriverInfo
  {
    /// <summary>
    /// Marshaled size is 20 bytes: id at 0, initials as 3 UTF-16 characters at 4 to 10, two padding
    /// bytes so trackLocation lands on 12, and onPitRoad as a 4-byte bool at 16.
    /// </summary>
    public int id;
    /// <summary>
    /// ByValTStr reserves one character for the terminator, so at most two initials survive
    /// marshaling and longer strings are cut.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
    public string initials;
    public float trackLocation;
    public bool onPitRoad;

    /// <summary>
    /// A struct constructor must assign every field, so a new field here needs an assignment as
    /// well.
    /// </summary>
    public DriverInfo(int id, string initials, float trackLocation, bool onPitRoad)
    {
        this.id = id;
        this.initials = initials;
        this.trackLocation = trackLocation;
        this.onPitRoad = onPitRoad;
    }
  }

  [System.Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
  public struct Relative
  {
    /// <summary>
    /// Marshaled size is 140 bytes: id at 0, relative at 4, name as 64 characters (128 bytes) at 8,
    /// and position at 136.
    /// </summary>
    public int id;
    public float relative;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string name;
    public int position;

    public Relative(int id, float relative, string name, int position)
    {
        this.id = id;
        this.relative = relative;
        this.name = name;
        this.position = position;
    }
  }

  [System.Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
  public struct Standings
  {
    /// <summary>
    /// Also 140 bytes, but name sits at 4, position at 132 and lapTime at 136, so the bytes do not
    /// line up with Relative despite the shared field names.
    /// </summary>
    public int id;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string name;
    public int position;
    public float lapTime;

    public Standings(int id, string name, int position, float lapTime)
    {
      this.id = id;
      this.name = name;
      this.position = position;
      this.lapTime = lapTime;
    }
  }

  [System.Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
  public struct DataStruct
  {
    /// <summary>
    /// runningSim takes 32 bytes (16 characters of 2 bytes), which puts speed at offset 32; later
    /// doubles may start on offsets that are multiples of 4 but not of 8.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string runningSim;
    public double speed;
    public float RPM;
    public int revPerc;
    public float tc;
    public float tc2;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
    public string gear;
    public float battery;
    public float fuelLevel;
    public float lastLapTime;
    public float bestLapTime;
    public float waterTemp;
    public float waterPressure;
    public float oilTemp;
    public double oilPressure;
    public float fuelPressure;
    public int currentLap;
    public int lapsCompleted;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string lapAmount;
    public int position;
    public double remainingTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
    public string engineWarnings;
    public float bestLapDelta;
    public float currentLapTime;
    public float fuelHour;
    public float fuelMix;
    public float abs;
    public float throttle;
    public float brake;
    public float throttleShape;
    public int engineMap;
    public float airTemp;
    public double averageFuelUsage;
    public double lastLapFuelUsage;
    public float lapDistPerc;

    //Relative
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public float[] otherLapDistPerc;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string resourceName;

    //Car Stuff
    public float brakeBias;
    public float brakeBiasFine;
    public float diff;

    //Multi Class Relative
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public int[] relativePlayerID;
    /// <summary>
    /// Each ByValArray is stored inline as exactly SizeConst elements, so these two arrays take 256
    /// bytes apiece; numDrivers is a separate count and nothing in the layout ties it to the array
    /// length.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public float[] relativeDifference;
    public int numDrivers;

    //Game Stuff
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string sessionType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string trackName; //currently pcars2 only
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string carId;
    public float visibility;
    public float humidity;
    public float trackTemp;
    public double wind;
    public double windDir;

    //LFSTyre
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public double[] LFtemp;
    public double LFwear;
    public double LFPressure;

    //RFTyre
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public double[] RFtemp;
    public double RFwear;
    public double RFPressure;

    //LRTyre
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public double[] LRtemp;
    public double LRwear;
    public double LRPressure;

    //RRTyre
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public double[] RRtemp;
    public double RRwear;
    public double RRPressure;

    public float longAcc;
    public float latAcc;
    //pit
    public bool onPitRoad;
    /// <summary>
    /// With default bool marshaling, these 64 entries take 256 bytes, not 64.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public bool[] otherOnPitRoad;

    public int playerID;
    public bool headLights; //also used for isGameRunning
    public bool trackMapRecording;

    public bool limiter;
    public int DRSActive; //also used for F1 ERS deployment mode
    public float MGUKDeployMode;
    public float EnergyERSBatteryPct; //also used for F1 brake temp
    public float LRspeed;
    public double LastLapFuleUsage;
    public int gearSync;

    //F1 2017

    public float powerSteer;
    public float LFBrakePressure;
    public float RFBrakePressure;
    public float LRBrakePressure;
    public float RRBrakePressure;
    public float LFBrakeTemp;
    public float RFBrakeTemp;
    public float LRBrakeTemp;
    public float RRBrakeTemp;
    public float clutchPos;
    public bool TCActive;
    public float pitSpeedLimit;
    /// <summary>
    /// The only long here: 8 bytes, aligned to 4 under Pack = 4.
    /// </summary>
    public long pitTimer;
    public bool lowFuelWarning;
    public int incidents;
    public float maxFuel;
    public double fuelLapsLeft;

    //Relative Info
    public float carAheadLastLaptime;
    public float carAheadBestLaptime;
    public float carAheadDelta;

    public float carBehindLastLaptime;
    public float carBehindBestLaptime;
    public float carBehindDelta;

    public int fpsCounter;
    public int fpsCounter2;

    //Shift Lights
    public float rpmPercentage; //Used for future Rev Caculations, so the min lines will stay the same when traveling to the pits

    //Flags
    public bool yellowActive; //examples : PCars, AMS, Raceroom
    public bool greenActive;
    public bool blueActive;
    public bool blackActive;
    public bool redActive;
    public bool checkeredActive;
    public bool whiteActive;
    public bool meatballActive;
    public bool carLeftActive;
    public bool carRightActive;

    public bool pitLimiterActive;

    public int drs;

    public float predictedLapTime;

    //Engine Warnings
    public bool ewWaterTemp;
    public bool ewFuelPressure;
    public bool ewOilPressure;

    public bool ewEngineStalled;
    public bool ewRevLimiterActive;

    public double fuelLapTarget; //This is based on past fuel average
    public double fuelLapTargetDelta; //This Lap - Target, or last lap - target if ON PITS

    public float lastLapDelta;

    public float voltage;

    public bool specialScreenActive;

    public bool overtake;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string specialScreenText;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string specialScreenValue;

    /// <summary>
    /// 64 DriverInfo records of 20 bytes each make a 1280-byte inline block.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public DriverInfo[] driverInfo_DDU10;

    /// <summary>
    /// 15 Relative records of 140 bytes each take 2100 bytes, and the Standings array below takes
    /// the same.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
    public Relative[] relativeInfo_DDU10;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
    public Standings[] standingsInfo_DDU10;

    public bool launchPractice;
    public double reactionTime;
    public double releaseTime;
    public double realClutchPos;
    public bool falseStart;
    public float safetycarDelta;
    public int safetycarStatus;

    public float diffEntry;
    public float diffMiddle;
    public float diffExit;
    public float engineBrake;

    public double fuelLapTargetDeltaTotal;

    public bool specialScreen2Active;
    public int f1RevLeds;

    public bool engineWarningActive;
    
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string specialScreenTextColor;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string specialScreenBackgroundColor;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string deployMode;
    public bool newLapStarted;

    public int runningSimNumber;
    public float bestLapDeltaPreviousLap;
    public float ingameFFB;

    public float steeringWheelAngle;
    public float yawRate;
    public float lateralAccel;
    /// <summary>
    /// Four floats, 16 bytes; fields added after the last one leave every earlier offset unchanged.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public float[] rumblePitch;
    public float absLeft;
    public float absRight;
  }

    /// <summary>
    /// The byte base type makes a DeviceStatus field one byte when marshaled; C# enums are not
    /// range-checked, so values outside 0 to 4 can still be stored.
    /// </summary>
    [System.Serializable]
    public enum DeviceStatus : byte
    {
        Initializing = 0,
        Idle = 1,
        Running = 2,
        Identify = 3,
        Shutdown = 4
    }

    [System.Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    public struct StaticDataStruct
    {
      /// <summary>
      /// Layout is connected as a 4-byte bool at 0, usedDash as 1024 bytes at 4, dashDisplayIndex
      /// at 1028, deviceStatus at 1032 and brightness at 1033, with tail padding to 1036 bytes.
      /// </summary>
      public bool connected;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
      public string usedDash;
      public int dashDisplayIndex;
      public DeviceStatus deviceStatus;
      public byte brightness;
    }
}
