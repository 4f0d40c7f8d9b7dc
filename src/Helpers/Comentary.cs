using System;
using System.Linq;
using System.Text;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Комментарий
    /// </summary>
    public class Comentary
    {
        /// <summary>
        /// Тип операции
        /// </summary>
        public string TypeOperation { get; set; }

        /// <summary>
        /// Тип строки комментария
        /// </summary>
        public string TypeInformation { get; set; }

        /// <summary>
        /// Номер операции
        /// </summary>
        public Int16 NumberOfOperation { get; set; }

        /// <summary>
        /// Текст строки комментария
        /// </summary>
        public string Text { get; set; }

        public Comentary() { }

        /// <summary>
        /// Layout: operation byte, info-type byte, Int16 operation number at 2, then up to 112
        /// bytes of text from offset 4.
        /// </summary>
        public Comentary(byte[] buff)
        {
            var type = new TypeOperations();
            var typeInfo = new TypeInformation();
            TypeOperation = type.TypeOfOperation(buff[0]);
            TypeInformation = typeInfo.TypeInfo(buff[1]);
            NumberOfOperation = BitConverter.ToInt16(buff, 2);
            // Take tolerates a shorter buffer, so the text is simply cut at the end of the buffer.
            Text = Encoding.Default.GetString(buff.Skip(4).Take(112).Where(xt => xt != 0).ToArray());
        }
    }
}
