/*
 * Uses xUnit to check the two pieces of logic in IntamediaInvoice. The first test checks that
 * DecomposeTaxId returns the serial and date from a tax id the test builds itself. The second
 * checks that AutoFix rewrites the item fields and invoice sums from the item inputs alone,
 * replacing any stale values.
 */
using System;
using System.Collections.Generic;
using DordaBex.Models.Intamedia;
using Xunit;

namespace DordaBex.Models.Tests
{
    public class IntamediaInvoiceTests
    {
        [Fact]
        public void DecomposeTaxIdReadsTheSerialAndTheDate()
        {
            var date = new DateTime(2024, 4, 3);
            // The date is at midnight, so TotalDays is a whole number and the int cast loses
            // nothing.
            var days = (int)(date - new DateTime(1970, 1, 1)).TotalDays;
            // X5 and X10 pad with leading zeros to exactly 5 and 10 hex digits, so 1201 becomes
            // 00000004B1. Together 6 + 5 + 10 + 1 make the 22 characters DecomposeTaxId reads.
            var taxId = "A1B2C3" + days.ToString("X5") + 1201L.ToString("X10") + "7";

            var parts = IntamediaInvoice.DecomposeTaxId(taxId);

            Assert.Equal(22, taxId.Length);
            Assert.Equal(1201, parts.InvoiceNumber);
            Assert.Equal(date, parts.DateTime);
        }

        [Fact]
        public void AutoFixRecomputesEveryItemAndTheInvoiceSums()
        {
            // FinalPrice = 1 and TotalBill = 1 are stale values that the test expects AutoFix to
            // overwrite.
            var invoice = new IntamediaInvoice
            {
                Items = new List<IntamediaInvoiceItem>
                {
                    new IntamediaInvoiceItem { Amount = 2, UnitPrice = 1000, Discount = 200, ValueAddedTaxRateInPercent = 10, OtherTax1RateInPercent = 5, FinalPrice = 1 },
                    new IntamediaInvoiceItem { Amount = 3, UnitPrice = 500, ValueAddedTaxRateInPercent = 9, GoldConstructionCost = 40, GoldBrokerShare = 2 },
                },
                TotalBill = 1,
            };

            invoice.AutoFix();

            var first = invoice.Items[0];
            Assert.Equal(2000m, first.AmountByUnitPrice);
            Assert.Equal(1800m, first.AmountByUnitPriceMinusDiscount);
            Assert.Equal(180m, first.ValueAddedTaxRateInPercentByAmountByUnitPriceMinusDiscountDiv100);
            Assert.Equal(90m, first.OtherTax1RateInPercentByAmountByUnitPriceMinusDiscountDiv100);
            Assert.Equal(0m, first.OtherTax2RateInPercentByAmountByUnitPriceMinusDiscountDiv100);
            // 1800 + 180 value-added tax + 90 first other tax + 0 second other tax.
            Assert.Equal(2070m, first.FinalPrice);
            var second = invoice.Items[1];
            Assert.Equal(1500m, second.AmountByUnitPriceMinusDiscount);
            Assert.Equal(135m, second.ValueAddedTaxRateInPercentByAmountByUnitPriceMinusDiscountDiv100);
            // The gold parts 40 + 2 sum to 42, yet FinalPrice is only 1500 + 135, so gold is left
            // out of it.
            Assert.Equal(42m, second.GoldConstructionCostPlusGoldSalerProfitPlusGoldBrokerShare);
            Assert.Equal(1635m, second.FinalPrice);

            // 2000 + 1500. The discount sum of 200 comes from the first item alone, since the
            // second item's null Discount counts as 0.
            Assert.Equal(3500m, invoice.SumOfItemPriceNotIncludingDiscounts);
            Assert.Equal(200m, invoice.SumOfItemDiscounts);
            Assert.Equal(3300m, invoice.SumOfItemTotalPriceMinusDiscounts);
            Assert.Equal(315m, invoice.SumOfItemValueAddedPrices);
            Assert.Equal(90m, invoice.SumOfItemOtherTaxes);
            // 3300 + 315 + 90, which equals the items' FinalPrice values 2070 + 1635.
            Assert.Equal(3705m, invoice.TotalBill);
        }
    }
}
