/*
 * Keeps shared static per-car lists for a DDU10 dash and turns two of them into fixed 15-slot
 * arrays inside the shared sim data. sortRelative orders cars by gap and sortTimeTable by race
 * position. Each method drops null entries, trims its list in place to a 15-entry window around
 * the player, and copies the result into relativeInfo_DDU10 or standingsInfo_DDU10, padding unused
 * slots. It then assigns the data back to SimConnectorManager.SimDataStruct unless the test modal
 * is open. The other classes are plain holders for positions, gaps, times and coordinates.
 */
using System;
using System.Collections.Generic;
using SimDataStruct;

namespace RaceDirector.Classes.devices.SimDash.dashes
{
    public class trackMap_ddu10
    {
        public static List<TrackLocation_ddu10> trackLocation = new List<TrackLocation_ddu10>();
        /// <summary>
        /// sortRelative sorts and trims this list itself, so after a call it holds at most 15
        /// entries, even if it started with more.
        /// </summary>
        public static List<Relative_ddu10> relative = new List<Relative_ddu10>();
        /// <summary>
        /// sortTimeTable sorts and trims this list itself in the same way, so it also ends with at
        /// most 15 entries.
        /// </summary>
        public static List<TimeTable_ddu10> timeTable = new List<TimeTable_ddu10>();
        private static List<DotList_ddu10> dotList = new List<DotList_ddu10>();

        /// <summary>
        /// Fills the 15 relative slots with the cars nearest the player by gap, keeping the player
        /// near the middle of the window when possible.
        /// </summary>
        public static void sortRelative()
        {
            DataStruct _simData = SimConnectorManager.SimDataStruct;
            relative.RemoveAll(r => r == null); // Remove null entries
            // On an empty list the method returns before writing any slot or assigning
            // SimDataStruct, so the dash slots keep whatever they held before.
            if (relative.Count == 0) return; // Skip if empty after filtering

            relative.Sort((x, y) =>
            {
                if (x == null && y == null) return 0;
                if (x == null) return 1;
                if (y == null) return -1;
                // Compares y with x, so the largest gap comes first; for example, gaps 3.0, -1.2
                // and 0.5 end up in the order 3.0, 0.5, -1.2.
                return y.relative.CompareTo(x.relative);
            });

            // Gives -1 when no entry matches playerID, which the trimming below treats like a
            // player near the top.
            int indexOfPlayer = relative.FindIndex(a => a != null && a.id == _simData.playerID);

            int maxEntries = 15;
            if (relative.Count > maxEntries)
            {
                // The half-window is (15-1)/2 = 7. For example, with 30 cars and the player at
                // index 12, the first 5 entries are removed, which puts the player at index 7, and
                // the 10 entries past index 15 are then dropped.
                if (indexOfPlayer > (maxEntries - 1) / 2 && indexOfPlayer < relative.Count - (maxEntries - 1) / 2)
                {
                    relative.RemoveRange(0, (indexOfPlayer - ((maxEntries - 1) / 2)));
                    relative.RemoveRange(maxEntries, (relative.Count - maxEntries));
                }
                else if (indexOfPlayer > (maxEntries - 1) / 2)
                {
                    // The player is within the last 7 entries, so only the last 15 entries are
                    // kept.
                    relative.RemoveRange(0, (relative.Count - maxEntries));
                }
                else if (indexOfPlayer < relative.Count - (maxEntries - 1) / 2)
                {
                    // The player is in the first 8 entries or not found, so only the first 15
                    // entries are kept.
                    relative.RemoveRange(maxEntries, (relative.Count - maxEntries));
                }
            }

            int actualEntries = relative.Count;
            // All 15 slots are written on every call, so slots beyond the list's length are
            // cleared rather than left stale.
            for (int i = 0; i < maxEntries; i++)
            {
                if (i < actualEntries)
                {
                    _simData.relativeInfo_DDU10[i].id = relative[i].id;
                    _simData.relativeInfo_DDU10[i].position = relative[i].position;
                    _simData.relativeInfo_DDU10[i].name = relative[i].name;
                    _simData.relativeInfo_DDU10[i].relative = relative[i].relative;
                }
                else
                {
                    // An id of -1 with an empty name marks a slot that has no car.
                    _simData.relativeInfo_DDU10[i].id = -1;
                    _simData.relativeInfo_DDU10[i].position = 0;
                    _simData.relativeInfo_DDU10[i].name = "";
                    _simData.relativeInfo_DDU10[i].relative = 0;
                }
            }

            // Only update SimDataStruct if test modal isn't open (frequent update - relative positions)
            if (!SimConnectorManager.IsTestModalOpen)
            {
                // Publishes the edited data; while the test modal is open the write is skipped.
                SimConnectorManager.SimDataStruct = _simData;
            }
        }

