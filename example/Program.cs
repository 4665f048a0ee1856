/*
 * Lists the available port names, then opens the port named by the first argument. Each further
 * argument is written as a line, and the line read back is printed. It ends by printing the input
 * control lines and closing the port. A DataReceived handler sets an event that each round waits
 * on for up to a second.
 */
using System;
using System.Threading;

namespace TORLANOR.ThermaDataLogger.Example
{
    /// <summary>
    /// Uses CustomPort as a caller would: mono Example.exe "Cradle 0001" hello world
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("Ports: " + string.Join(", ", CustomPort.GetPortNames()));
            CustomPort port = new CustomPort(args[0]);
            ManualResetEvent received = new ManualResetEvent(false);
            port.DataReceived += (sender, e) => received.Set();
            try
            {
                port.Open();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // If Open fails, only the message is printed and the exit code is 1.
                return 1;
            }
            port.DtrEnable = true;
            port.RtsEnable = true;
            for (int i = 1; i < args.Length; i++)
            {
                // Reset before writing, so a signal left from the last round cannot end this wait
                // early.
                received.Reset();
                port.WriteLine(args[i]);
                received.WaitOne(1000);
                Console.WriteLine("Read back: " + port.ReadLine());
            }
            Console.WriteLine("CTS {0}, DSR {1}, CD {2}", port.CtsHolding, port.DsrHolding, port.CDHolding);
            port.Close();
            return 0;
        }
    }
}
