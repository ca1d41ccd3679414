/*
 * Holds one invoice in the tax-invoice API's field layout, along with its items, payments and
 * shipped goods, and adds two pieces of logic over that data. DecomposeTaxId is a static helper
 * that takes a 22-character tax id and returns a serial and an issue date from its hex fields, as
 * a tuple named after InvoiceNumber and DateTime. AutoFix works on the instance in a fixed order:
 * it first rewrites the derived amounts of each item in Items from that item's own inputs, then
 * sums the items into the invoice totals. Because of that order, the totals match the item values
 * it has just computed. Neither method reads or changes Payments or ShippingGoods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DordaBex.Models.Intamedia
{
    /// <summary>
    /// An invoice of a company as the tax-invoice API stores it.
    /// </summary>
    public class IntamediaInvoice
    {
        public Guid WorkspaceId { get; set; }
        public string IntamediaStatus { get; set; }
        public bool RecalculateSums { get; set; }
        /// <summary>
        /// DecomposeTaxId returns a value for this property and for DateTime, read out of a tax id.
        /// Nothing in this class assigns either of them from TaxId itself.
        /// </summary>
        public long InvoiceNumber { get; set; }
        public DateTime DateTime { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? CustomsCottageDate { get; set; }
        public DateTime? IntamediaInsertDate { get; set; }
        public DateTime? ReferringCancelInvoiceDate { get; set; }
        public string TaxId { get; set; }
        public string RelatedInvoiceTaxId { get; set; }
        public IntamediaInvoiceType? InvoiceType { get; set; }
        public IntamediaInvoicePattern? InvoicePattern { get; set; }
        /// <summary>
        /// An invoice whose sheet maps no subject is an original one.
        /// </summary>
        public IntamediaInvoiceSubject InvoiceSubject { get; set; } = IntamediaInvoiceSubject.Normal;
        public string SalerEccCode { get; set; }
        public string SalerBranchCode { get; set; }
        public string SalerBranchName { get; set; }
        public string SalerCustomsLicenceNo { get; set; }
        public string SalerCustomsCode { get; set; }
        public string SalerContractNo { get; set; }
        public string SalerYearAndPeriod { get; set; }
        public string IntamediaSalerRole { get; set; }
        public IntamediaPersonType? TypeOfBuyer { get; set; }
        public string BuyerName { get; set; }
        public string BuyerEccCode { get; set; }
        public string BuyerIdNumber { get; set; }
        public string BuyerPostalCode { get; set; }
        public string BuyerBranchCode { get; set; }
        public string BuyerBranchName { get; set; }
        public string BuyerBrandName { get; set; }
        public string BuyerPassportNo { get; set; }
        public bool SendBuyerEccCode { get; set; }
        public bool SendBuyerBranchCode { get; set; }
        public bool SendBuyerIdNumber { get; set; }
        public bool SendBuyerPassportNo { get; set; }
        public bool SendBuyerPostalCode { get; set; }
        public string CustomsCottageNo { get; set; }
        public string BillId { get; set; }
        public FlightType? FlightType { get; set; }
        public string FlightTourAgentEccCode { get; set; }
        /// <summary>
        /// AutoFix overwrites the SumOfItem* amounts from here down to SumOfItemOtherTaxes, and
        /// also TotalBill, so any value set before the call is lost.
        /// </summary>
        public decimal? SumOfItemPriceNotIncludingDiscounts { get; set; }
        public decimal? SumOfItemDiscounts { get; set; }
        public decimal? SumOfItemTotalPriceMinusDiscounts { get; set; }
        public decimal? SumOfItemValueAddedPrices { get; set; }
        public decimal? SumOfItemOtherTaxes { get; set; }
        public decimal? TotalBill { get; set; }
        public decimal? SumofItemNetWeightInCustoms { get; set; }
        public decimal? SumOfCustomsClaimedPriceInRials { get; set; }
        public decimal? SumOfCustomsClaimedPriceInCurrency { get; set; }
        public IntamediaInvoicePaymentType? PaymentType { get; set; }
        public decimal? CashPartOfPayments { get; set; }
        public decimal? InDebtPartOfPayments { get; set; }
        public decimal? TotalValueAddedPricePartOfCashPayment { get; set; }
        public decimal? Tax17 { get; set; }
        public string InternalRefNumber { get; set; }
        public string AdditionalNote { get; set; }
        public string PrintNote { get; set; }
        public IntamediaPostSendStatus? PostSendStatus { get; set; }
        public string PostSendStatusText { get; set; }
        public string LoadingNo { get; set; }
        public string LoadingReferenceNo { get; set; }
        public IntamediaInvoiceLoadingType? LoadingType { get; set; }
        public string OriginCountryCode { get; set; }
        public string OriginCountryName { get; set; }
        public string OriginCityCode { get; set; }
        public string OriginCityName { get; set; }
        public string DestinationCountryCode { get; set; }
        public string DestinationCountryName { get; set; }
        public string DestinationCityCode { get; set; }
        public string DestinationCityName { get; set; }
        public string TransmitterId { get; set; }
        public string ReceiverId { get; set; }
        public string ContainerNo { get; set; }
        public string DriverId { get; set; }
        public string AnnouncementSalesNumber { get; set; }
        /// <summary>
        /// AutoFix treats a null list as empty and leaves it null. In that case it sets every sum
        /// it writes to 0.
        /// </summary>
        public List<IntamediaInvoiceItem> Items { get; set; }
        public List<IntamediaInvoicePayment> Payments { get; set; }
        public List<IntamediaInvoiceShippingGood> ShippingGoods { get; set; }

        /// <summary>
        /// Reads the invoice serial and date out of a 22-character tax id: 6 characters of the tax
        /// memory id, 5 hex digits of the days since 1970-01-01, 10 hex digits of the serial and
        /// one check digit.
        /// </summary>
        public static (long InvoiceNumber, DateTime DateTime) DecomposeTaxId(string taxId)
        {
            // Characters 6 to 10 hold the day count in hex. A non-hex character makes Parse throw
            // FormatException. For example, "00001" is 1 day, so one day is added to the 1970
            // base.
            var days = int.Parse(taxId.Substring(6, 5), NumberStyles.HexNumber);
            // Both Substring calls need at least 21 characters, or they throw
            // ArgumentOutOfRangeException. Ten hex digits fit in a long with room to spare, so the
            // serial is never negative. For example, "00000004B1" is 4×256 + 11×16 + 1 = 1201.
            var serial = long.Parse(taxId.Substring(11, 10), NumberStyles.HexNumber);
            // Only whole days are added, so the result is at midnight with
            // DateTimeKind.Unspecified.
            return (serial, new DateTime(1970, 1, 1).AddDays(days));
        }

        /// <summary>
        /// Recomputes the derived amounts of every item from the values the sheet gives, then the
        /// invoice's sums from the items. A missing value counts as 0.
        /// </summary>
        public void AutoFix()
        {
            // A null Items is replaced only in this local. The sums below then come out as 0, and
            // the property itself stays null.
            var items = Items ?? new List<IntamediaInvoiceItem>();
            foreach (var item in items)
            {
                // Each derived field is overwritten from the inputs, with a null input counted as
                // 0. For example, Amount 2 and UnitPrice 1000 give 2000. If a product goes past
                // decimal's range, decimal arithmetic throws OverflowException instead of
                // wrapping.
                item.AmountByUnitPrice = (item.Amount ?? 0) * (item.UnitPrice ?? 0);
                // Discount is an absolute amount taken off the line, not a percentage. For
                // example, 2000 − 200 = 1800, and the result goes negative if Discount exceeds the
                // line.
                item.AmountByUnitPriceMinusDiscount = item.AmountByUnitPrice - (item.Discount ?? 0);
                // Rates are percentages, so a rate of 10 on 1800 gives 10 × 1800 / 100 = 180. All
                // three taxes are taken on the discounted amount, not the gross one.
                item.ValueAddedTaxRateInPercentByAmountByUnitPriceMinusDiscountDiv100 =
                    (item.ValueAddedTaxRateInPercent ?? 0) * item.AmountByUnitPriceMinusDiscount / 100;
                item.OtherTax1RateInPercentByAmountByUnitPriceMinusDiscountDiv100 =
                    (item.OtherTax1RateInPercent ?? 0) * item.AmountByUnitPriceMinusDiscount / 100;
                item.OtherTax2RateInPercentByAmountByUnitPriceMinusDiscountDiv100 =
                    (item.OtherTax2RateInPercent ?? 0) * item.AmountByUnitPriceMinusDiscount / 100;
                // The gold sum is stored, but it is not part of FinalPrice or of any invoice
                // total.
                item.GoldConstructionCostPlusGoldSalerProfitPlusGoldBrokerShare =
                    (item.GoldConstructionCost ?? 0) + (item.GoldSalerProfit ?? 0) + (item.GoldBrokerShare ?? 0);
                // The discounted amount plus all three taxes. With OtherTax1RateInPercent 5, the
                // example above gives 1800 + 180 + 90 + 0 = 2070.
                item.FinalPrice = item.AmountByUnitPriceMinusDiscount
                    + item.ValueAddedTaxRateInPercentByAmountByUnitPriceMinusDiscountDiv100
                    + item.OtherTax1RateInPercentByAmountByUnitPriceMinusDiscountDiv100
                    + item.OtherTax2RateInPercentByAmountByUnitPriceMinusDiscountDiv100;
            }

            // The loop above has just made these item fields non-null, so the ?? 0 matters only
            // for Discount. Discount stays null when the sheet gives none.
            SumOfItemPriceNotIncludingDiscounts = items.Sum(i => i.AmountByUnitPrice ?? 0);
            SumOfItemDiscounts = items.Sum(i => i.Discount ?? 0);
            SumOfItemTotalPriceMinusDiscounts = items.Sum(i => i.AmountByUnitPriceMinusDiscount ?? 0);
            SumOfItemValueAddedPrices = items.Sum(i => i.ValueAddedTaxRateInPercentByAmountByUnitPriceMinusDiscountDiv100 ?? 0);
            SumOfItemOtherTaxes = items.Sum(i => (i.OtherTax1RateInPercentByAmountByUnitPriceMinusDiscountDiv100 ?? 0)
                + (i.OtherTax2RateInPercentByAmountByUnitPriceMinusDiscountDiv100 ?? 0));
            // Built from the three sums rather than from the items' FinalPrice, but it comes to
            // the same figure, since both add the same three parts per item.
            TotalBill = SumOfItemTotalPriceMinusDiscounts + SumOfItemValueAddedPrices + SumOfItemOtherTaxes;
        }
    }
}
