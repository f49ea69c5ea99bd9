// Stand-in for the payment transaction engine: the receipt and report printers a host driver
// builds its HTML with.
using System;
using System.Globalization;

namespace TELNOVO.PaymentTransactionEngine
{
    public abstract class PrinterBase
    {
        public enum PrinterEventType
        {
            Customer,
            Merchant,
            Parameter,
            Settlement
        }

        public event EventHandler<PrinterEventArgs> PrinterEvent;

        protected static string FormatLine(string text)
        {
            return "<tr><td colspan=\"2\">" + text + "</td></tr>";
        }

        protected void RaisePrinterEvent(PrinterEventType eventType, string html)
        {
            if (PrinterEvent != null)
                PrinterEvent(this, new PrinterEventArgs(eventType, html));
        }
    }

    public abstract class ReceiptBase : PrinterBase
    {
        protected PTxCoreConfig _configObj;
        protected PrinterEventType _receiptType;
        protected PTxCore.Language _receiptLanguage;

        protected ReceiptBase(PTxCoreConfig configObj)
        {
            _configObj = configObj;
        }

        protected abstract string PrintHeader(TagsObject tagsObj);

        /// <summary>
        /// Prints the receipt of the transaction in the tags, in the language the tags ask for.
        /// </summary>
        public void Print(TagsObject tagsObj, PrinterEventType receiptType)
        {
            _receiptType = receiptType;
            _receiptLanguage = (PTxCore.Language)tagsObj.GetIntValue(TagsObject.Element.template_language);
            RaisePrinterEvent(receiptType, PrintHeader(tagsObj));
        }
    }

    public abstract class ReportsBase : PrinterBase
    {
        protected PTxCore.Language _reportLanguage;

        protected ReportsBase(PTxCoreConfig configObj)
        {
            _reportLanguage = configObj.Merchant.Language;
        }

        protected abstract string PrintSettlementTotals(TagsObject tagsObj);

        protected static string FormatSpreadLine(string left, string right)
        {
            return "<tr><td>" + left + "</td><td align=\"right\">" + right + "</td></tr>";
        }

        /// <summary>
        /// An amount in cents as units and cents: 12345 gives "123.45".
        /// </summary>
        protected static string FormatAmountString(long amount)
        {
            return (amount / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public void Print(TagsObject tagsObj)
        {
            RaisePrinterEvent(PrinterEventType.Settlement, PrintSettlementTotals(tagsObj));
        }
    }
}
