using System.Linq;
using System.Text;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Регистрационная информация
    /// </summary>
    public class RegistrationInfo
    {
        /// <summary>
        /// Заводской номер
        /// </summary>
        public string FabricateNumber;

        /// <summary>
        /// Регистрационный номер в Системе Сертифицированной Идентификации
        /// </summary>
        public string NRII;

        /// <summary>
        /// Идентификационный номер клиента
        /// </summary>
        public string IDNO;

        public RegistrationInfo()
        {

        }

        /// <summary>
        /// Fields are 10 bytes at 0, 10 at 11 and 16 at 22; bytes 10 and 21 are skipped, so a
        /// 38-byte buffer is fully covered.
        /// </summary>
        public RegistrationInfo(byte[] buff)
        {
            FabricateNumber = Encoding.Default.GetString(buff.Skip(0).Take(10).Where(xt => xt != 0).ToArray());
            NRII = Encoding.Default.GetString(buff.Skip(11).Take(10).Where(xt => xt != 0).ToArray());
            IDNO = Encoding.Default.GetString(buff.Skip(22).Take(16).Where(xt => xt != 0).ToArray());
        }
    }
}
