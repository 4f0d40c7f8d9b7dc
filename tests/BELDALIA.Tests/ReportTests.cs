/*
 * Tests for report printing, password checks, receipt copies and the day and receipt report
 * counters of FiscalPrinter, each run against a fresh device from StandInTests and checked through
 * the lines the device records in Device.Printed. Rti260Tests builds its device in RTI260 mode and
 * checks the wider day report and the auxiliary port loopback. Device errors come back as
 * Exception, and the tests compare their message text.
 */
namespace BELDALIA.Tests
{
    using System;
    using System.Linq;
    using BELDALIA.Enums;
    using Xunit;

    public class ReportTests : StandInTests
    {
        [Fact]
        public void ReportsArePrinted()
        {
            // The Z report is printed last because it closes the day. The other reports are
            // asserted in the order they were sent.
            Printer.PrintXReport(0);
            Printer.PrintArticleReport(0);
            Printer.PrintArticleReport(0, 1, 5);
            Printer.PrintPeriodicReportByNumbers(0, 1, 3);
            Printer.PrintVersion();
            Printer.PrintZReport(0);

            Assert.Equal(new[] { "X REPORT", "ARTICLE REPORT", "ARTICLE REPORT 1-5", "PERIODIC REPORT 1-3", "VERSION 01.00", "Z REPORT 1" },
                         Device.Printed);
            // One Z report has been printed, so the last Z report number reads back as 1.
            Assert.Equal(1, Printer.GetLastZReport());
            Assert.Equal(DateTime.Today, Printer.ReadDayReport().XReportLastDate);
        }

        [Fact]
        public void PeriodicReportsByDatesSendTheDates()
        {
            // The dates reach the device and are printed as day.month.year, as the expected lines
            // below show.
            Printer.PrintLongPeriodicReport(0, new DateTime(2013, 10, 11), new DateTime(2024, 2, 29));
            Printer.PrintShortPeriodicReport(0, new DateTime(2002, 1, 1), new DateTime(2099, 12, 31));

            Assert.Equal(new[] { "PERIODIC REPORT LONG 11.10.2013-29.02.2024", "PERIODIC REPORT SHORT 01.01.2002-31.12.2099" },
                         Device.Printed);
        }

        [Fact]
        public void ReportPasswordIsChecked()
        {
            // The report password goes from 0 to 7, so the X report sent with 0 must now fail.
            Printer.WriteReportPassword(0, 7);

            Assert.Equal("Неправильный пароль.", Assert.Throws<Exception>(() => Printer.PrintXReport(0)).Message);
            Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 1, 2.50m, false);
            // The right password of 7 is still refused while the sale opened just above leaves a
            // receipt open.
            Assert.Equal("Команда запрещена, чек открыт.", Assert.Throws<Exception>(() => Printer.PrintZReport(7)).Message);
            // Neither refused command printed anything containing REPORT.
            Assert.Empty(Device.Printed.FindAll(x => x.Contains("REPORT")));
        }

        [Fact]
        public void DayReportAddsUpReceiptsUntilTheZReport()
        {
            // Group A is set to 20% with tax included in the price, which gives the tax amount
            // checked below.
            Printer.WriteTaxRates(0, new Domain.TaxRates { GroupA = 20, IsTaxRateIncluded = true });
            Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 2, 3.00m, false);
            Printer.Sale(2, TaxRateGroup.B, false, "Чай", 1, 1.00m, false);
            // The receipt report is read before payment closes the receipt, so it still shows the
            // open receipt's lines.
            var receiptReport = Printer.ReadReceiptReport();
            Printer.Payment(PaymentType.Card, 7, false, true);
            Printer.AddMoneyToCashDrawer(10);

            var day = Printer.ReadDayReport();
            Printer.PrintZReport(0);
            var next = Printer.ReadDayReport();

