/*
 * Plain snapshot of a printer's state with no logic. It holds boolean mode and condition flags,
 * receipt and VAT rate types kept as strings, the serial, fiscal and registration numbers with the
 * registration time, three fiscal attribute strings and a version string. Strings stay null and
 * RegistrationDateTime stays DateTime.MinValue until a caller sets them.
 */
using System;

namespace BELDALIA.Domain
{
    public class PrinterStatus
    {
        public bool AreFeesEnabled { get; set; }

        public bool IsPaymentModeEnabled { get; set; }

        public bool IsCashDrawerOpen { get; set; }

        public string ReceiptType { get; set; }

        public string VatRateType { get; set; }

        public bool IsShiftOpen { get; set; }

        public bool IsReceiptOpen { get; set; }

        public bool IsCustomerDisplayShowingReceiptAmount { get; set; }

        public bool IsFontBUsed { get; set; }

        public bool IsPrintLogoEnabled { get; set; }

        public bool IsPaperCutEnabled { get; set; }

        public bool IsServiceReceiptModeEnabled { get; set; }

        public bool IsFiscalized { get; set; }

        public bool DidLastCommandFail { get; set; }

        public bool IsOnlineModeEnabled { get; set; }

        public string SerialNo { get; set; }

        public DateTime RegistrationDateTime { get; set; }

        public string RegistrationNo { get; set; }

        public string FiscalAttribute1 { get; set; }

        public string FiscalAttribute2 { get; set; }

        public string FiscalAttribute3 { get; set; }

        public string FiscalNo { get; set; }

        public string Version { get; set; }
    }
}
