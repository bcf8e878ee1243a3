/*
 * Wraps a parsed car telemetry struct as the payload of the TelemetryUpdated event.
 */
namespace F23
{
    public class CarTelemetryPacket : HeaderPacket
    {
        public PacketCarTelemetryData Telemetry { get; private set; }

        public CarTelemetryPacket(PacketCarTelemetryData telemetry)
        {
            Telemetry = telemetry;
        }
    }
}
