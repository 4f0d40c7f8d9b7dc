/*
 * Decodes one tax group's entry from a binary report buffer: the rate's flag letter, the day it
 * was set, two Int16 percentage fields and six Int32 received and issued totals. TypeTax turns the
 * first byte into a letter, and BitConverter reads the rest at fixed offsets in the machine's byte
 * order.
 */
using System;

namespace BELDALIA.Helpers
{
    public class ReportZTaxes
    {
        public string TaxFlag { get; set; }

        public DateTime DateSetTax { get; set; }

        public short PercentTax { get; set; }

        public short PerecentAuxiliarTax { get; set; }

        public int TaxOnCashReceivedInCoins { get; set; }

        public int TaxOnCashIssuedInCoins { get; set; }

        public int AdditionalCollectTaxReceivedInCoins { get; set; }

        public int AdditionalCollectTaxIssuedInCoins { get; set; }

        public int ResultOperationsCashReceivedInCoins { get; set; }

        public int ResultOperationsCashIssuedInCoins { get; set; }

        public ReportZTaxes()
        {

        }

        /// <summary>
        /// Needs at least 31 bytes, because the last Int32 starts at offset 27, and a shorter
        /// buffer throws. A flag byte above 5 leaves TaxFlag empty. For example, an Int16 of 366 at
        /// offset 1 gives 2001-01-01, because 2000 is a leap year.
        /// </summary>
        public ReportZTaxes(byte[] buffer)
        {
            TypeTax typeTax = new TypeTax();
            this.TaxFlag = typeTax.TaxString(buffer[0]);
            // The Int16 at 1 is the day the rate was set, counted from 2000-01-01.
            this.DateSetTax = new DateTime(2000, 1, 1).AddDays(BitConverter.ToInt16(buffer, 1));
            this.PercentTax = BitConverter.ToInt16(buffer, 3);
            this.PerecentAuxiliarTax = BitConverter.ToInt16(buffer, 5);
            this.TaxOnCashReceivedInCoins = BitConverter.ToInt32(buffer, 7);
            this.TaxOnCashIssuedInCoins = BitConverter.ToInt32(buffer, 11);
            this.AdditionalCollectTaxReceivedInCoins = BitConverter.ToInt32(buffer, 15);
            this.AdditionalCollectTaxIssuedInCoins = BitConverter.ToInt32(buffer, 19);
            this.ResultOperationsCashReceivedInCoins = BitConverter.ToInt32(buffer, 23);
            this.ResultOperationsCashIssuedInCoins = BitConverter.ToInt32(buffer, 27);
        }
    }
}
