/*
 * Wraps a PacketCarTelemetry2Data as a HeaderPacket; only its constructor sets the property.
 */
namespace F26;
public class CarTelemetry2Packet : HeaderPacket
{
    public CarTelemetry2Packet(PacketCarTelemetry2Data telemetry2)
    {
        Telemetry2 = telemetry2;
    }
    public PacketCarTelemetry2Data Telemetry2 { get; private set; }
}
