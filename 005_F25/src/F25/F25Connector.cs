/*
 * Listens for UDP datagrams on a local port and turns each one into a typed packet event.
 * StartConnector binds a UdpClient and starts an asynchronous receive. ReceiveCallback hands each
 * datagram to ProcessPacket and then starts the next receive, continuing until StopConnector
 * clears _running and closes the client. ProcessPacket reads the header's packet id, marshals the
 * whole buffer into the matching struct through ByteArrayToData, caches it in a field and raises
 * that kind's event with a small wrapper object. Handlers therefore run on the thread that
 * completes the receive, one datagram at a time.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Net;

namespace F25
{
    /// <summary>
    /// Wraps a parsed motion struct for MotionUpdated; the private setter means only the
    /// constructor assigns the value.
    /// </summary>
    public class CarMotionPacket : HeaderPacket
    {
        public CarMotionPacket(PacketCarMotionData motion) { Motion = motion; }
        public PacketCarMotionData Motion { get; private set; }
    }
    /// <summary>
    /// Wraps a parsed session struct for SessionUpdated.
    /// </summary>
    public class SessionPacket : HeaderPacket
    {
        public SessionPacket(PacketSessionData session) { Session = session; }
        public PacketSessionData Session { get; private set; }
    }
    /// <summary>
    /// Wraps lap data for LapDataUpdated; unlike most wrappers here it does not derive from
    /// HeaderPacket, so it cannot be handled as one.
    /// </summary>
    public class LapDataPacket
    {
        public LapDataPacket(PacketLapData lapData) { LapData = lapData; }
        public PacketLapData LapData { get; private set; }
    }
    /// <summary>
    /// Wraps event data for EventDataUpdated and, like LapDataPacket, does not derive from
    /// HeaderPacket.
    /// </summary>
    public class EventPacket
    {
        public EventPacket(PacketEventData eventData) { EventData = eventData; }
        public PacketEventData EventData { get; private set; }
    }
    public class ParticipantsPacket : HeaderPacket
    {
        public ParticipantsPacket(PacketParticipantsData participantsData) { ParticipantsData = participantsData; }
        public PacketParticipantsData ParticipantsData { get; private set; }
    }

    public class CarSetupPacket : HeaderPacket
    {
        public CarSetupPacket(PacketCarSetupData carSetupData) { this.CarSetupData = carSetupData; }
        public PacketCarSetupData CarSetupData { get; private set; }
    }
    public class CarTelemetryPacket : HeaderPacket
    {
        /// <summary>
        /// The struct is copied into the property on assignment, but its m_carTelemetryData array
        /// is a reference shared with the connector's cached _telemetryData.
        /// </summary>
        public CarTelemetryPacket(PacketCarTelemetryData telemetry) { Telemetry = telemetry; }
        public PacketCarTelemetryData Telemetry { get; private set; }

    }
    /// <summary>
    /// Wraps car status data and does not derive from HeaderPacket.
    /// </summary>
    public class CarStatusPacket
    {
        public CarStatusPacket(PacketCarStatusData carStatusData) { this.CarStatusData = carStatusData; }
        public PacketCarStatusData CarStatusData { get; private set; }
    }
    public class FinalClassificationPacket : HeaderPacket
    {
        public FinalClassificationPacket(PacketFinalClassificationData finalClassificationData) { this.FinalClassificationData = finalClassificationData; }
        public PacketFinalClassificationData FinalClassificationData { get; private set; }
    }
    public class LobbyInfoPacket : HeaderPacket
    {
        public LobbyInfoPacket(PacketLobbyInfoData lobbyInfoData) { this.LobbyInfoData = lobbyInfoData; }
        public PacketLobbyInfoData LobbyInfoData { get; private set; }
    }
    public class CarDamagePacket : HeaderPacket
    {
        public CarDamagePacket(PacketCarDamageData carDamageData) { this.CarDamageData = carDamageData; }
        public PacketCarDamageData CarDamageData { get; private set; }
    }
    public class SessionHistoryPacket : HeaderPacket
    {
        public SessionHistoryPacket(PacketSessionHistoryData sessionHistoryData) { SessionHistoryData = sessionHistoryData; }
        public PacketSessionHistoryData SessionHistoryData { get; private set; }
    }
    /// <summary>
    /// Wraps tyre set data and does not derive from HeaderPacket.
    /// </summary>
    public class TyreSetPacket
    {
        public TyreSetPacket(PacketTyreSetsData tyreSetsData) { TyreSetsData = tyreSetsData; }
        public PacketTyreSetsData TyreSetsData { get; private set; }
    }
    public class ExMotionPacket : HeaderPacket
    {
        public ExMotionPacket(PacketMotionExData motionExData) { MotionExData = motionExData; }
        public PacketMotionExData MotionExData { get; private set; }
    }
    public class TimeTrialPacket : HeaderPacket
    {
        public TimeTrialPacket(PacketTimeTrialData timeTrialData) { this.TimeTrialData = timeTrialData; }
        public PacketTimeTrialData TimeTrialData { get; private set; }
    }
    /// <summary>
    /// Wraps lap position data and does not derive from HeaderPacket.
    /// </summary>
    public class LapPositionPacket
    {
        public LapPositionPacket(PacketLapPositionData lapPositionData) { LapPositionData = lapPositionData; }
        public PacketLapPositionData LapPositionData { get; private set; }
    }

    /// <summary>
    /// Common base for most wrappers; it has no members, so it only groups the types.
    /// </summary>
    public class HeaderPacket
    {
        public HeaderPacket() { }
    }

    public class F25Connector
    {
        public delegate void MotionUpdatedHandler(object sender, CarMotionPacket e);
        public delegate void SessionUpdatedHandler(object sender, SessionPacket e);
        public delegate void LapDataUpdatedHandler(object sender, LapDataPacket e);
        public delegate void EventDataUpdatedHandler(object sender, EventPacket e);
        public delegate void ParticipantsUpdatedHandler(object sender, ParticipantsPacket e);
        public delegate void CarSetupUpdatedHandler(object sender, CarSetupPacket e);
        public delegate void TelemetryUpdatedHandler(object sender, CarTelemetryPacket e);
        public delegate void CarStatusUpdatedHandler(object sender, CarStatusPacket e);
        public delegate void FinalClassificationsUpdatedHandler(object sender, FinalClassificationPacket e);
        public delegate void LobbyInfoUpdatedHandler(object sender, LobbyInfoPacket e);
        public delegate void CarDamageUpdatedHandler(object sender, CarDamagePacket e);
        public delegate void SessionHistoryUpdatedHandler(object sender, SessionHistoryPacket e);
        public delegate void TyreSetUpdatedHandler(object sender, TyreSetPacket e);
        public delegate void MotionExUpdatedHandler(object sender, ExMotionPacket e);
        public delegate void TimeTrialUpdateHandler(object sender, TimeTrialPacket e);
        public delegate void LapPositionUpdateHandler(object sender, LapPositionPacket e);

        /// <summary>
        /// Each event is raised synchronously inside ProcessPacket; an exception thrown by a
        /// handler is caught there and printed, so the receive loop keeps running.
        /// </summary>
        public event MotionUpdatedHandler MotionUpdated;
        public event SessionUpdatedHandler SessionUpdated;
        public event LapDataUpdatedHandler LapDataUpdated;
        public event EventDataUpdatedHandler EventDataUpdated;
        public event ParticipantsUpdatedHandler ParticipantsUpdated;
        public event CarSetupUpdatedHandler CarSetupUpdated;
        public event TelemetryUpdatedHandler TelemetryUpdated;
        public event CarStatusUpdatedHandler CarStatusUpdated;

        public event FinalClassificationsUpdatedHandler FinalClassificationsUpdated;
        public event LobbyInfoUpdatedHandler LobbyInfoUpdated;
        public event CarDamageUpdatedHandler CarDamageUpdated;
        public event SessionHistoryUpdatedHandler SessionHistoryUpdated;
        public event TyreSetUpdatedHandler TyreSetUpdated;
        public event MotionExUpdatedHandler MotionExUpdated;
        public event TimeTrialUpdateHandler TimeTrialUpdated;
        public event LapPositionUpdateHandler LapPositionUpdated;

        /// <summary>
        /// StartConnector binds the port passed to it, not this value.
        /// </summary>
        private int _port = 20777;
        private UdpClient _udpClient;
        /// <summary>
        /// Read by ReceiveCallback to decide whether to end the pending receive and start another;
        /// clearing it ends the loop.
        /// </summary>
        private bool _running = false;

        /// <summary>
        /// Each of these cached fields holds the latest packet of its kind and is overwritten on
        /// every arrival from the receive thread.
        /// </summary>
        private PacketHeader _headerData;
        private PacketCarMotionData _motionData;
        private PacketSessionData _sessionData;
        private PacketLapData _lapData;
        private PacketEventData _eventData;
        private PacketParticipantsData _participantsData;
        private PacketCarSetupData _carSetupData;
        private PacketCarTelemetryData _telemetryData;
        private PacketCarStatusData _carStatusData;
        private PacketFinalClassificationData _finalClassificationData;
        private PacketLobbyInfoData _lobbyInfoData;
        private PacketCarDamageData _carDamageData;
        private PacketSessionHistoryData _sessionHistoryData;
        private PacketTyreSetsData _tyreSetData;
        private PacketMotionExData _motionExData;
        private PacketTimeTrialData _timeTrialData;
        private PacketLapPositionData _lapPositionData;

        public F25Connector() { }

        /// <summary>
        /// Must run before StopConnector, which dereferences _udpClient.
        /// </summary>
        public void StartConnector(int port)
        {
            _running = true;
            // Binds the given local port; if another socket already holds it, the constructor
            // throws SocketException and _running stays true.
            this._udpClient = new UdpClient(port);
            // The client is passed as state so the callback works with the instance that started
            // this receive.
            _udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), _udpClient);
        }
        /// <summary>
        /// Clears _running first so a receive that completes during shutdown is ignored; before any
        /// StartConnector call _udpClient is null and Close throws NullReferenceException.
        /// </summary>
        public void StopConnector()
        {
            this._running = false;
            this._udpClient.Close();
            this._udpClient.Dispose();
        }

        /// <summary>
        /// Completes one receive, processes it, then starts the next, so at most one datagram is
        /// handled at a time.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            // Takes the client from the async state rather than _udpClient, so it finishes the
            // receive on the socket that began it.
            UdpClient udpClient = (UdpClient)ar.AsyncState;
            IPEndPoint endpoint = null;

            // When _running is false, the callback neither ends the receive nor starts a new one,
            // which stops the loop.
            if (this._running)
            {
                try
                {
                    // Returns exactly one datagram and fills endpoint with the sender's address.
                    Byte[] receiveBytes = udpClient.EndReceive(ar, ref endpoint);
                    ProcessPacket(receiveBytes);
                }
                catch (SocketException se)
                {
                    // A socket error only skips this datagram; control falls through to start the
                    // next receive.
                    Console.WriteLine("SocketException occurred: " + se.Message);
                }
                catch (ObjectDisposedException)
                {
                    // The client was closed by StopConnector, so no further receive is started.
                    return;
                }



                // The next receive starts only after ProcessPacket and all handlers return;
                // datagrams arriving meanwhile wait in the socket's receive buffer.
                try
                {
                    // Can throw if StopConnector closes the client between the check above and
                    // this call; the empty catch then lets the loop end quietly.
                    udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpClient);
                }
                catch (ObjectDisposedException)
                {
                }
            }

        }

        /// <summary>
        /// Public, so raw datagrams can be fed without a socket; it stores the header in
        /// _headerData and raises at most one event, matched on m_packetId 0 to 15, and ignores any
        /// other id.
        /// </summary>
        public void ProcessPacket(byte[] receiveBytes)
        {
            // A buffer shorter than the header cannot be classified, so it is dropped without any
            // event.
            if (receiveBytes == null || receiveBytes.Length < Marshal.SizeOf<PacketHeader>())
            {
                return;
            }

            // Only the leading header bytes are marshaled here; the rest of the buffer is left for
            // the branch below.
            _headerData = ByteArrayToData<PacketHeader>(receiveBytes);
            // Each branch parses the full buffer again into its struct, whose first field is the
            // header, and wraps both the parse and the event call so one bad packet or handler
            // only prints an error.
            if (_headerData.m_packetId == 0) // Motion
            {
                try
                {
                    // A buffer shorter than PacketCarMotionData yields default(T), and the event
                    // is still raised with that value, whose array fields would be null.
                    _motionData = ByteArrayToData<PacketCarMotionData>(receiveBytes);
                    this.MotionUpdated?.Invoke(this, new CarMotionPacket(_motionData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 1) // Session
            {
                try
                {
                    _sessionData = ByteArrayToData<PacketSessionData>(receiveBytes);
                    this.SessionUpdated?.Invoke(this, new SessionPacket(_sessionData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 2) // Lap
            {
                try
                {
                    _lapData = ByteArrayToData<PacketLapData>(receiveBytes);
                    this.LapDataUpdated?.Invoke(this, new LapDataPacket(_lapData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 3) //Event
            {
                try
                {
                    _eventData = ByteArrayToData<PacketEventData>(receiveBytes);
                    this.EventDataUpdated?.Invoke(this, new EventPacket(_eventData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 4) // Participant
            {
                try
                {
                    _participantsData = ByteArrayToData<PacketParticipantsData>(receiveBytes);
                    this.ParticipantsUpdated?.Invoke(this, new ParticipantsPacket(_participantsData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 5) // CarSetup
            {
                try
                {
                    _carSetupData = ByteArrayToData<PacketCarSetupData>(receiveBytes);
                    this.CarSetupUpdated?.Invoke(this, new CarSetupPacket(_carSetupData));
                }
                catch (Exception ex)
                {
                    // Unlike the other branches, this one prints only the exception message, not
                    // its type and stack trace.
                    Console.WriteLine("Failed to process CarSetup packet: " + ex.Message);
                }
            }
            else if (_headerData.m_packetId == 6) // Telemetry
            {
                try
                {
                    _telemetryData = ByteArrayToData<PacketCarTelemetryData>(receiveBytes);
                    this.TelemetryUpdated?.Invoke(this, new CarTelemetryPacket(_telemetryData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 7) // CarStatus
            {
                try
                {
                    _carStatusData = ByteArrayToData<PacketCarStatusData>(receiveBytes);
                    this.CarStatusUpdated?.Invoke(this, new CarStatusPacket(_carStatusData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 8) // Final
            {
                try
                {
                    _finalClassificationData = ByteArrayToData<PacketFinalClassificationData>(receiveBytes);
                    this.FinalClassificationsUpdated?.Invoke(this, new FinalClassificationPacket(_finalClassificationData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 9) // LobbyInfo
            {
                try
                {
                    _lobbyInfoData = ByteArrayToData<PacketLobbyInfoData>(receiveBytes);
                    this.LobbyInfoUpdated?.Invoke(this, new LobbyInfoPacket(_lobbyInfoData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 10) // CarDamage
            {
                try
                {
                    _carDamageData = ByteArrayToData<PacketCarDamageData>(receiveBytes);
                    this.CarDamageUpdated?.Invoke(this, new CarDamagePacket(_carDamageData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 11) // SessionHistory
            {
                try
                {
                    // Session history may arrive shorter than its struct; ByteArrayToData
                    // zero-pads it instead of returning default.
                    _sessionHistoryData = ByteArrayToData<PacketSessionHistoryData>(receiveBytes);
                    this.SessionHistoryUpdated?.Invoke(this, new SessionHistoryPacket(_sessionHistoryData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 12) // TyreSetData
            {
                try
                {
                    _tyreSetData = ByteArrayToData<PacketTyreSetsData>(receiveBytes);
                    this.TyreSetUpdated?.Invoke(this, new TyreSetPacket(_tyreSetData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 13) // MotionEx
            {
                try
                {
                    _motionExData = ByteArrayToData<PacketMotionExData>(receiveBytes);
                    this.MotionExUpdated?.Invoke(this, new ExMotionPacket(_motionExData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 14) // TimeTrial
            {
                try
                {
                    _timeTrialData = ByteArrayToData<PacketTimeTrialData>(receiveBytes);
                    this.TimeTrialUpdated?.Invoke(this, new TimeTrialPacket(_timeTrialData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else if (_headerData.m_packetId == 15) // LapPositions
            {
                try
                {
                    // Lap position data is the other type that ByteArrayToData zero-pads when the
                    // buffer is short.
                    _lapPositionData = ByteArrayToData<PacketLapPositionData>(receiveBytes);
                    this.LapPositionUpdated?.Invoke(this, new LapPositionPacket(_lapPositionData));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Copies the first Marshal.SizeOf&lt;T&gt;() bytes of the buffer into a T; any bytes past
        /// that size are ignored.
        /// </summary>
        private static T ByteArrayToData<T>(byte[] bytes)
        {
            T parsed = default(T);
            int size = Marshal.SizeOf<T>();
            // Short buffers are handled in two ways depending on T.
            if (bytes.Length < size)
            {
                // For every other type, a short buffer returns default(T) without marshaling.
                if (typeof(T) != typeof(PacketSessionHistoryData) && typeof(T) != typeof(PacketLapPositionData))
                    return parsed;

                // Pads with zeros, for example a 900-byte buffer for a 1000-byte struct becomes
                // 1000 bytes with the last 100 set to zero, so the trailing fields read as zero.
                byte[] padded = new byte[size];
                Buffer.BlockCopy(bytes, 0, padded, 0, bytes.Length);
                bytes = padded;
            }

            // Pinning keeps the array from moving while PtrToStructure reads through its raw
            // address.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                // This is where the exception might be thrown
                parsed = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            catch (Exception ex)
            {
                // A marshaling failure is printed and default(T) is returned instead of throwing.
                Console.WriteLine("Exception occurred during marshaling: " + ex.Message);
            }
            finally
            {
                // Always releases the pin, including after a failure, so the array can be
                // collected or moved again.
                handle.Free();
            }

            // Returns default(T) if marshaling failed, so callers cannot tell a failed parse from
            // a value that was all zeros.
            return parsed;
        }
    }

}
