using System;
using System.Xml.Serialization;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Группа налогообложения
    /// </summary>
    public class Exta
    {
        /// <summary>
        /// Признак налога
        /// </summary>
        public string TaxFlag { get; set; }

        /// <summary>
        /// Процент налога
        /// </summary>
        public short TaxPercent { get; set; }

        /// <summary>
        /// Процент вспомогательного налога
        /// </summary>
        public short TaxAuxiliarPercent { get; set; }

        /// <summary>
        /// Сумма налога в копейках
        /// </summary>
        public Int32 AmountTaxInCoins { get; set; }

        /// <summary>
        /// Сумма вспомогательного налога в копейках
        /// </summary>
        public Int32 AmountAuxiliarInCoins { get; set; }

        /// <summary>
        /// Оборот в копейках
        /// </summary>
        public Int32 TurnoverInCoins { get; set; }

        public Exta() { }
        /// <summary>
        /// Each 17-byte block holds a flag byte, two Int16 percents at 1 and 3, and three Int32
        /// amounts at 5, 9 and 13.
        /// </summary>
        public Exta(byte[] buffer)
        {
             var typeTax = new TypeTax();
             TaxFlag = typeTax.TaxString(buffer[0]);
             TaxPercent = BitConverter.ToInt16(buffer, 1);
             TaxAuxiliarPercent = BitConverter.ToInt16(buffer, 3);
             AmountTaxInCoins = BitConverter.ToInt32(buffer, 5);
             AmountAuxiliarInCoins = BitConverter.ToInt32(buffer, 9);
             TurnoverInCoins = BitConverter.ToInt32(buffer, 13);
        }
    }
}
