/*
 * Drives the printer inherited from the base test class through receipts, cash movements and Z
 * reports, then reads fiscal memory back. Packets are found by type, by date or by Z report
 * number, fetched raw, and turned into XML whose amounts are in coins. Packet numbers start at 1
 * and follow the order of operations, so each test expects fiscal memory to start empty.
 */
namespace BELDALIA.Tests
{
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using BELDALIA.Domain;
    using BELDALIA.Enums;
    using Xunit;

    public class FiscalMemoryTests : StandInTests
    {
        [Fact]
        public void ModemAndAcquirerAnswer()
        {
            Printer.InitializeAcquirerCommunication(0);
            Printer.InitializeUnconditionalAcquirerCommunication(0);

            // Each of the two exchange calls prints one marker line, which gives the count of 2.
            Assert.Equal(2, Device.Printed.Count(x => x == "ACQUIRER EXCHANGE"));
            Assert.StartsWith("Модем готов", Printer.ReadModemStatusText(0));
            Assert.Equal("Нет задачи", Printer.ReadCurrentModemTask(0));
        }

        [Fact]
        public void PacketsAreFoundInFiscalMemory()
        {
            var before = DateTime.Now.AddSeconds(-1);
            Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 1, 2.50m, false);
            Printer.Payment(PaymentType.Cash, 2.50m, false, true);
            Printer.PrintZReport(0);

            // The receipt is the first packet written and the Z report the second, so sale receipt
            // 1 is packet 1 and Z report 1 maps to packet 2.
            Assert.Equal(1u, Printer.SearchPacketNoInFiscalMemory(0, 1, FiscalMemoryPacketType.SaleReceipt, 1));
            Assert.Equal(2, Printer.GetCollPacksZ(1));
            // A time just before the receipt finds packet 1 with the flag true, and a time after
            // the Z report finds packet 2 with it false.
            Assert.Equal(1, Printer.GetPacketNumberByDate(0, before, true));
            Assert.Equal(2, Printer.GetPacketNumberByDate(0, DateTime.Now.AddSeconds(1), false));
            Printer.VerifyPacketInFiscalMemory(0, 2);
            // Packet 3 was never written, so verification fails with error code 1, and no return
            // receipt exists to be found.
            Assert.Equal(1, Assert.Throws<PrinterException>(() => Printer.VerifyPacketInFiscalMemory(0, 3)).ErrorCode);
            Assert.Throws<PrinterException>(() => Printer.SearchPacketNoInFiscalMemory(0, 1, FiscalMemoryPacketType.ReturnReceipt, 1));
            var packet = Printer.GetRawPacket(1);
            // The receipt packet's length is written as the sum of four part sizes, 438 bytes, and
            // the byte opening its last 126 bytes is checked.
            Assert.Equal(114 + 122 + 76 + 126, packet.Length);
            Assert.Equal(0, packet[0]);
            Assert.Equal(15, packet[packet.Length - 126]);
        }

