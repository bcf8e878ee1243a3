// Stand-in for RJCP.IO.Ports (package SerialPortStream, not served here): SerialPortStream and the enums
// RaceDirector sets, handing every call on to the served System.IO.Ports.SerialPort.
using System.Threading;
using System.Threading.Tasks;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// Like StopBits and Handshake, this has only one member of the library's enum. Its number is
    /// System.IO.Ports', so the casts below keep it.
    /// </summary>
    public enum Parity
    {
        None = (int)System.IO.Ports.Parity.None
    }

    public enum StopBits
    {
        One = (int)System.IO.Ports.StopBits.One
    }

    public enum Handshake
    {
        None = (int)System.IO.Ports.Handshake.None
    }

    /// <summary>
    /// Not a Stream, unlike the library's class: only these members exist.
    /// </summary>
    public class SerialPortStream
    {
        private readonly System.IO.Ports.SerialPort _port;

        public SerialPortStream()
        {
            _port = new System.IO.Ports.SerialPort();
        }

        public SerialPortStream(string port)
        {
            _port = new System.IO.Ports.SerialPort(port);
        }

        public static string[] GetPortNames() => System.IO.Ports.SerialPort.GetPortNames();

        public string PortName { get => _port.PortName; set => _port.PortName = value; }
        public int BaudRate { get => _port.BaudRate; set => _port.BaudRate = value; }
        public int DataBits { get => _port.DataBits; set => _port.DataBits = value; }
        public Parity Parity { get => (Parity)_port.Parity; set => _port.Parity = (System.IO.Ports.Parity)value; }
        public StopBits StopBits { get => (StopBits)_port.StopBits; set => _port.StopBits = (System.IO.Ports.StopBits)value; }
        public Handshake Handshake { get => (Handshake)_port.Handshake; set => _port.Handshake = (System.IO.Ports.Handshake)value; }
        public int ReadTimeout { get => _port.ReadTimeout; set => _port.ReadTimeout = value; }
        public int WriteTimeout { get => _port.WriteTimeout; set => _port.WriteTimeout = value; }
        public bool RtsEnable { get => _port.RtsEnable; set => _port.RtsEnable = value; }
        public bool DtrEnable { get => _port.DtrEnable; set => _port.DtrEnable = value; }
        public string NewLine { get => _port.NewLine; set => _port.NewLine = value; }
        public bool IsOpen => _port.IsOpen;
        public int BytesToRead => _port.BytesToRead;

        public void Open() => _port.Open();
        public void Close() => _port.Close();
        public void DiscardInBuffer() => _port.DiscardInBuffer();
        public string ReadLine() => _port.ReadLine();
        public int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);
        public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);

        public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken = default) =>
            _port.BaseStream.WriteAsync(buffer, offset, count, cancellationToken);
    }
}
