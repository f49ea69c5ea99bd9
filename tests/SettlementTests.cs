/*
 * Runs the host driver through a simulated business day and checks the settlement exchange, the
 * receipt and the settlement report, reading results from the HostRun harness's tags, log lines
 * and printed pages. SettleADay opens the host, runs a key exchange, then debit and credit sales,
 * a void and a refund, collecting a TxnRecord journal that it hands to Settlement. Two tests reuse
 * that day: one checks the 1500 message and the stored terminal and host totals, the other checks
 * the report layouts. The remaining tests check that an empty journal is refused and that a
 * customer receipt carries the sale's host data.
 */
using System.Collections.Generic;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO;
using TELNOVO.PaymentTransactionEngine.PTxCore;
using Xunit;

namespace GPIEastISO.Tests
{
    public class SettlementTests
    {
        /// <summary>
        /// A debit sale, two credit sales of which one is voided, and a refund, settled.
        /// </summary>
        private static void SettleADay(HostRun run)
        {
            List<TxnRecord> journal = new List<TxnRecord>();
            run.Host.Open();
            run.NewTransaction(TxnClass.Admin, TxnType.KeyExchange);
            Assert.True(run.Host.Transaction());
            run.NewDebitSale(250);
            Assert.True(run.Host.Transaction());
            journal.Add(run.Record());
            run.NewCredit(TxnType.Sale, 700);
            Assert.True(run.Host.Transaction());
            journal.Add(run.Record());
            run.NewCredit(TxnType.Sale, 120);
            Assert.True(run.Host.Transaction());
            journal.Add(run.Record());
            run.Then(TxnType.Void);
            Assert.True(run.Host.Transaction());
            // The void cancels the 120 sale, which sits at index 2 after the 250 debit and the 700
            // credit, so that entry is flagged before the void's own record is appended.
            journal[2].Voided = true;
            journal.Add(run.Record());
            run.NewCredit(TxnType.Refund, 50);
            // The refund carries an approval code, set after NewCredit and before the send, as in
            // the refund test in TransactionTypeTests.
            run.Set(TagsObject.Element.template_authorization_code, "AB1234");
            Assert.True(run.Host.Transaction());
            journal.Add(run.Record());

            // Settlement runs under a fresh EndOfDay admin transaction, not under the refund that
            // came before it.
            run.NewTransaction(TxnClass.Admin, TxnType.EndOfDay);
            Assert.True(run.Host.Settlement(journal));
        }

        [Fact]
        public void SettlementSendsTheJournalTotalsAndComparesTheHostTotals()
        {
            using (HostRun run = new HostRun())
            {
                SettleADay(run);

                Assert.Contains("Message Type: 1500", run.Log);
                // In the expected additional data the amounts 700, 50 and 250 each follow a count
                // of 1, and the voided 120 sale does not appear at all.
                Assert.Contains("Bit63 - Global Payments Additional Data: 02/EM3///2R******/1 0 0/1/700/1/50/1/250/0/0/3/0025", run.Log);
                // The driver keeps both sets of totals as serialized tags: the initial set holds
                // the terminal's totals and the final set holds the host's.
                GPIEastISOBatchTotals terminal = B2Utilities.DeserializeData<GPIEastISOBatchTotals>(run.Tags.GetStringValue(TagsObject.Element.template_initial_batch_totals));
                GPIEastISOBatchTotals host = B2Utilities.DeserializeData<GPIEastISOBatchTotals>(run.Tags.GetStringValue(TagsObject.Element.template_final_batch_totals));
                Assert.Equal(3, terminal.BatchCount);
                Assert.Equal(700, host.CreditPurchaseTotal);
                // The host's batch count of 14500 differs from the terminal's 3, and the test
                // expects that mismatch to give TotalsNotMatched with the outcome left at
                // CollectingAdvicesBOR.
                Assert.Equal(14500, host.BatchCount);
                Assert.Equal(ApprovalCode.TotalsNotMatched, run.Approval);
                Assert.Equal(TxnOutcome.CollectingAdvicesBOR, (TxnOutcome)run.Tags.GetIntValue(TagsObject.Element.template_txn_outcome));
            }
        }

        [Fact]
        public void AnEmptyJournalIsRefused()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                // Only Open runs first, with no EndOfDay transaction, and the refusal still comes
                // as a PTxCoreException with this exact message.
                PTxCoreException refusal = Assert.Throws<PTxCoreException>(() => run.Host.Settlement(new List<TxnRecord>()));
                Assert.Equal("No transactions to balance", refusal.Message);
            }
        }

        [Fact]
        public void TheReceiptOfASaleCarriesItsHostData()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                run.NewTransaction(TxnClass.Admin, TxnType.KeyExchange);
                run.Host.Transaction();
                run.NewDebitSale(250);
                Assert.True(run.Host.Transaction());
                // The host data is captured right after the sale so the receipt can be matched
                // against the transaction ID the simulated host returned.
                GPIEastISOCustomHostTagData hostData = run.HostTagData;

                // A customer copy is printed first and a Parameter print second; Printed keeps
                // them in that order at indexes 0 and 1.
                run.Host.PrintReceipt(PrinterBase.PrinterEventType.Customer);
                run.Host.PrintReceipt(PrinterBase.PrinterEventType.Parameter);

                Assert.Equal(2, run.Printed.Count);
                string receipt = run.Printed[0].Html;
                Assert.Equal(PrinterBase.PrinterEventType.Customer, run.Printed[0].EventType);
                Assert.Contains("Terminal ID: TERM0001", receipt);
                Assert.Contains("Transaction ID: " + hostData.TransactionID, receipt);
                Assert.Contains("Batch No: 0025", receipt);
                Assert.Contains("Seq No: 000010010010", receipt);
                // The street line is expected only on the Parameter print and not on the customer
                // receipt.
                Assert.DoesNotContain("1 High Street", receipt);
                Assert.Contains("1 High Street", run.Printed[1].Html);
            }
        }

        [Fact]
        public void TheReportIsLaidOutByTheOutcome()
        {
            using (HostRun run = new HostRun())
            {
                SettleADay(run);

                // This first report uses the outcome SettleADay left, CollectingAdvicesBOR, and
                // gets the out-of-balance layout, which shows both the terminal count 3 and the
                // host count 14500.
                run.Host.PrintSettlementReport();
                string outOfBalance = run.Printed[0].Html;
                Assert.Contains("Batch Out Of Balance - Terminal Totals", outOfBalance);
                // The 700 total is printed as 7.00, with its count of 1 in brackets.
                Assert.Contains("<tr><td>Credit Purchase Total (1)</td><td align=\"right\">7.00</td></tr>", outOfBalance);
                Assert.Contains("Batch Count: 3", outOfBalance);
                Assert.Contains("Batch Count: 14500", outOfBalance);

                // Only the outcome tag changes between prints, while the totals tags stay as they
                // were. BatchClosedWithoutAdvices drops the host count, and Declined gives the
                // Batch Maintenance layout with the terminal count.
                run.Set(TagsObject.Element.template_txn_outcome, (int)TxnOutcome.BatchClosedWithoutAdvices);
                run.Host.PrintSettlementReport();
                Assert.Contains("Batch Closed", run.Printed[1].Html);
                Assert.DoesNotContain("Batch Count: 14500", run.Printed[1].Html);

                run.Set(TagsObject.Element.template_txn_outcome, (int)TxnOutcome.Declined);
                run.Host.PrintSettlementReport();
                Assert.Contains("Batch Maintenance", run.Printed[2].Html);
                Assert.Contains("Batch Count: 3", run.Printed[2].Html);
            }
        }
    }
}
