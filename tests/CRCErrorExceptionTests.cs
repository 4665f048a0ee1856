/*
 * Checks that the exception's string form is its CRC bytes as uppercase hex, two digits per byte.
 */
using TORLANOR.ThermaDataLogger.Support;
using Xunit;

namespace TORLANOR.ThermaDataLogger.Tests
{
    public class CRCErrorExceptionTests
    {
        [Fact]
        public void ToStringGivesTheCrcBytesAsUppercaseHex()
        {
            Assert.Equal("0AFF", new CRCErrorException(new byte[] { 0x0A, 0xFF }).ToString());
        }
    }
}
