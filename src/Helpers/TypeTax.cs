/*
 * Converts a tax group byte to its letter: 0 gives "F", 1 through 5 give "A" through "E", and any
 * other value gives an empty string. ReportZTaxes and SalesOrReturn use it for their tax fields.
 */
using System;

namespace BELDALIA.Helpers
{
    public class TypeTax
    {
        public string TaxString(byte data)
        {
            string _tax = String.Empty;
            switch (data)
            {
                case 0:
                    _tax = "F";
                    break;
                case 1:
                    _tax = "A";
                    break;
                case 2:
                    _tax = "B";
                    break;
                case 3:
                    _tax = "C";
                    break;
                case 4:
                    _tax = "D";
                    break;
                case 5:
                    _tax = "E";
                    break;
            }
            return _tax;
        }
    }
}
