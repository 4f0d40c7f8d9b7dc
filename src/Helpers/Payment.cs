/*
 * Decodes a payment record into the operation type (mapped through TypeOperations), the raw
 * payment-type byte and the operation number. It also reads the paid amount and the change in
 * coins, plus two 32-byte zero-padded text fields for the payment-type name and the transaction
 * id.
 */
using System;
using System.Linq;
using System.Text;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Оплата
    /// </summary>
    public class Payment
    {
        /// <summary>
        /// Тип операции
        /// </summary>
        public string TypeOperation { get; set; }

        /// <summary>
        /// Тим платы
        /// </summary>
        public byte TypePayment { get; set; }

        /// <summary>
        /// Номер операции
        /// </summary>
        public Int16 NumberOfOperation { get; set; }

        /// <summary>
        /// Сумма оплаты в копейках
        /// </summary>
        public Int32 AmountInCoins { get; set; }

        /// <summary>
        /// Сумма сдачи в копейках
        /// </summary>
        public Int32 SurrenderInCoins { get; set; }

        /// <summary>
        /// Название типа оплаты
        /// </summary>
        public string NameTypePayment { get; set; }

        /// <summary>
        /// Идентификатор транзакции
        /// </summary>
        public string TransactionId { get; set; }

        public Payment() { }

        public Payment(byte[] buff)
        {
            var typeOperations = new TypeOperations();
            TypeOperation = typeOperations.TypeOfOperation(buff[0]);
            // The payment type is stored as the raw code, so the XML shows the number, not a
            // label.
            TypePayment = buff[1];
            NumberOfOperation = BitConverter.ToInt16(buff, 2);
            AmountInCoins = BitConverter.ToInt32(buff, 4);
            SurrenderInCoins = BitConverter.ToInt32(buff, 8);
            // The name occupies offsets 12–43; zero bytes are removed anywhere in the field, and
            // the text is decoded with Encoding.Default, which depends on the platform.
            NameTypePayment = Encoding.Default.GetString(buff.Skip(12).Take(32).Where(xt => xt != 0).ToArray());
            // The transaction id occupies offsets 44–75, so a full record spans 76 bytes.
            TransactionId = Encoding.Default.GetString(buff.Skip(44).Take(32).Where(xt => xt != 0).ToArray());
        }

        /// <summary>
        /// Maps codes 0x00–0x09 to payment labels; any other code yields an empty string.
        /// </summary>
        private string TypePay(byte data)
        {
            var typePay = string.Empty;
            switch (data)
            {
                case 0x00: typePay = "NUMERAR"; break;
                case 0x01: typePay = "CU CARD"; break;
                case 0x02: typePay = "CREDIT"; break;
                case 0x03: typePay = "CU BON"; break;
                case 0x04: typePay = "Programmable 1"; break;
                case 0x05: typePay = "Programmable 2"; break;
                case 0x06: typePay = "Programmable 3"; break;
                case 0x07: typePay = "Programmable 4"; break;
                case 0x08: typePay = "Programmable 5"; break;
                case 0x09: typePay = "Programmable 6"; break;
            }
            return typePay;
        }
    }
}
