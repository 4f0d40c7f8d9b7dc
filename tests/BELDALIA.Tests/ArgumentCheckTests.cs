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
    }
}