        [Fact]
        public void ReceiptPacketIsExportedAsXml()
        {
            Fiscalize();
            Printer.WriteCashier(1, 0, "Петров");
            Printer.Sale(101, TaxRateGroup.A, false, "Сыр", 1.5m, 3.00m, false);
            Printer.Sale(102, TaxRateGroup.B, false, "Чай", 2, 12.50m, false);
            // A negative sale of an item already sold goes to the Return element, not to a third
            // SalesOrReturn entry.
            Printer.Sale(102, TaxRateGroup.B, false, "Чай", 1, -12.50m, false);
            // The last argument picks discount (true) or increase (false), which land in
            // DiscountOrIncrease and in Increase.
            Printer.Discount(DiscountType.AmountForReceipt, 1, "Скидка", true);
            Printer.Discount(DiscountType.AmountForReceipt, 0.50m, "Наценка", false);
            Printer.Comment("Спасибо");
            // The receipt totals 4.50 + 25.00 − 12.50 − 1.00 + 0.50 = 16.50, so paying 50 leaves
            // 33.50 change, exported as 3350 coins.
            var change = Printer.Payment(PaymentType.Cash, 50, false, true);
            var packetNo = Printer.SearchPacketNoInFiscalMemory(0, 1, FiscalMemoryPacketType.SaleReceipt, 1);

            var xml = XDocument.Parse(Printer.GetXmlFromRawPacket(Printer.GetRawPacket((int)packetNo))).Root;

            Assert.Equal(33.50m, change.Amount);
            Assert.Equal("Петров", xml.Element("BeginCheck").Element("CashierName").Value);
            Assert.Equal("0123456789", xml.Element("BeginCheck").Element("RegistrationInfo").Element("NRII").Value);
            Assert.Equal("Чек продаж", xml.Element("BeginCheck").Element("TypeCheck").Value);
            var sales = xml.Elements("SalesOrReturn").ToList();
            Assert.Equal(new[] { "Сыр", "Чай" }, sales.Select(x => x.Element("ProductName").Value));
            // Price and amount are in coins: 1.5 × 3.00 = 4.50 gives 450, and 2 × 12.50 = 25.00
            // gives 2500.
            Assert.Equal(new[] { "300", "1250" }, sales.Select(x => x.Element("PriceInCoins").Value));
            Assert.Equal(new[] { "450", "2500" }, sales.Select(x => x.Element("AmountInCoins").Value));
            // Both lines report 3 quantity decimals, but only the fractional quantity 1.5 sets the
            // use flag.
            Assert.Equal(new[] { "3", "3" }, sales.Select(x => x.Element("RealQuantityOfDecimalSeparator").Value));
            Assert.Equal(new[] { "1", "0" }, sales.Select(x => x.Element("UseRealQuantityOfDecimalSeparator").Value));
            Assert.Equal("A", sales[0].Element("TypeTax").Value);
            // ProductId is zero-padded, so its leading zeros are stripped before comparing.
            Assert.Equal("102", sales[1].Element("ProductId").Value.TrimStart('0'));
            Assert.Equal("-1250", xml.Element("Return").Element("AmountInCoins").Value);
            Assert.Equal("100", xml.Element("DiscountOrIncrease").Element("SumOfDiscountInCoins").Value);
            Assert.Equal("Скидка", xml.Element("DiscountOrIncrease").Element("NameOfDiscount").Value);
            Assert.Equal("Наценка", xml.Element("Increase").Element("NameOfDiscount").Value);
            Assert.Equal("Спасибо", xml.Element("Comentary").Element("Text").Value);
            Assert.Equal("5000", xml.Element("Payment").Element("AmountInCoins").Value);
            Assert.Equal("3350", xml.Element("Payment").Element("SurrenderInCoins").Value);
            Assert.Equal("Завершение чека", xml.Element("EndCheck").Element("TypeOperation").Value);
            Assert.Empty(xml.Element("ReportZ").Elements());
        }

        [Fact]
        public void CashPacketsTellDepositFromWithdrawal()
        {
            Printer.AddMoneyToCashDrawer(10);
            Printer.GiveMoneyFromCashDrawer(4);

            // The deposit is packet 1 and the withdrawal packet 2; each fills only its own
            // element, with 10 and 4 as 1000 and 400 coins.
            var deposit = XDocument.Parse(Printer.GetXmlFromRawPacket(Printer.GetRawPacket(1))).Root;
            var withdrawal = XDocument.Parse(Printer.GetXmlFromRawPacket(Printer.GetRawPacket(2))).Root;

            Assert.Equal("1000", deposit.Element("AddMoney").Element("AmountInCoins").Value);
            Assert.Empty(deposit.Element("ExtractMoney").Elements());
            Assert.Equal("400", withdrawal.Element("ExtractMoney").Element("AmountInCoins").Value);
            Assert.Empty(withdrawal.Element("AddMoney").Elements());
        }

        [Fact]
        public void ZReportPacketIsExportedAsXml()
        {
            Printer.WriteDate(new DateTime(2030, 3, 15));
            // The rates are set under the first date and then the date moves on, so DateSetTax
            // must keep the programming date, not the sale date.
            Printer.WriteTaxRates(0, new TaxRates { GroupA = 20, GroupB = 10, IsTaxRateIncluded = true });
            Printer.WriteDate(new DateTime(2030, 4, 1));
            Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 1, 12.00m, false);
            Printer.Payment(PaymentType.Cash, 12, false, true);
            Printer.PrintZReport(0);

            var xml = XDocument.Parse(Printer.GetXmlFromRawPacket(Printer.GetRawPacket(Printer.GetCollPacksZ(1)))).Root;

            var report = xml.Element("ReportZ");
            Assert.Equal("1", report.Element("ReportNumber").Value);
            Assert.Equal("1", report.Element("CountsChecksSales").Value);
            var taxA = report.Element("ReportTaxes").Elements().First(x => x.Element("TaxFlag").Value == "A");
            Assert.Equal(new DateTime(2030, 3, 15), DateTime.Parse(taxA.Element("DateSetTax").Value));
            // With rate A at 20% included, the 12.00 sale holds 12 × 20 / 120 = 2.00 tax, exported
            // as 200; the rate itself is 20 × 100 = 2000.
            Assert.Equal("2000", taxA.Element("PercentTax").Value);
            Assert.Equal("200", taxA.Element("TaxOnCashReceivedInCoins").Value);
            // The fourth payment-form element carries the 12.00 cash sale as 1200.
            Assert.Equal("1200", report.Element("SaleOnFormsPaymentInCoins").Elements().ElementAt(3).Value);
            Assert.Empty(xml.Element("BeginCheck").Elements());
        }
    }
}
