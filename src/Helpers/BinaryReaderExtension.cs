/*
 * Reads money amounts stored as five-byte integers in coins and returns them in whole currency
 * units; the array form reads consecutive amounts, advancing the reader five bytes each.
 */
using System;
using System.IO;

namespace BELDALIA.Helpers
{
    public static class BinaryReaderExtension
    {
        public static decimal Read5Decimal(this BinaryReader reader)
        {
            // The top three bytes stay zero, so the result is never negative: bytes 10 27 00 00 00
            // (hex) give 10000 coins, returned as 100.00.
            var buffer = new byte[8];
            buffer[0] = reader.ReadByte();
            buffer[1] = reader.ReadByte();
            buffer[2] = reader.ReadByte();
            buffer[3] = reader.ReadByte();
            buffer[4] = reader.ReadByte();
            var valueInCoins = BitConverter.ToInt64(buffer, 0);
            return decimal.Divide(valueInCoins, 100M);
        }

        public static decimal[] Read5DecimalArray(this BinaryReader reader, int size)
        {
            var container = new decimal[size];
            for (var i = 0; i < size; i++)
                container[i] = reader.Read5Decimal();
            return container;
        }
    }
}
