/*
 * Exception carrying one or more CRC bytes; ToString returns only those bytes as hex, not the
 * usual message or stack trace.
 */
using System;
using System.Text;

namespace TORLANOR.ThermaDataLogger.Support
{
    public class CRCErrorException : ApplicationException
    {
        private byte[] CRC;

        public CRCErrorException(byte CRC)
        {
            // A single byte is wrapped in a one-element array so ToString handles both
            // constructors the same way.
            this.CRC = new byte[]{CRC};
        }

        public CRCErrorException(byte[] CRC)
        {
            this.CRC = CRC;
        }

        public override string ToString()
        {
            StringBuilder hex = new StringBuilder(CRC.Length * 3);

            for (int i = 0; i < CRC.Length; i++)
            {
                // Each byte becomes two uppercase hex digits with no separator, so {0x0A, 0xFF}
                // gives "0AFF".
                hex.Append(CRC[i].ToString("X2"));
            }

            return hex.ToString();
        }
    }

}
