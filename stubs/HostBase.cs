// Stand-in for the payment transaction engine: what it asks of a host driver (IHost) and the base
// class its host drivers build on.
using System;
using System.Collections.Generic;
using System.Globalization;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

namespace TELNOVO.PaymentTransactionEngine
{
    public interface IHost
    {
        void Open();
        void Close();
        bool IsOpen { get; }
        bool IsAdminTransactionTypeAllowed(PTxCore.TxnType txnType);
        bool IsManualTransactionTypeAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass);
        bool IsMsrTransactionTypeAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass);
        bool IsEmvTransactionTypeAllowed(PTxCore.TxnType txnType, PTxCore.TxnClass txnClass, string aid);
        bool IsAdjustmentReqd();
        bool isReversalAllowed(PTxCore.TxnType originalTxnType, PTxCore.TxnClass txnClass);
        bool GetOfflineApproval();
        bool Transaction();
        bool Adjustment();
        bool Reversal(PTxCore.ReversalType reversalType);
        bool Settlement(List<TxnRecord> txnList);
        bool ParameterDownload();
        void PrintReceipt(PrinterBase.PrinterEventType txnType);
        void PrintSettlementReport();
        event EventHandler<HostDriverCallbackEventArgs> HostDriverCallbackEvent;
        event EventHandler<PrinterEventArgs> PrinterEvent;
        event EventHandler<EventLogArgs> HostEventLog;
        event EventHandler<TraceEventArgs> HostTraceEvent;
    }

    public abstract class HostBase
    {
        protected PTxCoreConfig _configObj;
        protected TagsObject _tagsObj;
        protected IPINPad _pinpadObj;
        protected ReceiptBase _receiptObj;
        protected ReportsBase _reportsObj;
        protected IHostComms _hostConnection;
        protected AcquirerSslType _sslType;
        protected string _macSessionKey = "";
        protected string _pinSessionKey = "";
        protected string _balSessionKey = "";
        protected byte[] _pendingReversalHostMessage;
        protected bool _open;
        protected PTxCore.TxnClass _transactionClass;
        protected PTxCore.TxnType _transactionType;
        protected PTxCore.ReversalType _reversalType;
        protected byte[] _savedHostRequest;
        protected byte[] _savedHostResponse;

        /// <summary>
        /// The approval code the driver writes while a reversal is in progress.
        /// </summary>
        private const PTxCore.ApprovalCode ReversalInProgress = (PTxCore.ApprovalCode)5;

        private string _savedMacSessionKey = "";
        private string _savedPinSessionKey = "";
        private string _savedBalSessionKey = "";

        public event EventHandler<HostDriverCallbackEventArgs> HostDriverCallbackEvent;
        public event EventHandler<PrinterEventArgs> PrinterEvent;
        public event EventHandler<EventLogArgs> HostEventLog;
        public event EventHandler<TraceEventArgs> HostTraceEvent;

        protected HostBase(PTxCoreConfig configObj, TagsObject tagsObj, IPINPad pinPadObj)
        {
            _configObj = configObj;
            _tagsObj = tagsObj;
            _pinpadObj = pinPadObj;
        }

        public bool IsOpen
        {
            get { return _open; }
        }

        public void PrintReceipt(PrinterBase.PrinterEventType txnType)
        {
            _receiptObj.Print(_tagsObj, txnType);
        }

        public void PrintSettlementReport()
        {
            _reportsObj.Print(_tagsObj);
        }

        #region Events

        protected void TriggerPrinterEvent(object sender, PrinterEventArgs e)
        {
            if (PrinterEvent != null)
                PrinterEvent(this, e);
        }

        protected void TriggerEventLog(EventLogArgs.Level level, string text, bool isError = false)
        {
            if (HostEventLog != null)
                HostEventLog(this, new EventLogArgs(level, text, isError));
        }

        protected void TriggerHostTraceEvent(TraceEventArgs.Mode mode, string text)
        {
            if (HostTraceEvent != null)
                HostTraceEvent(this, new TraceEventArgs(mode, text));
        }

        protected void TriggerHostTraceEvent(TraceEventArgs.Mode mode, byte[] data, int length)
        {
            TriggerHostTraceEvent(mode, Convert.ToHexString(data, 0, length));
        }

        protected string GetEventLogTitleBuild()
        {
            return " Build " + GetTransactionTitle();
        }

        protected string GetEventLogTitleParse()
        {
            return " Parse " + GetTransactionTitle();
        }

        protected string GetHostTraceTitleSend()
        {
            return " Send >> " + GetTransactionTitle();
        }

        protected string GetHostTraceTitleReceive(string reason = "")
        {
            return " Receive << " + GetTransactionTitle() + (reason.Length > 0 ? ": " + reason : "");
        }

        private string GetTransactionTitle()
        {
            string title = _transactionClass + " " + _transactionType;
            if (_reversalType != PTxCore.ReversalType.None)
                title += " (" + _reversalType + " reversal)";
            return title;
        }

        #endregion

        #region Validation and result

        /// <summary>
        /// Records the status in the tags and hands back the exception for the driver to throw.
        /// </summary>
        protected Exception SetError(PTxCore.TxnStatus status, Exception exception)
        {
            _tagsObj.SetIntValue(TagsObject.Element.template_txn_status, (int)status);
            return exception;
        }

        /// <summary>
        /// The host must be open with a terminal ID, and a host address unless simulating; the
        /// transaction's status starts Ok.
        /// </summary>
        protected void ValidateConnectParameters()
        {
            _tagsObj.SetIntValue(TagsObject.Element.template_txn_status, (int)PTxCore.TxnStatus.Ok);
            if (!_open)
                throw SetError(PTxCore.TxnStatus.ConfigError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.HostNotOpen)));
            if (string.IsNullOrEmpty(_configObj.Host.TerminalID))
                throw SetError(PTxCore.TxnStatus.ConfigError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CheckTerminalID)));
            if (!_configObj.Host.EnableHostSimulate && string.IsNullOrEmpty(_configObj.Host.HostIPAddress))
                throw SetError(PTxCore.TxnStatus.ConfigError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CheckHostAddress)));
        }

        /// <summary>
        /// Asks the driver whether it takes this transaction, by its class, type, entry method and
        /// AID, and refuses it otherwise. A new transaction starts with no reversal.
        /// </summary>
        protected void ValidateTransactionType()
        {
            IHost host = (IHost)this;
            PTxCore.CardEntryMethod entryMethod = (PTxCore.CardEntryMethod)_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method);
            bool allowed;

            _reversalType = PTxCore.ReversalType.None;
            if (_transactionClass == PTxCore.TxnClass.Admin)
                allowed = host.IsAdminTransactionTypeAllowed(_transactionType);
            else if (_transactionType == PTxCore.TxnType.Adjust)
                allowed = host.IsAdjustmentReqd();
            else if ((entryMethod == PTxCore.CardEntryMethod.ICC) || (entryMethod == PTxCore.CardEntryMethod.ProximityECTLS))
                allowed = host.IsEmvTransactionTypeAllowed(_transactionType, _transactionClass, _tagsObj.GetStringValue(TagsObject.Element.template_aid));
            else if (entryMethod == PTxCore.CardEntryMethod.MSR)
                allowed = host.IsMsrTransactionTypeAllowed(_transactionType, _transactionClass);
            else
                allowed = host.IsManualTransactionTypeAllowed(_transactionType, _transactionClass);

            if (!allowed)
                throw SetError(PTxCore.TxnStatus.NotAllowed, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NotSupported) + ": " + _transactionClass + " " + _transactionType + " (" + entryMethod + ")"));
        }

        /// <summary>
        /// Refuses a reversal of a transaction the driver cannot reverse.
        /// </summary>
        protected void ValidateReversalData()
        {
            if (!((IHost)this).isReversalAllowed(_transactionType, _transactionClass))
                throw SetError(PTxCore.TxnStatus.NotAllowed, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NotSupported) + ": " + _transactionClass + " " + _transactionType + " reversal"));
        }

        /// <summary>
        /// True when the status is Ok and the host answered. Records the outcome: approved or
        /// declined (reversed for a reversal), and for end of day whether the batch closed in or
        /// out of balance.
        /// </summary>
        protected bool GetReturnStatus()
        {
            if (_savedHostResponse == null)
                return false;

            PTxCore.TxnOutcome outcome;
            switch ((PTxCore.ApprovalCode)_tagsObj.GetIntValue(TagsObject.Element.template_approval_code))
            {
                case PTxCore.ApprovalCode.ApprovalAdvice:
                case PTxCore.ApprovalCode.PartialApproval:
                    outcome = PTxCore.TxnOutcome.Approved;
                    break;
                case PTxCore.ApprovalCode.TotalsMatched:
                    outcome = PTxCore.TxnOutcome.BatchClosedWithoutAdvices;
                    break;
                case PTxCore.ApprovalCode.TotalsNotMatched:
                    outcome = PTxCore.TxnOutcome.CollectingAdvicesBOR;
                    break;
                case ReversalInProgress:
                    outcome = PTxCore.TxnOutcome.Reversed;
                    break;
                default:
                    outcome = PTxCore.TxnOutcome.Declined;
                    break;
            }
            _tagsObj.SetIntValue(TagsObject.Element.template_txn_outcome, (int)outcome);
            return _tagsObj.GetIntValue(TagsObject.Element.template_txn_status) == (int)PTxCore.TxnStatus.Ok;
        }

        #endregion

        #region Keys and questions

        protected void SaveKeys()
        {
            _savedMacSessionKey = _macSessionKey;
            _savedPinSessionKey = _pinSessionKey;
            _savedBalSessionKey = _balSessionKey;
        }

        protected void RestoreKeys()
        {
            _macSessionKey = _savedMacSessionKey;
            _pinSessionKey = _savedPinSessionKey;
            _balSessionKey = _savedBalSessionKey;
        }

        /// <summary>
        /// Loads the session keys into the PIN pad; with no MAC key there is nothing to load.
        /// </summary>
        protected bool LoadPINPadKeys(bool sessionKeys)
        {
            if (string.IsNullOrEmpty(_macSessionKey))
                return true;
            return _pinpadObj.LoadSessionKeys(_macSessionKey, _pinSessionKey, _balSessionKey);
        }

        /// <summary>
        /// Asks the engine's user whether to send a transaction the host took as a duplicate.
        /// </summary>
        protected bool IsDuplicateTransactionAllowed()
        {
            HostDriverCallbackEventArgs question = new HostDriverCallbackEventArgs("Duplicate transaction: send it again?");
            if (HostDriverCallbackEvent != null)
                HostDriverCallbackEvent(this, question);
            return question.Answer;
        }

        protected bool IsPartialAuthAllowed()
        {
            return _configObj.Host.EnablePartialAuths;
        }

        #endregion
    }
}
