/*
 * Decodes a check-closing record: operation type, operation number, fiscal check number, and then
 * seven 17-byte tax-group blocks, each parsed by Exta.
 */
using System;
using System.Linq;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// Закрытие чека
    /// </summary>
    public class EndCheck
    {
        /// <summary>
        /// Тип операции
        /// </summary>
        public string TypeOperation { get; set; }

        /// <summary>
        /// Номер операции
        /// </summary>
        public Int16 NumberOfOperation { get; set; }

        /// <summary>
        /// Номер фискального чека
        /// </summary>
        public Int32 NumberFiscalCheck { get; set; }

        /// <summary>
        /// Контейнер Extra
        /// </summary>
        public Exta[] ContainerExta { get; set; }

        public EndCheck() { }

        public EndCheck(byte[] buff)
        {
            var typeOperations = new TypeOperations();
            TypeOperation = typeOperations.TypeOfOperation(buff[0]);
            NumberOfOperation = BitConverter.ToInt16(buff, 1);
            NumberFiscalCheck = BitConverter.ToInt32(buff, 3);
            // Block i starts at 7 + 17·i, so block 0 covers 7–23 and block 6 covers 109–125. A
            // buffer shorter than 126 bytes gives Exta a short block, and its BitConverter reads
            // throw.
            var segmentSize = 17;
            ContainerExta = new Exta[7];
            for (int i = 0; i < 7; i++)
                ContainerExta[i] = new Exta(buff.Skip(i * segmentSize + 7).Take(segmentSize).ToArray());
        }
    }
}
