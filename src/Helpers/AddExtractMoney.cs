using System;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Внесение и изъятие денег
    /// </summary>
    public class AddExtractMoney
    {
        /// <summary>
        /// Тип операции
        /// </summary>
        public string TypeOperation { get; set; }

        /// <summary>
        /// Тим платы
        /// </summary>
        public string TypePayment { get; set; }

        /// <summary>
        /// Номер операции
        /// </summary>
        public Int16 NumberOfOperation { get; set; }

        /// <summary>
        /// Сумма внесения/изъятия в копейках
        /// </summary>
        public Int32 AmountInCoins { get; set; }

        /// <summary>
        /// Количество денег в денежном ящике в копейках
        /// </summary>
        public Int32 AmountInMoneyBox { get; set; }

        public AddExtractMoney() { }

        /// <summary>
        /// Record layout: operation byte, payment-type byte, Int16 operation number at 2, Int32
        /// amount at 4, Int32 drawer total at 8, so the buffer needs at least 12 bytes.
        /// </summary>
        public AddExtractMoney(byte[] buff)
        {
            TypeOperations typeOperations = new TypeOperations();
            TypeOperation = typeOperations.TypeOfOperation(buff[0]);
            TypePayment = TypePay(buff[1]);
            // BitConverter uses the machine's byte order, so the record is read as little-endian
            // only on little-endian hosts.
            NumberOfOperation = BitConverter.ToInt16(buff, 2);
            AmountInCoins = BitConverter.ToInt32(buff, 4);
            AmountInMoneyBox = BitConverter.ToInt32(buff, 8);
        }

        /// <summary>
        /// Only code 0 maps to a name; any other code yields an empty string rather than an error.
        /// </summary>
        private string TypePay(byte data)
        {
            var typePay = string.Empty;
            switch (data)
            {
                case 0: typePay = "Наличные"; break;
            }
            return typePay;
        }
    }
}
