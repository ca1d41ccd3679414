/*
 * Holds one payment of an invoice. AutoFix never reads it, and Value is a whole number (long)
 * while the invoice's amounts are decimal.
 */
using System;

namespace DordaBex.Models.Intamedia
{
    /// <summary>
    /// One payment of an invoice.
    /// </summary>
    public class IntamediaInvoicePayment
    {
        public Guid WorkspaceId { get; set; }
        public long? Value { get; set; }
        public IntamediaPaymentMeans? PaymentMeans { get; set; }
        public DateTime? DateTime { get; set; }
        public string SwitchNo { get; set; }
        public string AcceptingCompanyNo { get; set; }
        public string TerminalNo { get; set; }
        public string TrackingNo { get; set; }
        public string CardNo { get; set; }
        public string PersonIdNo { get; set; }
    }
}
