/*
 * A Packet subtype that carries a TaxRates object holding the group rates.
 */
using BELDALIA.Domain;

namespace BELDALIA.Packets
{
    class TaxRatesPacket : Packet
    {
        public TaxRates TaxRates { get; set; }
    }
}
