/*
 * Base fixture that gives each test class instance its own device and connected FiscalPrinter, and
 * releases both in Dispose.
 */
namespace BELDALIA.Tests
{
    using System;
    using System.IO;
    using BELDALIA.Stubs;

    /// <summary>
    /// Each test gets its own printer stand-in on its own port, and a FiscalPrinter connected to it.
    /// </summary>
    public abstract class StandInTests : IDisposable
    {
        protected StandInTests(bool rti260 = false)
        {
            // A unique temporary path keeps each test's device separate from the others.
            Port = Path.Combine(Path.GetTempPath(), "fp-" + Guid.NewGuid().ToString("N"));
            Device = new FiscalPrinterDevice(Port, rti260);
            Printer = new FiscalPrinter();
            Printer.Connect(Port, 9600, 5000);
        }

        protected string Port { get; }

        protected FiscalPrinterDevice Device { get; }

        protected FiscalPrinter Printer { get; }

        public void Dispose()
        {
            // The printer disconnects before the device it talks to is disposed.
            Printer.Disconnect();
            Device.Dispose();
        }

        /// <summary>
        /// Passes programming password 0, so call it before any test changes that password.
        /// </summary>
        protected void Fiscalize()
        {
            Printer.WriteFiscalNo(0, "1234567890123", "ООО Ромашка", "ул. Ленина, 1", null);
            Printer.WriteRegistrationNo(0, "0123456789", "000000", "111111");
        }
    }
}
