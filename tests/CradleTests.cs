/*
 * Runs CustomPort on a cradle name, "Cradle" plus a serial, against the devices named by the
 * static constructor. It covers line and byte-range echo, DataReceived, control lines, timeouts,
 * the list of port names, and how Open fails for an unknown, open or refused cradle.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

namespace TORLANOR.ThermaDataLogger.Tests
{
    /// <summary>
    /// Cradle jobs through CustomPort and USBXpress on the stand-in in stubs/SiUSBXp.c. The tests
    /// share its devices and its library-wide timeouts, so they run one at a time in this class.
    /// </summary>
    public class CradleTests
    {
        /// <summary>
        /// Runs before the first instance of the class is built, so the variable is set before any
        /// port reaches the device list.
        /// </summary>
        static CradleTests()
        {
            // One cradle and one device of another product; the stand-in reads this on first use.
            Environment.SetEnvironmentVariable("SIUSBXP_DEVICES", "0001,10C4:EA60:0002");
        }

        [Fact]
        public void CradleEchoesWhatIsWrittenAndRaisesDataReceived()
        {
            CustomPort port = new CustomPort("Cradle 0001");
            ManualResetEventSlim received = new ManualResetEventSlim();
            port.DataReceived += (sender, e) => received.Set();
            port.Open();

            port.WriteLine("hello");
            Assert.True(received.Wait(1000));
            Assert.Equal("hello", port.ReadLine());
            // Offset 1 and count 2 write only bytes 1 and 2 of the four-byte array.
            port.Write(new byte[] { 0, 1, 2, 3 }, 1, 2);
            byte[] buffer = new byte[4];
            // The two echoed bytes land in buffer[0] and buffer[1], and the rest stay zero.
            Assert.Equal(2, port.Read(buffer, 0, 4));
            Assert.Equal(new byte[] { 1, 2, 0, 0 }, buffer);
            // With the echo drained, both the line read and the char read throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => port.ReadLine());
            Assert.Throws<InvalidOperationException>(() => port.ReadChar());

            // Dispose closes the cradle, so IsOpen reads false afterwards.
            port.Dispose();
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void CradleControlLinesAndTimeoutsReadBack()
        {
            using (CustomPort port = new CustomPort("Cradle 0001"))
            {
                port.Open();
                port.DtrEnable = true;
                // On a cradle, DTR shows up on both DSR and CD, and RTS shows up on CTS.
                Assert.True(port.DtrEnable && port.DsrHolding && port.CDHolding);
                Assert.False(port.RtsEnable || port.CtsHolding);
                port.RtsEnable = true;
                port.DtrEnable = false;
                Assert.True(port.RtsEnable && port.CtsHolding);
                Assert.False(port.DtrEnable || port.DsrHolding || port.CDHolding);

                port.ReadTimeout = 500;
                Assert.Equal(500, port.ReadTimeout);
                // WriteTimeout was never set and reads back as int.MaxValue.
                Assert.Equal(int.MaxValue, port.WriteTimeout);
            }
        }

        [Fact]
        public void PortNamesListSerialPortsThenCradlesOnly()
        {
            // The expected list is the system serial ports followed by "Cradle 0001" alone, and
            // the device of another product is not listed.
            Assert.Equal(SerialPort.GetPortNames().Concat(new[] { "Cradle 0001" }), CustomPort.GetPortNames());
        }

        [Fact]
        public void UnknownCradleIsNotFound()
        {
            using (CustomPort port = new CustomPort("Cradle 9999"))
            {
                // Serial 9999 matches no configured device, so Open raises ArgumentException.
                Assert.StartsWith("port not found", Assert.Throws<ArgumentException>(() => port.Open()).Message);
            }
        }

        [Fact]
        public void CradleAlreadyOpenIsBusy()
        {
            using (CustomPort first = new CustomPort("Cradle 0001"))
            using (CustomPort second = new CustomPort("Cradle 0001"))
            {
                first.Open();
                // While the first handle holds the cradle, a second Open fails with IOException
                // "Port busy", and using then disposes both.
                Assert.Equal("Port busy", Assert.Throws<IOException>(() => second.Open()).Message);
            }
        }

        [Fact]
        public void RefusedBaudRateIsBusy()
        {
            // The rate of 100 given to the constructor is refused at Open and reported like a busy
            // port.
            using (CustomPort port = new CustomPort("Cradle 0001", 100))
            {
                Assert.Equal("Port busy", Assert.Throws<IOException>(() => port.Open()).Message);
            }
        }

        [Fact]
        public void DiscardInBufferOnAClosedCradleThrows()
        {
            using (CustomPort port = new CustomPort("Cradle 0001"))
            {
                // DiscardInBuffer needs an open cradle, and on one never opened it throws.
                Assert.Throws<InvalidOperationException>(() => port.DiscardInBuffer());
            }
        }
    }
}
