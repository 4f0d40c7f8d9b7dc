/*
 * Names a discount as a percent or an amount, for the last product or the whole receipt.
 */
namespace BELDALIA.Enums
{
    public enum DiscountType
    {
        PercentForLastProduct,
        PercentForReceipt,
        AmountForLastProduct,
        AmountForReceipt
    }
}
