/*
 * Packet that also carries a decoded Product record.
 */
using BELDALIA.Domain;

namespace BELDALIA.Packets
{
    internal class ProductPacket : Packet
    {
        public Product Product { get; set; }
    }
}
