/*
 * Drives a fiscal cash register over a serial port by sending framed requests and reading framed
 * replies. Each public command builds a Packet from a function code, the next operation number and
 * little-endian parameters. SendData adds a negated-sum checksum, doubles DLE bytes and wraps the
 * bytes in DLE STX ... DLE ETX. A matching Receive method then reads ACK or NAK, skips SYN bytes,
 * unescapes the header and payload, checks the checksum and throws on a nonzero status or result.
 * Connect must come first, and each reply must be read before the next command, because every call
 * shares one stream and one counter. Dates and times travel as packed BCD, and money as integer
 * hundredths.
 */
namespace BELDALIA
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Text;
    using System.Xml.Serialization;
    using Domain;
    using Enums;
    using Helpers;
    using Packets;

    /// <summary>
    /// Every command shares _serialPort and the operation counter, and each runs one request and
    /// then one blocking reply. Calls on one instance therefore have to follow one another; two
    /// overlapping calls would mix their bytes on the same stream.
    /// </summary>
    public class FiscalPrinter
    {
        /// <summary>
        /// Registers the code-page provider so that Encoding.GetEncoding(866) in the instance field
        /// initializer works on .NET Core and later, where only a few encodings are built in. A
        /// static constructor runs before the first instance is created, so the registration is
        /// always in place by then.
        /// </summary>
        static FiscalPrinter()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Code page 866 (DOS Cyrillic) is used for every text field sent or read. It is a
        /// single-byte encoding, so string.Length equals the byte count, and the one- and two-byte
        /// length prefixes written before text rely on that.
        /// </summary>
        private readonly Encoding _encoding = Encoding.GetEncoding(866);
        /// <summary>
        /// Null until Connect is called; every send and read goes through its BaseStream.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// The counter starts at a random value from 0 to 254, seeded from the current millisecond.
        /// </summary>
        private byte _operationNo = (byte)new Random(DateTime.Now.Millisecond).Next(255);

        /// <summary>
        /// Every read of this property increments the counter and returns the new value, so each
        /// packet gets its own number, and reading it twice for one packet skips a value. The byte
        /// wraps from 255 to 0 under C#'s default unchecked arithmetic. The number goes out as the
        /// first framed byte and is part of the checksum; the No carried in replies is never
        /// compared with it.
        /// </summary>
        private byte OperationNo
        {
            get
            {
                _operationNo++;
                return _operationNo;
            }
        }

        /// <summary>
        /// Opens the port with SerialPort defaults for everything but name and rate, including an
        /// infinite ReadTimeout. A reply that never comes therefore blocks the reading call
        /// indefinitely.
        /// </summary>
        public void Connect(string portName, int baudRate)
        {
            _serialPort = new SerialPort(portName, baudRate);
            _serialPort.Open();
        }

        /// <summary>
        /// Same as the two-argument overload, but reads give up after readTimeout milliseconds with
        /// a TimeoutException, which propagates out of whichever command was waiting.
        /// </summary>
        public void Connect(string portName, int baudRate, int readTimeout)
        {
            _serialPort = new SerialPort(portName, baudRate);
            _serialPort.ReadTimeout = readTimeout;
            _serialPort.Open();
        }

        /// <summary>
        /// Requires a prior Connect; while _serialPort is still null, Close throws
        /// NullReferenceException. After disposal, a new Connect creates a fresh port object.
        /// </summary>
        public void Disconnect()
        {
            _serialPort.Close();
            _serialPort.Dispose();
        }

        /// <summary>
        /// Function 0x00 takes no parameters. Its reply has length-prefixed text fields, so
        /// ReceiveStatusData parses it instead of a fixed-length ReceiveData. Unlike most commands,
        /// a nonzero status or result in this reply does not throw.
        /// </summary>
        public PrinterStatus ReadStatus()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x00, Parameters = new byte[0] };
            SendData(packetToSend);
            var receivedPacket = ReceiveStatusData();
            return receivedPacket.PrinterStatus;
        }

        /// <summary>
        /// Function 0x01 returns three packed-BCD bytes: day, month and two-digit year.
        /// ConvertBytesToDate turns them into a date in 2000 to 2099, or into DateTime.MinValue if
        /// they do not form a real date.
        /// </summary>
        public DateTime ReadDate()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x01, Parameters = new byte[0] };
            SendData(packetToSend);
            var receivedPacket = ReceiveData(3);
            var manufacturingDate = ConvertBytesToDate(receivedPacket.Data);
            return manufacturingDate;
        }

        /// <summary>
        /// Only the date part is sent; the time of day in the argument is ignored.
        /// </summary>
        public void WriteDate(DateTime date)
        {
            // The range keeps the year inside 2000 to 2099. Only Year % 100 is sent, and
            // ConvertBytesToDate adds 2000 back when reading, so a year outside that century could
            // not be read back as written.
            var minDate = new DateTime(2002, 1, 1);
            if (date < minDate)
            {
                throw new ArgumentException("Дата не должна быть меньше 01.01.2002");
            }

            var maxDate = new DateTime(2099, 12, 31);
            if (date > maxDate)
            {
                throw new ArgumentException("Дата не должна превышать 31.12.2099");
            }

            var packetToSend = new Packet { No = OperationNo, Code = 0x02, Parameters = ConvertDateToBytes(date) };
            SendData(packetToSend);
            // ReceiveData(0) expects no payload. It still reads the whole reply frame and throws
            // if the status or result byte is nonzero.
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x03 returns hour, minute and second as three packed-BCD bytes, which
        /// ConvertBytesToTime decodes.
        /// </summary>
        public TimeSpan ReadTime()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x03, Parameters = new byte[0] };
            SendData(packetToSend);
            var receivedPacket = ReceiveData(3);
            var time = ConvertBytesToTime(receivedPacket.Data);
            return time;
        }

        public void WriteTime(TimeSpan time)
        {
            // Each field becomes packed BCD by printing it in decimal and parsing those digits as
            // hex, so 14:35:09 becomes 0x14, 0x35, 0x09. The Days part of the TimeSpan is dropped,
            // because Hours stays in 0 to 23. A negative TimeSpan gives negative components, and
            // HexNumber parsing rejects the minus sign with a FormatException.
            var hour = int.Parse(time.Hours.ToString(CultureInfo.InvariantCulture), NumberStyles.HexNumber);
            var minutes = int.Parse(time.Minutes.ToString(CultureInfo.InvariantCulture), NumberStyles.HexNumber);
            var seconds = int.Parse(time.Seconds.ToString(CultureInfo.InvariantCulture), NumberStyles.HexNumber);

            var packetToSend = new Packet
                               {
                                   No = OperationNo,
                                   Code = 0x04,
                                   Parameters = new[] { (byte)hour, (byte)minutes, (byte)seconds }
                               };

            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Loads a logo in two phases. First a 0x2D header goes out with the password, the enable
        /// flag and the logo size; then the pixel bytes follow in 64-byte chunks, each sent after a
        /// reply has been read. bmpBytes must be a bitmap that System.Drawing can open, and the
        /// conversion treats its rows as one bit per pixel.
        /// </summary>
        public void WriteLogo(ushort programmingPassword, byte[] bmpBytes, bool invertLogo)
        {
            int logoWidth;
            int logoHeight;
            // The Bitmap is opened only to read width and height; ConvertLogoFromBmpToRTI100F
            // later takes the pixel bytes straight from bmpBytes.
            using (var memoryStream = new MemoryStream(bmpBytes))
            {
                using (var bmpImage = new Bitmap(memoryStream))
                {
                    logoWidth = bmpImage.Width;
                    logoHeight = bmpImage.Height;
                }
            }

            // 624 × 1050 is the largest accepted size; a width of 624 pixels is 78 bytes per
            // printed row.
            if (logoWidth > 624 || logoHeight > 1050)
            {
                throw new ArgumentException("Размеры логотипа превышают макcимально допустимые (624 x 1050)");
            }

            // Eight pixels share one byte, and the conversion computes bytes per row as width / 8,
            // so the width must be a whole number of bytes.
            if (logoWidth % 8 != 0)
            {
                throw new ArgumentException("Ширина логотипа должна быть кратна восьми (8,16,24...608,616,624)");
            }

            var convertedLogo = ConvertLogoFromBmpToRTI100F(bmpBytes, logoWidth, invertLogo);
            // Example: a 160 × 100 logo gives 20 bytes per row and 2000 bytes in all. That makes
            // 32 chunks: 31 of 64 bytes and a last one of 16.
            var logoPackets64 = SplitLogoToPackets64(convertedLogo);
            // The enable flag goes out as 1, the same byte EnableLogoPrinting sends.
            var enablePrinting = (byte)1;
            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(programmingPassword));
            parameters.Add(enablePrinting);
            // BitConverter uses the machine's byte order, which is little-endian on the usual .NET
            // platforms, and every multi-byte field in this file relies on that. Take(2) keeps the
            // low 16 bits of the int, which is enough for the 624 and 1050 limits; a width of 160
            // goes out as A0 00.
            parameters.AddRange(BitConverter.GetBytes(logoWidth).Take(2).ToArray());
            parameters.AddRange(BitConverter.GetBytes(logoHeight).Take(2).ToArray());
            var packetToSend = new Packet { No = OperationNo, Code = 0x2D, Parameters = parameters.ToArray() };
            SendData(packetToSend);

            // The counter is declared outside the loop so that the check after it can tell a loop
            // that ran through every chunk from one stopped by a null reply.
            var i = 0;
            for (; i < logoPackets64.Count; i++)
            {
                // Each chunk is sent only after a reply has been read. ReceiveLogoData throws on a
                // bad checksum or on a nonzero status or result, which aborts the upload part way.
                // It returns null when it sees ENQ, which ends the loop with the remaining chunks
                // unsent.
                var receivedLogoPacket = ReceiveLogoData();
                if (receivedLogoPacket == null)
                {
                    break;
                }

                SendLogoData(logoPackets64[i]);
            }

            // After every chunk has been sent, one more reply is read to consume the answer to the
            // last chunk. After a null reply nothing more is read.
            if (i >= logoPackets64.Count)
            {
                ReceiveLogoData();
            }
        }

        /// <summary>
        /// Function 0x37 sends a two-byte little-endian length followed by the text in code page
        /// 866. The 8 to 512 length range is enforced before sending; 512 needs only the low two
        /// bytes of the int, 00 02.
        /// </summary>
        public void PrintQrCode(string qrCode)
        {
            if (string.IsNullOrEmpty(qrCode))
            {
                throw new ArgumentException("QR-код пустой");
            }

            if (qrCode.Length < 8)
            {
                throw new ArgumentException("Длина QR-кода не должна быть меньше 8 символов");
            }

            if (qrCode.Length > 512)
            {
                throw new ArgumentException("Длина QR-кода не должна превышать 512 символов");
            }

            var lengthBytes = BitConverter.GetBytes(qrCode.Length).Take(2).ToArray();
            var parameters = new List<byte>();
            parameters.AddRange(lengthBytes);
            parameters.AddRange(_encoding.GetBytes(qrCode));
            var packetToSend = new Packet { No = OperationNo, Code = 0x37, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x09 takes the report password as two little-endian bytes; the reply carries no
        /// data.
        /// </summary>
        public void PrintXReport(ushort reportPassword)
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x09, Parameters = BitConverter.GetBytes(reportPassword) };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x0D uses ReceivePacketNoData, which reads four extra reply bytes when the
        /// reserved byte says the printer is fiscalized. Those bytes are only checked against the
        /// checksum and are not returned.
        /// </summary>
        public void PrintZReport(ushort reportPassword)
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x0D, Parameters = BitConverter.GetBytes(reportPassword) };
            SendData(packetToSend);
            ReceivePacketNoData();
        }

        /// <summary>
        /// Function 0x20 takes no parameters and returns nothing.
        /// </summary>
        public void PrintVersion()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x20, Parameters = new byte[0] };
            SendData(packetToSend);
            ReceiveData(0);
        }

        // Требуется подключение к эквайеру
        public void Personalize(ushort programmingPassword, bool isNormal)
        {
            // The parameters are the programming password and one mode byte, which is 0 when
            // isNormal is true and 1 otherwise.
            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(programmingPassword));
            parameters.Add(isNormal ? (byte)0 : (byte)1);
            var packetToSend = new Packet { No = OperationNo, Code = 0x34, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            // The reply holds a two-byte personalization result, read as a signed 16-bit value. 0
            // means success. Any other value becomes an Exception whose text starts with the
            // number and continues with the message from GetErrorMessageFromPersonalization; for
            // example, 10005 is followed by the TCP timeout message.
            var receivedPacket = ReceiveData(2);
            var result = BitConverter.ToInt16(receivedPacket.Data, 0);
            if (result != 0)
            {
                throw new Exception($"{result} {GetErrorMessageFromPersonalization(result)}");
            }
        }

        /// <summary>
        /// Function 0x15 takes the programming password followed by three fixed-width text fields
        /// without length prefixes. The device can only separate them by position, so the exact
        /// lengths of 10, 6 and 6 characters are enforced: 22 bytes of code page 866 text.
        /// </summary>
        public void WriteRegistrationNo(ushort programmingPassword, string registrationNo, string currentInspectorPassword,
                                               string newInspectorPassword)
        {
            if (registrationNo == null || registrationNo.Length != 10)
            {
                throw new ArgumentException("Длина регистрационного номера должна быть равна 10-и");
            }

            if (currentInspectorPassword == null || currentInspectorPassword.Length != 6)
            {
                throw new ArgumentException("Длина текущего пароля должна быть равна 6-и");
            }

            if (newInspectorPassword == null || newInspectorPassword.Length != 6)
            {
                throw new ArgumentException("Длина нового пароля должна быть равна 6-и");
            }

            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(programmingPassword));
            parameters.AddRange(_encoding.GetBytes(registrationNo));
            parameters.AddRange(_encoding.GetBytes(currentInspectorPassword));
            parameters.AddRange(_encoding.GetBytes(newInspectorPassword));
            var packetToSend = new Packet { No = OperationNo, Code = 0x15, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x16 takes the programming password, three taxpayer attribute lines and the
        /// 13-character fiscal number, each text preceded by a one-byte length. Attribute lines are
        /// optional: null is sent as an empty string with length 0, and each line may hold at most
        /// 30 characters.
        /// </summary>
        public void WriteFiscalNo(ushort programmingPassword, string fiscalNo,
                                         string fiscalAttribute1, string fiscalAttribute2, string fiscalAttribute3)
        {
            if (fiscalNo == null || fiscalNo.Length != 13)
            {
                throw new ArgumentException("Длина фискального номера должна быть равна 13-и");
            }

            var safeFiscalAttribute1 = fiscalAttribute1 ?? string.Empty;
            var safeFiscalAttribute2 = fiscalAttribute2 ?? string.Empty;
            var safeFiscalAttribute3 = fiscalAttribute3 ?? string.Empty;
            if (safeFiscalAttribute1.Length > 30)
            {
                throw new ArgumentException("Длина первой строки атрибутов налогоплательщика не должна превышать 30 символов");
            }

            if (safeFiscalAttribute2.Length > 30)
            {
                throw new ArgumentException("Длина второй строки атрибутов налогоплательщика не должна превышать 30 символов");
            }

            if (safeFiscalAttribute3.Length > 30)
            {
                throw new ArgumentException("Длина третьей строки атрибутов налогоплательщика не должна превышать 30 символов");
            }

            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(programmingPassword));
            // Only the low byte of the length is sent, which always holds the whole value with
            // lengths capped at 30. Example: "ABC" goes out as 03 followed by its three bytes.
            parameters.Add(BitConverter.GetBytes(safeFiscalAttribute1.Length)[0]);
            parameters.AddRange(_encoding.GetBytes(safeFiscalAttribute1));
            parameters.Add(BitConverter.GetBytes(safeFiscalAttribute2.Length)[0]);
            parameters.AddRange(_encoding.GetBytes(safeFiscalAttribute2));
            parameters.Add(BitConverter.GetBytes(safeFiscalAttribute3.Length)[0]);
            parameters.AddRange(_encoding.GetBytes(safeFiscalAttribute3));
            // The fiscal number also gets a length byte, always 0x0D because its length is fixed
            // at 13.
            parameters.Add(BitConverter.GetBytes(fiscalNo.Length)[0]);
            parameters.AddRange(_encoding.GetBytes(fiscalNo));
            var packetToSend = new Packet { No = OperationNo, Code = 0x16, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Maps the baud rate to the device speed code, 9600 → 0 up to 115200 → 3, and sends
        /// function 0x26. The reply is read at the port's current rate, and this method leaves
        /// _serialPort's rate unchanged, so talking at the new rate means calling Connect again
        /// with it.
        /// </summary>
        public void ChangeBaudRate(int baudRate)
        {
            byte speedCode;
            switch (baudRate)
            {
                case 9600:
                    speedCode = 0;
                    break;

                case 19200:
                    speedCode = 1;
                    break;

                case 38400:
                    speedCode = 2;
                    break;

                case 115200:
                    speedCode = 3;
                    break;

                default:
                    throw new ArgumentException("Недопустимое значение скорости");
            }

            var packetToSend = new Packet { No = OperationNo, Code = 0x26, Parameters = new[] { speedCode } };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x0A with only the report password; the range overload sends the same frame
        /// when either code is 0.
        /// </summary>
        public void PrintArticleReport(ushort reportPassword)
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x0A, Parameters = BitConverter.GetBytes(reportPassword) };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Article codes are six-byte values, so the limit 281474976710655 is 2^48 − 1, the largest
        /// number six bytes hold. When both codes are nonzero, each is appended as six
        /// little-endian bytes. If either is 0, both are left out and the report is requested
        /// without a range. Example: startCode 1000 is sent as E8 03 00 00 00 00.
        /// </summary>
        public void PrintArticleReport(ushort reportPassword, ulong startCode, ulong endCode)
        {
            const ulong maxCodeValue = 281474976710655;
            if (startCode > maxCodeValue)
            {
                throw new ArgumentException($"Начальный код артикула превышает максимально допустимое значение: {maxCodeValue}");
            }

            if (endCode > maxCodeValue)
            {
                throw new ArgumentException($"Конечный код артикула превышает максимально допустимое значение: {maxCodeValue}");
            }

            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(reportPassword));

            if (startCode != 0 && endCode != 0)
            {
                var startCodeBytes = BitConverter.GetBytes(startCode).Take(6).ToArray();
                var endCodeBytes = BitConverter.GetBytes(endCode).Take(6).ToArray();
                parameters.AddRange(startCodeBytes);
                parameters.AddRange(endCodeBytes);
            }

            var packetToSend = new Packet { No = OperationNo, Code = 0x0A, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x28 serves three methods, told apart by the first parameter byte. A text line
        /// starts with its length byte (1 to 38), a barcode starts with the marker 254, and
        /// CloseServiceReport sends just 255.
        /// </summary>
        public void PrintServiceReportLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException("Строка пустая");
            }

            if (text.Length > 38)
            {
                throw new ArgumentException("Длина строки не должна превышать 38 символов");
            }

            var parameters = new List<byte>();
            parameters.Add((byte)text.Length);
            parameters.AddRange(_encoding.GetBytes(text));
            var packetToSend = new Packet { No = OperationNo, Code = 0x28, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Sends the 254 marker, a one-byte length of at most 16 and the barcode text in code page
        /// 866, under the same function 0x28 as text lines.
        /// </summary>
        public void PrintServiceReportBarcode(string barcode)
        {
            if (string.IsNullOrEmpty(barcode))
            {
                throw new ArgumentException("Штрих-код пустой");
            }

            if (barcode.Length > 16)
            {
                throw new ArgumentException("Длина штрих-кода не должна превышать 16 символов");
            }

            var parameters = new List<byte>();
            const byte barcodeSignByte = 254;
            parameters.Add(barcodeSignByte);
            // Take(1) keeps the low byte of the length, which is the whole value at 16 or fewer
            // characters.
            var lengthBytes = BitConverter.GetBytes(barcode.Length).Take(1).ToArray();
            parameters.AddRange(lengthBytes);
            parameters.AddRange(_encoding.GetBytes(barcode));
            var packetToSend = new Packet { No = OperationNo, Code = 0x28, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Sends function 0x28 with the single byte 255, the marker that separates it from a text
        /// line or a barcode.
        /// </summary>
        public void CloseServiceReport()
        {
            const byte endConstant = 255;
            var packetToSend = new Packet { No = OperationNo, Code = 0x28, Parameters = new[] { endConstant } };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x11 takes the report password, then start and end dates as three packed-BCD
        /// bytes each (day, month, two-digit year). Both dates must lie in 2002-01-01 to
        /// 2099-12-31, for the same two-digit-year reason as WriteDate.
        /// </summary>
        public void PrintLongPeriodicReport(ushort reportPassword, DateTime startDate, DateTime endDate)
        {
            var minDate = new DateTime(2002, 1, 1);
            var maxDate = new DateTime(2099, 12, 31);
            if (startDate < minDate)
            {
                throw new ArgumentException("Дата начала отчета не должна быть меньше 01.01.2002");
            }

            if (startDate > maxDate)
            {
                throw new ArgumentException("Дата начала отчета не должна превышать 31.12.2099");
            }

            if (endDate < minDate)
            {
                throw new ArgumentException("Дата конца отчета не должна быть меньше 01.01.2002");
            }

            if (endDate > maxDate)
            {
                throw new ArgumentException("Дата конца отчета не должна превышать 31.12.2099");
            }

            // Example: 11 October 2013 becomes 11 10 13, so the parameters are 2 password bytes
            // plus 6 date bytes, 8 in all.
            var startDateBytes = ConvertDateToBytes(startDate);
            var endDateBytes = ConvertDateToBytes(endDate);
            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(reportPassword));
            parameters.AddRange(startDateBytes);
            parameters.AddRange(endDateBytes);
            var packetToSend = new Packet { No = OperationNo, Code = 0x11, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        // 4.6 КОРОТКИЙ ПЕРИОДИЧЕСКИЙ ОТЧЕТ ПОДРОБНЫЙ ПО ДАТАМ
        public void PrintShortPeriodicReport(ushort reportPassword, DateTime startDate, DateTime endDate)
        {
            // Same checks and parameter layout as PrintLongPeriodicReport, but with function 0x1A.
            var minDate = new DateTime(2002, 1, 1);
            var maxDate = new DateTime(2099, 12, 31);
            if (startDate < minDate)
            {
                throw new ArgumentException("Дата начала отчета не должна быть меньше 01.01.2002");
            }

            if (startDate > maxDate)
            {
                throw new ArgumentException("Дата начала отчета не должна превышать 31.12.2099");
            }

            if (endDate < minDate)
            {
                throw new ArgumentException("Дата конца отчета не должна быть меньше 01.01.2002");
            }

            if (endDate > maxDate)
            {
                throw new ArgumentException("Дата конца отчета не должна превышать 31.12.2099");
            }

            var startDateBytes = ConvertDateToBytes(startDate);
            var endDateBytes = ConvertDateToBytes(endDate);
            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(reportPassword));
            parameters.AddRange(startDateBytes);
            parameters.AddRange(endDateBytes);
            var packetToSend = new Packet { No = OperationNo, Code = 0x1A, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x1F takes the password and the first and last report numbers, each as two
        /// little-endian bytes.
        /// </summary>
        public void PrintPeriodicReportByNumbers(ushort reportPassword, ushort reportStartNo, ushort reportEndNo)
        {
            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(reportPassword));
            parameters.AddRange(BitConverter.GetBytes(reportStartNo));
            parameters.AddRange(BitConverter.GetBytes(reportEndNo));
            var packetToSend = new Packet { No = OperationNo, Code = 0x1F, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x2C. The reply layout depends on how many groups the device reports, so
        /// ReceiveTaxRatesData parses it.
        /// </summary>
        public TaxRates ReadTaxRates()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x2C, Parameters = new byte[0] };
            SendData(packetToSend);
            var receivedPacket = ReceiveTaxRatesData();
            return receivedPacket.TaxRates;
        }

        /// <summary>
        /// Function 0x19 takes the programming password, a group count of 5, five rates in
        /// hundredths of a percent (two little-endian bytes each) and a flag byte. Only GroupA to
        /// GroupE are sent.
        /// </summary>
        public void WriteTaxRates(ushort programmingPassword, TaxRates taxRates)
        {
            byte groupsCount = 5;
            // BitArray index 0 is the lowest bit of the first byte. Bit 1 is always set. Bit 4 is
            // set when rates are not included, the same bit ReceiveTaxRatesData reads back as
            // !IsTaxRateIncluded. Included rates therefore give 0x02 and added rates give 0x12.
            var ba = new BitArray(8) { [1] = true, [4] = !taxRates.IsTaxRateIncluded };
            var taxRatesCodeBytes = new byte[1];
            ba.CopyTo(taxRatesCodeBytes, 0);
            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(programmingPassword));
            parameters.Add(groupsCount);
            // Rates are scaled by 100 and cast to int, which truncates toward zero: 20 becomes
            // 2000 (D0 07), and 7.005 becomes 700. Take(2) keeps only the low 16 bits of the
            // scaled value.
            parameters.AddRange(BitConverter.GetBytes((int)(taxRates.GroupA * 100)).Take(2));
            parameters.AddRange(BitConverter.GetBytes((int)(taxRates.GroupB * 100)).Take(2));
            parameters.AddRange(BitConverter.GetBytes((int)(taxRates.GroupC * 100)).Take(2));
            parameters.AddRange(BitConverter.GetBytes((int)(taxRates.GroupD * 100)).Take(2));
            parameters.AddRange(BitConverter.GetBytes((int)(taxRates.GroupE * 100)).Take(2));
            parameters.Add(taxRatesCodeBytes[0]);
            var packetToSend = new Packet { No = OperationNo, Code = 0x19, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x17 writes one of eight advertising lines. It sends the device line code from
        /// ConvertAdvertisingLineNo, a combined length-and-format byte, and then the text in code
        /// page 866. A null text throws NullReferenceException at the length checks.
        /// </summary>
        public void WriteAdvertisingLine(byte lineNo, string text, bool doubleWidth, bool doubleHeight)
        {
            if (lineNo < 1)
            {
                throw new ArgumentException("Минимально допустимое значение для номера строки: 1");
            }

            if (lineNo > 8)
            {
                throw new ArgumentException("Максимально допустимое значение для номера строки: 8");
            }

            // Double width or double height lowers the limit to 20 characters; otherwise it is 36.
            if (doubleWidth || doubleHeight)
            {
                if (text.Length > 20)
                {
                    throw new ArgumentException("Длина строки не должна превышать 20 символов");
                }
            }

            if (text.Length > 36)
            {
                throw new ArgumentException("Длина строки не должна превышать 36 символов");
            }

            var lineNoByte = ConvertAdvertisingLineNo(lineNo);
            // The length fills the low bits, and bits 6 and 7 carry double width and double
            // height. The 36-character limit (0x24) keeps the length below bit 6. Example: 10
            // characters with double height give 0x0A | 0x80 = 0x8A.
            var ba = new BitArray(new[] { (byte)text.Length });
            if (doubleWidth)
            {
                ba[6] = true;
            }

            if (doubleHeight)
            {
                ba[7] = true;
            }

            var codeBytes = new byte[1];
            ba.CopyTo(codeBytes, 0);
            var parameters = new List<byte>();
            parameters.Add(lineNoByte);
            parameters.Add(codeBytes[0]);
            parameters.AddRange(_encoding.GetBytes(text));
            var packetToSend = new Packet { No = OperationNo, Code = 0x17, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Reads a line back by sending function 0x17 with the same line code and 0xFF in place of
        /// the format byte. WriteAdvertisingLine never produces 0xFF there; its largest combined
        /// byte is 20 | 0xC0 = 0xD4.
        /// </summary>
        public string ReadAdvertisingLine(byte lineNo)
        {
            if (lineNo < 1)
            {
                throw new ArgumentException("Минимально допустимое значение для номера строки: 1");
            }

            if (lineNo > 8)
            {
                throw new ArgumentException("Максимально допустимое значение для номера строки: 8");
            }

            var lineNoByte = ConvertAdvertisingLineNo(lineNo);
            var packetToSend = new Packet { No = OperationNo, Code = 0x17, Parameters = new[] { lineNoByte, (byte)0xFF } };
            SendData(packetToSend);
            // ReceiveAdvertisingLineData assigns AdvertisingLine only when the length byte is
            // above 0. An empty line therefore leaves the property at its initial value.
            var receivedPacket = ReceiveAdvertisingLineData();
            return receivedPacket.AdvertisingLine;
        }

        public void WriteLineToCustomerDisplay(byte lineNo, string text)
        {
            if (lineNo < 1)
            {
                throw new ArgumentException("Минимально допустимое значение для номера строки: 1");
            }

            if (lineNo > 2)
            {
                throw new ArgumentException("Максимально допустимое значение для номера строки: 2");
            }

            if (text.Length > 20)
            {
                throw new ArgumentException("Длина строки не должна превышать 20 символов");
            }

            var lineNoByte = lineNo == 1 ? (byte)0x00 : (byte)0x01;
            var parameters = new List<byte>();
            parameters.Add(lineNoByte);
            parameters.Add((byte)text.Length);
            parameters.AddRange(_encoding.GetBytes(text));
            var packetToSend = new Packet { No = OperationNo, Code = 0x1B, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x1D, with no parameters and no reply data.
        /// </summary>
        public void OpenCashDrawer()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x1D, Parameters = new byte[0] };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x0E, with no parameters and no reply data.
        /// </summary>
        public void LineFeed()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x0E, Parameters = new byte[0] };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x24, with no parameters and no reply data.
        /// </summary>
        public void SwitchOnlineMode()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x24, Parameters = new byte[0] };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x25, with no parameters and no reply data.
        /// </summary>
        public void SwitchCustomerDisplayMode()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x25, Parameters = new byte[0] };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x2E, with no parameters and no reply data.
        /// </summary>
        public void SwitchPaperCutterMode()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x2E, Parameters = new byte[0] };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x21 returns the drawer amount as five little-endian bytes in hundredths.
        /// </summary>
        public decimal ReadCashDrawerAmount()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x21, Parameters = new byte[0] };
            SendData(packetToSend);
            var receivedPacket = ReceiveData(5);
            // The five bytes are copied into the low end of a zeroed eight-byte buffer so that
            // BitConverter.ToInt64 can read them. The top three bytes stay zero, so the value is
            // never sign-extended and is never negative. Example: 10 27 00 00 00 is 10000,
            // returned as 100.00.
            var cashDrawerAmountData = new byte[8];
            Array.Copy(receivedPacket.Data, cashDrawerAmountData, receivedPacket.Data.Length);
            var cashDrawerAmount = (decimal)BitConverter.ToInt64(cashDrawerAmountData, 0);
            cashDrawerAmount = decimal.Divide(cashDrawerAmount, 100);
            return cashDrawerAmount;
        }

        /// <summary>
        /// Reuses logo function 0x2D with enable byte 1 and both width and height 0. No pixel
        /// chunks follow, so a plain ReceiveData(0) reads the single reply.
        /// </summary>
        public void EnableLogoPrinting(ushort programmingPassword)
        {
            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(programmingPassword));
            parameters.Add(1);
            parameters.AddRange(BitConverter.GetBytes((ushort)0));
            parameters.AddRange(BitConverter.GetBytes((ushort)0));
            var packetToSend = new Packet { No = OperationNo, Code = 0x2D, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Same frame as EnableLogoPrinting, but with enable byte 0.
        /// </summary>
        public void DisableLogoPrinting(ushort programmingPassword)
        {
            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(programmingPassword));
            parameters.Add(0);
            parameters.AddRange(BitConverter.GetBytes((ushort)0));
            parameters.AddRange(BitConverter.GetBytes((ushort)0));
            var packetToSend = new Packet { No = OperationNo, Code = 0x2D, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x10 sends the amount in hundredths as four little-endian bytes;
        /// ReceivePacketNoData reads the reply.
        /// </summary>
        public void AddMoneyToCashDrawer(decimal addAmount)
        {
            if (addAmount <= 0)
            {
                throw new ArgumentException("Сумма должна быть больше нуля");
            }

            // int.MaxValue / 100M is 21474836.47, the largest amount whose hundredths still fit in
            // a signed 32-bit value.
            const decimal maxAmountValue = int.MaxValue / 100M;
            if (addAmount > maxAmountValue)
            {
                throw new ArgumentException($"Максимально допустимое значение для суммы: {maxAmountValue}");
            }

            // The cast to long truncates toward zero, so fractions of a hundredth are dropped:
            // 10.005 is sent as 1000. Take(4) keeps the low four bytes, which hold the whole value
            // under the limit above.
            var addAmountLong = (long)decimal.Multiply(addAmount, 100);
            var addAmountBytes = BitConverter.GetBytes(addAmountLong).Take(4).ToArray();
            var packetToSend = new Packet { No = OperationNo, Code = 0x10, Parameters = addAmountBytes };
            SendData(packetToSend);
            ReceivePacketNoData();
        }

        /// <summary>
        /// Mirrors AddMoneyToCashDrawer with function 0x18, using the same positive-amount rule,
        /// the same 21474836.47 limit and the same four-byte hundredths encoding.
        /// </summary>
        public void GiveMoneyFromCashDrawer(decimal giveAmount)
        {
            if (giveAmount <= 0)
            {
                throw new ArgumentException("Сумма должна быть больше нуля");
            }

            const decimal maxAmountValue = int.MaxValue / 100M;
            if (giveAmount > maxAmountValue)
            {
                throw new ArgumentException($"Максимально допустимое значение для суммы: {maxAmountValue}");
            }

            var giveAmountLong = (long)decimal.Multiply(giveAmount, 100);
            var giveAmountBytes = BitConverter.GetBytes(giveAmountLong).Take(4).ToArray();
            var packetToSend = new Packet { No = OperationNo, Code = 0x18, Parameters = giveAmountBytes };
            SendData(packetToSend);
            ReceivePacketNoData();
        }

        /// <summary>
        /// Function 0x14 records a payment as a payment-type byte, a four-byte amount in hundredths
        /// and two zero bytes. Unlike the cash-drawer methods, a zero amount is allowed.
        /// ReceivePaymentData parses the reply and needs isServiceReceipt to know how many bytes
        /// follow.
        /// </summary>
        public PaymentResult Payment(PaymentType paymentType, decimal paymentAmount, bool isServiceReceipt, bool closeReceipt)
        {
            if (paymentAmount < 0)
            {
                throw new ArgumentException("Сумма не должна быть меньше нуля");
            }

            const decimal maxAmountValue = int.MaxValue / 100M;
            if (paymentAmount > maxAmountValue)
            {
                throw new ArgumentException($"Максимально допустимое значение для суммы: {maxAmountValue}");
            }

            // The device codes do not follow the enum order: Card is 0, Credit 1, CuBon 2 and Cash
            // 3, while ProgPayment1 to ProgPayment6 are 4 to 9.
            byte paymentTypeByte;
            switch (paymentType)
            {
                case PaymentType.Card:
                    paymentTypeByte = 0;
                    break;

                case PaymentType.Cash:
                    paymentTypeByte = 3;
                    break;

                case PaymentType.Credit:
                    paymentTypeByte = 1;
                    break;

                case PaymentType.CuBon:
                    paymentTypeByte = 2;
                    break;

                case PaymentType.ProgPayment1:
                    paymentTypeByte = 4;
                    break;

                case PaymentType.ProgPayment2:
                    paymentTypeByte = 5;
                    break;

                case PaymentType.ProgPayment3:
                    paymentTypeByte = 6;
                    break;

                case PaymentType.ProgPayment4:
                    paymentTypeByte = 7;
                    break;

                case PaymentType.ProgPayment5:
                    paymentTypeByte = 8;
                    break;

                case PaymentType.ProgPayment6:
                    paymentTypeByte = 9;
                    break;

                default:
                    throw new ArgumentException("Неизвестный тип оплаты");
            }

            // Bit 6 of the type byte marks a service receipt; the codes 0 to 9 never reach that
            // bit. Example: Cash on a service receipt is 0x03 | 0x40 = 0x43.
            var ba = new BitArray(new[] { paymentTypeByte });
            if (isServiceReceipt)
            {
                ba[6] = true;
            }

            var paymentTypeByteArray = new byte[1];
            ba.CopyTo(paymentTypeByteArray, 0);
            // The amount in hundredths is truncated toward zero and sent as four little-endian
            // bytes. The 21474836.47 limit keeps bit 31 clear so that it can carry the
            // close-receipt flag.
            var paymentAmountLong = (long)decimal.Multiply(paymentAmount, 100);
            var paymentAmountBytes = BitConverter.GetBytes(paymentAmountLong).Take(4).ToArray();
            // Bit 31 is the top bit of the fourth byte. Example: 5.00 with closeReceipt gives F4
            // 01 00 80.
            var paymentAmountBa = new BitArray(paymentAmountBytes);
            if (closeReceipt)
            {
                paymentAmountBa[31] = true; // Помечаем, что необходимо закрыть чек.
            }

            // CopyTo writes the bits back into the same array that is appended next, so the flag
            // is part of the bytes sent.
            paymentAmountBa.CopyTo(paymentAmountBytes, 0);
            var parameters = new List<byte>();
            parameters.Add(paymentTypeByteArray[0]);
            parameters.AddRange(paymentAmountBytes);
            parameters.Add(0x00); // Не используется
            parameters.Add(0x00); // Не используется
            var packetToSend = new Packet { No = OperationNo, Code = 0x14, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            var receivedPacket = ReceivePaymentData(isServiceReceipt);
            return receivedPacket.PaymentResult;
        }

        /// <summary>
        /// Function 0x12 registers one sale line: three quantity bytes, a flags byte, a four-byte
        /// price, a tax group code, the name or a from-memory marker, and a six-byte product code.
        /// The reply gives the line amount and the running receipt total, both as four-byte
        /// hundredths.
        /// </summary>
        public SaleResult Sale(ulong productCode, TaxRateGroup taxRateGroup, bool productNameFromMemory, string productName,
                               decimal productQuantity, decimal productPrice, bool printProductBarcode)
        {
            // 2^48 − 1, the largest code six bytes hold, matching the six code bytes sent below.
            const ulong maxCodeValue = 281474976710655;
            if (productCode > maxCodeValue)
            {
                throw new ArgumentException($"Максимально допустимое значение для кода товара: {maxCodeValue}");
            }

            // The name is checked only when it is sent. With productNameFromMemory set,
            // productName is never read and may be null.
            if (!productNameFromMemory && productName.Length > 75)
            {
                throw new ArgumentException("Длина наименования не должна превышать 75 символов");
            }

            if (productQuantity <= 0)
            {
                throw new ArgumentException("Количество товара должно быть больше нуля");
            }

            // Quantity is sent in thousandths in three bytes, so 16777215 (the three-byte maximum)
            // / 1000 = 16777.215 is the largest quantity.
            const decimal maxProductQuantityValue = 16777215 / 1000M;
            if (productQuantity > maxProductQuantityValue)
            {
                throw new ArgumentException($"Максимально допустимое значение для количества товара: {maxProductQuantityValue}");
            }

            // int.MinValue / 100 and int.MaxValue / 100 are integer divisions, so the bounds are
            // the whole numbers −21474836 and 21474836, and a price of 21474836.01 is rejected.
            if (productPrice < int.MinValue / 100)
            {
                throw new ArgumentException($"Минимально допустимое значение для цены товара: {int.MinValue / 100}");
            }

            if (productPrice > int.MaxValue / 100)
            {
                throw new ArgumentException($"Максимально допустимое значение для цены товара: {int.MaxValue / 100}");
            }

            // The quantity is truncated to whole thousandths, so 1.2345 becomes 1234. Take(3)
            // keeps the low three bytes, which cover the 16777215 limit.
            var quantityInt = (int)decimal.Multiply(productQuantity, 1000);
            var quantityBytes = BitConverter.GetBytes(quantityInt).Take(3).ToArray();
            // The flags byte starts as 3; in the product record, ReceiveProductData reads the low
            // four bits of the byte after the quantity as its decimal places. Bit 6 asks for the
            // product barcode, so 3 becomes 0x43.
            var quantityByte = new BitArray(new byte[] { 3 });
            if (printProductBarcode)
            {
                quantityByte[6] = true;
            }

            var codeByteArray = new byte[1];
            quantityByte.CopyTo(codeByteArray, 0);
            // The price goes out in sign-and-magnitude form, not two's complement: the magnitude
            // in hundredths, with bit 31 set for a negative price. Example: −12.50 gives 1250 = E2
            // 04 00 00, and bit 31 turns it into E2 04 00 80.
            var priceInt = (int)decimal.Multiply(productPrice, 100);
            if (productPrice < 0)
            {
                priceInt *= -1;
            }

            var priceBytes = BitConverter.GetBytes(priceInt);
            var priceBa = new BitArray(priceBytes);
            // Bit 31 is assigned in both cases; for a non-negative price it is cleared, and a
            // magnitude up to 2147483600 never sets it on its own.
            priceBa[31] = productPrice < 0;
            priceBa.CopyTo(priceBytes, 0);
            // Tax groups A to F map to 128 to 133, which is 0x80 plus the group index.
            // ReceiveProductData accepts both these values and plain 0 to 5.
            byte taxRateGroupCode;
            switch (taxRateGroup)
            {
                case TaxRateGroup.A:
                    taxRateGroupCode = 128;
                    break;

                case TaxRateGroup.B:
                    taxRateGroupCode = 129;
                    break;

                case TaxRateGroup.C:
                    taxRateGroupCode = 130;
                    break;

                case TaxRateGroup.D:
                    taxRateGroupCode = 131;
                    break;

                case TaxRateGroup.E:
                    taxRateGroupCode = 132;
                    break;

                case TaxRateGroup.F:
                    taxRateGroupCode = 133;
                    break;

                default:
                    throw new ArgumentException("Неизвестная налоговая группа");
            }

            var productCodeBytes = BitConverter.GetBytes(productCode).Take(6).ToArray();
            var parameters = new List<byte>();
            parameters.AddRange(quantityBytes);
            parameters.Add(codeByteArray[0]);
            parameters.AddRange(priceBytes);
            parameters.Add(taxRateGroupCode);
            // 255 takes the place of the length byte when the name comes from device memory.
            // Otherwise a length byte of at most 75 and the name bytes follow.
            if (productNameFromMemory)
            {
                parameters.Add(255); // Указатель на то, что налоговое имя из памяти, а не из команды
            }
            else
            {
                parameters.Add((byte)productName.Length);
                parameters.AddRange(_encoding.GetBytes(productName));
            }

            parameters.AddRange(productCodeBytes);
            var packetToSend = new Packet { No = OperationNo, Code = 0x12, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            // Both totals are signed 32-bit hundredths, so 1250 becomes 12.50.
            var receivedPacket = ReceiveData(8);
            var productAmountInt = BitConverter.ToInt32(receivedPacket.Data, 0);
            var receiptAmountInt = BitConverter.ToInt32(receivedPacket.Data, 4);
            return new SaleResult
                   {
                       ProductAmount = decimal.Divide(productAmountInt, 100),
                       ReceiptAmount = decimal.Divide(receiptAmountInt, 100)
                   };
        }

        /// <summary>
        /// Function 0x0B takes one length byte and up to 27 characters in code page 866. A null
        /// comment throws NullReferenceException at the length check.
        /// </summary>
        public void Comment(string comment)
        {
            if (comment.Length > 27)
            {
                throw new ArgumentException("Длина комментария не должна превышать 27 символов");
            }

            var parameters = new List<byte>();
            parameters.Add((byte)comment.Length);
            parameters.AddRange(_encoding.GetBytes(comment));
            var packetToSend = new Packet { No = OperationNo, Code = 0x0B, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x31 takes exactly 13 characters with no length prefix; the characters are not
        /// checked to be digits.
        /// </summary>
        public void WriteBarcodeEan13(string ean13)
        {
            if (ean13 == null || ean13.Length != 13)
            {
                throw new ArgumentException("Длина штрих-кода должна быть равна 13-и");
            }

            var packetToSend = new Packet { No = OperationNo, Code = 0x31, Parameters = _encoding.GetBytes(ean13) };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x2F takes a length byte and 1 to 15 characters in code page 866.
        /// </summary>
        public void WriteBarcodeCode128(string code128)
        {
            if (string.IsNullOrEmpty(code128))
            {
                throw new ArgumentException("Штрих-код пустой");
            }

            var maxLength = 15;
            if (code128.Length > maxLength)
            {
                throw new ArgumentException($"Длина штрих-кода не должна превышать {maxLength} символов.");
            }

            var parameters = new List<byte>();
            parameters.Add((byte)code128.Length);
            parameters.AddRange(_encoding.GetBytes(code128));
            var packetToSend = new Packet { No = OperationNo, Code = 0x2F, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x0F, with no parameters and no reply data.
        /// </summary>
        public void ResetReceipt()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x0F, Parameters = new byte[0] };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x23 applies an adjustment to the last item or to the whole receipt, given
        /// either as an amount or as a percentage. It sends a type byte, a four-byte value, a
        /// comment length and the comment, and returns the item amount and receipt total as Sale
        /// does. A null comment throws NullReferenceException at the length check.
        /// </summary>
        public SaleResult Discount(DiscountType discountType, decimal amount, string comment, bool isDiscount)
        {
            if (comment.Length > 25)
            {
                throw new ArgumentException("Длина комментария не должна превышать 25 символов.");
            }

            // The value is checked by kind: amounts must be 0 to 9999999.99 and percentages 0 to
            // 100. An enum value outside the four known ones passes this switch, and the next
            // switch rejects it.
            switch (discountType)
            {
                case DiscountType.AmountForLastProduct:
                case DiscountType.AmountForReceipt:
                    if (amount < 0)
                    {
                        throw new ArgumentException("Минимально допустимое значение для суммы: 0");
                    }

                    if (amount > 999999999 / 100M)
                    {
                        throw new ArgumentException($"Максимально допустимое значение для суммы: {999999999 / 100M}");
                    }

                    break;

                case DiscountType.PercentForLastProduct:
                case DiscountType.PercentForReceipt:
                    if (amount < 0)
                    {
                        throw new ArgumentException("Минимально допустимое значение для процента: 0");
                    }

                    if (amount > 100)
                    {
                        throw new ArgumentException("Максимально допустимое значение для процента: 100");
                    }

                    break;
            }

            byte discountTypeByte;
            switch (discountType)
            {
                case DiscountType.PercentForLastProduct:
                    discountTypeByte = 0;
                    break;

                case DiscountType.AmountForLastProduct:
                    discountTypeByte = 1;
                    break;

                case DiscountType.PercentForReceipt:
                    discountTypeByte = 2;
                    break;

                case DiscountType.AmountForReceipt:
                    discountTypeByte = 3;
                    break;

                default:
                    throw new ArgumentException("Неизвестный тип скидки");
            }

            // For percentages, the fourth byte of the value is replaced with 4. A percentage of at
            // most 100 is at most 10000 hundredths (10 27 00 00), so the replaced byte was always
            // 0.
            const byte percentFlagByte = 4;
            var amountInt = (int)decimal.Multiply(amount, 100);
            var amountBytes = BitConverter.GetBytes(amountInt);
            if (discountType == DiscountType.PercentForLastProduct || discountType == DiscountType.PercentForReceipt)
            {
                amountBytes[3] = percentFlagByte;
            }

            // Bit 31 is then set when isDiscount is true and cleared otherwise. Example: a 5%
            // discount is 500 = F4 01 00 00, which becomes F4 01 00 04 and then F4 01 00 84. For
            // amounts, the 9999999.99 cap (999999999 = 3B 9A C9 FF) keeps bit 31 free.
            var ba = new BitArray(amountBytes);
            ba[31] = isDiscount;
            ba.CopyTo(amountBytes, 0);
            var commentLength = (byte)comment.Length;
            var commentBytes = _encoding.GetBytes(comment);
            var parameters = new List<byte>();
            parameters.Add(discountTypeByte);
            parameters.AddRange(amountBytes);
            parameters.Add(commentLength);
            parameters.AddRange(commentBytes);
            var packetToSend = new Packet { No = OperationNo, Code = 0x23, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            var receivedPacket = ReceiveData(8);
            // The first reply value is in sign-and-magnitude form: bit 31 is the sign and is
            // cleared before the remaining 31 bits are read. Example: E2 04 00 80 reads as −12.50.
            var baResult = new BitArray(receivedPacket.Data.Take(4).ToArray());
            var amountSign = baResult[31];
            baResult[31] = false;
            var amountResultBytes = new byte[4];
            baResult.CopyTo(amountResultBytes, 0);
            var productAmountInt = BitConverter.ToInt32(amountResultBytes, 0);
            if (amountSign)
            {
                productAmountInt *= -1;
            }

            // The receipt total is read as an ordinary signed 32-bit value, without sign-bit
            // handling.
            var receiptAmountInt = BitConverter.ToInt32(receivedPacket.Data, 4);
            return new SaleResult
                   {
                       ProductAmount = decimal.Divide(productAmountInt, 100),
                       ReceiptAmount = decimal.Divide(receiptAmountInt, 100)
                   };
        }

        /// <summary>
        /// Function 0x22 stores a product: password, number of decimal places for quantities,
        /// four-byte price in hundredths, tax group code, name length and name, and the six-byte
        /// code. Neither product nor its Name may be null.
        /// </summary>
        public void WriteProduct(ushort programmingPassword, Product product)
        {
            // Code 0 is refused, so stored codes range from 1 to 2^48 − 1.
            const ulong minCodeValue = 1;
            if (product.Code < minCodeValue)
            {
                throw new ArgumentException($"Минимально допустимое значение для кода товара: {minCodeValue}");
            }

            const ulong maxCodeValue = 281474976710655;
            if (product.Code > maxCodeValue)
            {
                throw new ArgumentException($"Максимально допустимое значение для кода товара: {maxCodeValue}");
            }

            if (product.Name.Length > 75)
            {
                throw new ArgumentException("Длина наименования товара не должна превышать 75 символов");
            }

            if (product.Price < 0)
            {
                throw new ArgumentException("Минимально допустимое значение для цены товара: 0");
            }

            if (product.Price > int.MaxValue / 100M)
            {
                throw new ArgumentException($"Максимально допустимое значение для цены товара: {int.MaxValue / 100M}");
            }

            const byte maxDecimalPlacesCount = 3;
            if (product.QuantityDecimalPlacesCount > maxDecimalPlacesCount)
            {
                throw new ArgumentException($"Максимально допустимое для числа десятичных разрядов в количестве товара: {maxDecimalPlacesCount}");
            }

            var passwordBytes = BitConverter.GetBytes(programmingPassword);
            var priceInt = (int)decimal.Multiply(product.Price, 100);
            var priceBytes = BitConverter.GetBytes(priceInt);
            // A return product is marked by setting bit 31 of the price, which the 21474836.47
            // limit keeps free.
            if (product.IsReturn)
            {
                var priceBa = new BitArray(priceBytes);
                priceBa[31] = true;
                priceBa.CopyTo(priceBytes, 0);
            }

            byte taxRateGroupByte;
            switch (product.TaxRateGroup)
            {
                case TaxRateGroup.A:
                    taxRateGroupByte = 128;
                    break;

                case TaxRateGroup.B:
                    taxRateGroupByte = 129;
                    break;

                case TaxRateGroup.C:
                    taxRateGroupByte = 130;
                    break;

                case TaxRateGroup.D:
                    taxRateGroupByte = 131;
                    break;

                case TaxRateGroup.E:
                    taxRateGroupByte = 132;
                    break;

                case TaxRateGroup.F:
                    taxRateGroupByte = 133;
                    break;

                default:
                    throw new ArgumentException($"Неизвестная налоговая группа: {product.TaxRateGroup}");
            }

            var productCodeBytes = BitConverter.GetBytes(product.Code).Take(6).ToArray();
            var parameters = new List<byte>();
            parameters.AddRange(passwordBytes);
            parameters.Add(product.QuantityDecimalPlacesCount);
            parameters.AddRange(priceBytes);
            parameters.Add(taxRateGroupByte);
            // The length byte is always written; for an empty name, the code follows it directly.
            parameters.Add((byte)product.Name.Length);
            if (product.Name.Length > 0)
            {
                parameters.AddRange(_encoding.GetBytes(product.Name));
            }

            parameters.AddRange(productCodeBytes);
            var packetToSend = new Packet { No = OperationNo, Code = 0x22, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x29 takes the six-byte code. When the reply carries no product record,
        /// ReceiveProductData throws ArgumentException, so this method never returns null for a
        /// missing product.
        /// </summary>
        public Product ReadProduct(ulong productCode)
        {
            const ulong minCodeValue = 1;
            if (productCode < minCodeValue)
            {
                throw new ArgumentException($"Минимально допустимое значение для кода товара: {minCodeValue}");
            }

            const ulong maxCodeValue = 281474976710655;
            if (productCode > maxCodeValue)
            {
                throw new ArgumentException($"Максимально допустимое значение для кода товара: {maxCodeValue}");
            }

            var productCodeBytes = BitConverter.GetBytes(productCode).Take(6).ToArray();
            var packetToSend = new Packet { No = OperationNo, Code = 0x29, Parameters = productCodeBytes };
            SendData(packetToSend);
            var receivedPacket = ReceiveProductData(productCode);
            return receivedPacket.Product;
        }

        /// <summary>
        /// Function 0x2B returns 65 bytes: six four-byte sale totals by tax group at offsets 0 to
        /// 23, ten four-byte totals by payment type at 24 to 63, and a count in byte 64.
        /// ReceiveDataWithoutErrorChecking always reads all 65 bytes and never throws on the status
        /// or result byte, so an error reply still yields a report.
        /// </summary>
        public ReceiptReport ReadReceiptReport()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x2B, Parameters = new byte[0] };
            SendData(packetToSend);
            var receivedPacket = ReceiveDataWithoutErrorChecking(65);
            var report = new ReceiptReport();
            var saleAmountByTaxRateGroupsList = new List<decimal>();
            // Each total is a signed 32-bit value in hundredths, so 50000 (50 C3 00 00) becomes
            // 500.00.
            for (var i = 0; i < 6; i++)
            {
                var amountSourceInt = BitConverter.ToInt32(receivedPacket.Data, i * 4);
                var amount = decimal.Divide(amountSourceInt, 100);
                saleAmountByTaxRateGroupsList.Add(amount);
            }

            report.SaleAmountByTaxRateGroups = saleAmountByTaxRateGroupsList.ToArray();
            var saleAmountByPaymentTypeList = new List<decimal>();
            for (var i = 0; i < 10; i++)
            {
                var offset = 24 + (i * 4);
                var amountSourceInt = BitConverter.ToInt32(receivedPacket.Data, offset);
                var amount = decimal.Divide(amountSourceInt, 100);
                saleAmountByPaymentTypeList.Add(amount);
            }

            report.SaleAmountByPaymentType = saleAmountByPaymentTypeList.ToArray();
            // The count is a single byte, from 0 to 255.
            report.SaleCount = receivedPacket.Data[64];
            return report;
        }

        /// <summary>
        /// Function 0x32 with password 0, the zero-based type index (type 1 is index 0) and a
        /// length byte of 0; WritePaymentTypeName puts the new name's length in that byte instead.
        /// </summary>
        public string ReadPaymentTypeName(byte paymentTypeNo)
        {
            if (paymentTypeNo < 1)
            {
                throw new ArgumentException("Минимально допустимое значение для номера типа оплаты: 1");
            }

            if (paymentTypeNo > 10)
            {
                throw new ArgumentException("Максимально допустимое значение для номера типа оплаты: 10");
            }

            var passwordBytes = BitConverter.GetBytes((short)0); // Установлен пароль на операции = 0 (нет пароля)
            var calculatedPaymentTypeNo = (byte)(paymentTypeNo - 1);
            var parameters = new List<byte>();
            parameters.AddRange(passwordBytes);
            parameters.Add(calculatedPaymentTypeNo);
            parameters.Add(0);
            var packetToSend = new Packet { No = OperationNo, Code = 0x32, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            var receivedPacket = ReceivePaymentTypeNameData();
            return receivedPacket.PaymentTypeName;
        }

        /// <summary>
        /// Only types 5 to 10 are accepted here, which are indexes 4 to 9 on the wire; reading
        /// accepts 1 to 10. The name is 1 to 15 characters, preceded by a length byte.
        /// </summary>
        public void WritePaymentTypeName(byte paymentTypeNo, string paymentTypeName)
        {
            if (paymentTypeNo < 5)
            {
                throw new ArgumentException("Минимально допустимое значение для номера типа оплаты: 5");
            }

            if (paymentTypeNo > 10)
            {
                throw new ArgumentException("Максимально допустимое значение для номера типа оплаты: 10");
            }

            if (string.IsNullOrEmpty(paymentTypeName))
            {
                throw new ArgumentException("Название вида оплаты пустое");
            }

            if (paymentTypeName.Length > 15)
            {
                throw new ArgumentException("Длина названия вида оплаты не должна превышать 15 символов");
            }

            var passwordBytes = BitConverter.GetBytes((short)0); // Установлен пароль на операции = 0 (нет пароля)
            var calculatedPaymentTypeNo = (byte)(paymentTypeNo - 1);
            var paymentTypeNameLength = (byte)paymentTypeName.Length;
            var paymentTypeNameBytes = _encoding.GetBytes(paymentTypeName);
            var parameters = new List<byte>();
            parameters.AddRange(passwordBytes);
            parameters.Add(calculatedPaymentTypeNo);
            parameters.Add(paymentTypeNameLength);
            parameters.AddRange(paymentTypeNameBytes);
            var packetToSend = new Packet { No = OperationNo, Code = 0x32, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Builds the report from four function 0x2A requests, read in order on one Packet object.
        /// No parameter returns 156 bytes of sale and return totals. Parameter 0 returns 16 bytes
        /// with the Z-report number and dates, 1 returns 48 bytes of tax totals, and 2 returns 24
        /// bytes of reset and cancel counters. None of the replies throws on status or result.
        /// </summary>
        public DayReport ReadDayReport()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x2A, Parameters = new byte[0] };
            SendData(packetToSend);
            // The 156 bytes split into 2 + 24 + 40 + 4 + 4 + 4 = 78 for sales and the same 78 for
            // returns. Each half is a two-byte count, six tax-group totals, ten payment-type
            // totals and three amounts, every total and amount in four-byte hundredths.
            var receivedPacket = ReceiveDataWithoutErrorChecking(156);
            var report = new DayReport();
            report.SaleCount = BitConverter.ToInt16(receivedPacket.Data, 0);
            report.SaleByTaxRateGroupCount
                = ConvertByteArrayToDecimalArray(receivedPacket.Data.Skip(2).Take(24).ToArray());
            report.SaleByPaymentTypeCount = ConvertByteArrayToDecimalArray(receivedPacket.Data.Skip(26).Take(40).ToArray());
            report.SaleMarginAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 66), 100);
            report.SaleDiscountAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 70), 100);
            report.AddedMoneyAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 74), 100);
            report.ReturnCount = BitConverter.ToInt16(receivedPacket.Data, 78);
            report.ReturnByTaxRateGroupCount
                = ConvertByteArrayToDecimalArray(receivedPacket.Data.Skip(80).Take(24).ToArray());
            report.ReturnByPaymentTypeCount = ConvertByteArrayToDecimalArray(receivedPacket.Data.Skip(104).Take(40).ToArray());
            report.ReturnMarginAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 144), 100);
            report.ReturnDiscountAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 148), 100);
            report.GivenMoneyAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 152), 100);
            // Each reused request gets a new operation number before it is sent again, and only
            // the one-byte parameter changes.
            packetToSend.No = OperationNo;
            packetToSend.Parameters = new byte[] { 0 };
            SendData(packetToSend);
            receivedPacket = ReceiveDataWithoutErrorChecking(16);
            report.ZReportNo = BitConverter.ToInt16(receivedPacket.Data, 0);
            // Bytes 6 to 8 hold the shift-end date and bytes 9 to 10 its hour and minute, all
            // packed BCD. An invalid calendar date comes back from ConvertBytesToDate as
            // DateTime.MinValue, whose year, month and day are then 1, 1, 1.
            var shiftEndDate = ConvertBytesToDate(receivedPacket.Data.Skip(6).Take(3).ToArray());
            var shiftEndTime = ConvertBytesToTime(receivedPacket.Data.Skip(9).Take(2).ToArray());
            // Seconds are set to 0, since ConvertBytesToTime gets only the two bytes for hour and
            // minute.
            report.ShiftEndDateTime = new DateTime(shiftEndDate.Year, shiftEndDate.Month, shiftEndDate.Day, shiftEndTime.Hours,
                                                  shiftEndTime.Minutes, 0);
            report.XReportLastDate = ConvertBytesToDate(receivedPacket.Data.Skip(11).Take(3).ToArray());
            report.ProductCount = BitConverter.ToInt16(receivedPacket.Data, 14);
            packetToSend.No = OperationNo;
            packetToSend.Parameters = new byte[] { 1 };
            SendData(packetToSend);
            receivedPacket = ReceiveDataWithoutErrorChecking(48);
            // The 48 bytes give twelve four-byte values in hundredths.
            report.TaxByTaxRateGroupAmount = ConvertByteArrayToDecimalArray(receivedPacket.Data);
            packetToSend.No = OperationNo;
            packetToSend.Parameters = new byte[] { 2 };
            SendData(packetToSend);
            receivedPacket = ReceiveDataWithoutErrorChecking(24);
            // The 24 bytes hold two-byte counts at offsets 0, 2, 12 and 14, and four-byte
            // hundredth amounts at 4, 8, 16 and 20.
            report.SaleResetCount = BitConverter.ToInt16(receivedPacket.Data, 0);
            report.ReturnResetCount = BitConverter.ToInt16(receivedPacket.Data, 2);
            report.SaleResetAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 4), 100);
            report.ReturnResetAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 8), 100);
            report.SaleCancelCount = BitConverter.ToInt16(receivedPacket.Data, 12);
            report.ReturnCancelCount = BitConverter.ToInt16(receivedPacket.Data, 14);
            report.SaleCancelAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 16), 100);
            report.ReturnCancelAmount = decimal.Divide(BitConverter.ToInt32(receivedPacket.Data, 20), 100);
            return report;
        }

        /// <summary>
        /// Sends only the first request of ReadDayReport and reads 134 bytes with a BinaryReader
        /// and its Read5Decimal extension methods. The length 134 equals 2 × (2 + 13 × 5): per
        /// half, a two-byte count and thirteen five-byte values. ZReportNo, the dates, the tax
        /// totals and the reset and cancel counters are left unset.
        /// </summary>
        public DayReport ReadDayReportRTI260()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x2A, Parameters = new byte[0] };
            SendData(packetToSend);
            var receivedPacket = ReceiveDataWithoutErrorChecking(134);
            var report = new DayReport();
            // BinaryReader reads little-endian regardless of the machine, so ReadInt16 gives the
            // same result as BitConverter does on little-endian hosts.
            using (var ms = new MemoryStream(receivedPacket.Data))
            {
                using (var br = new BinaryReader(ms))
                {
                    report.SaleCount = br.ReadInt16();
                    report.SaleByTaxRateGroupCount = br.Read5DecimalArray(6);
                    report.SaleByPaymentTypeCount = br.Read5DecimalArray(4);
                    report.SaleMarginAmount = br.Read5Decimal();
                    report.SaleDiscountAmount = br.Read5Decimal();
                    report.AddedMoneyAmount = br.Read5Decimal();
                    report.ReturnCount = br.ReadInt16();
                    report.ReturnByTaxRateGroupCount = br.Read5DecimalArray(6);
                    report.ReturnByPaymentTypeCount = br.Read5DecimalArray(4);
                    report.ReturnMarginAmount = br.Read5Decimal();
                    report.ReturnDiscountAmount = br.Read5Decimal();
                    report.GivenMoneyAmount = br.Read5Decimal();
                }
            }

            return report;
        }

        /// <summary>
        /// Function 0x1C with a fixed password constant and two fixed parameter bytes. The 20-byte
        /// reply is read without status or result checks as ten little-endian 16-bit values. Ten is
        /// the number of password slots the Write*Password methods address: 0 to 7 for cashiers,
        /// and 8 and 9 for programming and reports.
        /// </summary>
        public ushort[] ReadPasswords()
        {
            var passwordBytes = BitConverter.GetBytes((short)25088);
            var parameters = new List<byte>();
            parameters.AddRange(passwordBytes);
            parameters.Add(0x10);
            parameters.Add(0x14);
            var packetToSend = new Packet { No = OperationNo, Code = 0x1C, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            var receivedPacket = ReceiveDataWithoutErrorChecking(20);
            var passwords = new ushort[10];
            for (var i = 0; i < passwords.Length; i++)
            {
                passwords[i] = BitConverter.ToUInt16(receivedPacket.Data, i * 2);
            }

            return passwords;
        }

        /// <summary>
        /// Cashier numbers 1 to 8 become password numbers 0 to 7 for WritePassword.
        /// </summary>
        public void WriteCashierPassword(byte cashierNo, ushort oldPassword, ushort newPassword)
        {
            if (cashierNo < 1)
            {
                throw new ArgumentException("Минимально допустимое значение для номера кассира: 1");
            }

            if (cashierNo > 8)
            {
                throw new ArgumentException("Максимально допустимое значение для номера кассира: 8");
            }

            var calculatedCashierNo = (byte)(cashierNo - 1);
            WritePassword(calculatedCashierNo, oldPassword, newPassword);
        }

        /// <summary>
        /// Password number 8; cashiers use 0 to 7.
        /// </summary>
        public void WriteProgrammingPassword(ushort oldPassword, ushort newPassword)
        {
            const byte programmingPasswordNo = 8;
            WritePassword(programmingPasswordNo, oldPassword, newPassword);
        }

        /// <summary>
        /// Password number 9.
        /// </summary>
        public void WriteReportPassword(ushort oldPassword, ushort newPassword)
        {
            const byte reportPasswordNo = 9;
            WritePassword(reportPasswordNo, oldPassword, newPassword);
        }

        /// <summary>
        /// Function 0x06 stores a cashier: password, zero-based cashier index, name length and a
        /// name of 1 to 15 characters in code page 866. ResetCashier sends the same function with a
        /// zero length and no name.
        /// </summary>
        public void WriteCashier(byte no, ushort password, string name)
        {
            if (no < 1)
            {
                throw new ArgumentException("Минимально допустимое значение для номера кассира: 1");
            }

            if (no > 8)
            {
                throw new ArgumentException("Максимально допустимое значение для номера кассира: 8");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Имя кассира пустое. Введите имя кассира.");
            }

            if (name.Length > 15)
            {
                throw new ArgumentException("Длина имени кассира не должна превышать 15 символов.");
            }

            var passwordBytes = BitConverter.GetBytes(password);
            var calculatedCashierNo = (byte)(no - 1);
            var cashierNameLength = (byte)name.Length;
            var cashierNameBytes = _encoding.GetBytes(name);
            var parameters = new List<byte>();
            parameters.AddRange(passwordBytes);
            parameters.Add(calculatedCashierNo);
            parameters.Add(cashierNameLength);
            parameters.AddRange(cashierNameBytes);
            var packetToSend = new Packet { No = OperationNo, Code = 0x06, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Same frame as WriteCashier, but the name length is 0 and nothing follows it.
        /// </summary>
        public void ResetCashier(byte no, ushort password)
        {
            if (no < 1)
            {
                throw new ArgumentException("Минимально допустимое значение для номера кассира: 1");
            }

            if (no > 8)
            {
                throw new ArgumentException("Максимально допустимое значение для номера кассира: 8");
            }

            var passwordBytes = BitConverter.GetBytes(password);
            var calculatedCashierNo = (byte)(no - 1);
            const byte cashierNameLength = 0;
            var parameters = new List<byte>();
            parameters.AddRange(passwordBytes);
            parameters.Add(calculatedCashierNo);
            parameters.Add(cashierNameLength);
            var packetToSend = new Packet { No = OperationNo, Code = 0x06, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Passes packet number 0 to PrintReceiptCopy.
        /// </summary>
        public void PrintLastReceiptCopy(bool useCondensedFont)
        {
            PrintReceiptCopy(0, useCondensedFont);
        }

        /// <summary>
        /// Function 0x1E takes a four-byte little-endian packet number and a format byte: 0x00 when
        /// useCondensedFont is true, 0x0A otherwise. ReceivePrintReceiptCopyData reads the reply.
        /// </summary>
        public void PrintReceiptCopy(uint packetNo, bool useCondensedFont)
        {
            var packetNoBytes = BitConverter.GetBytes(packetNo);
            var receiptTypeByte = useCondensedFont ? (byte)0x00
                                      : (byte)0x0A;

            var parameters = new List<byte>();
            parameters.AddRange(packetNoBytes);
            parameters.Add(receiptTypeByte);
            var packetToSend = new Packet { No = OperationNo, Code = 0x1E, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceivePrintReceiptCopyData();
        }

        // 5.1.2 Чтение символов
        // Слепок пакета «как есть»
        public byte[] GetRawPacket(int packID)
        {
            // Collects a stored packet by asking modem function 0x35 for portions 0 to 99 and
            // joining their payloads. Each request carries two zero password bytes, the bytes 7, 0
            // and 3, the four-byte packet ID and a two-byte portion number.
            var result = new List<byte>();
            var maxchars = 100; //пакет читаем по-порциям символов. Кол-во порций у нас 100 !!!
            for (var charnum = 0; charnum < maxchars; charnum++)
            {
                var parameters = new List<byte>();
                parameters.AddRange(new byte[2]); // Забыли про первые два байта логин
                parameters.Add(7); // [1] FuncCode
                parameters.Add(0); // [2] QueueCmdCode
                parameters.Add(3); // [3] CmdCode
                parameters.AddRange(BitConverter.GetBytes(packID)); // [4,5,6,7] PacketID
                // Only the low two bytes of the portion number are sent, and they hold every value
                // up to 99.
                var charnumBytes = BitConverter.GetBytes(charnum);
                parameters.Add(charnumBytes[0]); // [8,9]  CharNum - Номер порции данных,
                parameters.Add(charnumBytes[1]);
                var packetToSend = new Packet { No = OperationNo, Code = 0x35, Parameters = parameters.ToArray() };
                SendData(packetToSend);
                // With ignoreErrorCode set, a nonzero modem code does not throw, and the reply's
                // Data is then just that one code byte.
                var receivedPacket = ReceiveModemData(true); // Игнорируем код задачи
                // A one-byte reply of 0x11 ends the collection early. Any other one-byte code adds
                // nothing, because Skip(3) on a single byte is empty, and the loop moves on to the
                // next portion.
                if (receivedPacket.Data.Length == 1 && receivedPacket.Data[0] == 0x11) break;

                // Successful replies start with the 0 code byte and a two-byte length, so Skip(3)
                // leaves only the portion's payload.
                result.AddRange(receivedPacket.Data.Skip(3));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Asks modem function 0x35, with the bytes 6, 0 and 9, for the header of a Z-report's
        /// packet and returns a value read from that header. It returns −1 when the reply is a
        /// single code byte or when any exception occurs. Zreport is sent as a 16-bit value, so
        /// numbers above 32767 wrap.
        /// </summary>
        public int GetCollPacksZ(int Zreport)
        {
            var result = -1;
            var parameters = new List<byte>();
            parameters.AddRange(new byte[2]); // Забыли про первые два байта логин

            parameters.AddRange(new byte[] { 6, 0 }); // FuncCode=6,  Queue

            parameters.Add(9); // [3] CmdCode = 9 считать заголовок чека по номеру чека  

            parameters.AddRange(BitConverter.GetBytes((Int16) Zreport)); // [4,5] № Z-отчета или № чека. Если Z-отчета

            parameters.Add(0); // [6] Тип пакета для выбора чека, 0 Z-отчет 1 Продаж, 3 сервисный чек 2 Возврата.

            parameters.AddRange(new byte[2]); // [7,8]  № чека. Если чек.
            // Every exception, including a TimeoutException from the port, is caught and leaves
            // the −1 result.
            try
            {
                var packetToSend = new Packet {No = OperationNo, Code = 0x35, Parameters = parameters.ToArray()};
                SendData(packetToSend);
                var receivedPacket = ReceiveModemData(true); // Игнорируем код задачи
                if (receivedPacket.Data.Length > 1)
                {
                    var header = new byte[Math.Max(10, receivedPacket.Data.Length)];
                    receivedPacket.Data.CopyTo(header, 0);
                    // The packet count is the int32 at payload bytes 3..6. The reply is copied
                    // into a buffer of at least 10 bytes first, so a reply of 2..6 bytes reads
                    // zeros.
                    result = BitConverter.ToInt32(new[] {header[3], header[4], header[5], header[6]}, 0);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// The packet's records stand back to back, each starting with its operation type code and
        /// as long as its class reads it.
        /// </summary>
        public string GetXmlFromRawPacket(byte[] data)
        {
            // Walks data by fixed record lengths chosen by the first byte of each record; an
            // unknown code throws ArgumentException. Single-value properties such as BeginCheck,
            // Return or EndCheck are overwritten, so only the last record of that kind survives.
            // Sales, Discounts, Payments and Comentaries collect every record.
            var packet = new KsefPacket();
            var offset = 0;
            while (offset < data.Length)
            {
                // Each record constructor receives everything from the current offset to the end
                // of data and reads as many bytes as it needs.
                var record = data.Skip(offset).ToArray();
                int recordLength;
                // The length set in each case decides where the next record starts. Example: one
                // begin record (114), two sales (122 each) and one end record (126) make 484
                // bytes, with records starting at 0, 114, 236 and 358.
                switch (record[0])
                {
                    case 0:
                        packet.BeginCheck = new BeginCheck(record);
                        recordLength = 114;
                        break;

                    case 1:
                        packet.Sales.Add(new SalesOrReturn(record));
                        recordLength = 122;
                        break;

                    case 2:
                        packet.Return = new SalesOrReturn(record);
                        recordLength = 122;
                        break;

                    case 3:
                        packet.Discounts.Add(new DiscountOrIncrease(record));
                        recordLength = 93;
                        break;

                    case 4:
                        packet.Increase = new DiscountOrIncrease(record);
                        recordLength = 93;
                        break;

                    case 5:
                        packet.Payments.Add(new Payment(record));
                        recordLength = 76;
                        break;

                    case 6:
                        packet.AddMoney = new AddExtractMoney(record);
                        recordLength = 12;
                        break;

                    case 7:
                        packet.ExtractMoney = new AddExtractMoney(record);
                        recordLength = 12;
                        break;

                    case 8:
                        packet.Comentaries.Add(new Comentary(record));
                        recordLength = 116;
                        break;

                    case 9:
                        packet.Information = new Comentary(record);
                        recordLength = 116;
                        break;

                    case 14:
                        packet.CancelCheck = new CancelCheck(record);
                        recordLength = 3;
                        break;

                    case 15:
                        packet.EndCheck = new EndCheck(record);
                        recordLength = 126;
                        break;

                    case 48:
                        packet.ReportZ = new ReportZ(record);
                        recordLength = 474;
                        break;

                    default:
                        throw new ArgumentException($"Неизвестный тип операции в пакете КСЕФ: {record[0]}");
                }

                // The loop ends once offset reaches or passes data.Length; an empty array yields a
                // packet with no records.
                offset += recordLength;
            }

            // XmlSerializer writes KsefPacket's public members. Because StringWriter reports
            // UTF-16, the XML declaration names that encoding.
            using (var stringWriter = new StringWriter())
            {
                new XmlSerializer(typeof(KsefPacket)).Serialize(stringWriter, packet);
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Function 0x3C passes data through the device as a two-byte little-endian length followed
        /// by the bytes. The 65535 cap matches that ushort length field.
        /// </summary>
        public void WriteDataToSerialPort(byte[] data)
        {
            if (data.Length > 65535)
            {
                throw new ArgumentException("Минимально допустимая длина данных: 65535");
            }

            var length = BitConverter.GetBytes((ushort)data.Length);
            var parameters = new List<byte>();
            parameters.AddRange(length);
            parameters.AddRange(data);
            var packetToSend = new Packet { No = OperationNo, Code = 0x3C, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Maps DSP, Epson and DPD201 to 0, 1 and 2 and sends the code with function 0x36.
        /// </summary>
        public void ChangeCustomerDisplayProtocol(CustomerDisplayProtocol protocol)
        {
            byte protocolByte;
            switch (protocol)
            {
                case CustomerDisplayProtocol.DSP:
                    protocolByte = 0;
                    break;

                case CustomerDisplayProtocol.Epson:
                    protocolByte = 1;
                    break;

                case CustomerDisplayProtocol.DPD201:
                    protocolByte = 2;
                    break;

                default:
                    throw new ArgumentException("Неизвестный протокол");
            }

            var packetToSend = new Packet { No = OperationNo, Code = 0x36, Parameters = new[] { protocolByte } };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Function 0x3D. ReceiveSerialPortData returns a one-byte length followed by that many
        /// bytes, and Skip(1) drops the length, so at most 255 data bytes come back.
        /// </summary>
        public byte[] ReadDataFromSerialPort()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x3D, Parameters = new byte[0] };
            SendData(packetToSend);
            var receivedPacket = ReceiveSerialPortData();
            var result = receivedPacket.Data.Skip(1).ToArray();
            return result;
        }

        /// <summary>
        /// Function 0x30 returns one status byte, read without status or result checks.
        /// </summary>
        public string ReadPaperStatus()
        {
            var packetToSend = new Packet { No = OperationNo, Code = 0x30, Parameters = new byte[0] };
            SendData(packetToSend);
            var receivedPacket = ReceiveDataWithoutErrorChecking(1);
            var resultMessage = string.Empty;
            // 0x12 is checked first as a whole value; any other byte is examined bit by bit.
            if (receivedPacket.Data[0] == 0x12)
            {
                resultMessage = "Бумага еще не заканчивается";
            }
            else
            {
                // Bits 0, 3 and 6 are tested in order, and each match overwrites the message, so
                // the highest matching bit wins. Example: 0x48 (bits 3 and 6) reports that the
                // paper has run out. A byte with none of these bits set returns an empty string.
                var ba = new BitArray(receivedPacket.Data);
                if (ba[0])
                {
                    resultMessage = "Ошибка связи с принтером";
                }

                if (ba[3])
                {
                    resultMessage = "Бумага заканчивается";
                }

                if (ba[6])
                {
                    resultMessage = "Бумага закончилась";
                }
            }

            return resultMessage;
        }

        // 5.5.1 Функция инициализации работы с модемом
        public void InitializeAcquirerCommunication(ushort programmingPassword)
        {
            // Modem function 0x35 takes the programming password, a two-byte task code and a
            // one-byte subfunction. This and the following modem methods differ only in those
            // values and in any extra parameters.
            var password = BitConverter.GetBytes(programmingPassword);
            var taskCodeBytes = BitConverter.GetBytes((ushort) 1); // устанавливаем код задачи EXC_GET (1) ДПС
            var parameters = new List<byte>();
            parameters.AddRange(password);
            parameters.AddRange(taskCodeBytes);
            parameters.Add(0x01); // Опрос эквайера согласно графику
            var packetToSend = new Packet {No = OperationNo, Code = 0x35, Parameters = parameters.ToArray()};
            SendData(packetToSend);
            // A nonzero modem code in the reply makes ReceiveModemData throw PrinterException.
            ReceiveModemData();
        }

        /// <summary>
        /// Same request as InitializeAcquirerCommunication, but with subfunction 0x02.
        /// </summary>
        public void InitializeUnconditionalAcquirerCommunication(ushort programmingPassword)
        {
            var password = BitConverter.GetBytes(programmingPassword);
            var taskCodeBytes = BitConverter.GetBytes((ushort) 1); // устанавливаем код задачи EXC_GET (1) ДПС
            var parameters = new List<byte>();
            parameters.AddRange(password);
            parameters.AddRange(taskCodeBytes);
            parameters.Add(0x02); // Срочный опрос эквайера
            var packetToSend = new Packet {No = OperationNo, Code = 0x35, Parameters = parameters.ToArray()};
            SendData(packetToSend);
            ReceiveModemData();
        }

        // 5.5.2 Функция чтения состояния модема
        public string ReadModemStatusText(ushort programmingPassword)
        {
            // Subfunction 0x05 returns text.
            var password = BitConverter.GetBytes(programmingPassword);
            var taskCodeBytes = BitConverter.GetBytes((ushort) 1); // устанавливаем код задачи EXC_GET (1) ДПС
            var parameters = new List<byte>();
            parameters.AddRange(password);
            parameters.AddRange(taskCodeBytes);
            parameters.Add(0x05); // Состояние модема
            var packetToSend = new Packet {No = OperationNo, Code = 0x35, Parameters = parameters.ToArray()};
            SendData(packetToSend);
            var receivedPacket = ReceiveModemData();
            // A successful reply is the 0 code byte, a two-byte length and the payload, so fewer
            // than four bytes means there is no text to decode.
            if (receivedPacket.Data.Length < 4)
            {
                throw new ArgumentException("Фискальный регистратор вернул слишком короткий ответ. Длина ответа: " +
                                            receivedPacket.Data.Length);
            }

            // The three header bytes are skipped, and the rest is decoded with code page 866.
            var resultBytes = receivedPacket.Data.Skip(3).ToArray();
            var resultMessage = _encoding.GetString(resultBytes);
            return resultMessage;
        }

        // 5.5.3 Функция чтения текущего задания модема
        public string ReadCurrentModemTask(ushort programmingPassword)
        {
            // Subfunction 0x0A returns a task code at byte 3, right after the code byte and the
            // two-byte length; GetModemTaskMessage turns it into text.
            var password = BitConverter.GetBytes(programmingPassword);
            var taskCodeBytes = BitConverter.GetBytes((ushort) 1); // устанавливаем код задачи EXC_GET (1) ДПС
            var parameters = new List<byte>();
            parameters.AddRange(password);
            parameters.AddRange(taskCodeBytes);
            parameters.Add(0x0A); // Текущее задание модема
            var packetToSend = new Packet {No = OperationNo, Code = 0x35, Parameters = parameters.ToArray()};
            SendData(packetToSend);
            var receivedPacket = ReceiveModemData();
            if (receivedPacket.Data.Length < 4)
            {
                throw new ArgumentException("Фискальный регистратор вернул слишком короткий ответ. Длина ответа: " +
                                            receivedPacket.Data.Length);
            }

            var taskCode = receivedPacket.Data[3];
            var resultMessage = GetModemTaskMessage(taskCode);
            return resultMessage;
        }

        // 5.5.4 Функция выполнения связи с эквайером по указанному типу операции
        public void VerifyPacketInFiscalMemory(ushort programmingPassword, uint packetNo)
        {
            // Task code 5 with subfunction 0x08 and the four-byte packet number. Success shows
            // only as ReceiveModemData returning instead of throwing.
            var password = BitConverter.GetBytes(programmingPassword);
            var taskCodeBytes = BitConverter.GetBytes((ushort) 5); // устанавливаем код задачи EXC_CHK (5) ДПС
            var packetNoBytes = BitConverter.GetBytes(packetNo);
            var parameters = new List<byte>();
            parameters.AddRange(password);
            parameters.AddRange(taskCodeBytes);
            parameters.Add(0x08); // Проверка ФП пакета с заданным номером
            parameters.AddRange(packetNoBytes);
            var packetToSend = new Packet {No = OperationNo, Code = 0x35, Parameters = parameters.ToArray()};
            SendData(packetToSend);
            ReceiveModemData();
        }

        /// <summary>
        /// Subfunction 0x0B searches by time. The date goes out as whole seconds since 2000-01-01
        /// 00:00 in four little-endian bytes, followed by 0x00 to look forward or 0x01 to look
        /// back. Example: 2000-01-02 00:00 is 86400 = 80 51 01 00.
        /// </summary>
        public int GetPacketNumberByDate(ushort programmingPassword, DateTime date, bool lookForward)
        {
            var password = BitConverter.GetBytes(programmingPassword);
            var taskCodeBytes = BitConverter.GetBytes((ushort) 6); // устанавливаем код задачи EXC_GAP (6) ДПС
            // The cast truncates fractional seconds, and DateTime.Kind is ignored, so the value is
            // the plain wall-clock difference.
            var searchedDate = BitConverter.GetBytes((int) (date - new DateTime(2000, 1, 1)).TotalSeconds);
            var parameters = new List<byte>();
            parameters.AddRange(password);
            parameters.AddRange(taskCodeBytes);
            parameters.Add(0x0B); // Чтение номера пакета по указанной дате/времени
            parameters.AddRange(searchedDate);
            if (lookForward)
            {
                parameters.Add(0x00);
            }
            else
            {
                parameters.Add(0x01);
            }

            var packetToSend = new Packet {No = OperationNo, Code = 0x35, Parameters = parameters.ToArray()};
            SendData(packetToSend);
            var receivedPacket = ReceiveModemData();
            // The packet number is read at byte 3. A reply shorter than 7 bytes makes
            // BitConverter.ToInt32 throw ArgumentException.
            return BitConverter.ToInt32(receivedPacket.Data, 3);
        }

        /// <summary>
        /// Subfunction 0x09 looks up a packet by Z-report number, packet type and receipt number,
        /// and returns the four-byte packet number found at reply byte 3.
        /// </summary>
        public uint SearchPacketNoInFiscalMemory(ushort programmingPassword, ushort zReportNo,
                                                        FiscalMemoryPacketType packetType, ushort receiptNo)
        {
            var password = BitConverter.GetBytes(programmingPassword);
            var taskCodeBytes = BitConverter.GetBytes((ushort) 6); // устанавливаем код задачи EXC_GAP (6) ДПС
            var zReport = BitConverter.GetBytes(zReportNo);
            var receipt = BitConverter.GetBytes(receiptNo);
            byte searchType;
            // Packet types map to 0 for a Z-report, 1 for a sale, 2 for a return and 3 for a
            // service receipt.
            switch (packetType)
            {
                case FiscalMemoryPacketType.ZReport:
                    searchType = 0x00;
                    break;

                case FiscalMemoryPacketType.SaleReceipt:
                    searchType = 0x01;
                    break;

                case FiscalMemoryPacketType.ReturnReceipt:
                    searchType = 0x02;
                    break;

                case FiscalMemoryPacketType.ServiceReceipt:
                    searchType = 0x03;
                    break;

                default:
                    throw new ArgumentException("Неизвестный тип пакета");
            }

            var parameters = new List<byte>();
            parameters.AddRange(password);
            parameters.AddRange(taskCodeBytes);
            parameters.Add(0x09); // Поиск заданного пакета в фискальной памяти
            parameters.AddRange(zReport);
            parameters.Add(searchType);
            parameters.AddRange(receipt);
            var packetToSend = new Packet {No = OperationNo, Code = 0x35, Parameters = parameters.ToArray()};
            SendData(packetToSend);
            var receivedPacket = ReceiveModemData();
            // Three header bytes plus four for the packet number make 7 the minimum reply length.
            if (receivedPacket.Data.Length < 7)
            {
                throw new ArgumentException("Фискальный регистратор вернул слишком короткий ответ. Длина ответа: " +
                                            receivedPacket.Data.Length);
            }

            var packetNoBytes = receivedPacket.Data.Skip(3).ToArray();
            var packet = BitConverter.ToUInt32(packetNoBytes, 0);
            return packet;
        }

        /// <summary>
        /// Function 0x05 changes one password. It sends the current password, the password number
        /// (0 to 7 for cashiers, 8 for programming, 9 for reports, as the callers choose) and the
        /// new password.
        /// </summary>
        private void WritePassword(byte passwordNo, ushort oldPassword, ushort newPassword)
        {
            var oldPasswordBytes = BitConverter.GetBytes(oldPassword);
            var newPasswordBytes = BitConverter.GetBytes(newPassword);
            var parameters = new List<byte>();
            parameters.AddRange(oldPasswordBytes);
            parameters.Add(passwordNo);
            parameters.AddRange(newPasswordBytes);
            var packetToSend = new Packet { No = OperationNo, Code = 0x05, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveData(0);
        }

        /// <summary>
        /// Splits input into four-byte little-endian signed values in hundredths, so 24 bytes give
        /// six decimals. A length that is not a multiple of four makes the last ToInt32 throw
        /// ArgumentException.
        /// </summary>
        private decimal[] ConvertByteArrayToDecimalArray(byte[] input)
        {
            var result = new List<decimal>();
            for (var i = 0; i < input.Length; i = i + 4)
            {
                var sourceInt = BitConverter.ToInt32(input, i);
                var resultDecimal = decimal.Divide(sourceInt, 100);
                result.Add(resultDecimal);
            }

            return result.ToArray();
        }

        private byte ConvertAdvertisingLineNo(int lineNo)
        {
            byte lineNoByte;
            switch (lineNo)
            {
                case 1:
                    lineNoByte = 0x06;
                    break;

                case 2:
                    lineNoByte = 0x07;
                    break;

                case 3:
                    lineNoByte = 0x00;
                    break;

                case 4:
                    lineNoByte = 0x02;
                    break;

                case 5:
                    lineNoByte = 0x03;
                    break;

                case 6:
                    lineNoByte = 0x01;
                    break;

                case 7:
                    lineNoByte = 0x04;
                    break;

                case 8:
                    lineNoByte = 0x05;
                    break;

                default:
                    lineNoByte = 0x00;
                    break;
            }

            return lineNoByte;
        }

        // Например 11 октября 2013 года имеет вид [11][10][13]
        private byte[] ConvertDateToBytes(DateTime date)
        {
            // Day, month and the year within the century are sent in packed BCD. The decimal digits
            // are reparsed as hex, so day 11 becomes 0x11 (17), month 10 becomes 0x10 and 2013
            // becomes 0x13.
            var bytes = new[]
                        {
                            byte.Parse(date.Day.ToString(CultureInfo.InvariantCulture), NumberStyles.HexNumber),
                            byte.Parse(date.Month.ToString(CultureInfo.InvariantCulture), NumberStyles.HexNumber),
                            byte.Parse((date.Year % 100).ToString(CultureInfo.InvariantCulture), NumberStyles.HexNumber),
                        };
            return bytes;
        }

        // Например [11][10][13] = 11 октября 2013 года, [25][01][01] =  25 января 2001 года
        private DateTime ConvertBytesToDate(byte[] bytes)
        {
            // Reverses packed BCD by printing each byte as two hex digits and parsing them as
            // decimal, so 0x25 gives "25" and then 25. A nibble above 9, such as 0x1A, makes
            // int.Parse throw a FormatException, which is not caught.
            var day = int.Parse(bytes[0].ToString("X2"));
            var month = int.Parse(bytes[1].ToString("X2"));
            var year = 2000 + int.Parse(bytes[2].ToString("X2"));
            // Only calendar errors, such as month 13 or 31 February, become DateTime.MinValue;
            // callers receive that value instead of an exception.
            try
            {
                return new DateTime(year, month, day);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MinValue;
            }
        }

        // Например [07][31][59] = 07ч:31мин:59сек, [01][55] = 01ч:55мин:00сек
        private TimeSpan ConvertBytesToTime(byte[] bytes)
        {
            // Decodes hour and minute, and seconds only when three bytes are given. No range is
            // checked: an hour byte of 0x25 gives a TimeSpan of one day and one hour, whose Hours
            // is then 1.
            var hour = int.Parse(bytes[0].ToString("X2"));
            var minutes = int.Parse(bytes[1].ToString("X2"));
            var seconds = bytes.Length == 3
                          ? int.Parse(bytes[2].ToString("X2"))
                          : 0;
            var time = new TimeSpan(hour, minutes, seconds);
            return time;
        }

        /// <summary>
        ///     Конвертирует логотип из формата bmp в набор байтов для передачи в фискальный регистратор по протоколу RTI-1000F.
        /// </summary>
        /// <remarks>
        ///     Инспектор РРО требует, чтобы логотип в пакете состоял из кратного байту числа точек (кратного 8 точкам).
        /// </remarks>
        private byte[] ConvertLogoFromBmpToRTI100F(byte[] bmpBytes, int logoWidth, bool invertLogo)
        {
            // Offset 10 of a BMP file holds the four-byte start of the pixel data, so the headers
            // and palette before it are skipped.
            var pixelDataOffset = BitConverter.ToInt32(bmpBytes, 10);
            var pixelData = bmpBytes.Skip(pixelDataOffset).ToArray();
            // At one bit per pixel, a width of 200 pixels is 25 bytes per printed row.
            var realLength = logoWidth / 8; // длина логотипа в байтах
            const int fourBytesRule = 4; // В bmp-файле длина строки должна быть кратна 4.
            // BMP rows are padded to a multiple of four bytes, so 25 bytes per row are stored as
            // 28. The padding is dropped when rows are copied.
            var bytesCountInLine = realLength % fourBytesRule == 0
                                       ? realLength
                                       : realLength + (fourBytesRule - (realLength % fourBytesRule));
            var lines = new List<byte[]>();
            // Steps through the pixel data one stored row at a time and copies only the first
            // realLength bytes of each row.
            for (var i = 0; i < pixelData.Length; i += bytesCountInLine)
            {
                var line = new byte[realLength];
                for (var j = 0; j < realLength; j++)
                {
                    line[j] = pixelData[i + j];
                }

                lines.Add(line);
            }

            var result = new List<byte>();
            // A BMP with a positive height stores its rows bottom to top, so the rows are emitted
            // in reverse order and the top row is sent first.
            for (var i = lines.Count - 1; i >= 0; i--)
            {
                for (var j = 0; j < realLength; j++)
                {
                    result.Add(lines[i][j]);
                }
            }

            // When invertLogo is false, every byte is complemented, which flips each pixel bit.
            // When it is true, the bits are sent as stored in the file.
            if (!invertLogo)
            {
                for (var i = 0; i < result.Count; i++)
                {
                    result[i] = (byte)~result[i];
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Cuts the logo bytes into chunks of 64 with a shorter last chunk; an empty array gives an
        /// empty list. Example: 130 bytes give chunks of 64, 64 and 2.
        /// </summary>
        private List<byte[]> SplitLogoToPackets64(byte[] logoBytes)
        {
            var result = new List<byte[]>();
            for (var i = 0; i < logoBytes.Length; i += 64)
            {
                byte[] packetLogo;
                if (logoBytes.Length - i > 64)
                {
                    packetLogo
                        = logoBytes.Skip(i).Take(64).ToArray();
                }
                else
                {
                    packetLogo
                        = logoBytes.Skip(i).Take(logoBytes.Length - i).ToArray();
                }

                result.Add(packetLogo);
            }

            return result;
        }

        private void SendData(Packet packet)
        {
            // The checksum covers No, Code and the parameters before escaping; the DLE bytes
            // doubled below are not counted.
            var requestChecksum = CalculateRequestChecksum(packet);
            var bytesWithoutDle = new List<byte>();
            bytesWithoutDle.Add(packet.No); // NetCode
            bytesWithoutDle.Add(packet.Code); // FuncCode
            bytesWithoutDle.AddRange(packet.Parameters); // Parameters
            bytesWithoutDle.Add(requestChecksum); // Checksum
            // Every DLE among the number, code, parameters and checksum is doubled. The only
            // single DLE bytes on the wire are then the ones before STX and ETX that mark the
            // frame. ReadByteAndSkipDle undoes the same doubling in replies.
            var bytes = PrepareBytesForSending(bytesWithoutDle);
            var bytesForSend = new List<byte>();
            bytesForSend.Add(Constants.DLE);
            bytesForSend.Add(Constants.STX);
            bytesForSend.AddRange(bytes);
            bytesForSend.Add(Constants.DLE);
            bytesForSend.Add(Constants.ETX);
            var safeBytesForSend = bytesForSend.ToArray();
            // The whole frame is written to the base stream in one call.
            _serialPort.BaseStream.Write(safeBytesForSend, 0, safeBytesForSend.Length);
        }

        /// <summary>
        /// Logo chunks go out raw: the bytes plus a negated-sum checksum, with no frame markers, no
        /// operation number and no DLE doubling.
        /// </summary>
        private void SendLogoData(byte[] logo)
        {
            var logoChecksum = CalculateLogoChecksum(logo);
            var bytesForSend = new List<byte>();
            bytesForSend.AddRange(logo);
            bytesForSend.Add(logoChecksum);
            var safeBytesForSend = bytesForSend.ToArray();
            _serialPort.BaseStream.Write(safeBytesForSend, 0, safeBytesForSend.Length);
        }

        /// <summary>
        /// Like WriteDataToSerialPort, but the length field comes from the caller rather than from
        /// data.Length, and the reply is read without status or result checks.
        /// </summary>
        public void SendRS(ushort DataLength, byte[] data)
        {
            var length = BitConverter.GetBytes(DataLength);
            var parameters = new List<byte>();
            parameters.AddRange(length);
            parameters.AddRange(data);
            var packetToSend = new Packet { No = OperationNo, Code = 0x3C, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            ReceiveDataWithoutErrorChecking(0);
        }

        /// <summary>
        /// Function 0x3D with no parameters. Unlike ReadDataFromSerialPort, the reply carries a
        /// two-byte length, and only the data after it is returned.
        /// </summary>
        public byte[] ReceiveRS()
        {
            var parameters = new List<byte>();
            var packetToSend = new Packet { No = OperationNo, Code = 0x3D, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            var receivedPacket = ReceiveRSData();
            return receivedPacket.Data;
        }

        /// <summary>
        /// Reads the common reply frame. It consists of an ACK or NAK byte, any SYN bytes, a
        /// frame-start byte and STX, five header bytes (No, Code, Status, Result, Reserved),
        /// dataLength payload bytes, the checksum and two trailing bytes. NAK, or any byte other
        /// than ACK, throws at once.
        /// </summary>
        private Packet ReceiveData(int dataLength)
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new Packet();
            // The first byte that is not SYN is consumed as the frame start, and the next read
            // consumes STX; neither value is checked.
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            receivedPacket.Data = new byte[dataLength];
            // The payload is read only when status and result are both zero, or both nonzero with
            // the reserved byte's WillCommandFinish flag set. Otherwise Data stays as dataLength
            // zeros, which add nothing to the checksum.
            if ((receivedPacket.Status == 0 && receivedPacket.Result == 0)
                || (receivedPacket.Status != 0 && receivedPacket.Result != 0 && receivedPacket.Reserved.WillCommandFinish))
            {
                receivedPacket.Data = ReadBytesAndSkipDle(dataLength);
            }

            // A checksum mismatch throws before the trailing bytes are read.
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            // The two trailing bytes are consumed so that the next command starts on a fresh
            // frame. The status or result exception comes only after this point, once the whole
            // frame has been read.
            ReadByte(); // SKIP
            ReadByte();
            if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
            {
                var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                throw new Exception(error);
            }

            return receivedPacket;
        }

        /// <summary>
        /// Reads the same frame as ReceiveData, but always reads the payload, and nonzero status or
        /// result bytes never throw. The callers are the report readers and SendRS.
        /// </summary>
        private Packet ReceiveDataWithoutErrorChecking(int dataLength)
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new Packet();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            receivedPacket.Data = ReadBytesAndSkipDle(dataLength);
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            return receivedPacket;
        }

        /// <summary>
        /// Parses the status reply field by field and collects every payload byte in data, so the
        /// checksum is computed over the same bytes. The layout is two flag bytes, a 19-byte serial
        /// number, a three-byte BCD registration date, a two-byte BCD registration time, a 10-byte
        /// registration number, three length-prefixed attribute lines, a length-prefixed fiscal
        /// number and a five-byte version.
        /// </summary>
        private StatusPacket ReceiveStatusData()
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new StatusPacket();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            receivedPacket.PrinterStatus = new PrinterStatus();
            var data = new List<byte>();
            // Flag bits count from the lowest bit of the first byte; bits 0 to 14 are mapped
            // below.
            var bitRangesBytes = ReadBytesAndSkipDle(2);
            data.AddRange(bitRangesBytes);
            var bitRanges = new BitArray(bitRangesBytes);
            receivedPacket.PrinterStatus.AreFeesEnabled = bitRanges[0];
            receivedPacket.PrinterStatus.IsPaymentModeEnabled = bitRanges[1];
            // Bits 2, 7 and 10 are stored inverted. A set bit 2 means the drawer is closed, a set
            // bit 7 that the display is not showing the receipt amount, and a set bit 10 that
            // paper cutting is off.
            receivedPacket.PrinterStatus.IsCashDrawerOpen = !bitRanges[2];
            receivedPacket.PrinterStatus.ReceiptType = bitRanges[3] ? "Возврат" : "Продажа";
            receivedPacket.PrinterStatus.VatRateType = bitRanges[4] ? "Добавляемый" : "Вложенный";
            receivedPacket.PrinterStatus.IsShiftOpen = bitRanges[5];
            receivedPacket.PrinterStatus.IsReceiptOpen = bitRanges[6];
            receivedPacket.PrinterStatus.IsCustomerDisplayShowingReceiptAmount = !bitRanges[7];
            receivedPacket.PrinterStatus.IsFontBUsed = bitRanges[8];
            receivedPacket.PrinterStatus.IsPrintLogoEnabled = bitRanges[9];
            receivedPacket.PrinterStatus.IsPaperCutEnabled = !bitRanges[10];
            receivedPacket.PrinterStatus.IsServiceReceiptModeEnabled = bitRanges[11];
            receivedPacket.PrinterStatus.IsFiscalized = bitRanges[12];
            receivedPacket.PrinterStatus.DidLastCommandFail = bitRanges[13];
            receivedPacket.PrinterStatus.IsOnlineModeEnabled = bitRanges[14];
            var serialNoBytes = ReadBytesAndSkipDle(19);
            data.AddRange(serialNoBytes);
            receivedPacket.PrinterStatus.SerialNo = _encoding.GetString(serialNoBytes);
            var registrationDateBytes = ReadBytesAndSkipDle(3);
            data.AddRange(registrationDateBytes);
            var registrationTimeBytes = ReadBytesAndSkipDle(2);
            data.AddRange(registrationTimeBytes);
            var registrationNoBytes = ReadBytesAndSkipDle(10);
            data.AddRange(registrationNoBytes);
            // Registration date, time and number are always read from the stream but are decoded
            // only when bit 12 marks the printer as fiscalized. Otherwise the date is
            // DateTime.MinValue and the number is empty.
            if (receivedPacket.PrinterStatus.IsFiscalized)
            {
                var registrationDate = ConvertBytesToDate(registrationDateBytes);
                var registrationTime = ConvertBytesToTime(registrationTimeBytes);
                receivedPacket.PrinterStatus.RegistrationDateTime = new DateTime(registrationDate.Year,
                                                                                registrationDate.Month,
                                                                                registrationDate.Day,
                                                                                registrationTime.Hours,
                                                                                registrationTime.Minutes, 0);
                receivedPacket.PrinterStatus.RegistrationNo = _encoding.GetString(registrationNoBytes);
            }
            else
            {
                receivedPacket.PrinterStatus.RegistrationDateTime = DateTime.MinValue;
                receivedPacket.PrinterStatus.RegistrationNo = string.Empty;
            }

            // Each length byte is read first, then its bytes; a length of 0 gives an empty string.
            var fiscalAttribute1Length = ReadByteAndSkipDle();
            data.Add(fiscalAttribute1Length);
            var fiscalAttribute1Bytes = ReadBytesAndSkipDle(fiscalAttribute1Length);
            data.AddRange(fiscalAttribute1Bytes);
            receivedPacket.PrinterStatus.FiscalAttribute1 = _encoding.GetString(fiscalAttribute1Bytes);
            var fiscalAttribute2Length = ReadByteAndSkipDle();
            data.Add(fiscalAttribute2Length);
            var fiscalAttribute2Bytes = ReadBytesAndSkipDle(fiscalAttribute2Length);
            data.AddRange(fiscalAttribute2Bytes);
            receivedPacket.PrinterStatus.FiscalAttribute2 = _encoding.GetString(fiscalAttribute2Bytes);
            var fiscalAttribute3Length = ReadByteAndSkipDle();
            data.Add(fiscalAttribute3Length);
            var fiscalAttribute3Bytes = ReadBytesAndSkipDle(fiscalAttribute3Length);
            data.AddRange(fiscalAttribute3Bytes);
            receivedPacket.PrinterStatus.FiscalAttribute3 = _encoding.GetString(fiscalAttribute3Bytes);
            var fiscalNoLength = ReadByteAndSkipDle();
            data.Add(fiscalNoLength);
            var fiscalNoBytes = ReadBytesAndSkipDle(fiscalNoLength);
            data.AddRange(fiscalNoBytes);
            receivedPacket.PrinterStatus.FiscalNo = _encoding.GetString(fiscalNoBytes);
            var versionBytes = ReadBytesAndSkipDle(5);
            data.AddRange(versionBytes);
            receivedPacket.PrinterStatus.Version = _encoding.GetString(versionBytes);
            // Data holds every payload byte, length bytes included, so CalculateResponseChecksum
            // sums exactly what was received.
            receivedPacket.Data = data.ToArray();
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            return receivedPacket;
        }

        /// <summary>
        /// Reads the replies during logo and font uploads. ACK and NAK are both accepted as the
        /// first byte. An ENQ after any SYN bytes returns null without reading further; otherwise a
        /// header-only frame is read and checked as ReceiveData does.
        /// </summary>
        private Packet ReceiveLogoData()
        {
            var responseByte = ReadByte();
            switch (responseByte)
            {
                case Constants.ACK:
                case Constants.NAK:
                    var receivedPacket = new Packet();
                    var currentByte = ReadByte();
                    while (currentByte == Constants.SYN)
                    {
                        currentByte = ReadByte();
                    }

                    // Достигли конца логотипа
                    if (currentByte == Constants.ENQ)
                    {
                        // WriteLogo treats a null result as the signal to stop sending chunks, and
                        // LoadFont as the signal to send its font data.
                        return null;
                    }

                    ReadByte(); // STX
                    receivedPacket.No = ReadByteAndSkipDle();
                    receivedPacket.Code = ReadByteAndSkipDle();
                    receivedPacket.Status = ReadByteAndSkipDle();
                    receivedPacket.Result = ReadByteAndSkipDle();
                    var reservedCode = ReadByteAndSkipDle();
                    receivedPacket.Reserved = new ReservedByte(reservedCode);
                    var checksum = ReadByteAndSkipDle();
                    var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
                    if (checksum != calculatedChecksum)
                    {
                        throw new Exception("Пакет поврежден");
                    }

                    ReadByte(); // SKIP
                    ReadByte();
                    if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
                    {
                        var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                        throw new Exception(error);
                    }

                    return receivedPacket;

                default:
                    throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                        responseByte);
            }
        }

        /// <summary>
        /// Reads the tax-rate reply: group count, three-byte BCD programming date, one two-byte
        /// rate in hundredths per group, and a flag byte. Only groups 0 to 4 map to GroupA to
        /// GroupE; any further groups are read for the checksum only.
        /// </summary>
        private TaxRatesPacket ReceiveTaxRatesData()
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new TaxRatesPacket();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            receivedPacket.TaxRates = new TaxRates();
            var data = new List<byte>();
            // Same payload condition as ReceiveData. When it fails, TaxRates stays at its
            // defaults, and the exception comes after the checksum and trailing bytes are read.
            if ((receivedPacket.Status == 0 && receivedPacket.Result == 0)
                || (receivedPacket.Status != 0 && receivedPacket.Result != 0 && receivedPacket.Reserved.WillCommandFinish))
            {
                var groupsCount = ReadByteAndSkipDle();
                data.Add(groupsCount);
                var programmingDateBytes = ReadBytesAndSkipDle(3);
                data.AddRange(programmingDateBytes);
                receivedPacket.TaxRates.ProgrammingDate = ConvertBytesToDate(programmingDateBytes);
                for (var i = 0; i < groupsCount; i++)
                {
                    var taxRateSourceBytes = ReadBytesAndSkipDle(2);
                    data.AddRange(taxRateSourceBytes);
                    var taxRateSourceInt = BitConverter.ToInt16(taxRateSourceBytes, 0);
                    // Rates are signed 16-bit hundredths, so 2000 becomes 20.00.
                    switch (i)
                    {
                        case 0:
                            receivedPacket.TaxRates.GroupA = decimal.Divide(taxRateSourceInt, 100);
                            break;

                        case 1:
                            receivedPacket.TaxRates.GroupB = decimal.Divide(taxRateSourceInt, 100);
                            break;

                        case 2:
                            receivedPacket.TaxRates.GroupC = decimal.Divide(taxRateSourceInt, 100);
                            break;

                        case 3:
                            receivedPacket.TaxRates.GroupD = decimal.Divide(taxRateSourceInt, 100);
                            break;

                        case 4:
                            receivedPacket.TaxRates.GroupE = decimal.Divide(taxRateSourceInt, 100);
                            break;
                    }
                }

                // A set bit 4 means the rates are not included, which matches what WriteTaxRates
                // sends.
                var taxRatesCode = ReadByteAndSkipDle();
                data.Add(taxRatesCode);
                var taxRatesCodeBa = new BitArray(new[] { taxRatesCode });
                receivedPacket.TaxRates.IsTaxRateIncluded = !taxRatesCodeBa[4];
                // Bit 5 announces another groupsCount × 2 + 2 bytes (12 for five groups), which
                // are read only so that the checksum covers them.
                if (taxRatesCodeBa[5])
                {
                    var reservedBytes = ReadBytesAndSkipDle(groupsCount * 2 + 2);
                    data.AddRange(reservedBytes);
                }
            }

            receivedPacket.Data = data.ToArray();
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
            {
                var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                throw new Exception(error);
            }

            return receivedPacket;
        }

        /// <summary>
        /// Reads a length byte and, when it is above 0, that many bytes of code page 866 text.
        /// </summary>
        private AdvertisingLinePacket ReceiveAdvertisingLineData()
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new AdvertisingLinePacket();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            var data = new List<byte>();
            if ((receivedPacket.Status == 0 && receivedPacket.Result == 0)
                || (receivedPacket.Status != 0 && receivedPacket.Result != 0 && receivedPacket.Reserved.WillCommandFinish))
            {
                var lengthByte = ReadByteAndSkipDle();
                data.Add(lengthByte);
                if (lengthByte > 0)
                {
                    var advertisingLineBytes = ReadBytesAndSkipDle(lengthByte);
                    data.AddRange(advertisingLineBytes);
                    receivedPacket.AdvertisingLine = _encoding.GetString(advertisingLineBytes);
                }
            }

            receivedPacket.Data = data.ToArray();
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
            {
                var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                throw new Exception(error);
            }

            return receivedPacket;
        }

        /// <summary>
        /// Reads the payment reply. When status and result are both nonzero, the payload is read if
        /// the reserved byte reports the printer out of paper, where ReceiveData checks
        /// WillCommandFinish instead.
        /// </summary>
        private PaymentPacket ReceivePaymentData(bool isServiceReceipt)
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new PaymentPacket();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            receivedPacket.PaymentResult = new PaymentResult();
            var data = new List<byte>();
            if ((receivedPacket.Status == 0 && receivedPacket.Result == 0)
                || (receivedPacket.Status != 0 && receivedPacket.Result != 0 && receivedPacket.Reserved.IsPrinterOutOfPaper))
            {
                var amountBytes = ReadBytesAndSkipDle(4);
                data.AddRange(amountBytes);
                // Four more bytes follow when the receipt is no longer open, the payment was not
                // on a service receipt and the printer is fiscalized. They are kept only for the
                // checksum.
                if (!receivedPacket.Reserved.IsReceiptOpen && !isServiceReceipt
                    && receivedPacket.Reserved.IsPrinterFiscalized)
                {
                    var remainderBytes = ReadBytesAndSkipDle(4);
                    data.AddRange(remainderBytes);
                }

                // The first value is in sign-and-magnitude form: bit 31 sets IsRest and is then
                // cleared, and the rest is hundredths. Example: E8 03 00 80 gives IsRest and
                // 10.00.
                var amountBa = new BitArray(amountBytes);
                if (amountBa[31])
                {
                    receivedPacket.PaymentResult.IsRest = true;
                }

                var amountResultBytes = new byte[4];
                amountBa[31] = false;
                amountBa.CopyTo(amountResultBytes, 0);
                var amountInt = BitConverter.ToInt32(amountResultBytes, 0);
                // An amount of 0 also sets IsRest.
                if (amountInt == 0)
                {
                    receivedPacket.PaymentResult.IsRest = true;
                    receivedPacket.PaymentResult.Amount = amountInt;
                }
                else
                {
                    receivedPacket.PaymentResult.Amount = decimal.Divide(amountInt, 100);
                }
            }

            receivedPacket.Data = data.ToArray();
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
            {
                var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                throw new Exception(error);
            }

            return receivedPacket;
        }

        /// <summary>
        /// Reads a product reply. The frame is either the header plus a checksum, when the product
        /// does not exist, or the header plus a record of name, quantities, price, tax group and
        /// amounts.
        /// </summary>
        private ProductPacket ReceiveProductData(ulong productCode)
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new ProductPacket();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            receivedPacket.Product = new Product();
            var data = new List<byte>();
            if ((receivedPacket.Status == 0 && receivedPacket.Result == 0)
                || (receivedPacket.Status != 0 && receivedPacket.Result != 0 && receivedPacket.Reserved.WillCommandFinish))
            {
                // To tell the two cases apart, the first byte after the header is compared with
                // the checksum of the header alone. If they match, the two trailing bytes are
                // consumed and ArgumentException reports the missing product.
                var firstByte = ReadByteAndSkipDle();
                var headerChecksum = CalculateResponseChecksum(receivedPacket);
                if (firstByte == headerChecksum)
                {
                    ReadByte();
                    ReadByte();
                    throw new ArgumentException($"Товар не найден. Код товара: {productCode}");
                }

                receivedPacket.Product.Code = productCode;
                data.Add(firstByte);
                // Bit 7 of the first byte is the return flag, and the remaining seven bits give
                // the name length, 0 to 127.
                var firstByteBa = new BitArray(new[] { firstByte });
                receivedPacket.Product.IsReturn = firstByteBa[7];
                firstByteBa[7] = false;
                var productNameLengthBytes = new byte[1];
                firstByteBa.CopyTo(productNameLengthBytes, 0);
                // After the name come a three-byte sale quantity, a parameter byte, a four-byte
                // price, a tax group byte, a five-byte sale amount, a three-byte return quantity,
                // another byte and a five-byte return amount, all little-endian.
                var productNameBytes = ReadBytesAndSkipDle(productNameLengthBytes[0]);
                data.AddRange(productNameBytes);
                var saleQuantityBytes = ReadBytesAndSkipDle(3);
                data.AddRange(saleQuantityBytes);
                var parameters = ReadByteAndSkipDle();
                data.Add(parameters);
                var priceBytes = ReadBytesAndSkipDle(4);
                data.AddRange(priceBytes);
                var taxRateGroup = ReadByteAndSkipDle();
                data.Add(taxRateGroup);
                var saleAmountBytes = ReadBytesAndSkipDle(5);
                data.AddRange(saleAmountBytes);
                var returnQuantityBytes = ReadBytesAndSkipDle(3);
                data.AddRange(returnQuantityBytes);
                var otherParameters = ReadByteAndSkipDle();
                data.Add(otherParameters);
                var returnAmountBytes = ReadBytesAndSkipDle(5);
                data.AddRange(returnAmountBytes);
                receivedPacket.Product.Name = _encoding.GetString(productNameBytes);
                // The low four bits of the parameter byte give the number of decimal places in the
                // quantities; bits 4 to 7 are cleared before reading it.
                var parametersBa = new BitArray(new[] { parameters });
                for (var i = 4; i < 8; i++)
                {
                    parametersBa[i] = false;
                }

                var decimalPlacesCountBytes = new byte[1];
                parametersBa.CopyTo(decimalPlacesCountBytes, 0);
                receivedPacket.Product.QuantityDecimalPlacesCount = decimalPlacesCountBytes[0];
                // The three quantity bytes are zero-extended to an int and divided by 10 to the
                // power of the decimal places, giving a double. Example: 1500 with 3 places is
                // 1.5.
                var saleQuantityResultBytes = new byte[4];
                Array.Copy(saleQuantityBytes, saleQuantityResultBytes, saleQuantityBytes.Length);
                var saleQuantitySourceInt = BitConverter.ToInt32(saleQuantityResultBytes, 0);
                receivedPacket.Product.SaleQuantity
                    = saleQuantitySourceInt / Math.Pow(10, receivedPacket.Product.QuantityDecimalPlacesCount);
                var priceSourceInt = BitConverter.ToInt32(priceBytes, 0);
                receivedPacket.Product.Price = decimal.Divide(priceSourceInt, 100);
                TaxRateGroup taxRateGroupEnum;
                // Both 0 to 5 and the 128 to 133 codes that Sale and WriteProduct send map to
                // groups A to F.
                switch (taxRateGroup)
                {
                    case 0:
                    case 128:
                        taxRateGroupEnum = TaxRateGroup.A;
                        break;

                    case 1:
                    case 129:
                        taxRateGroupEnum = TaxRateGroup.B;
                        break;

                    case 2:
                    case 130:
                        taxRateGroupEnum = TaxRateGroup.C;
                        break;

                    case 3:
                    case 131:
                        taxRateGroupEnum = TaxRateGroup.D;
                        break;

                    case 4:
                    case 132:
                        taxRateGroupEnum = TaxRateGroup.E;
                        break;

                    case 5:
                    case 133:
                        taxRateGroupEnum = TaxRateGroup.F;
                        break;

                    default:
                        throw new Exception("Неизвестная налоговая группа: " + taxRateGroup);
                }

                receivedPacket.Product.TaxRateGroup = taxRateGroupEnum;
                // Five-byte amounts are zero-extended into eight bytes and read as a long in
                // hundredths, so they are never negative.
                var saleAmountResultBytes = new byte[8];
                Array.Copy(saleAmountBytes, saleAmountResultBytes, saleAmountBytes.Length);
                var saleAmountSourceLong = BitConverter.ToInt64(saleAmountResultBytes, 0);
                receivedPacket.Product.SaleAmount = decimal.Divide(saleAmountSourceLong, 100);
                var returnQuantityResultBytes = new byte[4];
                Array.Copy(returnQuantityBytes, returnQuantityResultBytes, returnQuantityBytes.Length);
                var returnQuantitySourceInt = BitConverter.ToInt32(returnQuantityResultBytes, 0);
                receivedPacket.Product.ReturnQuantity
                    = returnQuantitySourceInt / Math.Pow(10, receivedPacket.Product.QuantityDecimalPlacesCount);
                var returnAmountResultBytes = new byte[8];
                Array.Copy(returnAmountBytes, returnAmountResultBytes, returnAmountBytes.Length);
                var returnAmountSourceLong = BitConverter.ToInt64(returnAmountResultBytes, 0);
                receivedPacket.Product.ReturnAmount = decimal.Divide(returnAmountSourceLong, 100);
            }

            receivedPacket.Data = data.ToArray();
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
            {
                var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                throw new Exception(error);
            }

            return receivedPacket;
        }

        /// <summary>
        /// Reads a one-byte length and that many bytes of the name in code page 866.
        /// </summary>
        private PaymentTypeNamePacket ReceivePaymentTypeNameData()
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new PaymentTypeNamePacket();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            var data = new List<byte>();
            if ((receivedPacket.Status == 0 && receivedPacket.Result == 0)
                || (receivedPacket.Status != 0 && receivedPacket.Result != 0 && receivedPacket.Reserved.WillCommandFinish))
            {
                var lengthByte = ReadByteAndSkipDle();
                data.Add(lengthByte);
                var paymentTypeNameBytes = ReadBytesAndSkipDle(lengthByte);
                data.AddRange(paymentTypeNameBytes);
                receivedPacket.PaymentTypeName = _encoding.GetString(paymentTypeNameBytes);
            }

            receivedPacket.Data = data.ToArray();
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
            {
                var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                throw new Exception(error);
            }

            return receivedPacket;
        }

        /// <summary>
        /// Reads a reply that normally has a header and no payload. When Result is 48, which
        /// GetErrorMessageFromResult maps to the no-modem-answer message, and the byte after the
        /// header is 11, that byte is taken as one payload byte and the next byte as the checksum.
        /// </summary>
        private Packet ReceivePrintReceiptCopyData()
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new Packet();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            var data = new List<byte>();
            var checksum = ReadByteAndSkipDle();
            if (receivedPacket.Result == 48 && checksum == 11)
            {
                data.Add(checksum);
                checksum = ReadByteAndSkipDle();
            }

            receivedPacket.Data = data.ToArray();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            // The frame is read in full before a nonzero result throws, so the 48 case still ends
            // in an exception.
            if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
            {
                var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                throw new Exception(error);
            }

            return receivedPacket;
        }

        /// <summary>
        /// Reads a one-byte length and that many bytes; the length stays as the first element of
        /// Data.
        /// </summary>
        private Packet ReceiveSerialPortData()
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new Packet();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            var data = new List<byte>();
            if ((receivedPacket.Status == 0 && receivedPacket.Result == 0)
                || (receivedPacket.Status != 0 && receivedPacket.Result != 0 && receivedPacket.Reserved.WillCommandFinish))
            {
                var lengthByte = ReadByteAndSkipDle();
                data.Add(lengthByte);
                var dataBytes = ReadBytesAndSkipDle(lengthByte);
                data.AddRange(dataBytes);
            }

            receivedPacket.Data = data.ToArray();
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
            {
                var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                throw new Exception(error);
            }

            return receivedPacket;
        }

        /// <summary>
        /// Reads a modem reply. After the header comes a modem code byte: 0 is followed by a
        /// two-byte length and that many result bytes, while any other value is followed by
        /// nothing. On success Data therefore starts with the code and the two length bytes, which
        /// is why callers skip three bytes. Status and result bytes are not checked here.
        /// </summary>
        private Packet ReceiveModemData(bool ignoreErrorCode = false)
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new Packet();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            var data = new List<byte>();
            var lengthByte = ReadByteAndSkipDle();
            data.Add(lengthByte);
            if (lengthByte == 0)
            {
                const int defaultLength = 2;
                var lengthBytes = ReadBytesAndSkipDle(defaultLength);
                data.AddRange(lengthBytes);
                var length = BitConverter.ToUInt16(lengthBytes, 0);
                var resultBytes = ReadBytesAndSkipDle(length);
                data.AddRange(resultBytes);
            }

            receivedPacket.Data = data.ToArray();
            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            // A nonzero modem code throws PrinterException with the code attached, after the frame
            // has been consumed, unless ignoreErrorCode is set.
            if (lengthByte != 0)
            {
                if (!ignoreErrorCode)
                {
                    throw new PrinterException(GetErrorMessageFromModem(lengthByte)) { ErrorCode = lengthByte };
                }
            }

            return receivedPacket;
        }

        /// <summary>
        /// Reads the reply to ReceiveRS. Status and result bytes neither affect what is read nor
        /// cause exceptions.
        /// </summary>
        private Packet ReceiveRSData()
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new Packet();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            var data = new List<byte>();

            // The reply length is two little-endian bytes. The checksum is read so the frame is
            // consumed, but it is not compared.
            var lengthBytes = ReadBytesAndSkipDle(2);
            var length = BitConverter.ToUInt16(lengthBytes, 0);

            if (length > 0)
            {
                var responseBytes = ReadBytesAndSkipDle(length);
                data.AddRange(responseBytes);
            }

            receivedPacket.Data = data.ToArray();
            var checksum = ReadByteAndSkipDle();
            ReadByte(); // SKIP
            ReadByte();
            return receivedPacket;
        }

        /// <summary>
        /// Reads a reply whose four payload bytes are present only when the reserved byte marks the
        /// printer fiscalized, on top of ReceiveData's status and result condition. Otherwise Data
        /// stays as four zeros.
        /// </summary>
        private Packet ReceivePacketNoData()
        {
            var responseIsConfirmedByte = ReadByte();
            if (responseIsConfirmedByte == Constants.NAK)
            {
                throw new Exception("NAK");
            }

            if (responseIsConfirmedByte != Constants.ACK)
            {
                throw new Exception("Неизвестный ответ от фискального регистратора = " +
                                    responseIsConfirmedByte);
            }

            var receivedPacket = new Packet();
            var currentByte = ReadByte();
            while (currentByte == Constants.SYN)
            {
                currentByte = ReadByte();
            }

            ReadByte(); // STX
            receivedPacket.No = ReadByteAndSkipDle();
            receivedPacket.Code = ReadByteAndSkipDle();
            receivedPacket.Status = ReadByteAndSkipDle();
            receivedPacket.Result = ReadByteAndSkipDle();
            var reservedCode = ReadByteAndSkipDle();
            receivedPacket.Reserved = new ReservedByte(reservedCode);
            const int dataLength = 4;
            receivedPacket.Data = new byte[dataLength];
            if ((receivedPacket.Status == 0 && receivedPacket.Result == 0)
                || (receivedPacket.Status != 0 && receivedPacket.Result != 0 && receivedPacket.Reserved.WillCommandFinish))
            {
                if (receivedPacket.Reserved.IsPrinterFiscalized)
                {
                    receivedPacket.Data = ReadBytesAndSkipDle(dataLength);
                }
            }

            var checksum = ReadByteAndSkipDle();
            var calculatedChecksum = CalculateResponseChecksum(receivedPacket);
            if (checksum != calculatedChecksum)
            {
                throw new Exception("Пакет поврежден");
            }

            ReadByte(); // SKIP
            ReadByte();
            if (receivedPacket.Status != 0 || receivedPacket.Result != 0)
            {
                var error = GetErrorMessageFromStatusAndResult(receivedPacket.Status, receivedPacket.Result);
                throw new Exception(error);
            }

            return receivedPacket;
        }

        /// <summary>
        /// Sums No, Code and every parameter in a byte that wraps, and returns the negated sum, so
        /// all those bytes plus the checksum add to 0 modulo 256. Example: No 0x05, Code 0x00 and
        /// no parameters give 0xFB.
        /// </summary>
        private byte CalculateRequestChecksum(Packet packet)
        {
            byte sum = 0;
            sum += packet.No;
            sum += packet.Code;
            foreach (var parameter in packet.Parameters)
            {
                sum += parameter;
            }

            var checksum = (byte)-sum;
            return checksum;
        }

        /// <summary>
        /// Same negated byte sum, over a logo or font chunk. Example: 64 bytes of 0xFF sum to 0xC0
        /// after wrapping, giving a checksum of 0x40.
        /// </summary>
        private byte CalculateLogoChecksum(byte[] logo)
        {
            byte sum = 0;
            foreach (var parameter in logo)
            {
                sum += parameter;
            }

            var checksum = (byte)-sum;
            return checksum;
        }

        /// <summary>
        /// Sums the five header bytes and the payload, skipping the payload when Data is null, and
        /// negates the result; receivers compare it with the checksum byte they read.
        /// </summary>
        private byte CalculateResponseChecksum(Packet packet)
        {
            byte sum = 0;
            sum += packet.No;
            sum += packet.Code;
            sum += packet.Status;
            sum += packet.Result;
            sum += packet.Reserved.Byte;
            if (packet.Data != null)
            {
                foreach (var parameter in packet.Data)
                {
                    sum += parameter;
                }
            }

            var checksum = (byte)-sum;
            return checksum;
        }

        /// <summary>
        /// Reads exactly one byte. Read on the serial port stream blocks until at least one byte
        /// arrives or ReadTimeout passes, and in the latter case it throws TimeoutException.
        /// </summary>
        private byte ReadByte()
        {
            var buffer = new byte[1];
            _serialPort.BaseStream.Read(buffer, 0, buffer.Length);
            return buffer[0];
        }

        /// <summary>
        /// Undoes DLE doubling for one byte: after a DLE, the next byte is returned instead, so DLE
        /// DLE yields a single DLE.
        /// </summary>
        private byte ReadByteAndSkipDle()
        {
            var b = ReadByte();
            if (b == Constants.DLE)
            {
                b = ReadByte();
            }

            return b;
        }

        /// <summary>
        /// Reads length logical bytes, applying the same DLE rule to each; a length of 0 returns an
        /// empty array without reading.
        /// </summary>
        private byte[] ReadBytesAndSkipDle(int length)
        {
            var bytes = new byte[length];
            for (var i = 0; i < length; i++)
            {
                var bByte = ReadByte();
                if (bByte == Constants.DLE)
                {
                    bByte = ReadByte();
                }

                bytes[i] = bByte;
            }

            return bytes;
        }

        /// <summary>
        /// Doubles every DLE byte and passes all other bytes through, so 05 DLE 20 becomes 05 DLE
        /// DLE 20.
        /// </summary>
        private List<byte> PrepareBytesForSending(List<byte> bytes)
        {
            var result = new List<byte>();
            foreach (var parameter in bytes)
            {
                result.Add(parameter);
                if (parameter == Constants.DLE)
                {
                    result.Add(parameter);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the status message, the result message, or both concatenated, depending on which
        /// byte is nonzero. With both zero it returns null; callers only reach it after a nonzero
        /// check.
        /// </summary>
        private string GetErrorMessageFromStatusAndResult(byte statusCode, byte resultCode)
        {
            if ((statusCode != 0) && (resultCode == 0))
            {
                var errorMessage = GetErrorMessageFromStatus(statusCode);
                return errorMessage;
            }

            if ((statusCode == 0) && (resultCode != 0))
            {
                var errorMessage = GetErrorMessageFromResult(resultCode);
                return errorMessage;
            }

            if ((statusCode != 0) && (resultCode != 0))
            {
                var errorMessage
                = GetErrorMessageFromStatus(statusCode) + GetErrorMessageFromResult(resultCode);
                return errorMessage;
            }

            return null;
        }

        /// <summary>
        /// Codes not listed, such as 3, give a message that contains the raw number.
        /// </summary>
        private string GetErrorMessageFromResult(byte errorCode)
        {
            switch (errorCode)
            {
                case 1:
                    return "Ошибка принтера.";

                case 2:
                    return "Закончилась бумага.";

                case 4:
                    return "Сбой фискальной памяти.";

                case 6:
                    return "Снижение напряжения питания.";

                case 8:
                    return "Фискальная память переполнена.";

                case 10:
                    return "Не было персонализации.";

                case 16:
                    return "Команда запрещена в данном режиме.";

                case 19:
                    return "Ошибка программирования логотипа.";

                case 20:
                    return "Неправильная длина строки.";

                case 21:
                    return "Неправильный пароль.";

                case 22:
                    return "Несуществующий номер (пароля, строки).";

                case 23:
                    return "Налоговая группа не существует или не установлена, налоги не вводились.";

                case 24:
                    return "Тип оплат не существует.";

                case 25:
                    return "Недопустимые коды символов.";

                case 26:
                    return "Превышение количества налогов.";

                case 27:
                    return "Отрицательная продажа больше суммы предыдущих продаж чека.";

                case 28:
                    return "Ошибка в описании артикула.";

                case 30:
                    return "Ошибка формата даты/времени.";

                case 31:
                    return "Превышение регистраций в чеке.";

                case 32:
                    return "Превышение разрядности вычисленной стоимости.";

                case 33:
                    return "Переполнение регистра дневного оборота.";

                case 34:
                    return "Переполнение регистра оплат.";

                case 35:
                    return "Сумма 'выдано' больше, чем в денежном ящике.";

                case 36:
                    return "Дата младше даты последнего Z-отчета.";

                case 37:
                    return "Открыт чек выплат, продажи запрещены.";

                case 38:
                    return "Открыт чек продаж, выплаты запрещены.";

                case 39:
                    return "Команда запрещена, чек не открыт.";

                case 40:
                    return "Переполнение памяти артикулов.";

                case 41:
                    return "Команда запрещена до Z-отчета.";

                case 42:
                    return "Команда запрещена до фискализации.";

                case 43:
                    return "Cдача с этой оплаты запрещена.";

                case 44:
                    return "Команда запрещена, чек открыт.";

                case 45:
                    return "Скидки/наценки запрещены, не было продаж.";

                case 46:
                    return "Команда запрещена после начала оплат.";

                case 47:
                    return "Превышение продолжительности отправки данных больше 72 часа.";

                case 48:
                    return "Нет ответа от модема.";

                default:
                    return "Неизвестная ошибка (байт результата = " + errorCode + ").";
            }
        }

        /// <summary>
        /// Each set bit of the status byte adds its own message, in bit order. Example: 0x81 gives
        /// the printer-not-ready text followed by the command-not-allowed text.
        /// </summary>
        private string GetErrorMessageFromStatus(byte statusCode)
        {
            var bytes = new[] { statusCode };
            var ba = new BitArray(bytes);
            var sb = new StringBuilder();
            if (ba[0])
            {
                sb.Append("Принтер не готов. Проверьте принтер. ");
            }

            if (ba[1])
            {
                sb.Append("Ошибка модема. Выключите\\включите фискальный регистратор. Обратитесь в сервис-центр. ");
            }

            if (ba[2])
            {
                sb.Append("Ошибка или переполнение фискальной памяти. Обратитесь в сервис-центр. ");
            }

            if (ba[3])
            {
                sb.Append("Неправильная дата или ошибка часов. Обратитесь в сервис-центр. ");
            }

            if (ba[4])
            {
                sb.Append("Ошибка дисплея покупателя. Подключите дисплей покупателя. ");
            }

            if (ba[5])
            {
                sb.Append("Превышение продолжительности смены. Снимите Z-отчет. ");
            }

            if (ba[6])
            {
                sb.Append("Снижение рабочего напряжения питания. Проверьте блок питания. ");
            }

            if (ba[7])
            {
                sb.Append(
                          "Команда не существует или запрещена в данном режиме. Проверьте последовательность выполнения команд. ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Codes 1 to 999 are checked first and all get the same generic message. 0 and 10001 to
        /// 10020 have their own texts, and any other code shows the number.
        /// </summary>
        private string GetErrorMessageFromPersonalization(int errorCode)
        {
            // Коды ошибок Сервера
            if ((errorCode >= 1) && (errorCode <= 999))
            {
                return "Ошибка ДПС. Определяется ДПС.";
            }

            switch (errorCode)
            {
                case 0:
                    return "Персонализация выполнена успешно";

                case 10001:
                    return "Не удалось установить TCP-соединение с эквайером";

                case 10002:
                    return "Повреждена телеграмма ответа ДПС";

                case 10003:
                    return "ID_SAM или ID_DEV отвергнуты эквайером";

                case 10004:
                    return "Внутренняя ошибка модема";

                case 10005:
                    return "Таймаут TCP-соединения";

                case 10006:
                    return "TCP-соединение неожиданно закрыто эквайером";

                case 10007:
                    return "Получен некорректный ответ от эквайера";

                case 10008:
                    return "Превышено максимальное количество попыток передачи телеграммы";

                case 10009:
                    return "Соединение прервано эквайером (EXC_BREAK)";

                case 10010:
                    return "Полученная телеграмма имеет некорректную подпись";

                case 10011:
                    return "В ответе ДПС нет кода результата персонализации";

                case 10012:
                    return "Таймаут задачи SAM-модуля";

                case 10013:
                    return "Ошибка чтения регистрационной информации РРО";

                case 10014:
                    return "Ошибка создания пакета КСЕФ";

                case 10015:
                    return "Ошибка записи пакета КСЕФ";

                case 10016:
                    return "Внутренняя ошибка задачи персонализации";

                case 10017:
                    return "Ошибка генерации XML-документа";

                case 10018:
                    return "SAM-модуль занят другой задачей";

                case 10019:
                    return "Общая ошибка SAM-модуля";

                case 10020:
                    return "Модем занят другой задачей";

                default:
                    return "Неизвестная ошибка. Код результата персонализации = " + errorCode;
            }
        }

        /// <summary>
        /// ReceiveModemData calls this only with a nonzero code.
        /// </summary>
        private string GetErrorMessageFromModem(byte errorCode)
        {
            switch (errorCode)
            {
                case 0:
                    return "Задача завершена успешно";

                case 1:
                    return "Общая ошибка модема";

                case 2:
                    return "Таймаут старта задачи";

                case 3:
                    return "Нет записи персонализации в КСЕФ";

                case 4:
                    return "Ошибка служебной области КСЕФ";

                case 5:
                    return "Ошибка записи КСЕФ";

                case 6:
                    return "Ошибка создания пакета КСЕФ";

                case 7:
                    return "Ошибка чтения пакета КСЕФ";

                case 8:
                    return "РРО не фискализирован или фискальные параметры некорректны";

                case 9:
                    return "Ошибка данных, полученных от фискального блока";

                case 10:
                    return "КСЕФ заполнен";

                case 11:
                    return "Неверный номер пакета КСЕФ";

                case 12:
                    return "Ошибка подписи пакета КСЕФ";

                case 13:
                    return "SAM-модуль занят другой задачей";

                case 14:
                    return "Ошибка SAM-модуля";

                case 15:
                    return "Данные КСЕФ повреждены";

                case 16:
                    return "Неизвестный код команды";

                case 17:
                    return "Значение параметра 1 некорректно";

                case 18:
                    return "Значение параметра 1 некорректно";

                case 19:
                    return "Значение параметра 1 некорректно";

                case 251:
                    return "Команда не может быть выполнена в данное время";

                case 252:
                    return "Модем занят";

                case 253:
                    return "Внутренняя ошибка модема";

                case 254:
                    return "Таймаут задачи считывания данных фискального блока";

                case 255:
                    return "Общая ошибка модема";

                default:
                    return "Неизвестная ошибка модема. Код результата модема = " + errorCode;
            }
        }

        /// <summary>
        /// Turns the task code read by ReadCurrentModemTask into text; unlisted codes show the
        /// number.
        /// </summary>
        private string GetModemTaskMessage(byte taskCode)
        {
            switch (taskCode)
            {
                case 0x00:
                    return "Нет задачи";

                case 0x01:
                    return "сессия технологической регистрации";

                case 0x02:
                    return "персонализация";

                case 0x03:
                    return "считывание данных КСЕФ";

                case 0x04:
                    return "обмен с эквайером";

                case 0x05:
                    return "подписывание пакета КСЕФ";

                case 0xFF:
                    return "блокировка";

                default:
                    return "Неизвестная задача модема. Код задачи модема: " + taskCode;
            }
        }

        // 5.3.1 Функция настройки контрастности дисплея кассира
        public void SetContrast(byte value)
        {
            // Function 0x38 sends the contrast value unchanged.
            var packetToSend = new Packet { No = OperationNo, Code = 0x38, Parameters = new[] { value } };
            SendData(packetToSend);
            ReceiveData(0);
        }

        // 5.3.2 Функция перевода принтера в режим энергосбережения (спящий режим)
        public void SetEnergySave(int value)
        {
            // The int is cast to a byte, which keeps only its low eight bits, so 300 is sent as
            // 44.
            var packetToSend = new Packet { No = OperationNo, Code = 0x27, Parameters = new[] { (byte)value } };
            SendData(packetToSend);
            ReceiveData(0);
        }

        // 5.6.1 Функция загрузки пользовательских шрифтов
        public void LoadFont(ushort reportPassword, byte FontType, byte startSim, byte endSim, byte[] data)
        {
            // Function 0x39 takes the password, the font type and the first and last character
            // codes. If the reply is an ENQ, so that ReceiveLogoData returns null, the font data
            // is written with its checksum; a regular reply means the data is not sent. In both
            // cases ReceiveData(0) then reads one more reply.
            var parameters = new List<byte>();
            parameters.AddRange(BitConverter.GetBytes(reportPassword));
            parameters.Add(FontType);
            parameters.Add(startSim);
            parameters.Add(endSim);
            var packetToSend = new Packet { No = OperationNo, Code = 0x39, Parameters = parameters.ToArray() };
            SendData(packetToSend);
            var acknowledgement = ReceiveLogoData();
            if (acknowledgement == null)
            {
                WriteFont(data);
            }

            ReceiveData(0);
        }

        /// <summary>
        /// Writes the font bytes and their negated-sum checksum straight to the port, without
        /// framing or DLE doubling, as SendLogoData does.
        /// </summary>
        public void WriteFont(byte[] Font)
        {
            var parameters = new List<byte>();
            parameters.AddRange(Font);
            parameters.Add(CalculateLogoChecksum(Font));
            var safeBytesForSend = parameters.ToArray();
            _serialPort.BaseStream.Write(safeBytesForSend, 0, safeBytesForSend.Length);
        }

        /// <summary>
        /// Runs the full four-request ReadDayReport only to get ZReportNo, and returns that number
        /// minus one; a ZReportNo of 0 gives −1.
        /// </summary>
        public int GetLastZReport()
        {
            var dayReport = ReadDayReport();
            var zReportNo = dayReport.ZReportNo;
            zReportNo--;
            return zReportNo;
        }
    }
}
