namespace BELDALIA.Enums
{
    /// <summary>
    /// ROM'da tanýmlý müþteri ekraný protokolleri 
    /// </summary>
    /// <remarks>Bu enum'un deðerleri deðiþtirilmemelidir.</remarks>
    public enum CustomerDisplayProtocol
    {
        /// <summary>
        /// DSP protokolü
        /// </summary>
        DSP,

        /// <summary>
        /// Epson protokolü
        /// </summary>
        Epson,

        /// <summary>
        /// Ýngenico DPD201 protokolü
        /// </summary>
        DPD201
    }
}
