/*
 * Splits a reserved status byte into eight named flags, one per bit, and keeps the raw value in
 * Byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BELDALIA.Helpers
{
    internal class ReservedByte
    {
        public byte Byte { get; private set; }

        public bool IsServiceReceiptOpen { get; private set; }

        public bool WillCommandFinish { get; private set; }

        public bool IsPrinterOutOfPaper { get; private set; }

        public bool IsReceiptForPayment { get; private set; }

        public bool IsPrinterFiscalized { get; private set; }

        public bool IsShiftOpen { get; private set; }

        public bool IsReceiptOpen { get; private set; }

        public bool IsPrinterPersonalized { get; private set; }

        public ReservedByte(byte reserved)
        {
            Byte = reserved;
            IEnumerable<byte> data = new[] { Byte };
            // BitArray puts the least significant bit at index 0. For 0x21, bits 0 and 5 are set,
            // so IsServiceReceiptOpen and IsShiftOpen become true.
            var bitArray = new BitArray(data.ToArray());
            IsServiceReceiptOpen = bitArray[0];
            WillCommandFinish = bitArray[1];
            IsPrinterOutOfPaper = bitArray[2];
            IsReceiptForPayment = bitArray[3];
            IsPrinterFiscalized = bitArray[4];
            IsShiftOpen = bitArray[5];
            IsReceiptOpen = bitArray[6];
            // Bit 7 is read inverted, so a clear bit means personalized: 0x00 gives true and 0x80
            // gives false.
            IsPrinterPersonalized = !bitArray[7];
        }
    }
}