        /// <summary>
        /// Fills the 15 standings slots in position order, always keeping the leader in slot 0 once
        /// trimming applies.
        /// </summary>
        public static void sortTimeTable()
        {
            DataStruct _simData = SimConnectorManager.SimDataStruct;
            // Allocates 15 standings when the array is missing, matching maxEntries, so the copy
            // loop below has slots to write.
            if (_simData.standingsInfo_DDU10 == null) _simData.standingsInfo_DDU10 = new Standings[15];

            timeTable.RemoveAll(t => t == null); // Remove null entries
            if (timeTable.Count == 0) return; // Skip if empty after filtering

            timeTable.Sort((x, y) =>
            {
                if (x == null && y == null) return 0;
                if (x == null) return 1;
                if (y == null) return -1;
                // Sorts ascending, so the lowest position number (the leader) comes first.
                return x.position.CompareTo(y.position);
            });

            int indexOfPlayer = timeTable.FindIndex(a => a != null && a.id == _simData.playerID);
            
            int maxEntries = 15;
            if (timeTable.Count > maxEntries)
            {
                // With no player found, the top 15 positions are kept.
                if (indexOfPlayer == -1)
                {
                    timeTable.RemoveRange(maxEntries, (timeTable.Count - maxEntries));
                }
                else if (indexOfPlayer > (maxEntries - 1) / 2 && indexOfPlayer < timeTable.Count - (maxEntries - 1) / 2)
                {
                    // Keeps entry 0 and removes the index-8 entries after it. For example, with 30
                    // cars and the player at 12, entries 1 to 4 go, the player lands in slot 8,
                    // and trimming to 15 leaves 6 cars after the player.
                    timeTable.RemoveRange(1, ((indexOfPlayer - 1) - ((maxEntries - 1) / 2)));
                    timeTable.RemoveRange(maxEntries, (timeTable.Count - maxEntries));
                }
                else if (indexOfPlayer > (maxEntries - 1) / 2)
                {
                    // The player is near the end, so the leader is kept along with the last 14
                    // entries.
                    timeTable.RemoveRange(1, (timeTable.Count - maxEntries));
                }
                else if (indexOfPlayer < timeTable.Count - (maxEntries - 1) / 2)
                {
                    timeTable.RemoveRange(maxEntries, (timeTable.Count - maxEntries));
                }
            }

            int actualEntries = timeTable.Count;
            for (int i = 0; i < maxEntries; i++)
            {
                if (i < actualEntries)
                {
                    _simData.standingsInfo_DDU10[i].id = timeTable[i].id;
                    _simData.standingsInfo_DDU10[i].position = timeTable[i].position;
                    _simData.standingsInfo_DDU10[i].name = timeTable[i].name;
                    // The entry's time value goes into the standing's lapTime field.
                    _simData.standingsInfo_DDU10[i].lapTime = timeTable[i].time;
                }
                else
                {
                    _simData.standingsInfo_DDU10[i].id = -1;
                    _simData.standingsInfo_DDU10[i].position = 0;
                    _simData.standingsInfo_DDU10[i].name = "";
                    _simData.standingsInfo_DDU10[i].lapTime = 0;
                }
            }

            // Only update SimDataStruct if test modal isn't open (frequent update - standings)
            if (!SimConnectorManager.IsTestModalOpen)
            {
                SimConnectorManager.SimDataStruct = _simData;
            }
        }
    }
    /// <summary>
    /// Track position of one car, with its initials and a pit-road flag.
    /// </summary>
    public class TrackLocation_ddu10
    {
        public int id;
        public float location;
        public string initials;
        public bool onPitRoad;

        public TrackLocation_ddu10(int id, float location, string initials, bool onPitRoad)
        {
            this.id = id;
            this.location = location;
            this.initials = initials;
            this.onPitRoad = onPitRoad;
        }
    }
    /// <summary>
    /// One car's gap to the player in seconds; sortRelative orders by it, largest first, and
    /// matches id against playerID.
    /// </summary>
    public class Relative_ddu10
    {
        public int id;
        public float relative; //Difference in seconds
        public string name;
        public int position;

        public Relative_ddu10(int id, float relative, string name, int position)
        {
            this.id = id;
            this.relative = relative;
            this.name = name;
            this.position = position;
        }
    }
    /// <summary>
    /// Note the constructor order here is name, time, id, position, unlike Relative_ddu10, which
    /// takes id first.
    /// </summary>
    public class TimeTable_ddu10
    {
        public string name;
        public float time;
        public int id;
        public int position;

        public TimeTable_ddu10(string name, float time, int id, int position)
        {
            this.name = name;
            this.time = time;
            this.id = id;
            this.position = position;
        }
    }
    /// <summary>
    /// A pair of double coordinates for a single point.
    /// </summary>
    public class DotList_ddu10
    {
        public double x;
        public double y;

        public DotList_ddu10(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// Same shared lists as trackMap_ddu10, but using the plain entry types and with no sorting
    /// methods.
    /// </summary>
    public class trackMap
    {
        public static List<TrackLocation> trackLocation = new List<TrackLocation>();
        public static List<Relative> relative = new List<Relative>();
        public static List<TimeTable> timeTable = new List<TimeTable>();
    }
    public class TrackLocation
    {
        public int id;
        public float location;
        public string initials;
        public bool onPitRoad;

        public TrackLocation(int id, float location, string initials, bool onPitRoad)
        {
            this.id = id;
            this.location = location;
            this.initials = initials;
            this.onPitRoad = onPitRoad;
        }
    }
    public class Relative
    {
        public int id;
        public float relative; //Difference in seconds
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
    public class TimeTable
    {
        public string name;
        public float time;
        public int id;
        public int position;

        public TimeTable(string name, float time, int id, int position)
        {
            this.name = name;
            this.time = time;
            this.id = id;
            this.position = position;
        }
    }
    /// <summary>
    /// Integer x/y pair, unlike the double fields of DotList.
    /// </summary>
    public class Coords
    {
        public int x { get; set; }
        public int y { get; set; }
    }
    public class DotList
    {
        public double x;
        public double y;

        public DotList(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
