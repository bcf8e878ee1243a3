/*
 * Mirrors a block of the game's shared memory byte for byte so the marshaler can copy it into
 * these managed fields in one pass. Sequential layout with Pack = 4 fixes every offset from the
 * declaration order alone: each field starts at the next multiple of its own size, capped at 4.
 * The order, types and MarshalAs sizes are therefore the whole contract with the game's memory.
 * Fixed strings, raw byte blocks and fixed-length arrays carry their lengths in SizeConst, mostly
 * from constants on AMS2. Nothing is declared after mYellowFlagState, so the copied size stops
 * there.
 */
using System.Runtime.InteropServices;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// AMS2's "$pcars2$" shared memory in Project CARS 2 mode (version 14), in the game's published field order,
    /// up to the last field the connector reads (mYellowFlagState).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    struct AMS2SharedMemory
    {
        public uint mVersion;
        public uint mBuildVersionNumber;

        // game states
        public uint mGameState;
        public uint mSessionState;
        public uint mRaceState;

        // participants
        public int mViewedParticipantIndex;
        /// <summary>
        /// Only a count: the per-participant arrays in this struct keep their full fixed length
        /// whatever its value.
        /// </summary>
        public int mNumParticipants;
        /// <summary>
        /// Embedded by value as StoredParticipantsMax copies of AMS2ParticipantInfo's own marshaled
        /// layout, so any size change in that struct moves every field from mUnfilteredThrottle on.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)]
        public AMS2ParticipantInfo[] mParticipantInfo;

        // unfiltered input
        public float mUnfilteredThrottle;
        public float mUnfilteredBrake;
        public float mUnfilteredSteering;
        public float mUnfilteredClutch;

        // vehicle and event
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AMS2.StringLengthMax)]
        public string mCarName;
        /// <summary>
        /// ByValTStr with CharSet.Ansi reads a fixed StringLengthMax-byte field, one byte per
        /// character, and cuts the string at the first NUL. SizeConst counts the terminator, so at
        /// most StringLengthMax - 1 characters come through; mCarName above uses the same form.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AMS2.StringLengthMax)]
        public string mCarClassName;
        public uint mLapsInEvent;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AMS2.StringLengthMax)]
        public string mTrackLocation;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AMS2.StringLengthMax)]
        public string mTrackVariation;
        public float mTrackLength;

        // timings
        public int mNumSectors;
        /// <summary>
        /// Without I1 a bool marshals as a 4-byte Win32 BOOL, which would shift everything after
        /// it. I1 makes it one byte, and Pack = 4 then leaves three padding bytes before the float
        /// that follows.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool mLapInvalidated;
        public float mBestLapTime;
        public float mLastLapTime;
        public float mCurrentTime;
        public float mSplitTimeAhead;
        public float mSplitTimeBehind;
        public float mSplitTime;
        public float mEventTimeRemaining;
        public float mPersonalFastestLapTime;
        public float mWorldFastestLapTime;
        public float mCurrentSector1Time;
        public float mCurrentSector2Time;
        public float mCurrentSector3Time;
        public float mFastestSector1Time;
        public float mFastestSector2Time;
        public float mFastestSector3Time;
        public float mPersonalFastestSector1Time;
        public float mPersonalFastestSector2Time;
        public float mPersonalFastestSector3Time;
        public float mWorldFastestSector1Time;
        public float mWorldFastestSector2Time;
        public float mWorldFastestSector3Time;

        // flags and pits
        public uint mHighestFlagColour;
        public uint mHighestFlagReason;
        public uint mPitMode;
        public uint mPitSchedule;

        // car state
        public uint mCarFlags;
        public float mOilTempCelsius;
        public float mOilPressureKPa;
        public float mWaterTempCelsius;
        public float mWaterPressureKPa;
        public float mFuelPressureKPa;
        public float mFuelLevel;
        public float mFuelCapacity;
        public float mSpeed;
        public float mRpm;
        public float mMaxRPM;
        public float mBrake;
        public float mThrottle;
        public float mClutch;
        public float mSteering;
        public int mGear;
        public int mNumGears;
        public float mOdometerKM;
        /// <summary>
        /// A plain one-byte field; the int after it is aligned to the next 4-byte boundary, so
        /// three padding bytes follow.
        /// </summary>
        public byte mAntiLockActive;
        public int mLastOpponentCollisionIndex;
        public float mLastOpponentCollisionMagnitude;
        /// <summary>
        /// Same one-byte bool as mLapInvalidated, again followed by three padding bytes before
        /// mBoostAmount.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool mBoostActive;
        public float mBoostAmount;

        // motion
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mOrientation;
        /// <summary>
        /// Each motion field is a fixed 12-byte block of three floats. The marshaler allocates
        /// fresh arrays on each copy; in a default-constructed struct these arrays are null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mLocalVelocity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mWorldVelocity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mAngularVelocity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mLocalAcceleration;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mWorldAcceleration;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] mExtentsCentre;

        // wheels and tyres
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public uint[] mTyreFlags;
        /// <summary>
        /// Four-element blocks take 16 bytes each for uint and float alike; changing any element
        /// count shifts every later offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public uint[] mTerrain;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreY;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreRPS;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreSlipSpeed;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreGrip;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreHeightAboveGround;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreLateralStiffness;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreWear;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mBrakeDamage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mSuspensionDamage;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mBrakeTempCelsius;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTreadTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreLayerTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreCarcassTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreRimTemp;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreInternalAirTemp;

        // damage
        public uint mCrashState;
        public float mAeroDamage;
        public float mEngineDamage;

        // weather
        public float mAmbientTemperature;
        public float mTrackTemperature;
        public float mRainDensity;
        public float mWindSpeed;
        public float mWindDirectionX;
        public float mWindDirectionY;
        public float mCloudBrightness;

        // version 8+
        public uint mSequenceNumber;
        /// <summary>
        /// Fields under the version comments are declared unconditionally: the layout assumes the
        /// mapping holds all of them, whatever version the game reports.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mWheelLocalPositionY;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mSuspensionTravel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mSuspensionVelocity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mAirPressure;
        public float mEngineSpeed;
        public float mEngineTorque;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public float[] mWings;
        public float mHandBrake;

        // per participant
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public float[] mCurrentSector1Times;
        /// <summary>
        /// Each per-participant float array is StoredParticipantsMax × 4 bytes, and all slots are
        /// copied every time, not just the first mNumParticipants.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public float[] mCurrentSector2Times;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public float[] mCurrentSector3Times;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public float[] mFastestSector1Times;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public float[] mFastestSector2Times;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public float[] mFastestSector3Times;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public float[] mFastestLapTimes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public float[] mLastLapTimes;
        /// <summary>
        /// ArraySubType I1 makes each element one byte, so the block is StoredParticipantsMax
        /// bytes. When that count is not a multiple of 4, the uint array after it starts at the
        /// next 4-byte boundary.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax, ArraySubType = UnmanagedType.I1)] public bool[] mLapsInvalidated;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public uint[] mRaceStates;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public uint[] mPitModes;
        /// <summary>
        /// One flat float block sized three per participant slot; how the values are grouped is
        /// left to whoever reads it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax * 3)] public float[] mOrientations;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public float[] mSpeeds;
        /// <summary>
        /// Kept as one raw byte block of StoredParticipantsMax × StringLengthMax bytes instead of
        /// strings; turning it into names happens outside this struct, and mCarClassNames below
        /// works the same way.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax * AMS2.StringLengthMax)] public byte[] mCarNames;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax * AMS2.StringLengthMax)] public byte[] mCarClassNames;

        public int mEnforcedPitStopLap;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AMS2.StringLengthMax)]
        public string mTranslatedTrackLocation;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AMS2.StringLengthMax)]
        public string mTranslatedTrackVariation;
        public float mBrakeBias;
        public float mTurboBoostPressure;
        /// <summary>
        /// Four fixed-width name slots of TyreCompoundNameLengthMax bytes each in one block, also
        /// left undecoded.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4 * AMS2.TyreCompoundNameLengthMax)] public byte[] mTyreCompound;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public uint[] mPitSchedules;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public uint[] mHighestFlagColours;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public uint[] mHighestFlagReasons;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AMS2.StoredParticipantsMax)] public uint[] mNationalities;
        public float mSnowDensity;

        // AMS2 additions (version 10+)
        public float mSessionDuration;
        public int mSessionAdditionalLaps;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTempLeft;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTempCenter;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mTyreTempRight;
        public uint mDrsState;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] mRideHeight;
        public uint mJoyPad0;
        public uint mDPad;
        public int mAntiLockSetting;
        public int mTractionControlSetting;
        public int mErsDeploymentMode;
        /// <summary>
        /// Another one-byte bool; three padding bytes follow before mClutchTemp.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool mErsAutoModeEnabled;
        public float mClutchTemp;
        public float mClutchWear;
        /// <summary>
        /// mClutchOverheated and mClutchSlipping sit in adjacent bytes, so the int mYellowFlagState
        /// starts after two padding bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool mClutchOverheated;
        [MarshalAs(UnmanagedType.I1)]
        public bool mClutchSlipping;
        /// <summary>
        /// The marshaled size ends with this int, so whatever the game lays out after it is never
        /// read by a copy of this struct.
        /// </summary>
        public int mYellowFlagState;
    }
}
