/*
 * Renders a settlement report as one HTML string, using the layout helpers and the _reportLanguage
 * value inherited from ReportsBase. It deserializes two batch-totals objects from two host-data
 * tags, reads the transaction outcome from the same tags object, and picks one of three layouts
 * from it. Only the CollectingAdvicesBOR layout prints the second totals object. Headings come
 * from Message.GetReceiptText in the report language, while row labels are fixed English text.
 */
using System.Globalization;
using B2Utilities = TELNOVO.PaymentTransactionEngine.B2Utilities;
using PTxCore = TELNOVO.PaymentTransactionEngine.PTxCore;

namespace TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO
{
    class GPIEastISOSettlementReport : ReportsBase
    {
        /// <summary>
        /// Hands the configuration to ReportsBase and adds no state of its own.
        /// </summary>
        public GPIEastISOSettlementReport(PTxCoreConfig configObj)
            : base(configObj)
        {
        }

        /// <summary>
        /// Starts the html and table tags, appends one heading and one or two totals blocks built
        /// with FormatLine and FormatSpreadLine, then closes the tags and returns the whole string.
        /// </summary>
        protected override string PrintSettlementTotals(TagsObject tagsObj)
        {
            string htmlStr = "<html><table border=\"0\" width=\"440\">";
            htmlStr = htmlStr + FormatLine("<h2><center>" + Message.GetReceiptText(Message.ReceiptMessageID.SettlementReport, _reportLanguage) + "</center></h2>");           
            
            // Both tags are deserialized before the outcome is checked, so ElementHostDataTag2 is
            // parsed even by the branches that never read it.
            GPIEastISOBatchTotals totalsObj = B2Utilities.DeserializeData<GPIEastISOBatchTotals>(tagsObj.GetStringValue(TagsObject.Element.ElementHostDataTag));
            GPIEastISOBatchTotals std2TotalsObj = B2Utilities.DeserializeData<GPIEastISOBatchTotals>(tagsObj.GetStringValue(TagsObject.Element.ElementHostDataTag2));
            // The stored integer is cast to the enum without a range check. Any value other than
            // the two outcomes tested below, including one with no named member, falls through to
            // the maintenance layout.
            PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)tagsObj.GetIntValue(TagsObject.Element.ElementTxnOutcome);
            if (txnOutcome == PTxCore.TxnOutcome.BatchClosedWithoutAdvices)
            {
				// This layout prints only the primary totals, under one heading that joins the
				// CreditDebit and BatchClosedBOR texts.
				htmlStr = htmlStr + FormatLine("<h3><center>" + Message.GetReceiptText(Message.ReceiptMessageID.BatchClosedNoAdvices, _reportLanguage) + "</center></h3>");

				htmlStr += FormatLine("<br /><h3><center>" + Message.GetReceiptText(Message.ReceiptMessageID.CreditDebit, _reportLanguage) + " / " + Message.GetReceiptText(Message.ReceiptMessageID.BatchClosedBOR, _reportLanguage) + "</center></h3>");
				// Counts use InvariantCulture, so a count of 12 always prints as "Credit Purchase
				// Total (12)" in every report language. The amount column is formatted by the
				// inherited FormatAmountString.
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Credit Purchase Total ({0})", totalsObj.CreditPurchaseCount), FormatAmountString(totalsObj.CreditPurchaseTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Credit Return Total ({0})", totalsObj.CreditReturnCount), FormatAmountString(totalsObj.CreditReturnTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Debit Purchase Total ({0})", totalsObj.DebitPurchaseCount), FormatAmountString(totalsObj.DebitPurchaseTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Debit Return Total ({0})", totalsObj.DebitReturnCount), FormatAmountString(totalsObj.DebitReturnTotal));
				htmlStr += FormatLine(string.Format(CultureInfo.InvariantCulture, "Batch Count: {0}", totalsObj.BatchCount));
            }
			else if (txnOutcome == PTxCore.TxnOutcome.CollectingAdvicesBOR)
			{
				// This layout prints two blocks. The first uses the primary totals under the TOR
				// and CreditDebit headings, and the second uses the totals from
				// ElementHostDataTag2 under the BOR heading.
				htmlStr = htmlStr + FormatLine("<h3><center>" + Message.GetReceiptText(Message.ReceiptMessageID.BatchClosedTOR, _reportLanguage) + "</center></h3>");

				htmlStr += FormatLine("<br /><h3><center>" + Message.GetReceiptText(Message.ReceiptMessageID.CreditDebit, _reportLanguage) + "</center></h3>");
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Credit Purchase Total ({0})", totalsObj.CreditPurchaseCount), FormatAmountString(totalsObj.CreditPurchaseTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Credit Return Total ({0})", totalsObj.CreditReturnCount), FormatAmountString(totalsObj.CreditReturnTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Debit Purchase Total ({0})", totalsObj.DebitPurchaseCount), FormatAmountString(totalsObj.DebitPurchaseTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Debit Return Total ({0})", totalsObj.DebitReturnCount), FormatAmountString(totalsObj.DebitReturnTotal));
				htmlStr += FormatLine(string.Format(CultureInfo.InvariantCulture, "Batch Count: {0}", totalsObj.BatchCount));
				// Marks where the second totals block begins. The rows below read std2TotalsObj,
				// not totalsObj.
				htmlStr += FormatLine("<br /><h3><center>" + Message.GetReceiptText(Message.ReceiptMessageID.BatchClosedBOR, _reportLanguage) + "</center></h3>");

				// This is the only use of std2TotalsObj, so a change to how ElementHostDataTag2 is
				// filled affects only this layout.
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Credit Purchase Total ({0})", std2TotalsObj.CreditPurchaseCount), FormatAmountString(std2TotalsObj.CreditPurchaseTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Credit Return Total ({0})", std2TotalsObj.CreditReturnCount), FormatAmountString(std2TotalsObj.CreditReturnTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Debit Purchase Total ({0})", std2TotalsObj.DebitPurchaseCount), FormatAmountString(std2TotalsObj.DebitPurchaseTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Debit Return Total ({0})", std2TotalsObj.DebitReturnCount), FormatAmountString(std2TotalsObj.DebitReturnTotal));
				htmlStr += FormatLine(string.Format(CultureInfo.InvariantCulture, "Batch Count: {0}", std2TotalsObj.BatchCount));
			}
			else
			{
				// Default layout for every other outcome. It shows the Maintenance heading and the
				// primary totals only, with the same five rows as the first layout.
				htmlStr = htmlStr + FormatLine("<h3><center>" + Message.GetReceiptText(Message.ReceiptMessageID.Maintenance, _reportLanguage) + "</center></h3>");
				htmlStr += FormatLine("<br /><h3><center>" + Message.GetReceiptText(Message.ReceiptMessageID.CreditDebit, _reportLanguage) + "</center></h3>");
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Credit Purchase Total ({0})", totalsObj.CreditPurchaseCount), FormatAmountString(totalsObj.CreditPurchaseTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Credit Return Total ({0})", totalsObj.CreditReturnCount), FormatAmountString(totalsObj.CreditReturnTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Debit Purchase Total ({0})", totalsObj.DebitPurchaseCount), FormatAmountString(totalsObj.DebitPurchaseTotal));
				htmlStr += FormatSpreadLine(string.Format(CultureInfo.InvariantCulture, "Debit Return Total ({0})", totalsObj.DebitReturnCount), FormatAmountString(totalsObj.DebitReturnTotal));
				htmlStr += FormatLine(string.Format(CultureInfo.InvariantCulture, "Batch Count: {0}", totalsObj.BatchCount));
			}

            // The closing tags are added after every branch, so each layout returns one complete
            // table.
            htmlStr = htmlStr + "</table></html>";
            return htmlStr;
        }
    }

}
