// Stand-in for the payment transaction engine: the PTxCore enums the host drivers share.
namespace TELNOVO.PaymentTransactionEngine.PTxCore
{
    public enum TxnType
    {
        Unknown = 0,
        Sale,
        Return,
        Void,
        VoidRefund,
        VoidPreAuthorisation,
        PreAuthorisation,
        PreAuthorisationExtension,
        PreAuthorisationFinalise,
        Authorisation,
        AuthorisationFinalise,
        Refund,
        MerchandiseReturn,
        MerchandiseReturnLastTxn,
        CashAdvance,
        CashWithdrawal,
        GiftCardActivation,
        Balance,
        AccountBalance,
        BillPayment,
        Payment,
        Auth,
        AuthCardReader,
        SaleCash,
        Credit,
        OfflineSale,
        OfflineSaleCompletion,
        Adjust,
        KeyExchange,
        EndOfDay,

        // Older names of the same values, as the simulator and the batch totals know them
        NetworkManagementSignOnRequest = KeyExchange,
        NetworkManagementBatchUploadRequest = EndOfDay,
        PreAuth = PreAuthorisation,
        Completion = AuthorisationFinalise,
        Voice = CashAdvance,
        VoiceCompletion = VoidPreAuthorisation,
        IssueRefund = Refund,
        ReAuth = PreAuthorisationExtension,
        AddATip = Adjust
    }

    public enum TxnClass
    {
        Unknown = 0,
        Credit,
        Debit,
        Ebt,
        Prepaid,
        Admin,

        // Older names of the debit class
        Checking = Debit,
        Savings = Debit
    }

    /// <summary>
    /// Ok comes first, so a transaction whose status was never set reads Ok.
    /// </summary>
    public enum TxnStatus
    {
        Ok = 0,
        Unknown,
        NotAllowed,
        ConfigError,
        CommsError,
        HostConnectFail,
        HostTransmitFail,
        HostReceiveFail,
        ParseError,
        MacError
    }

    public enum TxnOutcome
    {
        Unknown = 0,
        Approved,
        Declined,
        Reversed,
        OnlineApproved,
        BatchClosedWithoutAdvices,
        CollectingAdvicesBOR
    }

    /// <summary>
    /// The driver writes -1 while no answer has come and 5 while a reversal is in progress, so 5
    /// carries no other meaning here.
    /// </summary>
    public enum ApprovalCode
    {
        None = 0,
        ApprovalAdvice = 1,
        Declined = 2,
        PartialApproval = 3,
        TotalsMatched = 4,
        TotalsNotMatched = 6
    }

    public enum ReversalType
    {
        None = 0,
        Manual,
        NoResponse,
        Advice,
        AdviceNoRspDevMacErr,
        AdviceRspDevMacErr,
        HandleResponse,
        ParseError,
        Forced
    }

    public enum CardEntryMethod
    {
        Unknown = 0,
        Manual,
        MSR,
        ICC,
        ProximityECTLS,
        SecureCard
    }

    public enum CardBrand
    {
        Unknown = 0,
        Visa,
        VisaElectron,
        MasterCard,
        Maestro,
        Amex,
        Diners,
        Discover,
        Jcb,
        Debit
    }

    public enum KeyManagement
    {
        MasterSession = 0,
        DUKPT
    }

    public enum EbtAccountType
    {
        Savings = 0,
        Voucher
    }

    public enum DebitAccountType
    {
        Default = 0,
        Savings,
        Cheque,

        // Older names of the same values
        Chequing = Cheque,
        Saving = Savings
    }

    public enum Language
    {
        English = 0,
        French,
        Chinese
    }

    public enum Fallback
    {
        None = 0,
        Fallback
    }

    public enum AvsResult
    {
        Unknown = 0,
        AddressMatch,
        PartialMatch,
        NoMatch,
        NoPostcode,
        NoAddress,
        BadData,
        Unavailable,
        Unsupported,
        NotSupported
    }

    public enum CvvResult
    {
        Unknown = 0,
        Ok,
        NotMatched,
        NotProcessed,
        NotPresent
    }

    public enum CvvPresence
    {
        NotPresent = 0,
        Present,
        Illegible,
        NoCardID,
        Override
    }

    public enum TCPIP_Encryption
    {
        Off = 0,
        On
    }
}

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// Plain words for the AVS and CVV results, for the event log.
    /// </summary>
    public static class PTxCoreDescriptions
    {
        public static string ToDescription(this PTxCore.AvsResult avsResult)
        {
            switch (avsResult)
            {
                case PTxCore.AvsResult.AddressMatch: return "address and postcode match";
                case PTxCore.AvsResult.PartialMatch: return "partial match";
                case PTxCore.AvsResult.NoMatch: return "no match";
                case PTxCore.AvsResult.NoPostcode: return "address matches, postcode does not";
                case PTxCore.AvsResult.NoAddress: return "postcode matches, address does not";
                case PTxCore.AvsResult.BadData: return "bad data";
                case PTxCore.AvsResult.Unavailable: return "unavailable";
                case PTxCore.AvsResult.Unsupported: return "unsupported by issuer";
                case PTxCore.AvsResult.NotSupported: return "not supported";
                default: return "unknown";
            }
        }

        public static string ToDescription(this PTxCore.CvvResult cvvResult)
        {
            switch (cvvResult)
            {
                case PTxCore.CvvResult.Ok: return "match";
                case PTxCore.CvvResult.NotMatched: return "no match";
                case PTxCore.CvvResult.NotProcessed: return "not processed";
                case PTxCore.CvvResult.NotPresent: return "not present";
                default: return "unknown";
            }
        }
    }
}
