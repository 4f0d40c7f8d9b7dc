/*
 * Base shape shared by the typed packet classes. It holds the request fields sent to the device
 * and the reply fields received back, with no encoding logic here.
 */
using BELDALIA.Helpers;

namespace BELDALIA.Packets
{
    internal class Packet
    {
        // ----------------------------------------------------------------------
        // Реквизиты пакета передаваемого на ККМ
        // ----------------------------------------------------------------------
        public byte No { get; set; }

        public byte Code { get; set; }

        public byte[] Parameters { get; set; }
        // ----------------------------------------------------------------------
        // Потдтверждение пакета пришедший с ККМ
        // ----------------------------------------------------------------------

        public byte Status { get; set; }

        public byte[] Data { get; set; }

        public byte Result { get; set; }

        /// <summary>
        /// Reply flags decoded from the reserved byte by ReservedByte.
        /// </summary>
        public ReservedByte Reserved { get; set; }
    }
}
