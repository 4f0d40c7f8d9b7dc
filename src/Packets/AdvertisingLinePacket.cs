/*
 * Packet that also carries an advertising line as text.
 */
namespace BELDALIA.Packets
{
    internal class AdvertisingLinePacket : Packet
    {
        public string AdvertisingLine { get; set; }
    }
}
