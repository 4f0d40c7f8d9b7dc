/*
 * Checks that a FiscalPrinter built with no setup rejects bad arguments with ArgumentException, so
 * these checks run before any exchange with a device.
 */
namespace BELDALIA.Tests
{
    using System;
    using Xunit;

    public class ArgumentCheckTests
    {
        [Fact]
        public void HarmlessMistakesAreRefusedBeforeAnythingIsSent()
        {
            var printer = new FiscalPrinter();

            Assert.Throws<ArgumentException>(() => printer.PrintQrCode("1234567"));
            Assert.Throws<ArgumentException>(() => printer.PrintServiceReportLine(string.Empty));
        }

        [Fact]
        public void UnknownKsefRecordIsRefused()
        {
            // These record bytes are not a kind the XML export accepts.
            Assert.Throws<ArgumentException>(() => new FiscalPrinter().GetXmlFromRawPacket(new byte[] { 0x63, 0, 0 }));
        }
    }
}
