/*
 * Gathers the numeric codes, array sizes and bit masks used to read a shared memory block, along
 * with one helper that turns fixed-size, zero-padded byte fields into strings. The class keeps no
 * state, so its members can be used in any order.
 */
using System.Text;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Constants and helpers for AMS2's shared memory in Project CARS 2 shared memory mode (version 14)
    /// </summary>
    internal static class AMS2
    {
        public const string SharedMemoryName = "$pcars2$";
        public const int SharedMemoryVersion = 14;
        /// <summary>
        /// A string field can fill all of these bytes with no zero terminator; DecodeString handles
        /// that by decoding the whole array.
        /// </summary>
        public const int StringLengthMax = 64;
        public const int StoredParticipantsMax = 64;
        public const int TyreCompoundNameLengthMax = 40;

        // tyre indices into the mTyre* arrays
        public const int TyreFrontLeft = 0;
        /// <summary>
        /// These indices run from 0 to 3, so each per-tyre array holds four entries in this order.
        /// </summary>
        public const int TyreFrontRight = 1;
        public const int TyreRearLeft = 2;
        public const int TyreRearRight = 3;

        // eGameState
        public const uint GameExited = 0;
        public const uint GameFrontEnd = 1;
        public const uint GameIngamePlaying = 2;
        public const uint GameIngamePaused = 3;
        public const uint GameIngameInMenuTimeTicking = 4;
        public const uint GameIngameRestarting = 5;
        public const uint GameIngameReplay = 6;
        public const uint GameFrontEndReplay = 7;

        // eSessionState
        public const uint SessionInvalid = 0;
        public const uint SessionPractice = 1;
        public const uint SessionTest = 2;
        public const uint SessionQualify = 3;
        public const uint SessionFormationLap = 4;
        public const uint SessionRace = 5;
        public const uint SessionTimeAttack = 6;

        // eFlagColours
        public const uint FlagColourNone = 0;
        public const uint FlagColourGreen = 1;
        public const uint FlagColourBlue = 2;
        public const uint FlagColourWhiteSlowCar = 3;
        public const uint FlagColourWhiteFinalLap = 4;
        public const uint FlagColourRed = 5;
        public const uint FlagColourYellow = 6;
        public const uint FlagColourDoubleYellow = 7;
        public const uint FlagColourBlackAndWhite = 8;
        public const uint FlagColourBlackOrangeCircle = 9; // meatball
        public const uint FlagColourBlack = 10;
        public const uint FlagColourChequered = 11;

        // ePitMode
        public const uint PitModeNone = 0;
        public const uint PitModeDrivingIntoPits = 1;
        public const uint PitModeInPit = 2;
        public const uint PitModeDrivingOutOfPits = 3;
        public const uint PitModeInGarage = 4;
        public const uint PitModeDrivingOutOfGarage = 5;

        // eCarFlags
        public const uint CarHeadlight = 1 << 0;
        /// <summary>
        /// These are single-bit masks, not exclusive codes like the values above, so several can be
        /// set at once and each is tested with a bitwise AND; for example, a value of 0x42 means
        /// engine active (2) plus TCS (64).
        /// </summary>
        public const uint CarEngineActive = 1 << 1;
        public const uint CarEngineWarning = 1 << 2;
        public const uint CarSpeedLimiter = 1 << 3;
        public const uint CarAbs = 1 << 4; // raw intervention flag, not used here
        public const uint CarHandbrake = 1 << 5;
        public const uint CarTcs = 1 << 6;
        public const uint CarScs = 1 << 7;

        // sDrsState
        public const uint DrsInstalled = 1 << 0;
        /// <summary>
        /// As with the car flags, these bits combine; for example, 0x19 is installed (1) plus
        /// available now (8) plus active (16).
        /// </summary>
        public const uint DrsZoneRules = 1 << 1;
        public const uint DrsAvailableNext = 1 << 2;
        public const uint DrsAvailableNow = 1 << 3;
        public const uint DrsActive = 1 << 4;

        // yellow flag states
        public const int YfsNone = 0;

        // eERSDeploymentMode
        public const int ErsDeploymentModeNone = 0;

        /// <summary>
        /// Decode a fixed-size null-padded UTF-8 byte array from the shared memory struct
        /// </summary>
        public static string DecodeString(byte[] raw)
        {
            if (raw == null)
            {
                // A null array gives an empty string instead of an exception.
                return "";
            }

            // The first zero byte ends the text; for example, {0x41, 0x42, 0, 0} gives a length of
            // 2 and decodes to "AB".
            int length = System.Array.IndexOf(raw, (byte)0);
            if (length < 0)
            {
                length = raw.Length;
            }

            // Bytes after the first zero are ignored even if they are not zero. A multi-byte
            // character cut off at the end of the array decodes as U+FFFD.
            return Encoding.UTF8.GetString(raw, 0, length);
        }
    }
}
