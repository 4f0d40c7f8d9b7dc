/*
 * Decodes a fixed-layout binary record that opens a shift or a check into a BeginCheck object,
 * which the packet later writes as XML. The byte-array constructor reads each field at a fixed
 * offset and converts three 32-bit second counts into local DateTime values. It hands the
 * registration block to RegistrationInfo and the MAC block to MacSection. Because of XmlIgnore,
 * the XML keeps only the operation type, check type, check time, registration info and cashier
 * name.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Структура Открытие смены или чека
    /// </summary>
    public class BeginCheck
    {
        /// <summary>
        /// Тип операции
        /// </summary>
        public string TypeOperation { get; set; }

        /// <summary>
        /// Кол.секторов
        /// </summary>
        [XmlIgnore]
        public byte SectorCount { get; set; }

        /// <summary>
        /// Дата/Время отправки КСЕФ
        /// </summary>
        [XmlIgnore]
        public DateTime SendDateTime { get; set; }

        /// <summary>
        /// Дата/Время получения ФП
        /// </summary>
        [XmlIgnore]
        public DateTime ReceiveDateTime { get; set; }

        /// <summary>
        /// Кол.полученных данных
        /// </summary>
        [XmlIgnore]
        public Int16 ReveiveCountData { get; set; }

        /// <summary>
        /// Тип чека
        /// </summary>
        public string TypeCheck { get; set; }

        /// <summary>
        /// Дата/Время чека
        /// </summary>
        public DateTime CheckDateTime { get; set; }

        /// <summary>
        /// Регистрационная информация
        /// </summary>
        public RegistrationInfo RegistrationInfo { get; set; }

        /// <summary>
        /// Имя кассира
        /// </summary>
        public string CashierName { get; set; }

        /// <summary>
        /// MAC-раздел
        /// </summary>
        [XmlIgnore]
        public MacSection MacSection { get; set; }

        /// <summary>
        /// MD5
        /// </summary>
        [XmlIgnore]
        public byte[] MD5 = new byte[16];

        /// <summary>
        /// XmlSerializer creates the type through this constructor, which leaves every property at
        /// its default and MD5 as 16 zero bytes.
        /// </summary>
        public BeginCheck() { }
        /// <summary>
        /// The buffer must hold at least 114 bytes, because the MD5 copy reads indexes 98 to 113.
        /// Shorter input makes BitConverter or Array.Copy throw.
        /// </summary>
        public BeginCheck(byte[] buffer)
        {
            var typeOperations = new TypeOperations();
            var typeBon = new TypeBon();
            TypeOperation = typeOperations.TypeOfOperation(buffer[0]);
            SectorCount = buffer[1];
            // Each timestamp is a count of seconds added to the fixed base in the DateTime
            // constructor; a raw value of 86400 lands exactly one day after that base.
            SendDateTime = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local).AddSeconds(BitConverter.ToInt32(buffer, 2));
            ReceiveDateTime = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local).AddSeconds(BitConverter.ToInt32(buffer, 6));
            ReveiveCountData = BitConverter.ToInt16(buffer, 10);
            TypeCheck = typeBon.TypeCheck(buffer[12]);
            CheckDateTime = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local).AddSeconds(BitConverter.ToInt32(buffer, 13));

            // The registration block is 24 + 10 + 4 = 38 bytes, from offset 17 through 54, which
            // is why the cashier name starts at 55.
            RegistrationInfo = new RegistrationInfo(buffer.Skip(17).Take(24 + 10 + 4).ToArray());
            // Zero bytes are removed wherever they occur in the 16-byte field, not just at the
            // end, and Encoding.Default depends on the platform.
            CashierName = Encoding.Default.GetString(buffer.Skip(55).Take(16).Where(xt => xt != 0).ToArray());
            // The 27-byte MAC block covers offsets 71 to 97, so the MD5 copy starts right after it
            // at 98.
            MacSection = new MacSection(buffer.Skip(71).Take(27).ToArray());
            Array.Copy(buffer, 98, MD5, 0, 16);
        }
    }
}
