/*
 * Decodes a check-cancellation record: byte 0 is the operation type mapped through TypeOperations,
 * and bytes 1–2 are the operation number. The empty constructor exists for XmlSerializer.
 */
using System;

namespace BELDALIA.Helpers
{
    public class CancelCheck
    {
        /// <summary>
        /// Тип операции
        /// </summary>
        public string TypeOperation { get; set; }
        /// <summary>
        /// Номер операции
        /// </summary>
        public Int16 NumberOfOperation { get; set; }

        public CancelCheck()
        {
        }

        public CancelCheck(byte[] buff)
        {
            TypeOperations typeOperations = new TypeOperations();
            TypeOperation = typeOperations.TypeOfOperation(buff[0]);
            NumberOfOperation = BitConverter.ToInt16(buff, 1);
        }
    }
}
