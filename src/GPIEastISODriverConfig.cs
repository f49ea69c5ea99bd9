/*
 * Holds per-terminal settings and running state for the host driver in a form that both
 * XmlSerializer and DataContractSerializer can persist. The list class is the XML root. It writes
 * each terminal entry as a repeated element and stamps the core version as an attribute on output.
 * In XML, each entry carries its terminal ID as an attribute, while DataContract output holds only
 * the ordered data members and leaves the ID out. The entry constructor sets counters to one, key
 * strings to empty and a few fixed codes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO
{
    /// <summary>
    /// Uses the same GPIEastISO root element name as the batch totals class, so the root name alone
    /// does not tell the two documents apart.
    /// </summary>
    [XmlRoot("GPIEastISO")]
    public class GPIEastISODriverConfigList
    {
        #region Private members

        private List<GPIEastISODriverConfig> _terminalIDList;

        #endregion

        #region Public members

        /// <summary>
        /// XmlSerializer only handles public read/write properties. The empty setter lets the
        /// version be written as an attribute, while any value read back is dropped and the getter
        /// keeps reporting the current core version.
        /// </summary>
        [XmlAttribute]
        [IgnoreDataMember]
        public string PTxCoreVersion
        {
            get { return PTxCoreProperties.Version; }
            set { /* Do not set PTxCoreVersion manually. */ }
        }

        /// <summary>
        /// XmlElement on a list makes XmlSerializer write each entry as its own TerminalIDList
        /// element directly under the root, with no wrapper element.
        /// </summary>
        [XmlElement("TerminalIDList")]
        public List<GPIEastISODriverConfig> TerminalIDList
        {
            get { return _terminalIDList; }
            set { this._terminalIDList = value; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Starts with an empty list, so a new object, or one read from XML with no entries, has a
        /// list rather than null; the setter can still replace it with null.
        /// </summary>
        public GPIEastISODriverConfigList()
        {
            TerminalIDList = new List<GPIEastISODriverConfig>();
            return;
        }

        #endregion
    }

    /// <summary>
    /// DataContractSerializer writes only members marked DataMember, in Order 0 through 16.
    /// XmlSerializer ignores those attributes and writes every public read/write property under its
    /// XmlElement or XmlAttribute name.
    /// </summary>
    [DataContract]
    public class GPIEastISODriverConfig
    {
        #region GPIEastISODriverConfig member variables

        private string _terminalID;
        private GPIEastISOHost.MarketIndicator _marketIndicator;
        private bool _enableEmvAdjustmentTxn;
        private bool _enableDuplicateCheck;
        private bool _enableBillPay;
        private int _currentBatchNumber;
        private string _macKeyValue;
        private string _pinKeyValue;
        private string _balKeyValue;
        private string _pendingReversal;
        private int _sequenceNumber;
        private int _systemTraceAuditNumber;
        private int _invoiceNumber;
        private int _lastFallbackState;
        private string _bankID;
        private string _globalTerminalType;
        private string _processMode;
        private int _clientRefNumber;

        #endregion

        #region GPIEastISODriverConfig properties

        /// <summary>
        /// Kept out of DataContract output, so the ID exists only in the XML form, where it is an
        /// attribute on the entry element.
        /// </summary>
        [IgnoreDataMember]
        [XmlAttribute("TerminalID")]
        public string TerminalID
        {
            get { return _terminalID; }
            set { this._terminalID = value; }
        }

        [XmlElement("MarketIndicator")]
        [DataMember(Order = 0)]
        public GPIEastISOHost.MarketIndicator MarketIndicator
        {
            get { return _marketIndicator; }
            set { this._marketIndicator = value; }
        }

        [XmlElement("EnableEMVAdjustmentTxn")]
        [DataMember(Order = 1)]
        public bool EnableEmvAdjustmentTxn
        {
            get { return _enableEmvAdjustmentTxn; }
            set { this._enableEmvAdjustmentTxn = value; }
        }

        [XmlElement("EnableDuplicateCheck")]
        [DataMember(Order = 2)]
        public bool EnableDuplicateCheck
        {
            get { return _enableDuplicateCheck; }
            set { this._enableDuplicateCheck = value; }
        }

        [XmlElement("EnableBillPay")]
        [DataMember(Order = 3)]
        public bool EnableBillPay
        {
            get { return _enableBillPay; }
            set { this._enableBillPay = value; }
        }

        [XmlElement("CurrentBatchNumber")]
        [DataMember(Order = 4)]
        public int CurrentBatchNumber
        {
            get { return _currentBatchNumber; }
            set { this._currentBatchNumber = value; }
        }

        [XmlElement("MACKeyValue")]
        [DataMember(Order = 5)]
        public string MacKeyValue
        {
            get { return _macKeyValue; }
            set { this._macKeyValue = value; }
        }

        [XmlElement("PINKeyValue")]
        [DataMember(Order = 6)]
        public string PinKeyValue
        {
            get { return _pinKeyValue; }
            set { this._pinKeyValue = value; }
        }

        /// <summary>
        /// ReadOnly only affects designers such as property grids; both serializers and ordinary
        /// code can still set the value.
        /// </summary>
        [XmlElement("BALKeyValue")]
        [DataMember(Order = 7)]
        [ReadOnly(true)]
        public string BalKeyValue
        {
            get { return _balKeyValue; }
            set { this._balKeyValue = value; }
        }

        [XmlElement("PendingReversal")]
        [DataMember(Order = 8)]
        public string PendingReversal
        {
            get { return _pendingReversal; }
            set { this._pendingReversal = value; }
        }

        /// <summary>
        /// This class applies no range or wrap rule to this counter or the ones that follow.
        /// </summary>
        [XmlElement("SequenceNumber")]
        [DataMember(Order = 9)]
        public int SequenceNumber
        {
            get { return _sequenceNumber; }
            set { this._sequenceNumber = value; }
        }

        [XmlElement("SystemTraceAuditNumber")]
        [DataMember(Order = 10)]
        public int SystemTraceAuditNumber
        {
            get { return _systemTraceAuditNumber; }
            set { this._systemTraceAuditNumber = value; }
        }

        [XmlElement("InvoiceNumber")]
        [DataMember(Order = 11)]
        public int InvoiceNumber
        {
            get { return _invoiceNumber; }
            set { this._invoiceNumber = value; }
        }

        [XmlElement("LastFallbackState")]
        [DataMember(Order = 12)]
        public int LastFallbackState
        {
            get { return _lastFallbackState; }
            set { this._lastFallbackState = value; }
        }

        [XmlElement("BankID")]
        [DataMember(Order = 13)]
        public string BankID
        {
            get { return _bankID; }
            set { this._bankID = value; }
        }

        [XmlElement("GlobalTerminalType")]
        [DataMember(Order = 14)]
        public string GlobalTerminalType
        {
            get { return _globalTerminalType; }
            set { this._globalTerminalType = value; }
        }

        [XmlElement("ProcessMode")]
        [DataMember(Order = 15)]
        public string ProcessMode
        {
            get { return _processMode; }
            set { this._processMode = value; }
        }

        [XmlElement("ClientRefNumber")]
        [DataMember(Order = 16)]
        public int ClientRefNumber
        {
            get { return _clientRefNumber; }
            set { this._clientRefNumber = value; }
        }

        #endregion

        #region GPIEastISODriverConfig methods

        /// <summary>
        /// XmlSerializer runs this constructor before setting members, so any element missing from
        /// its input keeps these defaults. DataContractSerializer does not run constructors, so
        /// members missing from its input stay null, zero or false instead.
        /// </summary>
        public GPIEastISODriverConfig()
        {
            _terminalID = "";
            _marketIndicator = GPIEastISOHost.MarketIndicator.Retail;
            _enableEmvAdjustmentTxn = false;
            // Duplicate checking is the only flag that starts enabled; EMV adjustment and bill pay
            // start off.
            _enableDuplicateCheck = true;
            _enableBillPay = false;
            // The batch number and the counters below start at 1 rather than 0; only
            // LastFallbackState starts at 0.
            _currentBatchNumber = 1;
            _macKeyValue = "";
            _pinKeyValue = "";
            _balKeyValue = "";
            _pendingReversal = "";
            _sequenceNumber = 1;
            _systemTraceAuditNumber = 1;
            _invoiceNumber = 1;
            _lastFallbackState = 0;
            // These three strings start as the fixed codes shown rather than empty, unlike the key
            // fields above.
            _bankID = "000000";
            _globalTerminalType = "EM3";
            _processMode = "CERT1";
            _clientRefNumber = 1;

            return;
        }

        /// <summary>
        /// Returns the same fixed label for every instance, so it cannot tell terminals apart;
        /// TerminalID identifies the entry.
        /// </summary>
        public override string ToString()
        {
            return ("Global Payments East ISO Host Driver Data");
        }

        #endregion
    }
}
