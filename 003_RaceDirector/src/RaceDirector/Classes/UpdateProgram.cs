/*
 * Checks online for newer program and firmware releases. CheckNewerVersion first pings a
 * connectivity host, then downloads a JSON version record. It builds a four-part Version from that
 * record, stores it in LatestVersion and compares it with the running assembly's version.
 * GetRemoteLatestFirmwareVersions downloads a JSON list into FirmwareVersions and leaves an empty
 * list on any failure. VersionFooter formats the running version for display.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace RaceDirector.Classes;

internal static class UpdateProgram
{
    public static readonly Version CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;
    
    /// <summary>
    /// Null until CheckNewerVersion parses a server response; set only there.
    /// </summary>
    private static Version _latestVersion;

    public const string HostLocation = "https://updates.example";

    private const string _pingHost = "8.8.8.8";

    /// <summary>
    /// One shared Ping instance serves every connectivity check.
    /// </summary>
    private static readonly Ping Ping = new Ping();

    public static Version LatestVersion => _latestVersion;

    public static List<FirmwareVersion> FirmwareVersions { get; set; }

    public static string VersionFooter
    {
        get
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;

            var infoVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            // The informational version is added in parentheses only when the attribute exists and
            // is not blank, e.g. Version: 1.4.2 (1.4.2-beta); the footer otherwise shows only
            // Major.Minor.Build.
            string suffix = string.IsNullOrWhiteSpace(infoVersion) ? "" : " (" + infoVersion + ")";

            return $"Version: {version.Major}.{version.Minor}.{version.Build}{suffix} | Copyright© 2025 AlnoNor B.V.";
        }
    }

    public static async Task GetRemoteLatestFirmwareVersions()
    {
        try
        {
            using (WebClient wc = new WebClient())
            {
                string serverFWVersionsJson = await wc.DownloadStringTaskAsync(HostLocation + "/fw/versionsV3.html");

                FwVersions serverFWVersions = JsonConvert.DeserializeObject<FwVersions>(serverFWVersionsJson);

                // Each server entry maps to one FirmwareVersion; a malformed version string makes
                // Version.Parse throw, which lands in the catch and empties the list.
                FirmwareVersions = serverFWVersions.version.Select(x => new FirmwareVersion
                {
                    DeviceType = x.device,

                    Version = Version.Parse(x.version),

                    Filehash = x.hash,

                    Build = x.build

                }).ToList();

                Logging.Info($"Firmware versions available from server ({FirmwareVersions.Count} devices):");

                foreach (var fw in FirmwareVersions)
                {
                    Logging.Info($"  {fw.DeviceType}: {fw.Version}");
                }
            }
        }
        catch (Exception ex)
        {
            Logging.Error("Failed to get remote firmware versions: " + ex.Message);

            // After a failure callers see an empty list rather than null.
            FirmwareVersions = new List<FirmwareVersion>();
        }
    }

    public static async Task<bool> CheckNewerVersion()
    {
        Logging.Info("Checking for newer version");

        if (!await IsConnectedToInternet())
        {
            Logging.Warn("Could not connect to the internet, aborting update check");

            return false;
        }

        using WebClient client = new WebClient();

        {
            try
            {
                SettingsManager.Read();

                Logging.Info("Starting update request");

                string latestVersion = HostLocation + "/srd/srdversionv2.html";

                string response = await client.DownloadStringTaskAsync(latestVersion);

                var versionInfo = JsonConvert.DeserializeObject<SoftwareVersion>(response);

                _latestVersion = new Version(versionInfo.version, versionInfo.build, versionInfo.beta, versionInfo.revision);

                Logging.Info($"Current version: {CurrentVersion}");

                Logging.Info($"Latest version: {_latestVersion}");

                return versionInfo.program == "AlnoNor Race Director" && (_latestVersion > CurrentVersion);
            }
            catch (Exception error) when (error is SystemException || error is JsonException)
            {
                // The filter catches system and JSON errors, which include WebClient network
                // failures and a null parse result; other exception types propagate to the caller.
                Logging.Error(error.ToString());

                return false;
            }
        }
    }

    public static async Task<bool> IsConnectedToInternet()
    {
        try
        {
            // Uses the configured host when settings provide one, else the default, with a
            // two-second timeout; a timeout returns a non-success status rather than throwing.
            var reply = await Ping.SendPingAsync(SettingsManager.ActiveSettings?.ConnectivityCheckHost ?? _pingHost, 2000); 

            if (reply?.Status == IPStatus.Success)
            {
                Logging.Info("Ping to DNS successful");

                return true;
            }
            else
            {
                Logging.Warn("Ping to DNS failed, an internet connection is required for some features to function correctly.");

                return false;
            }
        }
        catch
        {
            // Exceptions such as an unresolvable host name are treated the same as a failed reply.
            Logging.Warn("Ping to DNS failed, an internet connection is required for some features to function correctly.");

            return false;
        }
    }
}
