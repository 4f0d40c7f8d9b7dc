// A stand-in for the KSEF fiscal printer, not the device itself: it plays the printer's side of the
// serial protocol that src/FiscalPrinter.cs speaks, on the far end of a socat pseudo-terminal pair,
// and keeps in memory what the printer would keep. What it "prints" goes into Printed (and to
// standard output when it runs as a program). Written from the library's own code only.
namespace BELDALIA.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    public class FiscalPrinterDevice : IDisposable
    {
        private const byte Ack = 0x06;
        private const byte Dle = 0x10;
        private const byte Enq = 0x05;
        private const byte Etx = 0x03;
        private const byte Nak = 0x15;
        private const byte Stx = 0x02;
        /// <summary>
        /// This stub always reports this serial number and version, whereas a real printer reports
        /// its own.
        /// </summary>
        private const string SerialNo = "ST00000001";
        private const string Version = "01.00";
        private const int PortionSize = 64;

        private readonly Encoding _encoding;
        private readonly bool _rti260;
        private readonly Process _socat;
        private readonly SerialPort _serialPort;
        private readonly Thread _thread;
        private volatile bool _stopping;

        private readonly ushort[] _passwords = new ushort[10];
        private string _inspectorPassword = "000000";
        private TimeSpan _clockOffset;
        private bool _fiscalized;
        private bool _personalized;
        private DateTime _registrationDateTime;
        private string _registrationNo = string.Empty;
        private string _fiscalNo = string.Empty;
        private readonly string[] _fiscalAttributes = { string.Empty, string.Empty, string.Empty };
        // Status bits 7 (customer display), 9 (logo printing), 10 (paper cutter) and 14 (online mode).
        private int _modeBits;
        private bool _drawerOpen;
        private bool _shiftOpen;
        private bool _lastCommandFailed;
        private readonly string[] _advertisingLines = new string[8];
        private readonly ushort[] _taxRates = new ushort[5];
        private byte _taxRatesCode = 0x02;
        private DateTime _taxRatesDate = new DateTime(2000, 1, 1);
        private readonly Dictionary<ulong, ProductRecord> _products = new Dictionary<ulong, ProductRecord>();
        private readonly string[] _paymentNames =
        {
            "Карта", "Кредит", "Чек", "Наличные", "Оплата 5", "Оплата 6", "Оплата 7", "Оплата 8", "Оплата 9", "Оплата 10"
        };
        private long _drawerAmount;
        private int _lastZReportNo;
        private DateTime _lastXReportDate;
        private int _fiscalReceiptCount;
        private int _receiptNoInShift;
        private Receipt _receipt;
        private Receipt _lastReceipt;
        private int _lastReceiptPacketNo;
        private DayTotals _day = new DayTotals();
        private readonly List<KsefPacketData> _packets = new List<KsefPacketData>();
        private readonly List<byte> _auxiliaryPort = new List<byte>();

        public FiscalPrinterDevice(string port, bool rti260 = false)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _encoding = Encoding.GetEncoding(866);
            _rti260 = rti260;
            File.Delete(port);
            File.Delete(port + ".device");
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={port}.device");
            for (var i = 0; i < 100 && !(File.Exists(port) && File.Exists(port + ".device")); i++)
            {
                Thread.Sleep(50);
            }

            _serialPort = new SerialPort(port + ".device", 9600);
            _serialPort.Open();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Every line the printer "printed", in order.
        /// </summary>
        public List<string> Printed { get; } = new List<string>();

        public bool WriteToConsole { get; set; }

        /// <summary>
        /// The byte that the paper status command (0x30) answers.
        /// </summary>
        public byte PaperStatus { get; set; } = 0x12;

        public string[] Cashiers { get; } = new string[8];

        public string[] CustomerDisplayLines { get; } = new string[2];

        public byte BaudRateCode { get; private set; }

        public byte EnergySave { get; private set; }

        public byte CustomerDisplayProtocol { get; private set; }

        public byte Contrast { get; private set; }

        /// <summary>
        /// The logo rows as the printer received them, top row first.
        /// </summary>
        public byte[] Logo { get; private set; }

        public byte[] Font { get; private set; }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: FiscalPrinterDevice PORT [--rti260]");
                return;
            }

            using (var device = new FiscalPrinterDevice(args[0], args.Contains("--rti260")) { WriteToConsole = true })
            {
                Console.WriteLine($"Printer stand-in listening; connect to {args[0]}. Ctrl+C stops it.");
                var stop = new ManualResetEvent(false);
                Action<PosixSignalContext> onStop = context =>
                                                    {
                                                        context.Cancel = true;
                                                        stop.Set();
                                                    };
                // Ctrl+C or a plain kill ends the program, and its socat with it.
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onStop))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onStop))
                {
                    stop.WaitOne();
                }
            }
        }

        public void Dispose()
        {
            _stopping = true;
            if (!_socat.HasExited)
            {
                _socat.Kill();
                _socat.WaitForExit();
            }

            _serialPort.Close();
            _thread.Join(1000);
        }

        /// <summary>
        /// This stub's clock is the host clock plus an offset that the date and time commands
        /// adjust, and nothing keeps it across runs, whereas a real printer keeps its own clock.
        /// </summary>
        private DateTime Now => DateTime.Now + _clockOffset;

        private void Serve()
        {
            try
            {
                while (!_stopping)
                {
                    var body = ReadRequest();
                    if (body.Length < 3 || body.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                    {
                        _serialPort.Write(new[] { Nak }, 0, 1);
                        continue;
                    }

                    HandleRequest(body[0], body[1], body.Skip(2).Take(body.Length - 3).ToArray());
                }
            }
            catch (Exception) when (_stopping)
            {
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is OperationCanceledException)
            {
            }
        }

        private byte[] ReadRequest()
        {
            var previous = ReadRawByte();
            var current = ReadRawByte();
            while (previous != Dle || current != Stx)
            {
                previous = current;
                current = ReadRawByte();
            }

            var body = new List<byte>();
            while (true)
            {
                var b = ReadRawByte();
                if (b == Dle)
                {
                    b = ReadRawByte();
                    if (b == Etx)
                    {
                        return body.ToArray();
                    }
                }

                body.Add(b);
            }
        }

        private byte ReadRawByte()
        {
            var b = _serialPort.ReadByte();
            if (b < 0)
            {
                throw new IOException("The port was closed");
            }

            return (byte)b;
        }

        private void HandleRequest(byte no, byte code, byte[] parameters)
        {
            byte status = 0;
            byte result = 0;
            byte[] data;
            try
            {
                data = Execute(no, code, parameters);
            }
            catch (RefusedException e)
            {
                result = e.Result;
                data = new byte[0];
            }
            catch (Exception e) when (!(e is IOException || e is InvalidOperationException || e is TimeoutException))
            {
                // An unknown command, or a request too short for its command.
                status = 0x80;
                data = new byte[0];
            }

            if (data == null)
            {
                return;
            }

            _lastCommandFailed = status != 0 || result != 0;
            WriteReply(no, code, status, result, data);
        }

        private void WriteReply(byte no, byte code, byte status, byte result, byte[] data)
        {
            var body = new List<byte> { no, code, status, result, ReservedByte() };
            body.AddRange(data);
            body.Add((byte)-body.Aggregate(0, (sum, b) => sum + b));
            var frame = new List<byte> { Ack, Dle, Stx };
            foreach (var b in body)
            {
                frame.Add(b);
                if (b == Dle)
                {
                    frame.Add(b);
                }
            }

            frame.Add(Dle);
            frame.Add(Etx);
            _serialPort.Write(frame.ToArray(), 0, frame.Count);
        }

        private byte ReservedByte()
        {
            var reserved = 0;
            if (_receipt != null && _receipt.Paid > 0)
            {
                reserved |= 1 << 3;
            }

            if (_fiscalized)
            {
                reserved |= 1 << 4;
            }

            if (_shiftOpen)
            {
                reserved |= 1 << 5;
            }

            if (_receipt != null)
            {
                reserved |= 1 << 6;
            }

            if (!_personalized)
            {
                reserved |= 1 << 7;
            }

            return (byte)reserved;
        }

        private void Print(string line)
        {
            lock (Printed)
            {
                Printed.Add(line);
            }

            _receipt?.Lines.Add(line);
            if (WriteToConsole)
            {
                Console.WriteLine(line);
            }
        }

        /// <summary>
        /// Carries out one command and gives the reply's data; null when the command has answered
        /// by itself.
        /// </summary>
        private byte[] Execute(byte no, byte code, byte[] p)
        {
            switch (code)
            {
                case 0x00:
                    return StatusData();
                case 0x01:
                    return ToBcd(Now.Day, Now.Month, Now.Year % 100);
                case 0x02:
                    var date = new DateTime(2000 + FromBcd(p[2]), FromBcd(p[1]), FromBcd(p[0]));
                    _clockOffset += date + Now.TimeOfDay - Now;
                    return new byte[0];
                case 0x03:
                    return ToBcd(Now.Hour, Now.Minute, Now.Second);
                case 0x04:
                    _clockOffset += Now.Date + new TimeSpan(FromBcd(p[0]), FromBcd(p[1]), FromBcd(p[2])) - Now;
                    return new byte[0];
                case 0x05:
                    CheckPassword(p, 0, p[2] < 10 ? p[2] : throw new RefusedException(22));
                    _passwords[p[2]] = BitConverter.ToUInt16(p, 3);
                    return new byte[0];
                case 0x06:
                    CheckPassword(p, 0, 8);
                    Cashiers[p[2]] = p[3] == 0 ? null : _encoding.GetString(p, 4, p[3]);
                    return new byte[0];
                case 0x09:
                    CheckPassword(p, 0, 9);
                    _lastXReportDate = Now.Date;
                    Print("X REPORT");
                    return new byte[0];
                case 0x0A:
                    CheckPassword(p, 0, 9);
                    Print(p.Length < 14 ? "ARTICLE REPORT" : $"ARTICLE REPORT {ReadCode(p, 2)}-{ReadCode(p, 8)}");
                    return new byte[0];
                case 0x0B:
                    var comment = _encoding.GetString(p, 1, p[0]);
                    _receipt?.Records.Add(CommentRecord(comment));
                    Print(comment);
                    return new byte[0];
                case 0x0D:
                    return ZReport(p);
                case 0x0E:
                    Print(string.Empty);
                    return new byte[0];
                case 0x0F:
                    return ResetReceipt();
                case 0x10:
                case 0x18:
                    return ServiceMoney(code == 0x10, BitConverter.ToInt32(p, 0));
                case 0x11:
                case 0x1A:
                    CheckPassword(p, 0, 9);
                    Print($"PERIODIC REPORT {(code == 0x11 ? "LONG" : "SHORT")} {BcdDate(p, 2):dd.MM.yyyy}-{BcdDate(p, 5):dd.MM.yyyy}");
                    return new byte[0];
                case 0x12:
                    return Sale(p);
                case 0x14:
                    return Payment(p);
                case 0x15:
                    CheckPassword(p, 0, 8);
                    if (_encoding.GetString(p, 12, 6) != _inspectorPassword)
                    {
                        throw new RefusedException(21);
                    }

                    _registrationNo = _encoding.GetString(p, 2, 10);
                    _inspectorPassword = _encoding.GetString(p, 18, 6);
                    _registrationDateTime = Now;
                    _fiscalized = true;
                    return new byte[0];
                case 0x16:
                    CheckPassword(p, 0, 8);
                    var offset = 2;
                    for (var i = 0; i < 3; i++)
                    {
                        _fiscalAttributes[i] = _encoding.GetString(p, offset + 1, p[offset]);
                        offset += 1 + p[offset];
                    }

                    _fiscalNo = _encoding.GetString(p, offset + 1, p[offset]);
                    return new byte[0];
                case 0x17:
                    return AdvertisingLine(p);
                case 0x19:
                    CheckPassword(p, 0, 8);
                    for (var i = 0; i < p[2] && i < _taxRates.Length; i++)
                    {
                        _taxRates[i] = BitConverter.ToUInt16(p, 3 + (i * 2));
                    }

                    _taxRatesCode = p[3 + (p[2] * 2)];
                    _taxRatesDate = Now.Date;
                    return new byte[0];
                case 0x1B:
                    CustomerDisplayLines[p[0]] = _encoding.GetString(p, 2, p[1]);
                    return new byte[0];
                case 0x1C:
                    return _passwords.SelectMany(BitConverter.GetBytes).ToArray();
                case 0x1D:
                    _drawerOpen = true;
                    return new byte[0];
                case 0x1E:
                    return PrintCopy(BitConverter.ToInt32(p, 0));
                case 0x1F:
                    CheckPassword(p, 0, 9);
                    Print($"PERIODIC REPORT {BitConverter.ToUInt16(p, 2)}-{BitConverter.ToUInt16(p, 4)}");
                    return new byte[0];
                case 0x20:
                    Print($"VERSION {Version}");
                    return new byte[0];
                case 0x21:
                    return BitConverter.GetBytes(_drawerAmount).Take(5).ToArray();
                case 0x22:
                    return WriteProduct(p);
                case 0x23:
                    return Discount(p);
                case 0x24:
                case 0x25:
                case 0x2E:
                    _modeBits ^= code == 0x24 ? 1 << 14 : code == 0x25 ? 1 << 7 : 1 << 10;
                    return new byte[0];
                case 0x26:
                    BaudRateCode = p[0];
                    return new byte[0];
                case 0x27:
                    EnergySave = p[0];
                    return new byte[0];
                case 0x28:
                    Print(p[0] == 255 ? "SERVICE REPORT CLOSED"
                          : p[0] == 254 ? $"BARCODE {_encoding.GetString(p, 2, p[1])}"
                          : _encoding.GetString(p, 1, p[0]));
                    return new byte[0];
                case 0x29:
                    return ReadProduct(ReadCode(p, 0));
                case 0x2A:
                    return DayReport(p);
                case 0x2B:
                    var receipt = _receipt ?? _lastReceipt ?? new Receipt();
                    return Int32s(receipt.ByGroup).Concat(Int32s(receipt.ByPayment)).Concat(new[] { (byte)receipt.SaleLines }).ToArray();
                case 0x2C:
                    var rates = new List<byte> { (byte)_taxRates.Length };
                    rates.AddRange(ToBcd(_taxRatesDate.Day, _taxRatesDate.Month, _taxRatesDate.Year % 100));
                    rates.AddRange(_taxRates.SelectMany(BitConverter.GetBytes));
                    rates.Add(_taxRatesCode);
                    return rates.ToArray();
                case 0x2D:
                    return WriteLogo(no, code, p);
                case 0x2F:
                    Print($"CODE128 {_encoding.GetString(p, 1, p[0])}");
                    return new byte[0];
                case 0x30:
                    return new[] { PaperStatus };
                case 0x31:
                    Print($"EAN13 {_encoding.GetString(p)}");
                    return new byte[0];
                case 0x32:
                    if (p[2] >= _paymentNames.Length)
                    {
                        throw new RefusedException(22);
                    }

                    if (p[3] == 0)
                    {
                        var name = _encoding.GetBytes(_paymentNames[p[2]]);
                        return new[] { (byte)name.Length }.Concat(name).ToArray();
                    }

                    _paymentNames[p[2]] = _encoding.GetString(p, 4, p[3]);
                    return new byte[0];
                case 0x34:
                    CheckPassword(p, 0, 8);
                    _personalized = true;
                    return new byte[2];
                case 0x35:
                    return Modem(p);
                case 0x36:
                    CustomerDisplayProtocol = p[0];
                    return new byte[0];
                case 0x37:
                    Print($"QR {_encoding.GetString(p, 2, BitConverter.ToUInt16(p, 0))}");
                    return new byte[0];
                case 0x38:
                    Contrast = p[0];
                    return new byte[0];
                case 0x39:
                    return LoadFont();
                case 0x3C:
                    _auxiliaryPort.AddRange(p.Skip(2).Take(BitConverter.ToUInt16(p, 0)));
                    return new byte[0];
                case 0x3D:
                    var length = _rti260 ? BitConverter.GetBytes((ushort)_auxiliaryPort.Count) : new[] { (byte)_auxiliaryPort.Count };
                    var portData = length.Concat(_auxiliaryPort).ToArray();
                    _auxiliaryPort.Clear();
                    return portData;
                default:
                    throw new NotSupportedException();
            }
        }

        private void CheckPassword(byte[] p, int offset, int slot)
        {
            if (BitConverter.ToUInt16(p, offset) != _passwords[slot])
            {
                throw new RefusedException(21);
            }
        }

        private byte[] StatusData()
        {
            var bits = _modeBits;
            bits |= _receipt != null && _receipt.Paid > 0 ? 1 << 1 : 0;
            bits |= _drawerOpen ? 0 : 1 << 2;
            bits |= _receipt != null && _receipt.IsReturn ? 1 << 3 : 0;
            bits |= (_taxRatesCode & 0x10) != 0 ? 1 << 4 : 0;
            bits |= _shiftOpen ? 1 << 5 : 0;
            bits |= _receipt != null ? 1 << 6 : 0;
            bits |= _fiscalized ? 1 << 12 : 0;
            bits |= _lastCommandFailed ? 1 << 13 : 0;
            var data = new List<byte>(BitConverter.GetBytes((ushort)bits));
            data.AddRange(_encoding.GetBytes(SerialNo.PadRight(19)));
            var registered = _fiscalized ? _registrationDateTime : new DateTime(2000, 1, 1);
            data.AddRange(ToBcd(registered.Day, registered.Month, registered.Year % 100, registered.Hour, registered.Minute));
            data.AddRange(_encoding.GetBytes(_registrationNo.PadRight(10)));
            foreach (var text in _fiscalAttributes.Concat(new[] { _fiscalNo }))
            {
                data.Add((byte)text.Length);
                data.AddRange(_encoding.GetBytes(text));
            }

            data.AddRange(_encoding.GetBytes(Version));
            return data.ToArray();
        }

        private byte[] AdvertisingLine(byte[] p)
        {
            if (p[0] >= _advertisingLines.Length)
            {
                throw new RefusedException(22);
            }

            if (p[1] == 0xFF)
            {
                var line = _encoding.GetBytes(_advertisingLines[p[0]] ?? string.Empty);
                return new[] { (byte)line.Length }.Concat(line).ToArray();
            }

            _advertisingLines[p[0]] = _encoding.GetString(p, 2, p[1] & 0x3F);
            return new byte[0];
        }

        private byte[] Sale(byte[] p)
        {
            var quantity = p[0] | (p[1] << 8) | (p[2] << 16);
            var priceSource = BitConverter.ToUInt32(p, 4);
            var isNegative = (priceSource & 0x80000000) != 0;
            var price = (long)(priceSource & 0x7FFFFFFF);
            var group = TaxGroup(p[8]);
            var fromMemory = p[9] == 255;
            var code = ReadCode(p, fromMemory ? 10 : 10 + p[9]);
            string name;
            if (fromMemory)
            {
                name = _products.TryGetValue(code, out var product) ? product.Name : throw new RefusedException(28);
            }
            else
            {
                name = _encoding.GetString(p, 10, p[9]);
            }

            var amount = (long)Math.Round(quantity * price / 1000m, MidpointRounding.AwayFromZero);
            var isCorrection = isNegative && _receipt != null && !_receipt.IsReturn;
            if (isCorrection && amount > _receipt.Total)
            {
                throw new RefusedException(27);
            }

            if (_receipt == null)
            {
                OpenReceipt(isNegative);
            }

            var lineAmount = isCorrection ? -amount : amount;
            _receipt.Total += lineAmount;
            _receipt.ByGroup[group] += lineAmount;
            _receipt.LastLineAmount = amount;
            _receipt.LastLineGroup = group;
            _receipt.ProductLines.Add(Tuple.Create(code, quantity, lineAmount));
            if (isCorrection)
            {
                _day.CancelCount[0]++;
                _day.CancelAmount[0] += amount;
            }
            else
            {
                _receipt.SaleLines++;
            }

            var record = NewRecord(122, isCorrection ? (byte)2 : (byte)1);
            record[1] = KsefTaxCode(group);
            var id = Convert.FromHexString(code.ToString().PadLeft(12, '0').PadLeft(16, 'F'));
            Array.Reverse(id);
            id.CopyTo(record, 4);
            PutText(record, 12, 96, name);
            PutInt32(record, 108, (int)lineAmount);
            PutInt32(record, 112, quantity);
            PutInt32(record, 116, (int)price);
            record[120] = 3;
            record[121] = quantity % 1000 != 0 ? (byte)1 : (byte)0;
            _receipt.Records.Add(record);
            Print($"{name} {quantity / 1000m:0.000} x {price / 100m:0.00} = {lineAmount / 100m:0.00}");
            return BitConverter.GetBytes((int)lineAmount).Concat(BitConverter.GetBytes((int)_receipt.Total)).ToArray();
        }

        private void OpenReceipt(bool isReturn)
        {
            _shiftOpen = true;
            _receipt = new Receipt { IsReturn = isReturn };
            _receipt.Records.Add(BeginCheckRecord(isReturn ? (byte)1 : (byte)0));
        }

        private byte[] Discount(byte[] p)
        {
            if (_receipt == null || _receipt.SaleLines == 0)
            {
                throw new RefusedException(45);
            }

            var type = p[0];
            var valueSource = BitConverter.ToUInt32(p, 1);
            var isDiscount = (valueSource & 0x80000000) != 0;
            var isPercent = type == 0 || type == 2;
            var value = isPercent ? valueSource & 0xFFFFFF : valueSource & 0x7FFFFFFF;
            var forLastLine = type < 2;
            var baseAmount = forLastLine ? _receipt.LastLineAmount : _receipt.Total;
            var change = isPercent ? (long)Math.Round(baseAmount * value / 10000m, MidpointRounding.AwayFromZero) : value;
            var signedChange = isDiscount ? -change : change;
            var split = new long[6];
            if (forLastLine)
            {
                split[_receipt.LastLineGroup] = signedChange;
            }
            else
            {
                var rest = signedChange;
                for (var i = 0; i < split.Length && _receipt.Total != 0; i++)
                {
                    split[i] = signedChange * _receipt.ByGroup[i] / _receipt.Total;
                    rest -= split[i];
                }

                split[Array.IndexOf(_receipt.ByGroup, _receipt.ByGroup.Max())] += rest;
            }

            for (var i = 0; i < split.Length; i++)
            {
                _receipt.ByGroup[i] += split[i];
            }

            _receipt.Total += signedChange;
            if (isDiscount)
            {
                _receipt.Discount += change;
            }
            else
            {
                _receipt.Margin += change;
            }

            var record = NewRecord(93, isDiscount ? (byte)3 : (byte)4);
            record[1] = forLastLine ? (byte)0 : (byte)1;
            record[4] = isPercent ? (byte)1 : (byte)0;
            PutInt32(record, 5, isPercent ? (int)value : 0);
            PutInt32(record, 9, (int)change);
            // The split by tax groups runs F, A, B, C, D, E.
            for (var i = 0; i < split.Length; i++)
            {
                PutInt32(record, 13 + (4 * KsefTaxCode(i)), (int)split[i]);
            }

            var comment = _encoding.GetString(p, 6, p[5]);
            PutText(record, 61, 32, comment);
            _receipt.Records.Add(record);
            Print($"{(isDiscount ? "DISCOUNT" : "MARKUP")} {comment} {signedChange / 100m:0.00}");
            var changeBytes = (uint)change | (isDiscount ? 0x80000000 : 0);
            return BitConverter.GetBytes(changeBytes).Concat(BitConverter.GetBytes((int)_receipt.Total)).ToArray();
        }

        private byte[] Payment(byte[] p)
        {
            if (_receipt == null)
            {
                throw new RefusedException(39);
            }

            var type = p[0] & ~0x40;
            var isServiceReceipt = (p[0] & 0x40) != 0;
            if (type > 9)
            {
                throw new RefusedException(24);
            }

            var amountSource = BitConverter.ToUInt32(p, 1);
            var closeReceipt = (amountSource & 0x80000000) != 0;
            var amount = (long)(amountSource & 0x7FFFFFFF);
            _receipt.Paid += amount;
            _receipt.ByPayment[type] += amount;
            var due = _receipt.Total - _receipt.Paid;
            var change = Math.Max(0, -due);
            _receipt.ByPayment[type] -= change;
            var record = NewRecord(76, 5);
            record[1] = (byte)type;
            PutInt32(record, 4, (int)amount);
            PutInt32(record, 8, (int)change);
            PutText(record, 12, 32, _paymentNames[type]);
            _receipt.Records.Add(record);
            Print($"{_paymentNames[type]} {amount / 100m:0.00}");
            if (due > 0)
            {
                return BitConverter.GetBytes((int)due);
            }

            Print($"CHANGE {change / 100m:0.00}");
            var reply = BitConverter.GetBytes((uint)change | 0x80000000);
            if (closeReceipt)
            {
                var packetNo = CloseReceipt();
                if (_fiscalized && !isServiceReceipt)
                {
                    reply = reply.Concat(BitConverter.GetBytes(packetNo)).ToArray();
                }
            }

            return reply;
        }

        private int CloseReceipt()
        {
            var receipt = _receipt;
            var kind = receipt.IsReturn ? 1 : 0;
            _fiscalReceiptCount++;
            receipt.Records.Add(EndCheckRecord(receipt.ByGroup));
            _day.Count[kind]++;
            for (var i = 0; i < receipt.ByGroup.Length; i++)
            {
                _day.ByGroup[kind][i] += receipt.ByGroup[i];
                _day.Tax[kind][i] += Tax(receipt.ByGroup[i], i);
            }

            for (var i = 0; i < receipt.ByPayment.Length; i++)
            {
                _day.ByPayment[kind][i] += receipt.ByPayment[i];
            }

            _day.Discount[kind] += receipt.Discount;
            _day.Margin[kind] += receipt.Margin;
            _drawerAmount += receipt.IsReturn ? -receipt.ByPayment[3] : receipt.ByPayment[3];
            foreach (var line in receipt.ProductLines)
            {
                if (_products.TryGetValue(line.Item1, out var product))
                {
                    var quantity = line.Item2 * (long)Math.Pow(10, product.QuantityDecimalPlaces) / 1000 * Math.Sign(line.Item3);
                    if (receipt.IsReturn)
                    {
                        product.ReturnQuantity += quantity;
                        product.ReturnAmount += line.Item3;
                    }
                    else
                    {
                        product.SaleQuantity += quantity;
                        product.SaleAmount += line.Item3;
                    }
                }
            }

            _receipt = null;
            _lastReceipt = receipt;
            _lastReceiptPacketNo = AddPacket(receipt.IsReturn ? (byte)2 : (byte)1, receipt.Records, receipt.Lines);
            return _lastReceiptPacketNo;
        }

        private byte[] ResetReceipt()
        {
            if (_receipt == null)
            {
                throw new RefusedException(39);
            }

            var receipt = _receipt;
            var kind = receipt.IsReturn ? 1 : 0;
            _day.ResetCount[kind]++;
            _day.ResetAmount[kind] += receipt.Total;
            receipt.Records.Add(NewRecord(3, 14));
            Print("RECEIPT CANCELLED");
            _receipt = null;
            AddPacket(receipt.IsReturn ? (byte)2 : (byte)1, receipt.Records, receipt.Lines);
            return new byte[0];
        }

        private byte[] ServiceMoney(bool isAdd, int amount)
        {
            if (!isAdd && amount > _drawerAmount)
            {
                throw new RefusedException(35);
            }

            _shiftOpen = true;
            _drawerAmount += isAdd ? amount : -amount;
            if (isAdd)
            {
                _day.AddedMoney += amount;
            }
            else
            {
                _day.GivenMoney += amount;
            }

            var record = NewRecord(12, isAdd ? (byte)6 : (byte)7);
            PutInt32(record, 4, amount);
            PutInt32(record, 8, (int)_drawerAmount);
            var line = $"{(isAdd ? "CASH IN" : "CASH OUT")} {amount / 100m:0.00}";
            Print(line);
            var records = new List<byte[]> { BeginCheckRecord(2), record, EndCheckRecord(new long[6]) };
            var packetNo = AddPacket(3, records, new List<string> { line });
            return _fiscalized ? BitConverter.GetBytes(packetNo) : new byte[0];
        }

        private byte[] ZReport(byte[] p)
        {
            CheckPassword(p, 0, 9);
            if (_receipt != null)
            {
                throw new RefusedException(44);
            }

            var number = _lastZReportNo + 1;
            var seconds = SecondsSince2000(Now);
            var record = NewRecord(474, 48);
            record[1] = 1;
            PutInt32(record, 2, seconds);
            PutInt32(record, 6, seconds);
            BitConverter.GetBytes((short)number).CopyTo(record, 10);
            PutInt32(record, 12, seconds);
            PutInt32(record, 16, _day.Count[0]);
            PutInt32(record, 20, _day.Count[1]);
            for (var i = 0; i < 8; i++)
            {
                var offset = 24 + (i * 31);
                record[offset] = i < 6 ? KsefTaxCode(i) : (byte)0xFF;
                if (i < 6)
                {
                    BitConverter.GetBytes((short)(_taxRatesDate - new DateTime(2000, 1, 1)).Days).CopyTo(record, offset + 1);
                    BitConverter.GetBytes((short)Rate(i)).CopyTo(record, offset + 3);
                    PutInt32(record, offset + 7, (int)_day.Tax[0][i]);
                    PutInt32(record, offset + 11, (int)_day.Tax[1][i]);
                    PutInt32(record, offset + 23, (int)_day.ByGroup[0][i]);
                    PutInt32(record, offset + 27, (int)_day.ByGroup[1][i]);
                }
            }

            for (var i = 0; i < 10; i++)
            {
                PutInt32(record, 272 + (4 * i), (int)_day.ByPayment[0][i]);
                PutInt32(record, 312 + (4 * i), (int)_day.ByPayment[1][i]);
            }

            PutInt32(record, 352, (int)_day.AddedMoney);
            PutInt32(record, 356, (int)_day.GivenMoney);
            PutRegistration(record, 377);
            PutText(record, 415, 16, Cashiers[0]);
            Print($"Z REPORT {number}");
            var packetNo = AddPacket(0, new List<byte[]> { record }, new List<string> { $"Z REPORT {number}" });
            _lastZReportNo = number;
            _shiftOpen = false;
            _receiptNoInShift = 0;
            _day = new DayTotals();
            return _fiscalized ? BitConverter.GetBytes(packetNo) : new byte[0];
        }

        private byte[] DayReport(byte[] p)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            if (p.Length == 0)
            {
                for (var kind = 0; kind < 2; kind++)
                {
                    var payments = _rti260 ? _day.ByPayment[kind].Take(4) : _day.ByPayment[kind];
                    var amounts = _day.ByGroup[kind].Concat(payments)
                                      .Concat(new[] { _day.Margin[kind], _day.Discount[kind], kind == 0 ? _day.AddedMoney : _day.GivenMoney });
                    writer.Write((short)_day.Count[kind]);
                    foreach (var amount in amounts)
                    {
                        writer.Write(BitConverter.GetBytes(amount), 0, _rti260 ? 5 : 4);
                    }
                }
            }
            else if (p[0] == 0)
            {
                writer.Write((short)(_lastZReportNo + 1));
                writer.Write(new byte[4]);
                writer.Write(ToBcd(Now.Day, Now.Month, Now.Year % 100, Now.Hour, Now.Minute));
                writer.Write(_lastXReportDate == default ? new byte[3] : ToBcd(_lastXReportDate.Day, _lastXReportDate.Month, _lastXReportDate.Year % 100));
                writer.Write((short)_products.Count);
            }
            else if (p[0] == 1)
            {
                writer.Write(Int32s(_day.Tax[0].Concat(_day.Tax[1])));
            }
            else
            {
                writer.Write((short)_day.ResetCount[0]);
                writer.Write((short)_day.ResetCount[1]);
                writer.Write((int)_day.ResetAmount[0]);
                writer.Write((int)_day.ResetAmount[1]);
                writer.Write((short)_day.CancelCount[0]);
                writer.Write((short)_day.CancelCount[1]);
                writer.Write((int)_day.CancelAmount[0]);
                writer.Write((int)_day.CancelAmount[1]);
            }

            return stream.ToArray();
        }

        private byte[] PrintCopy(int packetNo)
        {
            var packet = _packets.FirstOrDefault(x => x.Number == (packetNo == 0 ? _lastReceiptPacketNo : packetNo));
            if (packet == null)
            {
                throw new RefusedException(22);
            }

            Print($"COPY OF PACKET {packet.Number}");
            packet.Lines.ForEach(Print);
            return new byte[0];
        }

        private byte[] WriteProduct(byte[] p)
        {
            CheckPassword(p, 0, 8);
            var price = BitConverter.ToUInt32(p, 3);
            var nameLength = p[8];
            _products[ReadCode(p, 9 + nameLength)] = new ProductRecord
                                                     {
                                                         QuantityDecimalPlaces = p[2],
                                                         Price = (int)(price & 0x7FFFFFFF),
                                                         IsReturn = (price & 0x80000000) != 0,
                                                         TaxGroupCode = p[7],
                                                         Name = _encoding.GetString(p, 9, nameLength)
                                                     };
            return new byte[0];
        }

        private byte[] ReadProduct(ulong code)
        {
            if (!_products.TryGetValue(code, out var product))
            {
                return new byte[0];
            }

            var name = _encoding.GetBytes(product.Name);
            var data = new List<byte> { (byte)(name.Length | (product.IsReturn ? 0x80 : 0)) };
            data.AddRange(name);
            data.AddRange(BitConverter.GetBytes((int)product.SaleQuantity).Take(3));
            data.Add(product.QuantityDecimalPlaces);
            data.AddRange(BitConverter.GetBytes(product.Price));
            data.Add(product.TaxGroupCode);
            data.AddRange(BitConverter.GetBytes(product.SaleAmount).Take(5));
            data.AddRange(BitConverter.GetBytes((int)product.ReturnQuantity).Take(3));
            data.Add(0);
            data.AddRange(BitConverter.GetBytes(product.ReturnAmount).Take(5));
            return data.ToArray();
        }

        private byte[] WriteLogo(byte no, byte code, byte[] p)
        {
            CheckPassword(p, 0, 8);
            var width = BitConverter.ToUInt16(p, 3);
            var height = BitConverter.ToUInt16(p, 5);
            _modeBits = p[2] == 1 ? _modeBits | (1 << 9) : _modeBits & ~(1 << 9);
            if (width == 0 && height == 0)
            {
                return new byte[0];
            }

            var logo = new List<byte>();
            var size = width / 8 * height;
            WriteReply(no, code, 0, 0, new byte[0]);
            while (logo.Count < size)
            {
                var chunk = new byte[Math.Min(PortionSize, size - logo.Count) + 1];
                for (var i = 0; i < chunk.Length; i++)
                {
                    chunk[i] = ReadRawByte();
                }

                if (chunk.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
                {
                    WriteReply(no, code, 0, 19, new byte[0]);
                    return null;
                }

                logo.AddRange(chunk.Take(chunk.Length - 1));
                if (logo.Count < size)
                {
                    WriteReply(no, code, 0, 0, new byte[0]);
                }
            }

            Logo = logo.ToArray();
            _serialPort.Write(new[] { Ack, Enq }, 0, 2);
            return null;
        }

        private byte[] LoadFont()
        {
            _serialPort.Write(new[] { Ack, Enq }, 0, 2);
            var font = new List<byte> { ReadRawByte() };
            // The font has no length: a short pause on the line ends it.
            _serialPort.ReadTimeout = 300;
            try
            {
                while (true)
                {
                    font.Add(ReadRawByte());
                }
            }
            catch (TimeoutException)
            {
            }
            finally
            {
                _serialPort.ReadTimeout = SerialPort.InfiniteTimeout;
            }

            if (font.Aggregate(0, (sum, b) => sum + b) % 256 != 0)
            {
                throw new RefusedException(25);
            }

            Font = font.Take(font.Count - 1).ToArray();
            return new byte[0];
        }

        private byte[] Modem(byte[] p)
        {
            var task = BitConverter.ToUInt16(p, 2);
            var function = p[4];
            KsefPacketData packet;
            switch (task * 256 + function)
            {
                case 0x0101:
                case 0x0102:
                    Print("ACQUIRER EXCHANGE");
                    return ModemReply(new byte[0]);
                case 0x0105:
                    return ModemReply(_encoding.GetBytes($"Модем готов, пакетов КСЕФ: {_packets.Count}"));
                case 0x010A:
                    return ModemReply(new byte[] { 0 });
                case 0x0508:
                    packet = _packets.FirstOrDefault(x => x.Number == BitConverter.ToInt32(p, 5));
                    return packet == null ? new byte[] { 1 } : ModemReply(new byte[0]);
                case 0x0609:
                    var zReportNo = BitConverter.ToUInt16(p, 5);
                    var receiptNo = BitConverter.ToUInt16(p, 8);
                    packet = _packets.FirstOrDefault(x => x.Kind == p[7] && x.ZReportNo == zReportNo && (p[7] == 0 || x.ReceiptNo == receiptNo));
                    // The receipt header: the packet number, then the Z report no, type and receipt
                    // no it was found by.
                    return packet == null ? new byte[] { 1 } : ModemReply(BitConverter.GetBytes(packet.Number).Concat(p.Skip(5).Take(5)).ToArray());
                case 0x060B:
                    var date = new DateTime(2000, 1, 1).AddSeconds(BitConverter.ToInt32(p, 5));
                    packet = p[9] == 0 ? _packets.FirstOrDefault(x => x.Time >= date) : _packets.LastOrDefault(x => x.Time <= date);
                    return packet == null ? new byte[] { 1 } : ModemReply(BitConverter.GetBytes(packet.Number));
                case 0x0703:
                    packet = _packets.FirstOrDefault(x => x.Number == BitConverter.ToInt32(p, 5));
                    var portion = BitConverter.ToUInt16(p, 9) * PortionSize;
                    if (packet == null)
                    {
                        return new byte[] { 1 };
                    }

                    return portion >= packet.Bytes.Length ? new byte[] { 0x11 } : ModemReply(packet.Bytes.Skip(portion).Take(PortionSize).ToArray());
                default:
                    return new byte[] { 16 };
            }
        }

        private static byte[] ModemReply(byte[] payload)
        {
            return new byte[] { 0 }.Concat(BitConverter.GetBytes((ushort)payload.Length)).Concat(payload).ToArray();
        }

        private int AddPacket(byte kind, List<byte[]> records, List<string> lines)
        {
            var packet = new KsefPacketData
                         {
                             Number = _packets.Count + 1,
                             Time = Now,
                             ZReportNo = _lastZReportNo + 1,
                             ReceiptNo = kind == 0 ? 0 : ++_receiptNoInShift,
                             Kind = kind,
                             Bytes = records.SelectMany(x => x).ToArray(),
                             Lines = lines
                         };
            _packets.Add(packet);
            return packet.Number;
        }

        private byte[] BeginCheckRecord(byte receiptType)
        {
            var seconds = SecondsSince2000(Now);
            var record = NewRecord(114, 0);
            record[1] = 1;
            PutInt32(record, 2, seconds);
            PutInt32(record, 6, seconds);
            record[12] = receiptType;
            PutInt32(record, 13, seconds);
            PutRegistration(record, 17);
            PutText(record, 55, 16, Cashiers[0]);
            return record;
        }

        private byte[] CommentRecord(string comment)
        {
            var record = NewRecord(116, 8);
            PutText(record, 4, 112, comment);
            return record;
        }

        private byte[] EndCheckRecord(long[] byGroup)
        {
            var record = NewRecord(126, 15);
            PutInt32(record, 3, _fiscalReceiptCount);
            for (var i = 0; i < 7; i++)
            {
                var offset = 7 + (i * 17);
                record[offset] = i < 6 && byGroup[i] != 0 ? KsefTaxCode(i) : (byte)0xFF;
                if (i < 6 && byGroup[i] != 0)
                {
                    BitConverter.GetBytes((short)Rate(i)).CopyTo(record, offset + 1);
                    PutInt32(record, offset + 5, (int)Tax(byGroup[i], i));
                    PutInt32(record, offset + 13, (int)byGroup[i]);
                }
            }

            return record;
        }

        /// <summary>
        /// A record of the open receipt starts with its type code and the operation number.
        /// </summary>
        private byte[] NewRecord(int length, byte type)
        {
            var record = new byte[length];
            record[0] = type;
            var operationNo = _receipt == null ? 1 : _receipt.Records.Count;
            if (type != 0 && type != 48)
            {
                BitConverter.GetBytes((short)operationNo).CopyTo(record, type == 14 || type == 15 ? 1 : 2);
            }

            return record;
        }

        private void PutRegistration(byte[] record, int offset)
        {
            PutText(record, offset, 10, SerialNo);
            PutText(record, offset + 11, 10, _registrationNo);
            PutText(record, offset + 22, 16, _fiscalNo);
        }

        private static void PutText(byte[] record, int offset, int length, string text)
        {
            var bytes = Encoding.Default.GetBytes(text ?? string.Empty);
            Array.Copy(bytes, 0, record, offset, Math.Min(length, bytes.Length));
        }

        private static void PutInt32(byte[] record, int offset, int value)
        {
            BitConverter.GetBytes(value).CopyTo(record, offset);
        }

        private static byte[] Int32s(IEnumerable<long> amounts)
        {
            return amounts.SelectMany(x => BitConverter.GetBytes((int)x)).ToArray();
        }

        private int Rate(int group)
        {
            return group < _taxRates.Length ? _taxRates[group] : 0;
        }

        private long Tax(long amount, int group)
        {
            var rate = Rate(group);
            var isAdded = (_taxRatesCode & 0x10) != 0;
            return (long)Math.Round(amount * rate / (isAdded ? 10000m : 10000m + rate), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Group index A..F (0..5) from the sale's tax byte, 128 + index or the bare index.
        /// </summary>
        private static int TaxGroup(byte code)
        {
            var group = code >= 128 ? code - 128 : code;
            return group <= 5 ? group : throw new RefusedException(23);
        }

        /// <summary>
        /// The records' tax code: 0 is F, 1..5 are A..E.
        /// </summary>
        private static byte KsefTaxCode(int group)
        {
            return group == 5 ? (byte)0 : (byte)(group + 1);
        }

        private static ulong ReadCode(byte[] p, int offset)
        {
            var bytes = new byte[8];
            Array.Copy(p, offset, bytes, 0, 6);
            return BitConverter.ToUInt64(bytes, 0);
        }

        private static int SecondsSince2000(DateTime time)
        {
            return (int)(time - new DateTime(2000, 1, 1)).TotalSeconds;
        }

        private static byte[] ToBcd(params int[] values)
        {
            return values.Select(x => (byte)(((x / 10) << 4) | (x % 10))).ToArray();
        }

        private static int FromBcd(byte value)
        {
            return ((value >> 4) * 10) + (value & 0x0F);
        }

        private static DateTime BcdDate(byte[] p, int offset)
        {
            return new DateTime(2000 + FromBcd(p[offset + 2]), FromBcd(p[offset + 1]), FromBcd(p[offset]));
        }

        private class RefusedException : Exception
        {
            public RefusedException(byte result)
            {
                Result = result;
            }

            public byte Result { get; }
        }

        private class ProductRecord
        {
            public string Name { get; set; }

            public byte QuantityDecimalPlaces { get; set; }

            public int Price { get; set; }

            public bool IsReturn { get; set; }

            public byte TaxGroupCode { get; set; }

            public long SaleQuantity { get; set; }

            public long SaleAmount { get; set; }

            public long ReturnQuantity { get; set; }

            public long ReturnAmount { get; set; }
        }

        private class Receipt
        {
            public bool IsReturn { get; set; }

            public long Total { get; set; }

            public long Paid { get; set; }

            public long Discount { get; set; }

            public long Margin { get; set; }

            public int SaleLines { get; set; }

            public long LastLineAmount { get; set; }

            public int LastLineGroup { get; set; }

            public long[] ByGroup { get; } = new long[6];

            public long[] ByPayment { get; } = new long[10];

            public List<Tuple<ulong, int, long>> ProductLines { get; } = new List<Tuple<ulong, int, long>>();

            public List<byte[]> Records { get; } = new List<byte[]>();

            public List<string> Lines { get; } = new List<string>();
        }

        /// <summary>
        /// The shift's totals; index 0 is sales, 1 is returns.
        /// </summary>
        private class DayTotals
        {
            public int[] Count { get; } = new int[2];

            public long[][] ByGroup { get; } = { new long[6], new long[6] };

            public long[][] ByPayment { get; } = { new long[10], new long[10] };

            public long[][] Tax { get; } = { new long[6], new long[6] };

            public long[] Margin { get; } = new long[2];

            public long[] Discount { get; } = new long[2];

            public long AddedMoney { get; set; }

            public long GivenMoney { get; set; }

            public int[] ResetCount { get; } = new int[2];

            public long[] ResetAmount { get; } = new long[2];

            public int[] CancelCount { get; } = new int[2];

            public long[] CancelAmount { get; } = new long[2];
        }

        private class KsefPacketData
        {
            public int Number { get; set; }

            public DateTime Time { get; set; }

            public int ZReportNo { get; set; }

            public int ReceiptNo { get; set; }

            public byte Kind { get; set; }

            public byte[] Bytes { get; set; }

            public List<string> Lines { get; set; }
        }
    }
}
