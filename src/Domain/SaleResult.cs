/*
 * Holds two decimal totals of a sale: the product amount and the receipt amount.
 */
namespace BELDALIA.Domain
{
    public class SaleResult
    {
        public decimal ProductAmount { get; set; } // ToplamBorderosu
        public decimal ReceiptAmount { get; set; } // FisBorderosu
    }
}
