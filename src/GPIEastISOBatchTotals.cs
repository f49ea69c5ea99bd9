/*
 * Tallies a list of transaction records into credit and debit purchase and return counts and
 * amount totals, held in an object XmlSerializer can read and write. The list constructor walks
 * each record once. It picks a bucket by transaction type and then by account class, adds for
 * purchases and returns, and subtracts for their voids. It then sums the four counts into the
 * batch count. Equals compares all nine fields, and GetHashCode stays consistent with it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Globalization;

using PTxCore = TELNOVO.PaymentTransactionEngine.PTxCore;

namespace TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO
{
    /// <summary>
    /// XmlSerializer writes this as a root element named GPIEastISO, and each property below
    /// becomes a child element under the name given in its attribute.
    /// </summary>
    [XmlRoot("GPIEastISO")]
    public class GPIEastISOBatchTotals
    {
        #region Private members

        /// <summary>
        /// Counts are int and totals long; the list constructor can drive any of them below zero
        /// when a list holds more voids than the entries they cancel.
        /// </summary>
        private int _creditPurchaseCount;
        private long _creditPurchaseTotal;
        private int _creditReturnCount;
        private long _creditReturnTotal;
        private int _debitPurchaseCount;
        private long _debitPurchaseTotal;
        private int _debitReturnCount;
        private long _debitReturnTotal;
        private int _batchCount;

        #endregion

        #region Public members

        [XmlElement("CreditPurchaseCount")]
        public int CreditPurchaseCount
        {
            get { return _creditPurchaseCount; }
            set { this._creditPurchaseCount = value; }
        }

        /// <summary>
        /// XmlSerializer reads and writes this element under exactly this name, which differs from
        /// the property name; changing it changes the XML format.
        /// </summary>
        [XmlElement("CreditPuchaseTotal")]
        public long CreditPurchaseTotal
        {
            get { return _creditPurchaseTotal; }
            set { this._creditPurchaseTotal = value; }
        }

        [XmlElement("CreditReturnCount")]
        public int CreditReturnCount
        {
            get { return _creditReturnCount; }
            set { this._creditReturnCount = value; }
        }

        [XmlElement("CreditReturnTotal")]
        public long CreditReturnTotal
        {
            get { return _creditReturnTotal; }
            set { this._creditReturnTotal = value; }
        }

        [XmlElement("DebitPurchaseCount")]
        public int DebitPurchaseCount
        {
            get { return _debitPurchaseCount; }
            set { this._debitPurchaseCount = value; }
        }

        /// <summary>
        /// As with the credit total, the XML carries this element name rather than the property
        /// name.
        /// </summary>
        [XmlElement("DebitPuchaseTotal")]
        public long DebitPurchaseTotal
        {
            get { return _debitPurchaseTotal; }
            set { this._debitPurchaseTotal = value; }
        }

        [XmlElement("DebitReturnCount")]
        public int DebitReturnCount
        {
            get { return _debitReturnCount; }
            set { this._debitReturnCount = value; }
        }

        [XmlElement("DebitReturnTotal")]
        public long DebitReturnTotal
        {
            get { return _debitReturnTotal; }
            set { this._debitReturnTotal = value; }
        }

        /// <summary>
        /// Setting the other counts through their properties does not recompute this; only the list
        /// constructor derives it, so a deserialized or hand-built object holds whatever value was
        /// stored.
        /// </summary>
        [XmlElement("BatchCount")]
        public int BatchCount
        {
            get { return _batchCount; }
            set { this._batchCount = value; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// XmlSerializer requires a parameterless constructor. The batch count is not set here and
        /// keeps the language default of zero, so a new object is all zeros.
        /// </summary>
        public GPIEastISOBatchTotals()
        {
            _creditPurchaseCount = 0;
            _creditPurchaseTotal = 0;
            _creditReturnCount = 0;
            _creditReturnTotal = 0;
            _debitPurchaseCount = 0;
            _debitPurchaseTotal = 0;
            _debitReturnCount = 0;
            _debitReturnTotal = 0;

            return;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so every tally starts at zero and a null
        /// list yields an all-zero object.
        /// </summary>
        public GPIEastISOBatchTotals(List<TxnRecord> txnList) : this()
        {
            if (txnList == null)
                return;

            // Example: a credit Sale of 500, a credit Void of 500 and a Checking Refund of 200
            // leave credit purchase count 0 and total 0, debit return count 1 and total 200, and
            // batch count 1.
            foreach (TxnRecord wcTxnRecord in txnList)
            {
                switch (wcTxnRecord.TxnType)
                {
                    // Every type in this group counts as a purchase, including Credit and
                    // AccountBalance; types named in no case fall through the switch and change
                    // nothing.
                    case PTxCore.TxnType.Auth:
                    case PTxCore.TxnType.Sale:
                    case PTxCore.TxnType.SaleCash:
                    case PTxCore.TxnType.Payment:
                    case PTxCore.TxnType.BillPayment:
                    case PTxCore.TxnType.AuthCardReader:
                    case PTxCore.TxnType.Credit:
                    case PTxCore.TxnType.AccountBalance:
                        // In every case, records whose class is not Credit, Checking or Savings
                        // are skipped, and Checking and Savings are pooled into the debit buckets.
                        if (wcTxnRecord.TxnClass == PTxCore.TxnClass.Credit)
                        {
                            this._creditPurchaseCount += 1;
                            this._creditPurchaseTotal += wcTxnRecord.AuthAmount;
                        }
                        else if ((wcTxnRecord.TxnClass == PTxCore.TxnClass.Checking) ||
                                 (wcTxnRecord.TxnClass == PTxCore.TxnClass.Savings))
                        {
                            this._debitPurchaseCount += 1;
                            this._debitPurchaseTotal += wcTxnRecord.AuthAmount;
                        }
                        break;
                    case PTxCore.TxnType.Refund:
                        if (wcTxnRecord.TxnClass == PTxCore.TxnClass.Credit)
                        {
                            this._creditReturnCount += 1;
                            this._creditReturnTotal += wcTxnRecord.AuthAmount;
                        }
                        else if ((wcTxnRecord.TxnClass == PTxCore.TxnClass.Checking) ||
                                 (wcTxnRecord.TxnClass == PTxCore.TxnClass.Savings))
                        {
                            this._debitReturnCount += 1;
                            this._debitReturnTotal += wcTxnRecord.AuthAmount;
                        }
                        break;
                    // A Void cancels a purchase of the same class by subtracting one from its
                    // count and its AuthAmount from its total, instead of being counted on its
                    // own.
                    case PTxCore.TxnType.Void:
                        if (wcTxnRecord.TxnClass == PTxCore.TxnClass.Credit)
                        {
                            this._creditPurchaseCount -= 1;
                            this._creditPurchaseTotal -= wcTxnRecord.AuthAmount;
                        }
                        else if ((wcTxnRecord.TxnClass == PTxCore.TxnClass.Checking) ||
                                 (wcTxnRecord.TxnClass == PTxCore.TxnClass.Savings))
                        {
                            this._debitPurchaseCount -= 1;
                            this._debitPurchaseTotal -= wcTxnRecord.AuthAmount;
                        }
                        break;
                    // VoidRefund mirrors Void for the return buckets.
                    case PTxCore.TxnType.VoidRefund:
                        if (wcTxnRecord.TxnClass == PTxCore.TxnClass.Credit)
                        {
                            this._creditReturnCount -= 1;
                            this._creditReturnTotal -= wcTxnRecord.AuthAmount;
                        }
                        else if ((wcTxnRecord.TxnClass == PTxCore.TxnClass.Checking) ||
                                 (wcTxnRecord.TxnClass == PTxCore.TxnClass.Savings))
                        {
                            this._debitReturnCount -= 1;
                            this._debitReturnTotal -= wcTxnRecord.AuthAmount;
                        }
                        break;
                }
            }

            // Summed after the loop, so voids have already reduced it; three credit purchases, one
            // credit return and two debit purchases give 6.
            this._batchCount = this._creditPurchaseCount +
                               this._creditReturnCount +
                               this._debitPurchaseCount +
                               this._debitReturnCount;

            return;
        }

        /// <summary>
        /// The as cast makes null or any other type return false instead of throwing; the batch
        /// count is compared too, so equal buckets with a different stored batch count are unequal.
        /// </summary>
        public override bool Equals(System.Object obj)
        {
            GPIEastISOBatchTotals wcBatchTotals = obj as GPIEastISOBatchTotals;

            if (wcBatchTotals == null)
            {
                return (false);
            }

            if ((this._creditPurchaseCount == wcBatchTotals._creditPurchaseCount) &&
                (this._creditPurchaseTotal == wcBatchTotals._creditPurchaseTotal) &&
                (this._creditReturnCount == wcBatchTotals._creditReturnCount) &&
                (this._creditReturnTotal == wcBatchTotals._creditReturnTotal) &&
                (this._debitPurchaseCount == wcBatchTotals._debitPurchaseCount) &&
                (this._debitPurchaseTotal == wcBatchTotals._debitPurchaseTotal) &&
                (this._debitReturnCount == wcBatchTotals._debitReturnCount) &&
                (this._debitReturnTotal == wcBatchTotals._debitReturnTotal) &&
                (this._batchCount == wcBatchTotals._batchCount))
            {
                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Hashes an invariant-culture string of the eight bucket fields. Leaving out the batch
        /// count keeps equal objects hashing alike, because Equals also requires those eight to
        /// match. Fields are joined without separators, so counts and totals of 1 and 23 give the
        /// same text as 12 and 3; Equals tells such cases apart.
        /// </summary>
        public override int GetHashCode()
        {
            string strHash = string.Format(CultureInfo.InvariantCulture,
                                           "{0}{1}{2}{3}{4}{5}{6}{7}",
                                           this._creditPurchaseCount,
                                           this._creditPurchaseTotal,
                                           this._creditReturnCount,
                                           this._creditReturnTotal,
                                           this._debitPurchaseCount,
                                           this._debitPurchaseTotal,
                                           this._debitReturnCount,
                                           this._debitReturnTotal);

            return (strHash.GetHashCode());
        }

        #endregion
    }
}
