/*
 * Public static fields shared across the program: serial connections and in-use flags for the
 * handbrake and pedals, a P911 flag, track map and lock list toggles, and simple types holding a
 * list of device firmware versions.
 */
using System;
using System.Collections.Generic;

namespace RaceDirector.Classes;

public static class Globals
{
    public static Serial handbrakeSerial;
    public static Serial pedalsSerial;
    public static bool handbrakeInUse;
    public static bool pedalsInUse;

    public static bool P911InUse;

    public static bool recordTrackmap;
    public static bool relativeLockList;
    public static bool trackLocationLockList;

    public class FwVersions
    {
        public List<Version> version { get; set; }
    }

    public class Version
    {
        public string device { get; set; }
        public double version { get; set; }
    }
}
