using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Z-отчет
    /// </summary>
    public class ReportZ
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
        public DateTime RecieveDateTime { get; set; }

        /// <summary>
        /// Порядковый номер отчета
        /// </summary>
        public Int16 ReportNumber { get; set; }

        /// <summary>
        /// Дата/Время сформированния отчета
        /// </summary>
        public DateTime ReportDateTime { get; set; }

        /// <summary>
        /// Количество чеков продаж
        /// </summary>
        public Int32 CountsChecksSales { get; set; }

        /// <summary>
        /// Количество чеков возвратов
        /// </summary>
        public Int32 CountsChecksReturn { get; set; }

        /// <summary>
        /// Результаты продаж или возвратов по НДС
        /// </summary>
        public ReportZTaxes[] ReportTaxes { get; set; }

        /// <summary>
        /// Суммы выручки, оформленные платежами разных типов, в копейках
        /// </summary>
        public int[] SaleOnFormsPaymentInCoins { get; set; }

        /// <summary>
        /// Суммы выручки, выданные платежами разных типов, в копейках
        /// </summary>
        public int[] IssuedOnFormsPaymentInCoins { get; set; }

        /// <summary>
        /// Внесение по служебным операциям, в копейках
        /// </summary>
        public Int32 ServiceIntroductionInCoins { get; set; }

        /// <summary>
        /// Выручка по служебным операциям, в копейках
        /// </summary>
        public Int32 ServiceIssuanceInCoins { get; set; }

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
        public string MD5 { get; set; }

        public ReportZ() { }

        /// <summary>
        /// Offsets are absolute; the last field read ends at 474 bytes.
        /// </summary>
        public ReportZ(byte[] buffer)
        {
            var typeOperations = new TypeOperations();
            var typeBon = new TypeBon();
            TypeOperation = typeOperations.TypeOfOperation(buffer[0]);
            SectorCount = buffer[1];
            SendDateTime = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local).AddSeconds(BitConverter.ToInt32(buffer, 2));
            RecieveDateTime = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local).AddSeconds(BitConverter.ToInt32(buffer, 6));
            ReportNumber = BitConverter.ToInt16(buffer, 10);
            // Same 2000-01-01 local epoch, counted in seconds, as the send and receive times.
            ReportDateTime = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local).AddSeconds(BitConverter.ToInt32(buffer, 12));
            CountsChecksSales = BitConverter.ToInt32(buffer, 16);
            CountsChecksReturn = BitConverter.ToInt32(buffer, 20);

            // Eight 31-byte blocks cover bytes 24 to 271, so the payment arrays begin at 272.
            ReportTaxes = new ReportZTaxes[8];
            var blockSize = 31;
            for (var i = 0; i < 8; i++)
                ReportTaxes[i] = new ReportZTaxes(buffer.Skip(24 + (i*blockSize)).Take(blockSize).ToArray());
            
            SaleOnFormsPaymentInCoins = new int[10];
            for (var i = 0; i < 10; i++)
                SaleOnFormsPaymentInCoins[i] = BitConverter.ToInt32(buffer, 272 + (4 * i));
            
            IssuedOnFormsPaymentInCoins = new int[10];
            for (var i = 0; i < 10; i++)
                IssuedOnFormsPaymentInCoins[i] = BitConverter.ToInt32(buffer, 312 + (4 * i));

            ServiceIntroductionInCoins = BitConverter.ToInt32(buffer, 352);
            ServiceIssuanceInCoins = BitConverter.ToInt32(buffer, 356);

            // Bytes 360 to 376 are not read here.
            RegistrationInfo = new RegistrationInfo(buffer.Skip(377).Take(24 + 10 + 4).ToArray());
            CashierName = Encoding.Default.GetString(buffer.Skip(415).Take(16).Where(xt => xt != 0).ToArray());
            MacSection = new MacSection(buffer.Skip(431).Take(27).ToArray());
            // The MD5 bytes are kept as hex text, so the raw bytes survive.
            MD5 = Convert.ToHexString(buffer, 458, 16);
        }
    }
}
