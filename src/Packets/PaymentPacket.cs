/*
 * Packet whose reply also carries a decoded PaymentResult.
 */
using BELDALIA.Domain;

namespace BELDALIA.Packets
{
    internal class PaymentPacket : Packet
    {
        public PaymentResult PaymentResult { get; set; }
    }
}
