/*
 * Tests reversals in three cases: a manual reversal of an approved credit sale, a refused reversal
 * of a debit sale, and an unanswered reversal that the driver record keeps across Close and Open
 * and that goes out before the next request.
 */
using System;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PTxCore;
using Xunit;

namespace GPIEastISO.Tests
{
    public class ReversalTests
    {
        [Fact]
        public void AManualReversalOfASaleIsA1400WithItsReasonCode()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                run.NewCredit(TxnType.Sale, 555);
                Assert.True(run.Host.Transaction());

                // The log is cleared so that the asserts see only the reversal's messages.
                run.Log.Clear();
                Assert.True(run.Host.Reversal(ReversalType.Manual));

                Assert.Contains("Message Type: 1400", run.Log);
                Assert.Contains("Bit25 - Reversal Reason Code: 4002", run.Log);
                // The approved sale reports 003000 as its original processing code, while its
                // reversal goes out with 003030.
                Assert.Contains("Bit3 - Processing Code: 003030", run.Log);
                Assert.Contains("Message Type: 1410", run.Log);
                Assert.Equal(ReversalType.Manual, (ReversalType)run.Tags.GetIntValue(TagsObject.Element.template_reversal_type));
                Assert.Equal(TxnOutcome.Reversed, (TxnOutcome)run.Tags.GetIntValue(TagsObject.Element.template_txn_outcome));

                // After the reversal, the next sale goes out as an ordinary 1200 request.
                run.NewCredit(TxnType.Sale, 100);
                Assert.True(run.Host.Transaction());
                Assert.Contains("Message Type: 1200", run.Log);
            }
        }

        [Fact]
        public void ADebitSaleCannotBeReversed()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                run.NewDebitSale(100);

                // isReversalAllowed answers false for a debit sale, so Reversal throws and the
                // status is NotAllowed.
                Assert.Throws<PTxCoreException>(() => run.Host.Reversal(ReversalType.Manual));
                Assert.Equal(TxnStatus.NotAllowed, run.Status);
            }
        }

        [Fact]
        public void AnUnansweredReversalIsKeptAcrossCloseAndOpenAndSentFirst()
        {
            // DUKPT is set because, per the AllowedTypesTests rows, swiped EBT sales are allowed
            // only under it.
            using (HostRun run = new HostRun(config => config.Terminal.KeyManagement = KeyManagement.DUKPT))
            {
                run.Host.Open();
                run.NewTransaction(TxnClass.Ebt, TxnType.Sale);
                run.Set(TagsObject.Element.template_card_entry_method, (int)CardEntryMethod.MSR);
                run.Set(TagsObject.Element.template_track_2, ";6008900000000000=27121010000000000000?");
                run.Set(TagsObject.Element.template_pin_block, "8AB6F0C7D5E31204");
                run.Set(TagsObject.Element.template_ksn, "FFFF9876543210E00001");
                run.Set(TagsObject.Element.template_ebt_acct_type, (int)EbtAccountType.Voucher);
                run.Set(TagsObject.Element.template_txn_amount_final, 300);

                // The sale fails with HostReceiveFail, and a reversal with reason code 4021 is
                // logged.
                Assert.False(run.Host.Transaction());
                Assert.Equal(TxnStatus.HostReceiveFail, run.Status);
                Assert.Contains("Bit25 - Reversal Reason Code: 4021", run.Log);
                run.Host.Close();

                // The pending reversal is stored as Base64 of the message bytes. Its first two
                // bytes are 0x14 and 0x00, the digits of 1400 packed as BCD, the way IntToBCD
                // packs 14.
                byte[] pending = Convert.FromBase64String(run.DriverRecord.PendingReversal);
                Assert.Equal(new byte[] { 0x14, 0x00 }, new[] { pending[0], pending[1] });

                run.Host.Open();
                run.NewCredit(TxnType.Sale, 100);
                Assert.True(run.Host.Transaction());
                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                // The stored reversal's 1410 reply is logged before the new sale's 1200 request,
                // so the reversal went first.
                Assert.True(run.Log.IndexOf("Message Type: 1410") < run.Log.IndexOf("Message Type: 1200"));
                run.Host.Close();

                // Once its reply has come back, the stored reversal is saved as an empty string.
                Assert.Equal("", run.DriverRecord.PendingReversal);
            }
        }
    }
}
