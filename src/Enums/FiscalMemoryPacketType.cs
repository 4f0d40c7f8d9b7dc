namespace BELDALIA.Enums
{
    /// <summary>
    /// Mali hafýza dökümü parametisi baþlangýç ve bitiþ tarihi olarak verilmiþse bu enum'a.
    /// </summary>
    public enum FiscalMemoryPacketType
    {
        /// <summary>
        /// Underlying values run 0 to 3 in declaration order, so reordering changes them.
        /// </summary>
        ZReport,
        SaleReceipt,
        ReturnReceipt,
        ServiceReceipt
    }
}
