/*
 * Runs two keyed credit sales through the host simulator, for amounts of 1000 and 1001, and checks
 * the approval, response code, outcome and host tag data written back into the tags.
 */
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PTxCore;
using Xunit;

namespace GPIEastISO.Tests
{
    public class CreditSaleTests
    {
        [Fact]
        public void TheSimulatorApprovesUpTo1000AndDeclinesAbove()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();

                // 1000 is approved and 1001 is declined. NewCredit empties the tags between the
                // two sales, so the second result is not mixed with the first.
                run.NewCredit(TxnType.Sale, 1000);
                Assert.True(run.Host.Transaction());
                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                Assert.Equal("0P1", run.ResponseCode);
                Assert.Equal(TxnOutcome.Approved, (TxnOutcome)run.Tags.GetIntValue(TagsObject.Element.template_txn_outcome));
                // The batch number and the original processing code come back inside the host tag
                // data XML, which HostRun.HostTagData deserializes.
                Assert.Equal("0025", run.HostTagData.BatchNum);
                Assert.Equal("003000", run.HostTagData.OrigProcCode);

                run.NewCredit(TxnType.Sale, 1001);
                Assert.True(run.Host.Transaction());
                Assert.Equal(ApprovalCode.Declined, run.Approval);
                Assert.Equal("005", run.ResponseCode);
                Assert.Equal(TxnOutcome.Declined, (TxnOutcome)run.Tags.GetIntValue(TagsObject.Element.template_txn_outcome));
            }
        }
    }
}
