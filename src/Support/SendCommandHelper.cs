/*
 * Holds a command string, its payload, a retry count and an expected receive byte count, with both
 * counts starting at zero.
 */
namespace TORLANOR.ThermaDataLogger.Support
{
    public class SendCommandHelper
    {
        public byte[] payload;
        public int retries = 0;
        public string command;
        public int bytesToReceive = 0;
    }
}
