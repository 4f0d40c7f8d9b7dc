/*
 * A Packet subtype that adds a settable PrinterStatus property.
 */
using BELDALIA.Domain;

namespace BELDALIA.Packets
{
    class StatusPacket : Packet
    {
        public PrinterStatus PrinterStatus { get; set; }
    }
}
