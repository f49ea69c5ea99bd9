/*
 * Builds the HTML header of a payment receipt for this host driver by overriding PrintHeader from
 * ReceiptBase. Merchant, terminal and header-line values come from the config object given to the
 * constructor. Host-specific values come from the tags object's custom data string, which is
 * deserialized into GPIEastISOCustomHostTagData. Each value is appended as a labelled row in one
 * table, with labels looked up in the receipt language through Message.GetReceiptText.
 */
using System;

using TELNOVO.PaymentTransactionEngine;

namespace TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO
{
    class GPIEastISOReceipt: ReceiptBase
    {
        public GPIEastISOReceipt(PTxCoreConfig configObj):
            base(configObj)
        {
        }

        /// <summary>
        /// Returns one string that opens and closes its own html table, and throws
        /// ArgumentNullException when tagsObj is null.
        /// </summary>
        protected override string PrintHeader(TagsObject tagsObj)
        {
            if (tagsObj == null)
                throw new ArgumentNullException("tagsObj");

            // Transaction ID, batch, AVS, CVV and validation values are printed without any check,
            // while the sequence number row is skipped when it is missing.
            GPIEastISOCustomHostTagData customData = B2Utilities.DeserializeData<GPIEastISOCustomHostTagData>(tagsObj.GetStringValue(TagsObject.Element.HostCustomData));

            string header = "<html><table border=\"0\" width=\"440\">";

            header += FormatLine("<h2><b><center>" + _configObj.Merchant.MerchantName + "</center></b></h2>");

            // The four configured header lines are printed only when the receipt type is
            // Parameter.
            if (_receiptType == PrinterBase.PrinterEventType.Parameter)
            {
                header += FormatLine("<center>" + _configObj.Receipt.HeaderLine1 + "</center>");
                header += FormatLine("<center>" + _configObj.Receipt.HeaderLine2 + "</center>");
                header += FormatLine("<center>" + _configObj.Receipt.HeaderLine3 + "</center>");
                header += FormatLine("<center>" + _configObj.Receipt.HeaderLine4 + "</center>");
            }

            header += FormatLine("<br />");

            header += FormatLine(Message.GetReceiptText(Message.ReceiptMessageID.TerminalID, _receiptLanguage) + ": " + _configObj.Host.TerminalID);
            // The entry mode row is left out when the tag holds an empty string.
            if (tagsObj.GetStringValue(TagsObject.Element.HDEntryMode).Length > 0)
                header += FormatLine(Message.GetReceiptText(Message.ReceiptMessageID.EntryMode, _receiptLanguage) + ": " + tagsObj.GetStringValue(TagsObject.Element.HDEntryMode));

            header += FormatLine(Message.GetReceiptText(Message.ReceiptMessageID.TransactionID, _receiptLanguage) + ": " + customData.TransactionID);

            header += FormatLine(Message.GetReceiptText(Message.ReceiptMessageID.BatchNo, _receiptLanguage) + ": " + customData.BatchNum);
            header += FormatLine(Message.GetReceiptText(Message.ReceiptMessageID.AVSCode, _receiptLanguage) + ": " + customData.AvsResultCode);
            header += FormatLine(Message.GetReceiptText(Message.ReceiptMessageID.CVVCode, _receiptLanguage) + ": " + customData.CvvResultCode);

            // The cashback amount row appears only when a cashback was requested.
            if (tagsObj.GetBoolValue(TagsObject.Element.CashbackRequest))
                header += FormatLine(Message.GetReceiptText(Message.ReceiptMessageID.CashbackAmount, _receiptLanguage) + ": " + tagsObj.GetStringValue(TagsObject.Element.CashbackAmount));

            header += FormatLine(Message.GetReceiptText(Message.ReceiptMessageID.ValidationCode, _receiptLanguage) + ": " + customData.ValidationCode);

            if (customData.SequenceNumber != null && customData.SequenceNumber.Length > 0)
                header += FormatLine(Message.GetReceiptText(Message.ReceiptMessageID.SeqNo, _receiptLanguage) + ": " + customData.SequenceNumber);

            // The closing tags are added after every FormatLine row, so each row sits inside the
            // table.
            header += "</table></html>";

            return header;
        }

    }
}
