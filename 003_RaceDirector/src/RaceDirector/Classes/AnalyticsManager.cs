/*
 * Sends a single HTTP GET to a fixed counter endpoint when analytics are enabled in the active
 * settings, ignores the response body, and logs any failure.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace RaceDirector.Classes;

internal static class AnalyticsManager
{
    private static readonly HttpClient Client = new();

    internal static async Task ReportUserDetails()
    {
        // Returns before any network call when the user has turned analytics off.
        if (!SettingsManager.ActiveSettings.AnalyticsEnabled) return;
        try
        {
            await Client.GetStringAsync(new Uri("http://stats.example:888/srdcounter/index.php"));
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so callers never see a failed report.
            Logging.Error($"{ex}");
        }
    }
}
