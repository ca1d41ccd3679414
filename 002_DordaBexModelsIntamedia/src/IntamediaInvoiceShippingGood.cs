using System;

namespace DordaBex.Models.Intamedia
{
    /// <summary>
    /// One good carried under a bill-of-lading invoice.
    /// </summary>
    public class IntamediaInvoiceShippingGood
    {
        public Guid WorkspaceId { get; set; }
        public string StuffId { get; set; }
        public string Description { get; set; }
    }
}
