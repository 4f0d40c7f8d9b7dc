/*
 * Packet that also carries a payment type's name as text.
 */
namespace BELDALIA.Packets
{
    internal class PaymentTypeNamePacket : Packet
    {
        public string PaymentTypeName { get; set; }
    }
}
