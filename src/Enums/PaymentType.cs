namespace BELDALIA.Enums
{
    /// <summary>
    /// Ödeme tipleri (Resmi senaryolara göre alan adlarý verilmiþtir)
    /// </summary>
    /// <remarks>Bu enum'un deðerleri deðiþtirilmemelidir.</remarks>
    public enum PaymentType
    {
        /// <summary>
        /// Nakit
        /// </summary>
        Cash,

        /// <summary>
        /// Kredi kartý
        /// </summary>
        Card,

        /// <summary>
        /// Cari
        /// </summary>
        Credit,

        /// <summary>
        /// Cu-Bon
        /// </summary>
        CuBon,

        /// <summary>
        /// 1 nolu programlanabilir ödeme
        /// </summary>
        ProgPayment1,

        /// <summary>
        /// 2 nolu programlanabilir ödeme
        /// </summary>
        ProgPayment2,

        /// <summary>
        /// 3 nolu programlanabilir ödeme
        /// </summary>
        ProgPayment3,

        /// <summary>
        /// 4 nolu programlanabilir ödeme
        /// </summary>
        ProgPayment4,

        /// <summary>
        /// 5 nolu programlanabilir ödeme
        /// </summary>
        ProgPayment5,

        /// <summary>
        /// 6 nolu programlanabilir ödeme
        /// </summary>
        ProgPayment6
    }
}
