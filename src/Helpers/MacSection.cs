/*
 * Splits a 27-byte MAC block at fixed offsets into a 2-byte identifier, a 4-byte length, three
 * single bytes, and five byte arrays copied into preallocated buffers.
 */
using System;
using System.Xml.Serialization;

namespace BELDALIA.Helpers
{
    /// <summary>
    /// MAC-раздел
    /// </summary>
    public class MacSection
    {
        public short TelIndentifier;
        public int TelLength;
        public byte Flags;
        public byte VkEnc;
        public byte VkMac;
        public byte[] IdSam = new byte[4];
        public byte[] NtSam = new byte[4];
        public byte[] NtSession = new byte[2];
        public byte[] IdDev = new byte[4];
        public byte[] dataMac = new byte[4];

        public MacSection() { }
        /// <summary>
        /// The last copy reads bytes 23 to 26, so the buffer must hold 27 bytes or Array.Copy
        /// throws; BeginCheck passes exactly that many.
        /// </summary>
        public MacSection(byte[] buff)
        {
            TelIndentifier = BitConverter.ToInt16(buff, 0);
            TelLength = BitConverter.ToInt32(buff, 2);
            Flags = buff[6];
            VkEnc = buff[7];
            VkMac = buff[8];
            Array.Copy(buff, 9, IdSam, 0, 4);
            Array.Copy(buff, 13, NtSam, 0, 4);
            Array.Copy(buff, 17, NtSession, 0, 2);
            Array.Copy(buff, 19, IdDev, 0, 4);
            Array.Copy(buff, 23, dataMac, 0, 4);
        }
    }
}
