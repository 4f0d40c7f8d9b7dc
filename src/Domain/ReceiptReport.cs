/*
 * Holds a receipt's sale totals by tax rate group and payment type, plus a sale count.
 */
namespace BELDALIA.Domain
{
    public class ReceiptReport
    {
        public decimal[] SaleAmountByTaxRateGroups { get; set; }

        public decimal[] SaleAmountByPaymentType { get; set; }

        public int SaleCount { get; set; }
    }
}
