/*
 * Listens for UDP datagrams on a chosen port, turns each one into the matching packet structure
 * and raises a typed event that carries it. StartConnector opens the socket and arms a single
 * asynchronous receive. ReceiveCallback reads the datagram, parses the shared header to get
 * m_packetId, and parses the whole datagram as the struct for that id. It then stores that struct
 * in a field, raises the event and arms the next receive. Only one receive is outstanding at a
 * time, so handlers run one after another on the thread that runs the callback. StopConnector
 * clears _running and closes the socket, which ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using F23;

namespace F23
{
    public class F23Connector
    {
        /// <summary>
        /// Created by StartConnector and disposed by StopConnector. It is null before the first
        /// start, so StopConnector must not be called before StartConnector.
        /// </summary>
        private UdpClient _udpClient;
        private int _port = 20777;
        /// <summary>
        /// Read by ReceiveCallback; once it is false, a completing receive is neither parsed nor
        /// re-armed.
        /// </summary>
        private bool _running = false;

        /// <summary>
        /// Holds the header of the most recent datagram that passed the length check, including
        /// datagrams whose id matches no branch.
        /// </summary>
        private PacketHeader _headerData;
        /// <summary>
        /// Each field below keeps the last parsed packet of its kind. A new packet replaces the old
        /// one rather than merging with it, and only ReceiveCallback writes these fields.
        /// </summary>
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

        /// <summary>
        /// Each event gets a new wrapper object per datagram. Handlers run synchronously inside
        /// ReceiveCallback, so a slow handler delays reading the next datagram.
        /// </summary>
        public delegate void MotionUpdatedHandler(object sender, CarMotionPacket e);
        public event MotionUpdatedHandler MotionUpdated;

        public delegate void SessionUpdatedHandler(object sender, SessionPacket e);
        public event SessionUpdatedHandler SessionUpdated;

        public delegate void LapDataUpdatedHandler(object sender, LapDataPacket e);
        public event LapDataUpdatedHandler LapDataUpdated;

        public delegate void EventDataUpdatedHandler(object sender, EventPacket e);
        public event EventDataUpdatedHandler EventDataUpdated;

        public delegate void ParticipantsUpdatedHandler(object sender, ParticipantsPacket e);
        public event ParticipantsUpdatedHandler ParticipantsUpdated;

        public delegate void CarSetupUpdatedHandler(object sender, CarSetupPacket e);
        public event CarSetupUpdatedHandler CarSetupUpdated;

        public delegate void TelemetryUpdatedHandler(object sender, CarTelemetryPacket e);
        public event TelemetryUpdatedHandler TelemetryUpdated;

        public delegate void CarStatusUpdatedHandler(object sender, CarStatusPacket e);
        public event CarStatusUpdatedHandler CarStatusUpdated;

        public delegate void FinalClassificationsUpdatedHandler(object sender, FinalClassificationPacket e);
        public event FinalClassificationsUpdatedHandler FinalClassificationsUpdated;

        public delegate void LobbyInfoUpdatedHandler(object sender, LobbyInfoPacket e);
        public event LobbyInfoUpdatedHandler LobbyInfoUpdated;

        public delegate void CarDamageUpdatedHandler(object sender, CarDamagePacket e);
        public event CarDamageUpdatedHandler CarDamageUpdated;

        public delegate void SessionHistoryUpdatedHandler(object sender, SessionHistoryPacket e);
        public event SessionHistoryUpdatedHandler SessionHistoryUpdated;

        public delegate void TyreSetUpdatedHandler(object sender, TyreSetPacket e);
        public event TyreSetUpdatedHandler TyreSetUpdated;

        public delegate void MotionExUpdatedHandler(object sender, ExMotionPacket e);
        public event MotionExUpdatedHandler MotionExUpdated;

        /// <summary>
        /// Binds the port passed in. _running is set before arming so that the first callback is
        /// processed.
        /// </summary>
        public void StartConnector(int port)
        {
            _running = true;
            _udpClient = new UdpClient(port);
            // The client itself is passed as state, so the callback ends the receive on the same
            // instance even if _udpClient is later replaced.
            _udpClient.BeginReceive(ReceiveCallback, _udpClient);
        }

        public void StopConnector()
        {
            // Cleared before Close so that the callback fired for the cancelled receive sees false
            // and returns without calling EndReceive or re-arming.
            _running = false;
            _udpClient.Close();
            _udpClient.Dispose();
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            // The client that started this receive, taken from the state passed to BeginReceive.
            UdpClient udpClient = (UdpClient)ar.AsyncState;
            // EndReceive fills this with the sender's address; nothing reads it afterwards.
            IPEndPoint endpoint = null;

            if (_running)
            {
                try
                {
                    byte[] data = udpClient.EndReceive(ar, ref endpoint);
                    // Shorter than a header means not an F1 message, so don't try to parse it
                    if (!(data.Length < Marshal.SizeOf<PacketHeader>()))
                    {
                        // Parses only the leading header bytes. The packet structs shown here
                        // start with m_header, so each branch parses the same array again from
                        // offset 0 as its full type.
                        _headerData = ByteArrayToData<PacketHeader>(data);
                        // Ids 0 to 13 each select one struct type and one event; any other id is
                        // dropped after the header is stored. A datagram shorter than the chosen
                        // struct parses to default values, except for session history, and the
                        // event is still raised with that result.
                        if (_headerData.m_packetId == 0)
                        {
                            // Car Motion Data
                            _motionData = ByteArrayToData<PacketCarMotionData>(data);
                            // When no handler is attached, ?. skips evaluating the arguments, so
                            // no wrapper is created; the parsed struct is still stored.
                            MotionUpdated?.Invoke(this, new CarMotionPacket(_motionData));
                        }
                        else if (_headerData.m_packetId == 1)
                        {
                            // Session Data
                            _sessionData = ByteArrayToData<PacketSessionData>(data);
                            SessionUpdated?.Invoke(this, new SessionPacket(_sessionData));
                        }
                        else if (_headerData.m_packetId == 2)
                        {
                            // Lap Data
                            _lapData = ByteArrayToData<PacketLapData>(data);
                            LapDataUpdated?.Invoke(this, new LapDataPacket(_lapData));
                        }
                        else if (_headerData.m_packetId == 3)
                        {
                            // Event Data
                            _eventData = ByteArrayToData<PacketEventData>(data);
                            EventDataUpdated?.Invoke(this, new EventPacket(_eventData));
                        }
                        else if (_headerData.m_packetId == 4)
                        {
                            // Participants Data
                            _participantsData = ByteArrayToData<PacketParticipantsData>(data);
                            ParticipantsUpdated?.Invoke(this, new ParticipantsPacket(_participantsData));
                        }
                        else if (_headerData.m_packetId == 5)
                        {
                            // Car Setup Data
                            _carSetupData = ByteArrayToData<PacketCarSetupData>(data);
                            CarSetupUpdated?.Invoke(this, new CarSetupPacket(_carSetupData));
                        }
                        else if (_headerData.m_packetId == 6)
                        {
                            // Car Telemetry Data
                            _telemetryData = ByteArrayToData<PacketCarTelemetryData>(data);
                            TelemetryUpdated?.Invoke(this, new CarTelemetryPacket(_telemetryData));
                        }
                        else if (_headerData.m_packetId == 7)
                        {
                            // Car Status Data
                            _carStatusData = ByteArrayToData<PacketCarStatusData>(data);
                            CarStatusUpdated?.Invoke(this, new CarStatusPacket(_carStatusData));
                        }
                        else if (_headerData.m_packetId == 8)
                        {
                            // Final Classification
                            _finalClassificationData = ByteArrayToData<PacketFinalClassificationData>(data);
                            FinalClassificationsUpdated?.Invoke(this, new FinalClassificationPacket(_finalClassificationData));
                        }
                        else if (_headerData.m_packetId == 9)
                        {
                            // Lobby Info
                            _lobbyInfoData = ByteArrayToData<PacketLobbyInfoData>(data);
                            LobbyInfoUpdated?.Invoke(this, new LobbyInfoPacket(_lobbyInfoData));
                        }
                        else if (_headerData.m_packetId == 10)
                        {
                            // Car Damage
                            _carDamageData = ByteArrayToData<PacketCarDamageData>(data);
                            CarDamageUpdated?.Invoke(this, new CarDamagePacket(_carDamageData));
                        }
                        else if (_headerData.m_packetId == 11)
                        {
                            // Session History
                            _sessionHistoryData = ByteArrayToData<PacketSessionHistoryData>(data);
                            // Unlike the other types, a short session history datagram is
                            // zero-padded by ByteArrayToData rather than returned as default.
                            SessionHistoryUpdated?.Invoke(this, new SessionHistoryPacket(_sessionHistoryData));
                        }
                        else if (_headerData.m_packetId == 12)
                        {
                            // Tyre Sets
                            _tyreSetData = ByteArrayToData<PacketTyreSetsData>(data);
                            TyreSetUpdated?.Invoke(this, new TyreSetPacket(_tyreSetData));
                        }
                        else if (_headerData.m_packetId == 13)
                        {
                            // Motion Ex
                            _motionExData = ByteArrayToData<PacketMotionExData>(data);
                            MotionExUpdated?.Invoke(this, new ExMotionPacket(_motionExData));
                        }
                    }
                }
                catch (SocketException ex)
                {
                    // Socket errors are logged and the loop continues, because the re-arm below
                    // runs either way.
                    Console.WriteLine("SocketException occurred: " + ex.Message);
                }
                catch (Exception ex)
                {
                    // Also catches exceptions thrown by event handlers, so one failing subscriber
                    // does not stop reception.
                    Console.WriteLine(ex);
                }
                // A separate try, so the next receive is armed even after a parse or handler
                // failure.
                try
                {
                    // ObjectDisposedException means the socket was closed after the _running
                    // check; swallowing it lets the loop end quietly.
                    udpClient.BeginReceive(ReceiveCallback, udpClient);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Copies the start of bytes into a new T through a pinned pointer, and ignores bytes
        /// beyond T's size. If bytes is shorter than T, it returns default(T) for every type except
        /// PacketSessionHistoryData. Any marshaling exception is logged and default(T) is returned.
        /// </summary>
        private static T ByteArrayToData<T>(byte[] bytes)
        {
            T parsed = default(T);

            // Unmanaged size of T: ByValArray fields count at their SizeConst lengths, and Pack=1
            // removes padding where it is set.
            int size = Marshal.SizeOf<T>();
            if (bytes.Length < size)
            {
                if (typeof(T) != typeof(PacketSessionHistoryData))
                {
                    return parsed;
                }

                // Session history packets are parsed even when shorter than the structure;
                // the missing trailing bytes are read as zero.
                byte[] padded = new byte[size];
                // For example, if T needs 100 bytes and 90 arrive, bytes 0 to 89 are copied and
                // bytes 90 to 99 stay zero.
                Buffer.BlockCopy(bytes, 0, padded, 0, bytes.Length);
                bytes = padded;
            }

            // Pinned so the garbage collector cannot move the array while PtrToStructure reads
            // through its raw address.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                // ByValArray fields become newly allocated managed arrays, so the result shares no
                // memory with bytes.
                parsed = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception occurred during marshaling: " + ex.Message);
            }
            finally
            {
                // Runs on both the success and failure paths, so the pin is always released.
                handle.Free();
            }

            return parsed;
        }
    }
}
