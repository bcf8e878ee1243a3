/*
 * Listens for UDP datagrams on a port, decodes each one into a fixed-layout struct chosen by the
 * packet id in its header, and raises the matching event with a wrapper object. StartConnector
 * binds the socket and arms one asynchronous receive. ReceiveCallback ends that receive, passes
 * the bytes to ProcessPacket and arms the next one, so only one receive is pending at a time until
 * StopConnector clears _running and closes the socket. ProcessPacket decodes the header first,
 * then decodes the whole buffer again as the packet-specific struct through ByteArrayToData, which
 * copies bytes into a struct by marshaling. Events are raised on whatever thread completes the
 * receive, not necessarily the thread that called StartConnector.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace F26;
public class F26Connector
{
    /// <summary>
    /// Created by StartConnector. The same instance is passed as the async state, so each callback
    /// arms the next receive on the socket it came from.
    /// </summary>
    private UdpClient? _udpClient;
    /// <summary>
    /// Cleared by StopConnector and checked by ReceiveCallback before it reads or re-arms, so once
    /// it is false no further receive is started.
    /// </summary>
    private bool _running = false;

    int _port = 20777;

    /// <summary>
    /// Holds the last decoded header, and the fields below hold the last decoded packet of each
    /// kind. Each is overwritten by the next packet with the same id, and in this class they are
    /// written and read only inside ProcessPacket.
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
    private PacketCarTelemetry2Data _telemetry2Data;

    /// <summary>
    /// One handler type per packet kind. When ProcessPacket raises these events, the sender is
    /// always the connector itself.
    /// </summary>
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
    public delegate void CarTelemetry2UpdatedHandler(object sender, CarTelemetry2Packet e);

    /// <summary>
    /// Events are null until subscribed. ProcessPacket uses ?.Invoke, so a packet with no
    /// subscriber is still decoded and cached but raises nothing.
    /// </summary>
    public event MotionUpdatedHandler? MotionUpdated;
    public event SessionUpdatedHandler? SessionUpdated;
    public event LapDataUpdatedHandler? LapDataUpdated;
    public event EventDataUpdatedHandler? EventDataUpdated;
    public event ParticipantsUpdatedHandler? ParticipantsUpdated;
    public event CarSetupUpdatedHandler? CarSetupUpdated;
    public event TelemetryUpdatedHandler? TelemetryUpdated;
    public event CarStatusUpdatedHandler? CarStatusUpdated;
    public event FinalClassificationsUpdatedHandler? FinalClassificationsUpdated;
    public event LobbyInfoUpdatedHandler? LobbyInfoUpdated;
    public event CarDamageUpdatedHandler? CarDamageUpdated;
    public event SessionHistoryUpdatedHandler? SessionHistoryUpdated;
    public event TyreSetUpdatedHandler? TyreSetUpdated;
    public event MotionExUpdatedHandler? MotionExUpdated;
    public event TimeTrialUpdateHandler? TimeTrialUpdated;
    public event LapPositionUpdateHandler? LapPositionUpdated;
    public event CarTelemetry2UpdatedHandler? CarTelemetry2Updated;
    /// <summary>
    /// Binds a new UdpClient to the given port and starts the first asynchronous receive. _running
    /// is set before BeginReceive so the first callback is not discarded.
    /// </summary>
    public void StartConnector(int port)
    {
        _running = true;
        _udpClient = new UdpClient(port);
        _udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), _udpClient);
    }
    /// <summary>
    /// Clears _running before closing the socket. A receive that completes during shutdown then
    /// sees the flag and returns without calling EndReceive or arming another receive.
    /// </summary>
    public void StopConnector()
    {
        _running = false;
        _udpClient.Close();
        _udpClient.Dispose();
    }

    private void ReceiveCallback(IAsyncResult ar)
    {
        // The client is taken from the async state rather than the field, so it is the socket this
        // receive was started on.
        UdpClient? udpClient = (UdpClient?)ar.AsyncState;
        IPEndPoint? endpoint = null;
        // When _running is false, the receive is never ended and no new one starts, which ends the
        // loop.
        if (_running)
        {
            try
            {
                // EndReceive returns one whole datagram, so each call to ProcessPacket sees a
                // single packet.
                byte[]? receivedData = udpClient.EndReceive(ar, ref endpoint);
                ProcessPacket(receivedData);
            }
            catch (SocketException ex)
            {
                // A socket error drops only this datagram. Control falls through to the re-arm
                // below, so the loop keeps running.
                Console.WriteLine($"SocketException occurred: {ex.Message}");
            }
            catch (ObjectDisposedException)
            {
                // The socket was closed, so returning here skips the re-arm below and ends the
                // receive loop.
                return;
            }
            try
            {
                // The next receive is armed only after ProcessPacket returns. Event handlers
                // therefore run one packet at a time, and a slow handler delays the next receive.
                udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpClient);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
    /// <summary>
    /// Public, so a buffer can be decoded without the socket. The header is decoded first to read
    /// m_packetId. The whole buffer is then decoded again as the struct for that id, cached in its
    /// field and wrapped for the event. Ids outside 0 to 16 match no branch and are ignored once
    /// the header is cached.
    /// </summary>
    public void ProcessPacket(byte[] receivedData)
    {
        // A buffer shorter than a header cannot carry a packet id. For example, a 0-byte datagram
        // returns here with nothing cached or raised.
        if (receivedData == null || receivedData.Length < Marshal.SizeOf(typeof(PacketHeader)))
        {
            return;
        }

        _headerData = (ByteArrayToData<PacketHeader>(receivedData));

        // Each branch has its own try block. A failed decode, or an exception thrown by a
        // subscriber, is printed here instead of escaping into ReceiveCallback. That method
        // catches only socket and disposal exceptions, so an escaping exception would skip the
        // re-arm.
        if (_headerData.m_packetId == 0)
        {
            try
            {
                _motionData = (ByteArrayToData<PacketCarMotionData>(receivedData));
                MotionUpdated?.Invoke(this, new CarMotionPacket(_motionData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 1)
        {
            try
            {
                _sessionData = (ByteArrayToData<PacketSessionData>(receivedData));
                SessionUpdated?.Invoke(this, new SessionPacket(_sessionData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 2)
        {
            try
            {
                _lapData = (ByteArrayToData<PacketLapData>(receivedData));
                LapDataUpdated?.Invoke(this, new LapDataPacket(_lapData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 3)
        {
            try
            {
                _eventData = (ByteArrayToData<PacketEventData>(receivedData));
                EventDataUpdated?.Invoke(this, new EventPacket(_eventData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 4)
        {
            try
            {
                _participantsData = (ByteArrayToData<PacketParticipantsData>(receivedData));
                ParticipantsUpdated?.Invoke(this, new ParticipantsPacket(_participantsData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 5)
        {
            try
            {
                _carSetupData = ByteArrayToData<PacketCarSetupData>(receivedData);
                CarSetupUpdated?.Invoke(this, new CarSetupPacket(_carSetupData));
            }
            catch (Exception ex)
            {
                // Unlike the other branches, this one prints only the exception message, not the
                // full exception with its stack trace.
                Console.WriteLine("Failed to process CarSetup packet: " + ex.Message);
            }
        }
        else if (_headerData.m_packetId == 6)
        {
            try
            {
                _telemetryData = (ByteArrayToData<PacketCarTelemetryData>(receivedData));
                TelemetryUpdated?.Invoke(this, new CarTelemetryPacket(_telemetryData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 7)
        {
            try
            {
                _carStatusData = (ByteArrayToData<PacketCarStatusData>(receivedData));
                CarStatusUpdated?.Invoke(this, new CarStatusPacket(_carStatusData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 8)
        {
            try
            {
                _finalClassificationData = (ByteArrayToData<PacketFinalClassificationData>(receivedData));
                FinalClassificationsUpdated?.Invoke(this, new FinalClassificationPacket(_finalClassificationData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 9)
        {
            try
            {
                _lobbyInfoData = (ByteArrayToData<PacketLobbyInfoData>(receivedData));
                LobbyInfoUpdated?.Invoke(this, new LobbyInfoPacket(_lobbyInfoData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 10)
        {
            try
            {
                _carDamageData = (ByteArrayToData<PacketCarDamageData>(receivedData));
                CarDamageUpdated?.Invoke(this, new CarDamagePacket(_carDamageData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 11)
        {
            try
            {
                // Session history and lap position (id 15) are the two types that ByteArrayToData
                // zero-pads when the datagram is shorter than the struct. These events can
                // therefore carry trailing fields read as zero.
                _sessionHistoryData = (ByteArrayToData<PacketSessionHistoryData>(receivedData));
                SessionHistoryUpdated?.Invoke(this, new SessionHistoryPacket(_sessionHistoryData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 12)
        {
            try
            {
                _tyreSetData = (ByteArrayToData<PacketTyreSetsData>(receivedData));
                TyreSetUpdated?.Invoke(this, new TyreSetPacket(_tyreSetData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 13)
        {
            try
            {
                _motionExData = (ByteArrayToData<PacketMotionExData>(receivedData));
                MotionExUpdated?.Invoke(this, new ExMotionPacket(_motionExData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 14)
        {
            try
            {
                _timeTrialData = (ByteArrayToData<PacketTimeTrialData>(receivedData));
                TimeTrialUpdated?.Invoke(this, new TimeTrialPacket(_timeTrialData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 15)
        {
            try
            {
                _lapPositionData = (ByteArrayToData<PacketLapPositionData>(receivedData));
                LapPositionUpdated?.Invoke(this, new LapPositionPacket(_lapPositionData));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
        else if (_headerData.m_packetId == 16)
        {
            try
            {
                _telemetry2Data = (ByteArrayToData<PacketCarTelemetry2Data>(receivedData));
                CarTelemetry2Updated?.Invoke(this, new CarTelemetry2Packet(_telemetry2Data));
            }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
    }
    /// <summary>
    /// Copies the start of a byte array into a T by marshaling through a pinned pointer. It reads
    /// Marshal.SizeOf(T) bytes, so any extra trailing bytes are ignored.
    /// </summary>
    private static T? ByteArrayToData<T>(byte[] bytes)
    {
        T? obj = default;

        int size = Marshal.SizeOf(typeof(T));
        // For every other type, a short buffer returns default(T) without reading anything.
        // Session history and lap position data are zero-padded instead. For example, if T needs
        // 100 bytes and 90 arrive, bytes 90 to 99 read as zero.
        if (bytes.Length < size)
        {
            if (typeof(T) != typeof(PacketSessionHistoryData) && typeof(T) != typeof(PacketLapPositionData))
            {
                return obj;
            }

            byte[] padded = new byte[size];
            Buffer.BlockCopy(bytes, 0, padded, 0, bytes.Length);
            bytes = padded;
        }

        // Pinning stops the garbage collector from moving the array while PtrToStructure reads
        // through its raw address. The handle is freed in finally so a marshaling failure does not
        // leave the array pinned.
        GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            obj = (T?)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
        }
        catch (Exception ex)
        {
            // A marshaling failure is printed and default(T) is returned, so callers get a default
            // value rather than an exception.
            Console.WriteLine("Exception occurred during marshaling: " + ex.Message);
        }
        finally
        {
            handle.Free();
        }

        return obj;
    }
}
