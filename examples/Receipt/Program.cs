/*
 * Connects to the fiscal printer on the serial port named by the first argument, shows its serial
 * number, version and shift state, and sells two items. It then pays 10.00 in cash and prints the
 * receipt total from the second sale's result and the change from the payment result. Last it
 * reads the day report and disconnects; with no argument it only prints usage.
 */
namespace BELDALIA.Examples
{
    using System;
    using Enums;

    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Receipt PORT");
                return;
            }

            var printer = new FiscalPrinter();
            printer.Connect(args[0], 9600, 5000);
            var status = printer.ReadStatus();
            Console.WriteLine($"Printer {status.SerialNo.Trim()}, version {status.Version}, shift open: {status.IsShiftOpen}");
            printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 2, 2.50m, false);
            var sale = printer.Sale(2, TaxRateGroup.B, false, "Молоко", 1, 1.20m, false);
            var payment = printer.Payment(PaymentType.Cash, 10, false, true);
            Console.WriteLine($"Total {sale.ReceiptAmount:0.00}, paid 10.00, change {payment.Amount:0.00}");
            var dayReport = printer.ReadDayReport();
            Console.WriteLine($"Day: {dayReport.SaleCount} receipt(s), sales by tax group {string.Join(" ", dayReport.SaleByTaxRateGroupCount)}");
            printer.Disconnect();
        }
    }
}
