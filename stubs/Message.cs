// Stand-in for the payment transaction engine: the texts it shows the operator, prints on
// receipts and sends to the PIN pad.
namespace TELNOVO.PaymentTransactionEngine
{
    public static class Message
    {
        public enum OperatorMessageID
        {
            CheckTerminalID,
            CheckHostAddress,
            HostNotOpen,
            DriverError,
            Function,
            HostDriverPINPadMacFail,
            HostDriverTransTypeInvalid,
            InvalidHostRequest,
            InvalidHostResponse,
            MacCalcNotInitialised,
            NoTxnsToBalance,
            NotSupported,
            NotSupportedForKey,
            SettlementError,
            Transaction,
            TransactionAbort,
            TransactionError,
            TransactionFail,
            TransactionInitError,
            TransactionRevRef,
            UtilityAdjust
        }

        public enum ReceiptMessageID
        {
            TerminalID,
            EntryMode,
            TransactionID,
            BatchNo,
            AVSCode,
            CVVCode,
            CashbackAmount,
            ValidationCode,
            SeqNo,
            SettlementReport,
            BatchClosedNoAdvices,
            BatchClosedTOR,
            BatchClosedBOR,
            CreditDebit,
            Maintenance
        }

        public enum PINPadMessageID
        {
            HostSecurityViolation
        }

        public static string GetOperatorText(OperatorMessageID id)
        {
            switch (id)
            {
                case OperatorMessageID.CheckTerminalID: return "Check terminal ID";
                case OperatorMessageID.CheckHostAddress: return "Check host address";
                case OperatorMessageID.HostNotOpen: return "Host connection not open";
                case OperatorMessageID.DriverError: return "Host driver settings error";
                case OperatorMessageID.Function: return "Function not supported";
                case OperatorMessageID.HostDriverPINPadMacFail: return "PIN pad MAC failed";
                case OperatorMessageID.HostDriverTransTypeInvalid: return "Transaction type invalid for host";
                case OperatorMessageID.InvalidHostRequest: return "Invalid host request";
                case OperatorMessageID.InvalidHostResponse: return "Invalid host response";
                case OperatorMessageID.MacCalcNotInitialised: return "MAC calculation not initialised";
                case OperatorMessageID.NoTxnsToBalance: return "No transactions to balance";
                case OperatorMessageID.NotSupported: return "Not supported";
                case OperatorMessageID.NotSupportedForKey: return "Not supported for this transaction";
                case OperatorMessageID.SettlementError: return "Settlement error";
                case OperatorMessageID.Transaction: return "Invalid transaction";
                case OperatorMessageID.TransactionAbort: return "Transaction aborted";
                case OperatorMessageID.TransactionError: return "Transaction error";
                case OperatorMessageID.TransactionFail: return "Transaction failed";
                case OperatorMessageID.TransactionInitError: return "Transaction initialisation error";
                case OperatorMessageID.TransactionRevRef: return "Reversal error";
                case OperatorMessageID.UtilityAdjust: return "Adjustment error";
                default: return id.ToString();
            }
        }

        /// <summary>
        /// Receipt texts; every language is printed in English here.
        /// </summary>
        public static string GetReceiptText(ReceiptMessageID id, PTxCore.Language language)
        {
            switch (id)
            {
                case ReceiptMessageID.TerminalID: return "Terminal ID";
                case ReceiptMessageID.EntryMode: return "Entry Mode";
                case ReceiptMessageID.TransactionID: return "Transaction ID";
                case ReceiptMessageID.BatchNo: return "Batch No";
                case ReceiptMessageID.AVSCode: return "AVS Code";
                case ReceiptMessageID.CVVCode: return "CVV Code";
                case ReceiptMessageID.CashbackAmount: return "Cashback";
                case ReceiptMessageID.ValidationCode: return "Validation Code";
                case ReceiptMessageID.SeqNo: return "Seq No";
                case ReceiptMessageID.SettlementReport: return "Settlement Report";
                case ReceiptMessageID.BatchClosedNoAdvices: return "Batch Closed";
                case ReceiptMessageID.BatchClosedTOR: return "Batch Out Of Balance - Terminal Totals";
                case ReceiptMessageID.BatchClosedBOR: return "Host Totals";
                case ReceiptMessageID.CreditDebit: return "Credit / Debit";
                case ReceiptMessageID.Maintenance: return "Batch Maintenance";
                default: return id.ToString();
            }
        }
    }
}
