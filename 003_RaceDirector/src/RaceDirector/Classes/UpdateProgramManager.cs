/*
 * Plain data holders for version information with no behaviour of their own: the numeric parts of
 * a program's version, one device's firmware version with its hash and build, and a list of
 * per-device firmware entries kept entirely as strings.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Net.NetworkInformation;

namespace RaceDirector.Classes;

public class SoftwareVersion
{
    public string? program;

    public int version;

    public int build;

    public int beta;

    public int revision;
}

public class FirmwareVersion
{
    public string DeviceType { get; set; }

    public Version Version { get; set; }

    public string Filehash { get; set; }

    public string Build { get; set; }
}

public class FwVersions
{
    public List<FirmwareVersionDetails> version { get; set; }
}

public class FirmwareVersionDetails
{
    public string device { get; set; }

    public string version { get; set; }

    public string hash { get; set; }

    public string build { get; set; }
}
