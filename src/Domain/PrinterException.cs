using System;

namespace BELDALIA.Domain
{
    /// <summary>
    /// Исключение КСЕФ-принтер
    /// </summary>
    public class PrinterException : Exception
    {
        /// <summary>
        /// Код ошибки
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// ErrorCode is not set by this constructor and stays zero until a caller assigns it.
        /// </summary>
        public PrinterException(string message) : base(message) { }
    }
}
