/*
 * Wraps a PacketCarTelemetryData as a HeaderPacket, stored unchecked and assigned only at
 * construction.
 */
namespace F26;
public class CarTelemetryPacket : HeaderPacket
{
    public CarTelemetryPacket(PacketCarTelemetryData telemetry)
    {
        Telemetry = telemetry;
    }
    public PacketCarTelemetryData Telemetry { get; private set; }
}
