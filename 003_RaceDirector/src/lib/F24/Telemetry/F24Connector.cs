/*
 * Receives UDP datagrams on a port, reads the packet id in each one's header and copies the whole
 * datagram into the matching packed struct. It then raises that packet type's event with the
 * struct wrapped in a small class. StartConnector starts a chain of asynchronous receives. Each
 * ReceiveCallback ends one receive, processes it and only then starts the next, so datagrams are
 * handled one at a time on an IO thread, and handlers run there. StopConnector clears _running and
 * closes the socket, which ends the chain.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using RaceDirector.Classes;

// F1 24 UDP telemetry (namespace F24), in the shape of the F23 and F25 parts: a connector that listens on a UDP port,
// parses each datagram by its packet id and raises one event per packet type that F1_24 reads.
namespace F24
{
    /// <summary>
    /// Each of these classes carries one parsed packet struct as an event argument, set once in its
    /// constructor.
    /// </summary>
    public class CarMotionPacket
    {
        public CarMotionPacket(PacketCarMotionData motion) { Motion = motion; }
        public PacketCarMotionData Motion { get; private set; }
    }

    public class SessionPacket
    {
        public SessionPacket(PacketSessionData session) { Session = session; }
        public PacketSessionData Session { get; private set; }
    }

    public class LapDataPacket
    {
        public LapDataPacket(PacketLapData lapData) { LapData = lapData; }
        public PacketLapData LapData { get; private set; }
    }

    public class EventPacket
    {
        public EventPacket(PacketEventData eventData) { EventData = eventData; }
        public PacketEventData EventData { get; private set; }
    }

    public class CarSetupPacket
    {
        public CarSetupPacket(PacketCarSetupData carSetupData) { CarSetupData = carSetupData; }
        public PacketCarSetupData CarSetupData { get; private set; }
    }

    public class CarTelemetryPacket
    {
        public CarTelemetryPacket(PacketCarTelemetryData telemetry) { Telemetry = telemetry; }
        public PacketCarTelemetryData Telemetry { get; private set; }
    }

    public class CarStatusPacket
    {
        public CarStatusPacket(PacketCarStatusData carStatusData) { CarStatusData = carStatusData; }
        public PacketCarStatusData CarStatusData { get; private set; }
    }

    public class CarDamagePacket
    {
        public CarDamagePacket(PacketCarDamageData carDamageData) { CarDamageData = carDamageData; }
        public PacketCarDamageData CarDamageData { get; private set; }
    }

    public class SessionHistoryPacket
    {
        public SessionHistoryPacket(PacketSessionHistoryData sessionHistoryData) { SessionHistoryData = sessionHistoryData; }
        public PacketSessionHistoryData SessionHistoryData { get; private set; }
    }

    public class TyreSetPacket
    {
        public TyreSetPacket(PacketTyreSetsData tyreSetsData) { TyreSetsData = tyreSetsData; }
        public PacketTyreSetsData TyreSetsData { get; private set; }
    }

    public class ExMotionPacket
    {
        public ExMotionPacket(PacketMotionExData motionExData) { MotionExData = motionExData; }
        public PacketMotionExData MotionExData { get; private set; }
    }

    public class F24Connector
    {
        public event EventHandler<CarMotionPacket> MotionUpdated;
        public event EventHandler<SessionPacket> SessionUpdated;
        public event EventHandler<LapDataPacket> LapDataUpdated;
        public event EventHandler<EventPacket> EventDataUpdated;
        public event EventHandler<CarSetupPacket> CarSetupUpdated;
        public event EventHandler<CarTelemetryPacket> TelemetryUpdated;
        public event EventHandler<CarStatusPacket> CarStatusUpdated;
        public event EventHandler<CarDamagePacket> CarDamageUpdated;
        public event EventHandler<SessionHistoryPacket> SessionHistoryUpdated;
        public event EventHandler<TyreSetPacket> TyreSetUpdated;
        public event EventHandler<ExMotionPacket> MotionExUpdated;

        private UdpClient _udpClient;
        /// <summary>
        /// Read by each callback. Once it is false, the callback neither reads nor rearms.
        /// </summary>
        private bool _running = false;

        public void StartConnector(int port)
        {
            _running = true;
            // Binding a port that is already in use throws SocketException to the caller.
            _udpClient = new UdpClient(port);
            // The client travels as state, so each callback keeps using the socket its chain
            // started on, even if _udpClient is later replaced.
            _udpClient.BeginReceive(ReceiveCallback, _udpClient);
        }

        public void StopConnector()
        {
            _running = false;
            // Closing makes the pending receive complete. Its EndReceive then throws
            // ObjectDisposedException, which ends the chain.
            _udpClient?.Close();
            _udpClient?.Dispose();
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            UdpClient udpClient = (UdpClient)ar.AsyncState;
            IPEndPoint endpoint = null;

            if (_running)
            {
                try
                {
                    ProcessPacket(udpClient.EndReceive(ar, ref endpoint));
                }
                catch (ObjectDisposedException)
                {
                    // The socket is closed, so the chain ends without rearming.
                    return;
                }
                catch (SocketException ex)
                {
                    // Only this datagram is lost; the receive is rearmed below.
                    Logging.Warn("F1 24 UDP receive failed: " + ex.Message);
                }
                try
                {
                    // If the socket closes between processing and this call, the exception is
                    // swallowed and the chain stops.
                    udpClient.BeginReceive(ReceiveCallback, udpClient);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private void ProcessPacket(byte[] data)
        {
            // With Pack = 1 the header is 29 bytes (2 + 5×1 + 8 + 4 + 4 + 4 + 2×1), so datagrams
            // of 28 bytes or fewer are dropped.
            if (data.Length < Marshal.SizeOf<PacketHeader>())
            {
                return;
            }

            // The header is parsed only to read the id. Ids 4, 8, 9 and any value above 13 raise
            // nothing.
            switch (ByteArrayToData<PacketHeader>(data).m_packetId)
            {
                // With no subscriber, ?. skips evaluating the argument, so nothing is parsed.
                // Parsing inside the lambda also puts parse errors under Raise's catch.
                case 0: Raise(() => MotionUpdated?.Invoke(this, new CarMotionPacket(ByteArrayToData<PacketCarMotionData>(data)))); break;
                case 1: Raise(() => SessionUpdated?.Invoke(this, new SessionPacket(ByteArrayToData<PacketSessionData>(data)))); break;
                case 2: Raise(() => LapDataUpdated?.Invoke(this, new LapDataPacket(ByteArrayToData<PacketLapData>(data)))); break;
                case 3: Raise(() => EventDataUpdated?.Invoke(this, new EventPacket(ByteArrayToData<PacketEventData>(data)))); break;
                case 5: Raise(() => CarSetupUpdated?.Invoke(this, new CarSetupPacket(ByteArrayToData<PacketCarSetupData>(data)))); break;
                case 6: Raise(() => TelemetryUpdated?.Invoke(this, new CarTelemetryPacket(ByteArrayToData<PacketCarTelemetryData>(data)))); break;
                case 7: Raise(() => CarStatusUpdated?.Invoke(this, new CarStatusPacket(ByteArrayToData<PacketCarStatusData>(data)))); break;
                case 10: Raise(() => CarDamageUpdated?.Invoke(this, new CarDamagePacket(ByteArrayToData<PacketCarDamageData>(data)))); break;
                case 11: Raise(() => SessionHistoryUpdated?.Invoke(this, new SessionHistoryPacket(ByteArrayToData<PacketSessionHistoryData>(data)))); break;
                case 12: Raise(() => TyreSetUpdated?.Invoke(this, new TyreSetPacket(ByteArrayToData<PacketTyreSetsData>(data)))); break;
                case 13: Raise(() => MotionExUpdated?.Invoke(this, new ExMotionPacket(ByteArrayToData<PacketMotionExData>(data)))); break;
            }
        }

        // A handler's exception must not end the receive loop (it runs on the socket's IO thread).
        private static void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                // Concatenating ex logs its type, message and stack trace.
                Logging.Error("F1 24 packet handler failed: " + ex);
            }
        }

        /// <summary>
        /// Reads from byte 0, which works because every packet struct begins with PacketHeader.
        /// Bytes past SizeOf&lt;T&gt; are ignored. For example, PacketSessionHistoryData is 31
        /// bytes, so any datagram of 31 bytes or more fills it.
        /// </summary>
        private static T ByteArrayToData<T>(byte[] bytes)
        {
            if (bytes.Length < Marshal.SizeOf<T>())
            {
                // A datagram that is too short yields default: the header is all zero and any
                // array fields are null.
                return default;
            }

            // Pinning stops the GC from moving the array while its address is read.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                // Freeing in finally releases the pin even when marshaling throws.
                handle.Free();
            }
        }
    }
}
