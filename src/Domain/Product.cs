/*
 * Describes one product with its code, name, price and tax group, plus sale and return totals.
 * Amounts are decimal while quantities are double.
 */
using BELDALIA.Enums;
using System;

namespace BELDALIA.Domain
{
    public class Product
    {
        public UInt64 Code { get; set; }

        public string Name { get; set; }

        public decimal Price { get; set; }

        public TaxRateGroup TaxRateGroup { get; set; }

        public byte QuantityDecimalPlacesCount { get; set; }

        public decimal SaleAmount { get; set; }

        public double SaleQuantity { get; set; }

        public decimal ReturnAmount { get; set; }

        public double ReturnQuantity { get; set; }

        public bool IsReturn { get; set; }
    }
}
