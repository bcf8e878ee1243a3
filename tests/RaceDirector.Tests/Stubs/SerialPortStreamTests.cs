/*
 * Checks that SerialPortStream passes through to System.IO.Ports: the port lists match, and
 * opening a missing port throws the same exception type as SerialPort. The stream stays closed and
 * keeps its port name.
 */
using System;
using System.IO.Ports;
using RJCP.IO.Ports;
using Xunit;

namespace RaceDirector.Tests.Stubs
{
    public class SerialPortStreamTests
    {
        [Fact]
        public void HandsOnToSystemIoPorts()
        {
            Assert.Equal(SerialPort.GetPortNames(), SerialPortStream.GetPortNames());

            const string missingPort = "/dev/ttyRaceDirectorMissing";
            Exception expected = Record.Exception(() => new SerialPort(missingPort).Open());
            var stream = new SerialPortStream(missingPort);
            Exception actual = Record.Exception(() => stream.Open());

            Assert.NotNull(expected);
            Assert.IsType(expected.GetType(), actual);
            Assert.False(stream.IsOpen);
            Assert.Equal(missingPort, stream.PortName);
        }
    }
}
