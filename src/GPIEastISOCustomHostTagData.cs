/*
 * Holds the host-specific values that the GPIEastISO driver attaches to a transaction, and maps
 * them through XmlSerializer onto XML attributes of a root element named GPIEastISO. Each public
 * property reads and writes one private backing field, with no validation or conversion, so values
 * round-trip exactly as set. Every value is a string except OrigStan, which is an int and so
 * behaves differently when unset or malformed.
 */
using System.Xml.Serialization;
using TELNOVO.PaymentTransactionEngine;
using PTxCore = TELNOVO.PaymentTransactionEngine.PTxCore;
namespace TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO
{
    /// <summary>
    /// The class declares no constructor, so the compiler supplies the public parameterless one
    /// that XmlSerializer needs to create instances when reading.
    /// </summary>
    [XmlRoot(ElementName = "GPIEastISO")]
    public class GPIEastISOCustomHostTagData
    {
        #region Private Fields

        /// <summary>
        /// String fields start as null, and XmlSerializer writes no attribute for a null string, so
        /// a field that was never set is left out of the XML and reads back as null.
        /// </summary>
        private string _bankResponseCode;
        private string _transactionID;
        private string _systemAddress;
        private string _reversalQueueNumber;
        private string _sequenceNumber;
        private string _batchNum;
        private string _itemNum;
        private string _origDateTime;
        private string _origProcCode;
        private string _origAcqRefData;
        private string _origMarketData;
        /// <summary>
        /// Unlike the string fields, this int defaults to 0 and is always serialized, so a missing
        /// OrigSTAN attribute and an explicit "0" cannot be told apart after reading.
        /// </summary>
        private int _origStan;
        private string _origPosEntryMode;
        private string _avsResultCode;
        private string _cvvResultCode;
        private string _cavvResultCode;
        private string _validationCode;
        private string _emvDataBlock;
        #endregion

        #region Public Properties

		/// <summary>
		/// The XML name here differs from the property name. Renaming the property leaves the XML
		/// unchanged, but editing AttributeName means XML written under the old name is no longer
		/// read back into this property.
		/// </summary>
		[XmlAttribute(AttributeName = "BankRespCode")]
		public string BankResponseCode
		{
			get { return _bankResponseCode; }
			set { _bankResponseCode = value; }
		}

		[XmlAttribute(AttributeName = "TxnID")]
		public string TransactionID
		{
			get { return _transactionID; }
			set { _transactionID = value; }
		}

        [XmlAttribute(AttributeName = "SysAddress")]
        public string SystemAddress
        {
            get { return _systemAddress; }
            set { _systemAddress = value; }
        }

        [XmlAttribute(AttributeName = "ReversalQueueNum")]
        public string ReversalQueueNumber
        {
            get { return _reversalQueueNumber; }
            set { _reversalQueueNumber = value; }
        } 

        [XmlAttribute(AttributeName = "SeqNum")]
        public string SequenceNumber
        {
            get { return _sequenceNumber; }
            set { _sequenceNumber = value; }
        }

        [XmlAttribute(AttributeName = "BatchNum")]
        public string BatchNum
        {
            get { return _batchNum; }
            set { _batchNum = value; }
        }

        [XmlAttribute(AttributeName = "ItemNum")]
        public string ItemNum
        {
            get { return _itemNum; }
            set { _itemNum = value; }
        }

        [XmlAttribute(AttributeName = "OrigDateTime")]
        public string OrigDateTime
        {
            get { return _origDateTime; }
            set { _origDateTime = value; }
        }

        [XmlAttribute(AttributeName = "OrigProcCode")]
        public string OrigProcCode
        {
            get { return _origProcCode; }
            set { _origProcCode = value; }
        }

        [XmlAttribute(AttributeName = "OrigAcqRefData")]
        public string OrigAcqRefData
        {
            get { return _origAcqRefData; }
            set { _origAcqRefData = value; }
        }

        [XmlAttribute(AttributeName = "OrigMarketData")]
        public string OrigMarketData
        {
            get { return _origMarketData; }
            set { _origMarketData = value; }
        }

        /// <summary>
        /// Reading an OrigSTAN value that is not a valid integer, such as "12A", makes
        /// XmlSerializer throw instead of leaving the property at its default.
        /// </summary>
        [XmlAttribute(AttributeName = "OrigSTAN")]
        public int OrigStan
        {
            get { return _origStan; }
            set { _origStan = value; }
        }

        [XmlAttribute(AttributeName = "OrigPosEntryMode")]
        public string OrigPosEntryMode
        {
            get { return _origPosEntryMode; }
            set { _origPosEntryMode = value; }
        }

        [XmlAttribute(AttributeName = "AvsResultCode")]
        public string AvsResultCode
        {
            get { return _avsResultCode; }
            set { _avsResultCode = value; }
        }

        [XmlAttribute(AttributeName = "CvvResultCode")]
        public string CvvResultCode
        {
            get { return _cvvResultCode; }
            set { _cvvResultCode = value; }
        }

        [XmlAttribute(AttributeName = "CavvResultCode")]
        public string CavvResultCode
        {
            get { return _cavvResultCode; }
            set { _cavvResultCode = value; }
        }

        [XmlAttribute(AttributeName = "ValCode")]
        public string ValidationCode
        {
            get { return _validationCode; }
            set { _validationCode = value; }
        }

        /// <summary>
        /// The block is stored as one opaque string attribute, and whatever encoding the caller
        /// used is kept unchanged.
        /// </summary>
        [XmlAttribute(AttributeName = "EMVDataBlock")]
        public string EmvDataBlock
        {
            get { return _emvDataBlock; }
            set { _emvDataBlock = value; }
        }

        #endregion
    }
}
