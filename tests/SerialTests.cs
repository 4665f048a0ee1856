/*
 * Runs CustomPort against a serial loopback whose far end echoes every byte back, so each write
 * can be read again. The constructor removes any leftover COM7 link and starts socat. It then
 * polls up to 100 times at 50 ms, about five seconds in all, for the link to appear. Dispose stops
 * socat, waits for it to end and deletes the link. xUnit builds a new instance, and so a new
 * loopback, for each test. The tests cover echo, control lines, settings made before Open,
 * renaming between cradle and serial names, a missing port, and disposal through a Container.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace TORLANOR.ThermaDataLogger.Tests
{
    /// <summary>
    /// Serial jobs through CustomPort on a loopback: socat makes COM7 in the working folder, a
    /// pseudo-terminal with cat on its other end. The run needs LD_PRELOAD=libptymodem.so.
    /// </summary>
    public class SerialTests : IDisposable
    {
        private readonly Process socat;

        public SerialTests()
        {
            // Deleting first makes the wait below see only the link that this socat creates.
            File.Delete("COM7");
            socat = Process.Start(new ProcessStartInfo("socat", "PTY,link=COM7,raw,echo=0 EXEC:cat")
            {
                UseShellExecute = false,
                WorkingDirectory = Directory.GetCurrentDirectory()
            });
            for (int i = 0; i < 100 && !File.Exists("COM7"); i++)
            {
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            if (!socat.HasExited)
            {
                socat.Kill();
            }
            // Waiting for the exit makes sure socat has ended before its link is deleted.
            socat.WaitForExit();
            File.Delete("COM7");
        }

        [Fact]
        public void SerialPortEchoesLinesBytesAndControlLines()
        {
            CustomPort port = new CustomPort("COM7");
            port.Open();
            // Five seconds gives the echo through the loopback time to come back before ReadLine
            // gives up.
            port.ReadTimeout = 5000;

            port.WriteLine("hello");
            Assert.Equal("hello", port.ReadLine());
            port.Write(new byte[] { 1, 2, 3 }, 1, 2);
            // Offset 1 and count 2 sent bytes 2 and 3, and ReadByte returns them one at a time as
            // ints.
            Assert.Equal(2, port.ReadByte());
            Assert.Equal(3, port.ReadByte());
            port.DtrEnable = true;
            // Through the loopback, DTR shows up on DSR and CD, while CTS stays low with RTS
            // unset.
            Assert.True(port.DsrHolding && port.CDHolding);
            Assert.False(port.CtsHolding);

            port.Close();
            Assert.False(port.IsOpen);
        }

        [Fact]
        public void SettingsSetBeforeOpenReachTheOpenedPort()
        {
            using (CustomPort port = new CustomPort("COM7"))
            {
                port.Parity = Parity.Even;
                port.DataBits = 7;
                port.StopBits = StopBits.Two;
                port.ReadTimeout = 1234;
                port.NewLine = "\r";
                port.DtrEnable = true;
                port.BaudRate = 9600;
                // Once BaudRate is set, its property descriptor reports that the value should be
                // serialized.
                Assert.True(TypeDescriptor.GetProperties(port)["BaudRate"].ShouldSerializeValue(port));
                port.Open();
                // Values set while closed are held and handed to the inner SerialPort, exposed as
                // COMport, when Open runs.
                Assert.Equal(Parity.Even, port.COMport.Parity);
                Assert.Equal(7, port.COMport.DataBits);
                Assert.Equal(StopBits.Two, port.COMport.StopBits);
                Assert.Equal(1234, port.ReadTimeout);
                Assert.Equal("\r", port.NewLine);
                Assert.True(port.DtrEnable);
            }
            // Renamed while it was a cradle, the port takes its new name and rate from the fields.
            using (CustomPort port = new CustomPort("COM1"))
            {
                port.PortName = "Cradle 9999";
                Assert.Throws<ArgumentException>(() => port.Open());
                port.PortName = "COM7";
                port.BaudRate = 9600;
                port.Open();
                Assert.Equal(9600, port.COMport.BaudRate);
            }
        }

        [Fact]
        public void MissingPortIsBusyAndHasNothingToRead()
        {
            using (CustomPort port = new CustomPort("COM99"))
            {
                // A serial name with no device behind it is reported as busy, whereas an unknown
                // cradle gives ArgumentException.
                Assert.Equal("Port busy", Assert.Throws<IOException>(() => port.Open()).Message);
                // On a port that failed to open, BytesToRead returns 0 instead of throwing.
                Assert.Equal(0, port.BytesToRead);
            }
            // The device-path form of the name fails the same way.
            Assert.Equal("Port busy", Assert.Throws<IOException>(() => new CustomPort(@"\\.\COM99").Open()).Message);
        }

        [Fact]
        public void DefaultPortIsClosed()
        {
            Assert.False(new CustomPort().IsOpen);
        }

        [Fact]
        public void ContainerDisposesItsPort()
        {
            Container container = new Container();
            // Passing the container adds the port to it, so disposing the container disposes the
            // port.
            CustomPort port = new CustomPort(container);
            port.PortName = "COM7";
            port.Open();
            // A reference is kept here because COMport is null once the container is disposed.
            SerialPort inner = port.COMport;

            container.Dispose();
            Assert.False(inner.IsOpen);
            Assert.Null(port.COMport);
        }
    }
}
