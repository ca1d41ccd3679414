/*
 * Holds one line of an invoice. The inputs the sheet supplies, such as Amount, UnitPrice, Discount
 * and the three tax rates, sit beside derived amounts whose names spell out their formula.
 * IntamediaInvoice.AutoFix fills the derived fields from the inputs and then sums them into the
 * invoice, so a change to any formula must keep both the field names and the invoice totals
 * consistent.
 */
using System;

namespace DordaBex.Models.Intamedia
{
    /// <summary>
    /// One line of an invoice. Amounts the sheet leaves out stay null.
    /// </summary>
    public class IntamediaInvoiceItem
    {
        public Guid WorkspaceId { get; set; }
        public string StuffId { get; set; }
        public string Description { get; set; }
        public decimal? Amount { get; set; }
        public string MeasurementUnitCode { get; set; }
        public string MeasurementUnitName { get; set; }
        public decimal? NetWeightInCustoms { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? UnitPriceInCurrency { get; set; }
        public string IntamediaCurrencyCode { get; set; }
        public decimal? CurrencyExchangeRateInRial { get; set; }
        public decimal? CustomsClaimedPriceInRials { get; set; }
        public decimal? CustomsClaimedPriceInCurrency { get; set; }
        /// <summary>
        /// AutoFix sets this to Amount × UnitPrice, counting a missing factor as 0. For example, 3
        /// × 500 gives 1500.
        /// </summary>
        public decimal? AmountByUnitPrice { get; set; }
        /// <summary>
        /// An absolute amount, which AutoFix subtracts from AmountByUnitPrice. A null value counts
        /// as 0 in the invoice sum.
        /// </summary>
        public decimal? Discount { get; set; }
        public decimal? AmountByUnitPriceMinusDiscount { get; set; }
        public decimal? ValueAddedTaxRateInPercent { get; set; }
        /// <summary>
        /// The rate in percent times the discounted amount, divided by 100. For example, 9 on 1500
        /// gives 135.
        /// </summary>
        public decimal? ValueAddedTaxRateInPercentByAmountByUnitPriceMinusDiscountDiv100 { get; set; }
        public string OtherTax1Description { get; set; }
        public decimal? OtherTax1RateInPercent { get; set; }
        public decimal? OtherTax1RateInPercentByAmountByUnitPriceMinusDiscountDiv100 { get; set; }
        public string OtherTax2Description { get; set; }
        public decimal? OtherTax2RateInPercent { get; set; }
        public decimal? OtherTax2RateInPercentByAmountByUnitPriceMinusDiscountDiv100 { get; set; }
        public decimal? GoldConstructionCost { get; set; }
        public decimal? GoldSalerProfit { get; set; }
        public decimal? GoldBrokerShare { get; set; }
        /// <summary>
        /// AutoFix adds the three gold parts here, for example 40 + 0 + 2 = 42, without adding them
        /// to FinalPrice.
        /// </summary>
        public decimal? GoldConstructionCostPlusGoldSalerProfitPlusGoldBrokerShare { get; set; }
        /// <summary>
        /// The discounted amount plus value-added tax and both other taxes, as AutoFix sets it.
        /// </summary>
        public decimal? FinalPrice { get; set; }
        public decimal? FinalPriceByInvoiceCashPartOfPaymentsDivInvoiceSumOfItemTotalPriceMinusDiscounts { get; set; }
        public decimal? ValueAddedTaxPartOfPayment { get; set; }
        public string IntamediaUniqueContractNumber { get; set; }
        public decimal? GoldKarat { get; set; }
        public decimal? CurrencySalesProfitInRials { get; set; }
        public decimal? CurrencySalesPurchaseInRials { get; set; }
        public long? CurrencySalesVatReferenceOrProfitInRials { get; set; }
    }
}
