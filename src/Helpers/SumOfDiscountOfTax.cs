/*
 * Splits a 24-byte block into six 32-bit sums, one per tax group. The first four bytes fill TaxF,
 * and the next five fill TaxA through TaxE, so the byte order does not follow the letters.
 */
using System;
using System.Linq;

namespace BELDALIA.Helpers
{
    public class SumOfDiscountOfTax
    {
        public Int32 TaxA { get; set; }
        public Int32 TaxB { get; set; }
        public Int32 TaxC { get; set; }
        public Int32 TaxD { get; set; }
        public Int32 TaxE { get; set; }
        public Int32 TaxF { get; set; }

        public SumOfDiscountOfTax() { }
        
        public SumOfDiscountOfTax(byte[] buff)
        {
            // Each read copies four bytes through Take; if the buffer is shorter than 24 bytes,
            // one of these arrays comes out short and BitConverter throws ArgumentException.
            TaxF = BitConverter.ToInt32(buff.Take(4).ToArray(), 0);
            TaxA = BitConverter.ToInt32(buff.Skip(4).Take(4).ToArray(), 0);
            TaxB = BitConverter.ToInt32(buff.Skip(8).Take(4).ToArray(), 0);
            TaxC = BitConverter.ToInt32(buff.Skip(12).Take(4).ToArray(), 0);
            TaxD = BitConverter.ToInt32(buff.Skip(16).Take(4).ToArray(), 0);
            TaxE = BitConverter.ToInt32(buff.Skip(20).Take(4).ToArray(), 0);
        }
    }
}
