using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SimDataStruct
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]


    public struct dataStruct
    {

        ////////////////////////////
        //PC2 SHARED MEMORY DATA
        //simulator
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string runningSim;
        public int runningSimNumber;

        //speed
        public double speed;
        //rpm
        public float RPM;
        //rev warning percentage (0-100)
        public int revPerc;

        //tc and tc2 values
        public float tc;
        public float tc2;

        //gear
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string gear;
        //battery status
        public float battery;
        //fuel level
        public float fuelLevel;
        //lap times
        public float lastLapTime;
        public float bestLapTime;
        //water temp
        public float waterTemp;
        public float waterPressure;
        //oil data
        public float oilTemp;
        public double oilPressure;
        //fuel pressure
        public float fuelPressure;
        //number of the current lap
        public int currentLap;
        public int lapsCompleted;
        //if a new lap has started
        public bool newLapStarted;
        //total amount of laps that will be completed
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string lapAmount;
        //position in standings
        public int position;
        //time remaining in a timed session, 0 if not timed
        public double remainingTime;
        //unique warnings particular to the running simulator
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string engineWarnings;

        //difference to best lap time by corner
        public float bestLapDelta;
        //delta of the last two laps
        public float bestLapDeltaPreviousLap;
        //current lap time
        public float currentLapTime;
        //fuel flow over an hour, in kg
        public float fuelHour;
        //fuel mixture level
        public float fuelMix;
        //abs level
        public float abs;
        //current inputs
        public float throttle;
        public float brake;
        public float throttleShape;
        //engine map setting
        public int engineMap;

        //air temp
        public float airTemp;

        //most recent lap's fuel usage
        public double averageFuelUsage;
        public double lastLapFuelUsage;

        //current lap distance percentage (0-1)
        public float lapDistPerc;
        //lap distance percentage (0-1) of other cars, 64 car limit
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public float[] otherLapDistPerc;

        //the data resource's name, for resource management
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string resourceName;

        //brake bias
        public float brakeBias;
        public float brakeBiasFine;

        //differential
        public float diff;

        //player ID's of cars relative to the player, used for other forms of data
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public int[] relativePlayerID;

        //distance difference of cars relative to the player, positive or negative, for other forms of data
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public float[] relativeDifference;

        //number of drivers in the session
        public int numDrivers;

        //what type of session is running (race, practice, qual, etc.)
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string sessionType;

        //name of track
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string trackName;

        //track condition data
        public float visibility;
        public float humidity;
        public float trackTemp;
        public double wind;
        public double windDir;

        //tire temperatures, wear and pressure
        //[0]=inside [1]=center [2]=outside
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] LFtemp;
        public double LFwear;
        public double LFPressure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] RFtemp;
        public double RFwear;
        public double RFPressure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] LRtemp;
        public double LRwear;
        public double LRPressure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] RRtemp;
        public double RRwear;
        public double RRPressure;

        //long and lat g measurements
        public float longAcc;
        public float latAcc;
        //if the player is on pit road
        public bool onPitRoad;
        //if other cars are on pit road, 64 car limit
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public bool[] otherOnPitRoad;

        //the player's ID number
        public int playerID;

        //if car lights are active
        public bool headLights;

        //if a laptrace is currently being built
        public bool trackMapRecording;

        //pits speed limiter
        public bool limiter;

        //number of segments which the driver can use DRS
        public int DRSActive;
        //mgu-k setting
        public float MGUKDeployMode;
        //energy left in the ERS battery for KERS
        public float EnergyERSBatteryPct;

        //the speed of the car
        public float LRspeed;

        //last lap's fuel usage
        public double LastLapFuleUsage;
        //gearbox syncronization
        public int gearSync;
        public float powerSteer;

        //brake line pressures and temperatures
        public float LFBrakePressure;
        public float RFBrakePressure;
        public float LRBrakePressure;
        public float RRBrakePressure;
        public float LFBrakeTemp;
        public float RFBrakeTemp;
        public float LRBrakeTemp;
        public float RRBrakeTemp;

        //clutch position
        public float clutchPos;

        //if the tc is active
        public bool TCActive;

        //speed limit for pit road, m/s
        public float pitSpeedLimit;
        //timer on the pit wall as of the last lap, in ms
        public long pitTimer;
        //if the fuel warning is active
        public bool lowFuelWarning;
        //track limits incidents
        public int incidents;
        //maximum fuel capacity
        public float maxFuel;
        //predicted number of laps left on the fuel in the tank
        public double fuelLapsLeft;
        //car ahead's fastest and last lap times, plus delta from the player
        public float carAheadLastLaptime;
        public float carAheadBestLaptime;
        public float carAheadDelta;
        //car behind's fastest and last lap times, plus delta from the player
        public float carBehindLastLaptime;
        public float carBehindBestLaptime;
        public float carBehindDelta;
        //internal counters for main app refresh rate, for debugging purposes
        public int fpsCounter;
        public int fpsCounter2;
        //% of the way to the rev limit the current rpm is
        public float rpmPercentage;
        //if a yellow flag is active
        public bool yellowActive;
        public bool greenActive;
        public bool blueActive;
        public bool blackActive;
        public bool checkeredActive;
        public bool whiteActive;
        public bool meatballActive;
        public bool carLeftActive;
        public bool carRightActive;
        //if the pit speed limiter is active
        public bool pitLimiterActive;
        //DRS state
        public int drs;
        //predicted lap time based on data
        public float predictedLapTime;
        //if each warning is active for Custom IOE Mode versions
        public bool ewWaterTemp;
        public bool ewFuelPressure;
        public bool ewOilPressure;
        public bool ewEngineStalled;
        public bool ewRevLimiterActive;
        //fuel target based on how much fuel a race needs
        public double fuelLapTarget;
        //difference between current fuel used and how much is supposed to be used
        public double fuelLapTargetDelta;
        //delta difference between the last lap and the current lap
        public float lastLapDelta;

        //the system's voltage level
        public float voltage;

        //special OLED screen status
        public bool specialScreenActive;
        public bool specialScreen2Active;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string specialScreenText;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string specialScreenValue;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string specialScreenTextColor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string specialScreenBackgroundColor;

        //available essentials settings
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string deployMode;

        //launch control data
        public bool launchPractice;
        public double reactionTime;
        public double releaseTime;
        public double realClutchPos;

        public bool falseStart;

        //safety car delta
        public float safetycarDelta;
        public int safetycarStatus;

        //differential settings
        public float diffEntry;
        public float diffMiddle;
        public float diffExit;

        //engine brake
        public float engineBrake;

        //variable that holds the cumulative target fuel use delta for the entire session
        public double fuelLapTargetDeltaTotal;

        //DDU 10 data
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public DriverInfo[] driverInfo_DDU10;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
        public Relative[] relativeInfo_DDU10;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
        public Standings[] standingsInfo_DDU10;
    }        


}