            // Group A holds 2 x 3.00 = 6.00, group B holds 1.00, and the other four groups are
            // zero.
            Assert.Equal(new[] { 6.00m, 1.00m, 0, 0, 0, 0 }, receiptReport.SaleAmountByTaxRateGroups);
            Assert.Equal(2, receiptReport.SaleCount);
            // The receipt report counts its two sale lines, but the day report counts one closed
            // receipt.
            Assert.Equal(1, day.SaleCount);
            Assert.Equal(6.00m, day.SaleByTaxRateGroupCount[0]);
            Assert.Equal(7.00m, day.SaleByPaymentTypeCount[0]);
            // Included tax on 6.00 at 20% is 6.00 * 20 / 120 = 1.00.
            Assert.Equal(1.00m, day.TaxByTaxRateGroupAmount[0]);
            Assert.Equal(10m, day.AddedMoneyAmount);
            // The day report before the Z report shows number 1, and afterwards the counters are
            // reset and the number moves on to 2.
            Assert.Equal(1, day.ZReportNo);
            Assert.Equal(0, next.SaleCount);
            Assert.Equal(0m, next.SaleByTaxRateGroupCount[0]);
            Assert.Equal(2, next.ZReportNo);
        }

        [Fact]
        public void ServiceReportIsPrinted()
        {
            Printer.PrintServiceReportLine("Проверка связи");
            Printer.PrintServiceReportBarcode("1234567890");
            Printer.CloseServiceReport();

            Assert.Equal(new[] { "Проверка связи", "BARCODE 1234567890", "SERVICE REPORT CLOSED" }, Device.Printed);
        }

        [Fact]
        public void ReceiptCopiesArePrinted()
        {
            Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 1, 2.50m, false);
            Printer.Payment(PaymentType.Cash, 2.50m, false, true);

            Printer.PrintLastReceiptCopy(false);
            Printer.PrintReceiptCopy(1, true);

            // One copy comes from the last-receipt call and one from the copy by number 1.
            Assert.Equal(2, Device.Printed.FindAll(x => x == "COPY OF PACKET 1").Count);
            // The item line appears three times: once on the original receipt and once on each
            // copy.
            Assert.Equal(3, Device.Printed.FindAll(x => x == "Хлеб 1.000 x 2.50 = 2.50").Count);
            // No receipt 9 exists, so asking for its copy fails.
            Assert.Throws<Exception>(() => Printer.PrintReceiptCopy(9, false));
        }
    }

    public class Rti260Tests : StandInTests
    {
        /// <summary>
        /// Passing true builds the device in RTI260 mode, which the RTI260 day report read needs.
        /// </summary>
        public Rti260Tests() : base(true)
        {
        }

        [Fact]
        public void DayReportHasFiveByteAmounts()
        {
            Printer.Sale(1, TaxRateGroup.B, false, "Хлеб", 1, 2.50m, false);
            Printer.Payment(PaymentType.Cash, 3, false, true);

            var day = Printer.ReadDayReportRTI260();

            Assert.Equal(1, day.SaleCount);
            Assert.Equal(2.50m, day.SaleByTaxRateGroupCount[1]);
            // The slot for this payment holds the 2.50 sale amount, not the 3 tendered in cash.
            Assert.Equal(new[] { 0, 0, 0, 2.50m }, day.SaleByPaymentTypeCount);
        }

        [Fact]
        public void AuxiliaryPortLoopsBack()
        {
            Printer.SendRS(4, new byte[] { 9, 0x10, 7, 6 });

            Assert.Equal(new byte[] { 9, 0x10, 7, 6 }, Printer.ReceiveRS());
            // At 300 bytes the length does not fit in one byte, and the cast wraps the values
            // 256..299 back to 0..43.
            var longData = Enumerable.Range(0, 300).Select(x => (byte)x).ToArray();
            Printer.SendRS(300, longData);
            Assert.Equal(longData, Printer.ReceiveRS());
        }
    }
}
