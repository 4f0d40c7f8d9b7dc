/*
 * Groups five decimal tax rates, A to E, with the date they were programmed and a flag for whether
 * the rates are included.
 */
using System;

namespace BELDALIA.Domain
{
    public class TaxRates
    {
        public DateTime ProgrammingDate { get; set; }
        public Decimal GroupA { get; set; }
        public Decimal GroupB { get; set; }
        public Decimal GroupC { get; set; }
        public Decimal GroupD { get; set; }
        public Decimal GroupE { get; set; }
        public bool IsTaxRateIncluded { get; set; }
    }
}
