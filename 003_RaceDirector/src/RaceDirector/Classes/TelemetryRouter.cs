/*
 * Counts every incoming raw telemetry packet and sends it first to the force-feedback path, then
 * to the display path. The display step runs on a thread-pool task: DisplayProcessor converts the
 * packet, and the result is published to SimConnectorManager.SimDataStruct unless the test modal
 * is open. Three static counters are shared across calls, reported by GetStatistics and zeroed by
 * ResetStatistics.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace RaceDirector.Classes
{
    public static class TelemetryRouter
    {
        private static int _totalPacketsReceived = 0;
        private static int _ffbPacketsRouted = 0;
        private static int _displayPacketsRouted = 0;

        public static void Route(RawTelemetryData rawData)
        {
            // This is counted before routing, so Total also includes packets whose routing later
            // throws.
            _totalPacketsReceived++;

            try
            {
                RouteToFFB(rawData);
                RouteToDisplay(rawData);
            }
            catch (Exception ex)
            {
                Logging.Error("TelemetryRouter: Error routing telemetry: " + ex.Message);
            }
        }

        private static void RouteToFFB(RawTelemetryData raw)
        {
            // Packets that arrive off track, or while no FFB device is connected, are not counted
            // as FFB-routed.
            if (!raw.IsOnTrack || !FFBManager.IsConnected)
                return;

            _ffbPacketsRouted++;
        }

        private static void RouteToDisplay(RawTelemetryData raw)
        {
            Task.Run(() =>
            {
                try
                {
                    var simData = DisplayProcessor.ProcessTelemetry(raw);

                    // While the test modal is open, the processed data is discarded, but the
                    // packet is still counted as display-routed below.
                    if (!SimConnectorManager.IsTestModalOpen)
                    {
                        SimConnectorManager.SimDataStruct = simData;
                    }

                    _displayPacketsRouted++;
                }
                catch (Exception ex)
                {
                    Logging.Error("TelemetryRouter: Display processing error: " + ex.Message);
                }
            });
        }

        public static string GetStatistics()
        {
            return $"TelemetryRouter: Total={_totalPacketsReceived}, " +
                   $"FFB={_ffbPacketsRouted}, Display={_displayPacketsRouted}";
        }

        public static void ResetStatistics()
        {
            _totalPacketsReceived = 0;
            _ffbPacketsRouted = 0;
            _displayPacketsRouted = 0;
        }
    }
}
