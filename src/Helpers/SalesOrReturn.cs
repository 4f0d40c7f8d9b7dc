/*
 * Decodes a fixed-layout binary record of one sale or return into text labels and integers.
 * TypeOperations and TypeTax turn the first two bytes into labels, and BitConverter reads the
 * numeric fields in the machine's byte order. Codes those helpers do not map become empty strings.
 */
using System;
using System.Linq;
using System.Text;

namespace BELDALIA.Helpers
{
    public class SalesOrReturn
    {
        public string TypeOperation { get; set; }

        public string TypeTax { get; set; }

        public short NumberOfOperation { get; set; }

        public string ProductId { get; set; }

        public string ProductName { get; set; }

        public int AmountInCoins { get; set; }

        public int Qunatity { get; set; }

        public int PriceInCoins { get; set; }

        public byte RealQuantityOfDecimalSeparator { get; set; }

        public byte UseRealQuantityOfDecimalSeparator { get; set; }

        public SalesOrReturn()
        {

        }

        /// <summary>
        /// Decodes one sale or return record. The buffer must hold at least 122 bytes, or the reads
        /// throw.
        /// </summary>
        public SalesOrReturn(byte[] buff)
        {
            TypeOperations typeOperations = new TypeOperations();
            TypeTax typeTax = new TypeTax();
            this.TypeOperation = typeOperations.TypeOfOperation(buff[0]);
            this.TypeTax = typeTax.TaxString(buff[1]);
            this.NumberOfOperation = BitConverter.ToInt16(buff, 2);
            // Bytes 4 to 11 are reversed, hex-encoded and stripped of every F digit. For example,
            // 23 01 FF FF FF FF FF FF reverses to "FFFFFFFFFFFF0123" and yields "0123".
            this.ProductId = BitConverter.ToString(buff.Skip(4).Take(8).Reverse().ToArray()).Replace("-", string.Empty).Replace("F", string.Empty);
            // Every zero byte in the 96-byte name field is dropped, not only trailing ones, before
            // the rest is decoded with Encoding.Default.
            this.ProductName = Encoding.Default.GetString(buff.Skip(12).Take(96).Where(xt => xt != 0).ToArray());
            this.AmountInCoins = BitConverter.ToInt32(buff, 108);
            this.Qunatity = BitConverter.ToInt32(buff, 112);
            this.PriceInCoins = BitConverter.ToInt32(buff, 116);
            this.RealQuantityOfDecimalSeparator = buff[120];
            this.UseRealQuantityOfDecimalSeparator = buff[121];
        }
    }
}
