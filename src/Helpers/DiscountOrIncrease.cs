/*
 * Decodes a discount or markup record into readable fields. The constructor turns the
 * application-type and discount-type codes into Russian labels through two private switches. It
 * reads the amount, and for non-sum discounts a percentage as well. A per-tax-group split is read
 * through SumOfDiscountOfTax only for application codes 0 and 2. Both names come from fixed,
 * zero-padded text fields near the end of the record.
 */
using System;
using System.Linq;
using System.Text;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Скидка/Наценка
    /// </summary>
    public class DiscountOrIncrease
    {
        /// <summary>
        /// Тип операции
        /// </summary>
        public string TypeOperation { get; set; }

        /// <summary>
        /// Тип применения
        /// </summary>
        public string TypeOfAplication { get; set; }

        /// <summary>
        /// Номер операции
        /// </summary>
        public Int16 NumberOfOperation { get; set; }

        /// <summary>
        /// Тип скидки
        /// </summary>
        public string TypeDiscount { get; set; }

        /// <summary>
        /// Процент скидки
        /// </summary>
        public Int32 DiscountPercent { get; set; }

        /// <summary>
        /// Сумма скидки в копейках
        /// </summary>
        public Int32 SumOfDiscountInCoins { get; set; }

        /// <summary>
        /// Распределение суммы по нал.группам
        /// </summary>
        public SumOfDiscountOfTax SumOfDiscountOfTax { get; set; }

        /// <summary>
        /// Название транзакции
        /// </summary>
        public string NameOfTransaction { get; set; }

        /// <summary>
        /// Название скидки
        /// </summary>
        public string NameOfDiscount { get; set; }


        public DiscountOrIncrease() { }
        
        public DiscountOrIncrease(byte[] buff)
        {
            var typeOperations = new TypeOperations();
            TypeOperation = typeOperations.TypeOfOperation(buff[0]);
            TypeOfAplication = TypeOfAplic(buff[1]);
            NumberOfOperation = BitConverter.ToInt16(buff, 2);
            TypeDiscount = TypeDisc(buff[4]);
            // Code 0x00 (sum) reads only the amount at offset 9, so DiscountPercent stays 0. Any
            // other code also reads a percentage from offset 5.
            if (buff[4] == 0x00)
                SumOfDiscountInCoins = BitConverter.ToInt32(buff.Skip(9).Take(4).ToArray(), 0);
            else
            {
                // The raw value is scaled by 0.01 and the cast truncates toward zero: a raw 1050
                // gives 10.5 and is stored as 10.
                DiscountPercent = (int)(BitConverter.ToInt32(buff.Skip(5).Take(4).ToArray(), 0) * 0.01);
                SumOfDiscountInCoins = BitConverter.ToInt32(buff.Skip(9).Take(4).ToArray(), 0);
            }
            // For application code 0x01 or any unlisted code, SumOfDiscountOfTax is left null.
            switch (buff[1])
            {
                // The 24 bytes at offsets 13–36 hold six 32-bit sums, one per tax group.
                case 0x00: SumOfDiscountOfTax = new SumOfDiscountOfTax(buff.Skip(13).Take(24).ToArray()); break;
                case 0x02: SumOfDiscountOfTax = new SumOfDiscountOfTax(buff.Skip(13).Take(24).ToArray()); break;
            }
            // Offsets 37–44 are not read; the transaction name takes 45–60 and the discount name
            // takes 61–92, with zero bytes removed.
            NameOfTransaction = Encoding.Default.GetString(buff.Skip(45).Take(16).Where(xt => xt != 0).ToArray());
            NameOfDiscount = Encoding.Default.GetString(buff.Skip(61).Take(32).Where(xt => xt != 0).ToArray());
        }

        /// <summary>
        /// Unlisted codes return an empty string rather than failing; TypeOfAplic below behaves the
        /// same.
        /// </summary>
        private string TypeDisc(byte data)
        {
            var typeOfDisc = string.Empty;
            switch (data)
            {
                case 0x00: typeOfDisc = "Суммовая"; break;
                case 0x01: typeOfDisc = "Процентная"; break;
            }
            return typeOfDisc;
        }

        private string TypeOfAplic(byte data)
        {
            var typeOfAplic = string.Empty;
            switch (data)
            {
                case 0x00: typeOfAplic = "Предыдущая продажа"; break;
                case 0x01: typeOfAplic = "Промежуточный итог"; break;
                case 0x02: typeOfAplic = "Специальная"; break;
            }
            return typeOfAplic;
        }
    }
}
