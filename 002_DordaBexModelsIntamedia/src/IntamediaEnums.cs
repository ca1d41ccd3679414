namespace DordaBex.Models.Intamedia
{
    /// <summary>
    /// Invoice type (inty): 1 names the buyer, 2 does not, 3 is the cash-register kind.
    /// </summary>
    public enum IntamediaInvoiceType
    {
        Type1 = 1,
        Type2 = 2,
        Type3 = 3
    }

    /// <summary>
    /// Invoice pattern (inp).
    /// </summary>
    public enum IntamediaInvoicePattern
    {
        Normal = 1,
        Currency = 2,
        Gold = 3,
        Contract = 4,
        Bill = 5,
        Flight = 6,
        Export = 7
    }

    /// <summary>
    /// Invoice subject (ins): original, correcting, revoking or return-of-sale.
    /// </summary>
    public enum IntamediaInvoiceSubject
    {
        Normal = 1,
        Correct = 2,
        Revoke = 3,
        Return = 4
    }

    /// <summary>
    /// Buyer type (tob).
    /// </summary>
    public enum IntamediaPersonType
    {
        Real = 1,
        Legal = 2,
        Civil = 3,
        Foreign = 4
    }

    /// <summary>
    /// Flight type (ft) of an airline-ticket invoice.
    /// </summary>
    public enum FlightType
    {
        Internal = 1,
        External = 2
    }

    /// <summary>
    /// Settlement method (setm).
    /// </summary>
    public enum IntamediaInvoicePaymentType
    {
        Cash = 1,
        Debt = 2,
        Mixture = 3
    }

    /// <summary>
    /// Payment means (pmt).
    /// </summary>
    public enum IntamediaPaymentMeans
    {
        ChequePayment = 1,
        SwitchPayment = 2,
        CashPayment = 3,
        POS = 4,
        InternetPaymentGateway = 5,
        CardToCardTransfer = 6,
        TransferringToAccount = 7,
        Other = 8
    }

    /// <summary>
    /// The status the tax portal shows for an invoice after it was sent.
    /// </summary>
    public enum IntamediaPostSendStatus
    {
        NoReactionPossible = 1,
        Revoked = 2,
        AutoConfirmed = 3,
        NoNeedReaction = 4,
        Confirmed = 5,
        Pending = 6,
        Refused = 7
    }

    /// <summary>
    /// Loading type of a bill-of-lading invoice, set from the sheet's number as it is.
    /// </summary>
    public enum IntamediaInvoiceLoadingType
    {
    }
}
