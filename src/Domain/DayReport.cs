/*
 * Plain data holder for one day's register totals. Most sale-side members have a return-side twin:
 * counts, decimal arrays split by tax rate group and by payment type, margin and discount sums,
 * and count and amount pairs for resets and cancellations. It also holds the Z-report number, two
 * timestamps, a product count and per-group tax amounts. It has no logic and no defaults, so every
 * array stays null and every number zero until a caller sets it.
 */
using System;

namespace BELDALIA.Domain
{
    public class DayReport
    {
        public int SaleCount { get; set; }

        public decimal[] SaleByTaxRateGroupCount { get; set; }

        public decimal[] SaleByPaymentTypeCount { get; set; }

        public decimal SaleMarginAmount { get; set; }

        public decimal SaleDiscountAmount { get; set; }

        public decimal AddedMoneyAmount { get; set; }

        public int ReturnCount { get; set; }

        public decimal[] ReturnByTaxRateGroupCount { get; set; }

        public decimal[] ReturnByPaymentTypeCount { get; set; }

        public decimal ReturnMarginAmount { get; set; }

        public decimal ReturnDiscountAmount { get; set; }

        public decimal GivenMoneyAmount { get; set; }

        public int ZReportNo { get; set; }

        public DateTime ShiftEndDateTime { get; set; }

        public DateTime XReportLastDate { get; set; }

        public int ProductCount { get; set; }

        public decimal[] TaxByTaxRateGroupAmount { get; set; }

        public int SaleResetCount { get; set; }

        public int ReturnResetCount { get; set; }

        public decimal SaleResetAmount { get; set; }

        public decimal ReturnResetAmount { get; set; }

        public int SaleCancelCount { get; set; }

        public int ReturnCancelCount { get; set; }

        public decimal SaleCancelAmount { get; set; }

        public decimal ReturnCancelAmount { get; set; }
    }
}
