/*
 * Carries one payment outcome, an amount and an IsRest flag, with nothing computed.
 */
namespace BELDALIA.Domain
{
    public class PaymentResult
    {
        public bool IsRest { get; set; }

        public decimal Amount { get; set; }
    }
}
