/*
 * Tests for connection, clock, passwords, cashiers, cash drawer, advertising lines, customer
 * display, printer modes and fiscalization. Each setting is written through FiscalPrinter and then
 * checked either by reading it back through the printer or by inspecting the device's fields.
 * Several tests depend on the order of their calls, because one write changes the password that a
 * later call needs, or a toggle flips a default state.
 */
namespace BELDALIA.Tests
{
    using System;
    using BELDALIA.Enums;
    using BELDALIA.Stubs;
    using Xunit;

    public class SettingsTests : StandInTests
    {
        [Fact]
        public void BothConnectOverloadsReachThePrinter()
        {
            // The fixture's connection is dropped before a second instance connects to the same
            // port. It is then restored through the three-argument overload, so both overloads are
            // exercised.
            var printer = new FiscalPrinter();
            Printer.Disconnect();
            printer.Connect(Port, 9600);
            Assert.False(printer.ReadStatus().IsReceiptOpen);
            printer.Disconnect();
            Printer.Connect(Port, 9600, 5000);

            // Opening a sale is enough for the status to report an open receipt and an open shift.
            Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 1, 2.50m, false);
            var status = Printer.ReadStatus();

            Assert.True(status.IsReceiptOpen);
            Assert.True(status.IsShiftOpen);
            Assert.Equal("Продажа", status.ReceiptType);
            Assert.Equal("01.00", status.Version);
        }

        [Fact]
        public void ClockIsWrittenAndReadBack()
        {
            var time = new TimeSpan(10, 20, 30);
            Printer.WriteTime(time);
            // The clock keeps running after the write, so up to five seconds of drift is accepted.
            Assert.InRange(Printer.ReadTime() - time, TimeSpan.Zero, TimeSpan.FromSeconds(5));

            Printer.WriteDate(new DateTime(2031, 5, 17));
            Assert.Equal(new DateTime(2031, 5, 17), Printer.ReadDate());
            // An out-of-range date is rejected with ArgumentException, not the plain Exception
            // that device errors raise in these tests.
            Assert.Throws<ArgumentException>(() => Printer.WriteDate(new DateTime(2001, 12, 31)));
        }

        [Fact]
        public void PasswordsAndCashiersAreKept()
        {
            Printer.WriteCashierPassword(3, 0, 33);
            Printer.WriteProgrammingPassword(0, 88);
            Printer.WriteReportPassword(0, 99);

            // Cashier numbers start at 1, so cashier 3's password sits at index 2. The programming
            // and report passwords take the last two slots.
            Assert.Equal(new ushort[] { 0, 0, 33, 0, 0, 0, 0, 0, 88, 99 }, Printer.ReadPasswords());
            // The report password is now 99, so changing it with 1 is refused.
            Assert.Equal("Неправильный пароль.", Assert.Throws<Exception>(() => Printer.WriteReportPassword(1, 5)).Message);
            // Writing a cashier needs the programming password, which is now 88, so 0 fails and 88
            // succeeds.
            Assert.Throws<Exception>(() => Printer.WriteCashier(1, 0, "Иванов"));
            Printer.WriteCashier(1, 88, "Иванов");
            Assert.Equal("Иванов", Device.Cashiers[0]);
            Printer.ResetCashier(1, 88);
            Assert.Null(Device.Cashiers[0]);
        }

        [Fact]
        public void CashDrawerCountsWhatIsAddedAndGiven()
        {
            Printer.AddMoneyToCashDrawer(100);
            Printer.GiveMoneyFromCashDrawer(30.5m);

            // 100 added minus 30.5 given leaves 69.5.
            Assert.Equal(69.5m, Printer.ReadCashDrawerAmount());
            // 70 exceeds the 69.5 left, so the device refuses it.
            Assert.Equal("Сумма 'выдано' больше, чем в денежном ящике.",
                         Assert.Throws<Exception>(() => Printer.GiveMoneyFromCashDrawer(70)).Message);
            Assert.False(Printer.ReadStatus().IsCashDrawerOpen);
            Printer.OpenCashDrawer();
            Assert.True(Printer.ReadStatus().IsCashDrawerOpen);
        }

