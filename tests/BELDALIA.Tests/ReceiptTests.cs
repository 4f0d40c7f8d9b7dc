/*
 * Runs receipts and programming commands on the printer inherited from the base test class and
 * checks the returned totals, the status flags and the lines the device printed. A sale takes a
 * product code, a tax group, a flag that draws the description from product memory when no name is
 * given, a quantity and a price. It returns the line amount and the running receipt total.
 * Refusals surface as plain Exception carrying the printer's message.
 */
namespace BELDALIA.Tests
{
    using System;
    using BELDALIA.Domain;
    using BELDALIA.Enums;
    using Xunit;

    public class ReceiptTests : StandInTests
    {
        [Fact]
        public void ReceiptWithSalesDiscountAndBarcodesIsPaidWithChange()
        {
            Printer.WriteProduct(0, new Product { Code = 7, Name = "Молоко", Price = 1.20m, TaxRateGroup = TaxRateGroup.B });

            // 2 × 2.50 = 5.00 plus milk at 1.20 makes 6.20, and a 10% receipt discount of −0.62
            // leaves 5.58.
            var bread = Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 2, 2.50m, false);
            var milk = Printer.Sale(7, TaxRateGroup.B, true, null, 1, 1.20m, false);
            Printer.Comment("Спасибо за покупку");
            Printer.WriteBarcodeEan13("4601234567893");
            Printer.WriteBarcodeCode128("ABC-123");
            var discount = Printer.Discount(DiscountType.PercentForReceipt, 10, "Скидка", true);
            Assert.True(Printer.ReadStatus().IsReceiptOpen);
            // The first payment of 5 returns the 0.58 still due; the second, with the last flag
            // true, returns 0.42 change, and the receipt is closed afterwards.
            var due = Printer.Payment(PaymentType.Cash, 5, false, false);
            var change = Printer.Payment(PaymentType.Cash, 1, false, true);

            Assert.Equal(5.00m, bread.ProductAmount);
            Assert.Equal(1.20m, milk.ProductAmount);
            Assert.Equal(6.20m, milk.ReceiptAmount);
            Assert.Equal(-0.62m, discount.ProductAmount);
            Assert.Equal(5.58m, discount.ReceiptAmount);
            Assert.False(due.IsRest);
            Assert.Equal(0.58m, due.Amount);
            Assert.True(change.IsRest);
            Assert.Equal(0.42m, change.Amount);
            Assert.False(Printer.ReadStatus().IsReceiptOpen);
            Assert.Contains("Хлеб 2.000 x 2.50 = 5.00", Device.Printed);
            Assert.Contains("Молоко 1.000 x 1.20 = 1.20", Device.Printed);
            Assert.Contains("Спасибо за покупку", Device.Printed);
            Assert.Contains("EAN13 4601234567893", Device.Printed);
            Assert.Contains("CODE128 ABC-123", Device.Printed);
        }

        [Fact]
        public void RefusedReceiptCommandsThrowTheirMessages()
        {
            // Assert.Throws matches the exact type, so these refusals are plain Exception, not a
            // subclass.
            Assert.Equal("Команда запрещена, чек не открыт.", Assert.Throws<Exception>(() => Printer.ResetReceipt()).Message);
            // Code 42 was never written to product memory, so a sale that takes its description
            // from there fails.
            Assert.Equal("Ошибка в описании артикула.",
                         Assert.Throws<Exception>(() => Printer.Sale(42, TaxRateGroup.A, true, null, 1, 1, false)).Message);
            Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 1, 2.50m, false);
            // 2 × −2.50 = −5.00 exceeds the 2.50 sold so far, while 1 × −2.50 is accepted and
            // brings the total to 0.
            Assert.Equal("Отрицательная продажа больше суммы предыдущих продаж чека.",
                         Assert.Throws<Exception>(() => Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 2, -2.50m, false)).Message);
            var correction = Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 1, -2.50m, false);

            Printer.ResetReceipt();

            Assert.Equal(-2.50m, correction.ProductAmount);
            Assert.Equal(0m, correction.ReceiptAmount);
            Assert.False(Printer.ReadStatus().IsReceiptOpen);
            Assert.Contains("RECEIPT CANCELLED", Device.Printed);
        }

        [Fact]
        public void FirstNegativeSaleOpensReturnReceipt()
        {
            // With no receipt open, a negative sale opens a return receipt instead of being
            // refused.
            Printer.Sale(1, TaxRateGroup.A, false, "Хлеб", 1, -2.50m, false);

            Assert.Equal("Возврат", Printer.ReadStatus().ReceiptType);
        }

        [Fact]
        public void ProductMemoryKeepsWhatReceiptsSold()
        {
            Printer.WriteProduct(0, new Product
                                    {
                                        Code = 5, Name = "Сыр", Price = 4.00m, TaxRateGroup = TaxRateGroup.C, QuantityDecimalPlacesCount = 3
                                    });
            // 1.5 × 4.00 = 6.00 is paid exactly by card, and product 5 accumulates that quantity
            // and amount.
            Printer.Sale(5, TaxRateGroup.C, true, null, 1.5m, 4.00m, false);
            Printer.Payment(PaymentType.Card, 6, false, true);

            var product = Printer.ReadProduct(5);

            Assert.Equal("Сыр", product.Name);
            Assert.Equal(4.00m, product.Price);
            Assert.Equal(TaxRateGroup.C, product.TaxRateGroup);
            Assert.Equal(1.5, product.SaleQuantity);
            Assert.Equal(6.00m, product.SaleAmount);
            Assert.False(product.IsReturn);
            // Code 99 has no stored product.
            Assert.Throws<ArgumentException>(() => Printer.ReadProduct(99));
        }

        [Fact]
        public void TaxRatesAreWrittenAndReadBack()
        {
            Printer.WriteTaxRates(0, new TaxRates { GroupA = 20, GroupB = 10, GroupC = 0.5m, IsTaxRateIncluded = true });
            var included = Printer.ReadTaxRates();
            // The second write replaces the first and switches to added tax, which the status
            // reports as its VAT rate type.
            Printer.WriteTaxRates(0, new TaxRates { GroupA = 18, IsTaxRateIncluded = false });
            var added = Printer.ReadTaxRates();

            Assert.Equal(20m, included.GroupA);
            Assert.Equal(10m, included.GroupB);
            Assert.Equal(0.5m, included.GroupC);
            Assert.True(included.IsTaxRateIncluded);
            Assert.Equal(DateTime.Today, included.ProgrammingDate);
            Assert.Equal(18m, added.GroupA);
            Assert.False(added.IsTaxRateIncluded);
            Assert.Equal("Добавляемый", Printer.ReadStatus().VatRateType);
        }

        [Fact]
        public void PaymentTypeNameIsWrittenAndReadBack()
        {
            Printer.WritePaymentTypeName(6, "Бонусы");

            Assert.Equal("Бонусы", Printer.ReadPaymentTypeName(6));
            // Slot 4 keeps its default name while slot 6 is renamed.
            Assert.Equal("Наличные", Printer.ReadPaymentTypeName(4));
        }
    }
}
