/*
 * Checks that data handed to the printer reaches the device unchanged. Auxiliary serial bytes loop
 * back, font bytes arrive as given, and a monochrome BMP built by Bmp becomes inverted logo rows,
 * top row first. A width that is not whole bytes is refused before anything is stored.
 */
namespace BELDALIA.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class PortTests : StandInTests
    {
        [Fact]
        public void AuxiliarySerialPortLoopsBack()
        {
            // 0x10 sits among ordinary bytes, so the round trip must carry it unaltered; the
            // second read shows the data was consumed.
            Printer.WriteDataToSerialPort(new byte[] { 1, 0x10, 2, 3 });

            Assert.Equal(new byte[] { 1, 0x10, 2, 3 }, Printer.ReadDataFromSerialPort());
            Assert.Empty(Printer.ReadDataFromSerialPort());
        }

        [Fact]
        public void FontReachesThePrinter()
        {
            // Values wrap modulo 256; for example 40 × 7 = 280 becomes 24.
            var font = Enumerable.Range(0, 300).Select(x => (byte)(x * 7)).ToArray();

            Printer.LoadFont(0, 1, 0x20, 0x7F, font);

            Assert.Equal(font, Device.Font);
        }

        [Fact]
        public void LogoReachesThePrinterWhole()
        {
            // 64 x 20 dots: 8 bytes a row, 160 bytes in three chunks.
            var rows = Enumerable.Range(0, 20).Select(row => Enumerable.Range(0, 8).Select(x => (byte)((row * 8) + x)).ToArray()).ToArray();

            Printer.WriteLogo(0, Bmp(64, rows), false);

            // Bmp stores rows bottom first and maps bit 1 to white, so the expected bytes are the
            // rows reversed with every byte inverted.
            var expected = rows.Reverse().SelectMany(row => row).Select(x => (byte)~x).ToArray();
            Assert.Equal(expected, Device.Logo);
            Assert.True(Printer.ReadStatus().IsPrintLogoEnabled);
        }

        [Fact]
        public void LogoWidthMustBeWholeBytes()
        {
            var rows = Enumerable.Range(0, 4).Select(row => new byte[] { 0xF0, 0x0F }).ToArray();

            // 12 dots need 1.5 bytes a row, so the write is refused and neither the logo nor the
            // logo flag changes.
            Assert.Throws<ArgumentException>(() => Printer.WriteLogo(0, Bmp(12, rows), false));
            Assert.Null(Device.Logo);
            Assert.False(Printer.ReadStatus().IsPrintLogoEnabled);
        }

        /// <summary>
        /// A 1-bit BMP whose rows are stored bottom row first, each padded to 4 bytes.
        /// </summary>
        private static byte[] Bmp(int width, byte[][] rows)
        {
            // Row bytes are rounded up to a multiple of 4: width 64 gives 8, and width 12 gives 2,
            // then 4.
            var stride = (((width + 7) / 8) + 3) / 4 * 4;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            // 62 = 14-byte file header + 40-byte info header + 8-byte palette; BinaryWriter writes
            // these ints little-endian.
            writer.Write(62 + (stride * rows.Length));
            writer.Write(0);
            writer.Write(62);
            writer.Write(40);
            writer.Write(width);
            // A positive height marks bottom-up row order.
            writer.Write(rows.Length);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(0);
            writer.Write(stride * rows.Length);
            writer.Write(2835);
            writer.Write(2835);
            writer.Write(2);
            writer.Write(0);
            // Palette: index 0 is black and index 1 is white, each as blue, green, red and a
            // reserved byte.
            writer.Write(0);
            writer.Write(0x00FFFFFF);
            foreach (var row in rows)
            {
                writer.Write(row);
                writer.Write(new byte[stride - row.Length]);
            }

            return stream.ToArray();
        }
    }
}