        [Fact]
        public void AdvertisingLinesAreWrittenAndReadBack()
        {
            Printer.WriteAdvertisingLine(1, "Добро пожаловать", false, false);
            Printer.WriteAdvertisingLine(8, "До свидания", true, true);

            Assert.Equal("Добро пожаловать", Printer.ReadAdvertisingLine(1));
            Assert.Equal("До свидания", Printer.ReadAdvertisingLine(8));
            // A line that was never written reads back as null.
            Assert.Null(Printer.ReadAdvertisingLine(2));
        }

        [Fact]
        public void CustomerDisplayShowsLinesAndSwitchesModes()
        {
            Printer.WriteLineToCustomerDisplay(2, "Итого 5.00");
            Printer.SwitchCustomerDisplayMode();
            Printer.ChangeCustomerDisplayProtocol(CustomerDisplayProtocol.Epson);

            Assert.Equal("Итого 5.00", Device.CustomerDisplayLines[1]);
            // One mode switch turns off the receipt-amount display, which is therefore on by
            // default.
            Assert.False(Printer.ReadStatus().IsCustomerDisplayShowingReceiptAmount);
            // The Epson protocol is recorded by the device as code 1.
            Assert.Equal(1, Device.CustomerDisplayProtocol);
        }

        [Fact]
        public void PrinterModesAndPaperStatus()
        {
            Printer.LineFeed();
            Printer.SwitchOnlineMode();
            Printer.SwitchPaperCutterMode();
            Printer.EnableLogoPrinting(0);
            Printer.SetContrast(7);
            Printer.SetEnergySave(3);
            Printer.ChangeBaudRate(19200);
            Printer.PrintQrCode("https://receipt.example/123");
            var status = Printer.ReadStatus();
            Printer.DisableLogoPrinting(0);

            // The line feed shows up as an empty printed line.
            Assert.Contains(string.Empty, Device.Printed);
            Assert.Contains("QR https://receipt.example/123", Device.Printed);
            Assert.True(status.IsOnlineModeEnabled);
            // One toggle turned the paper cutter off, so it starts enabled.
            Assert.False(status.IsPaperCutEnabled);
            // The status was read before logo printing was disabled again, so it still shows the
            // logo enabled.
            Assert.True(status.IsPrintLogoEnabled);
            Assert.False(Printer.ReadStatus().IsPrintLogoEnabled);
            Assert.Equal(7, Device.Contrast);
            Assert.Equal(3, Device.EnergySave);
            // A rate of 19200 is stored as code 1.
            Assert.Equal(1, Device.BaudRateCode);
            Assert.Equal("Бумага еще не заканчивается", Printer.ReadPaperStatus());
            // Setting the device's raw paper status byte changes the text ReadPaperStatus returns.
            Device.PaperStatus = 0x08;
            Assert.Equal("Бумага заканчивается", Printer.ReadPaperStatus());
            Device.PaperStatus = 0x49;
            Assert.Equal("Бумага закончилась", Printer.ReadPaperStatus());
        }

        [Fact]
        public void FiscalizationShowsInStatus()
        {
            Assert.False(Printer.ReadStatus().IsFiscalized);

            Fiscalize();
            // Personalize is called after Fiscalize; the status read after both shows the
            // registration and fiscal data.
            Printer.Personalize(0, true);
            var status = Printer.ReadStatus();

            Assert.True(status.IsFiscalized);
            Assert.Equal("0123456789", status.RegistrationNo);
            Assert.Equal(DateTime.Today, status.RegistrationDateTime.Date);
            Assert.Equal("1234567890123", status.FiscalNo);
            Assert.Equal("ООО Ромашка", status.FiscalAttribute1);
            // The null passed for the last attribute in Fiscalize reads back as an empty string.
            Assert.Equal(string.Empty, status.FiscalAttribute3);
            // A second registration after fiscalization is refused.
            Assert.Throws<Exception>(() => Printer.WriteRegistrationNo(0, "0123456789", "000000", "222222"));
        }
    }
}
