/*
 * Checks how the driver turns each transaction type into an ISO message, using the simulated host
 * in HostRun and matching the decoded field lines it writes to run.Log. Tests cover the void types
 * applied to a sale, a pre-authorisation followed by its completion, a refund, and a vehicle-data
 * adjustment. Others cover offline approval codes, the refused parameter download, the message
 * type and processing code for each credit type, and how the processing code changes with AVS
 * data, duplicate checking and account type. run.Then starts a follow-up on the transaction before
 * it. The void test expects values from the first exchange to reappear in the second.
 */
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO;
using TELNOVO.PaymentTransactionEngine.PTxCore;
using Xunit;

namespace GPIEastISO.Tests
{
    public class TransactionTypeTests
    {
        [Theory]
        [InlineData(TxnType.Void)]
        [InlineData(TxnType.CashAdvance)]
        [InlineData(TxnType.VoidPreAuthorisation)]
        public void AVoidOfASaleReusesItsHostDataAndIsApprovedOn006(TxnType voidType)
        {
            // Void, CashAdvance and VoidPreAuthorisation are all expected to yield the same 1200
            // message with processing code A43000, and response 006 counts as ApprovalAdvice.
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                run.NewCredit(TxnType.Sale, 700);
                Assert.True(run.Host.Transaction());

                run.Then(voidType);
                Assert.True(run.Host.Transaction());

                Assert.Equal("006", run.ResponseCode);
                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                Assert.Contains("Message Type: 1200", run.Log);
                Assert.Contains("Bit3 - Processing Code: A43000", run.Log);
                Assert.Contains("Bit11 - System Trace Audit Number: 000001", run.Log);
                // Bit 44 is expected to carry the same 0025 and 14500 values that the simulated
                // host returns in the settlement tests.
                Assert.Contains("Bit44 - AdditionalResponseData: 0025/14500", run.Log);
            }
        }

        [Fact]
        public void PreAuthorisationThenCompletionSendsTheAuthorisedAmount()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                run.NewCredit(TxnType.PreAuthorisation, 400);
                Assert.True(run.Host.Transaction());
                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);

                // The authorised amount is 400 and the final amount 450. The completion is
                // expected as a 1220 with processing code 153000.
                run.Then(TxnType.AuthorisationFinalise);
                run.Set(TagsObject.Element.template_txn_amount_auth, 400);
                run.Set(TagsObject.Element.template_txn_amount_final, 450);
                Assert.True(run.Host.Transaction());

                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                Assert.Contains("Message Type: 1220", run.Log);
                Assert.Contains("Bit3 - Processing Code: 153000", run.Log);
                // Bit 30 carries the authorised 400, zero-padded, not the final 450.
                Assert.Contains("Bit30 - Original Authorized Amount: 000000000400000000000000", run.Log);
            }
        }

        [Fact]
        public void ARefundCarriesItsApprovalCodeAndIsApproved()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                run.NewCredit(TxnType.Refund, 250);
                run.Set(TagsObject.Element.template_authorization_code, "AB1234");
                Assert.True(run.Host.Transaction());

                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                Assert.Contains("Bit38 - Approval Code: AB1234", run.Log);
                Assert.Contains("Bit3 - Processing Code: 183020", run.Log);
            }
        }

        [Fact]
        public void AnAdjustmentIsSentOnlyWhenTheDriverAsksForOne()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                run.NewCredit(TxnType.Sale, 600);
                Assert.True(run.Host.Transaction());
                // A plain sale needs no adjustment. Calling Adjustment anyway throws and leaves
                // the status at NotAllowed.
                Assert.False(run.Host.IsAdjustmentReqd());
                Assert.Throws<PTxCoreException>(() => run.Host.Adjustment());
                Assert.Equal(TxnStatus.NotAllowed, run.Status);

                run.NewCredit(TxnType.Sale, 600);
                // With vehicle data capture on, plus a plate number and fuel volume, the same sale
                // does need an adjustment.
                run.Set(TagsObject.Element.template_vehicle_data_capture, true);
                run.Set(TagsObject.Element.template_vehicle_plate_no, "KX51ABC");
                run.Set(TagsObject.Element.template_fuel_volume, 42);
                Assert.True(run.Host.Transaction());
                Assert.True(run.Host.IsAdjustmentReqd());

                // The log is cleared so the assertions below see only the adjustment's message
                // lines.
                run.Log.Clear();
                Assert.True(run.Host.Adjustment());
                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                Assert.Contains("Bit3 - Processing Code: 024050", run.Log);
                Assert.Contains("Bit54 - Additional Amount: 42", run.Log);
                Assert.Contains("Bit61 - Market Data: aRmKX51ABC", run.Log);
                // After the adjustment, the host data records 004000 as the original processing
                // code.
                Assert.Equal("004000", run.HostTagData.OrigProcCode);
            }
        }

        [Fact]
        public void OfflineApprovalCodesEndInLOrRForReturnsAndAreCreditOnly()
        {
            using (HostRun run = new HostRun())
            {
                // No Open is needed here. A credit sale's offline code ends in L, a credit
                // return's ends in R, and a debit sale is refused, leaving the approval code
                // empty.
                run.NewCredit(TxnType.Sale, 100);
                Assert.True(run.Host.GetOfflineApproval());
                Assert.EndsWith("L", run.Tags.GetStringValue(TagsObject.Element.template_authorization_code).Trim());

                run.NewCredit(TxnType.Return, 100);
                Assert.True(run.Host.GetOfflineApproval());
                Assert.EndsWith("R", run.Tags.GetStringValue(TagsObject.Element.template_authorization_code).Trim());

                run.NewDebitSale(100);
                Assert.False(run.Host.GetOfflineApproval());
                Assert.Equal("", run.Tags.GetStringValue(TagsObject.Element.template_authorization_code));
            }
        }

        [Fact]
        public void ParameterDownloadIsRefused()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                PTxCoreException refusal = Assert.Throws<PTxCoreException>(() => run.Host.ParameterDownload());
                Assert.Equal("Function not supported", refusal.Message);
            }
        }

        [Theory]
        [InlineData(TxnType.Sale, "1200", "003000")]
        [InlineData(TxnType.Return, "1200", "203000")]
        [InlineData(TxnType.MerchandiseReturn, "1200", "003000")]
        [InlineData(TxnType.PreAuthorisation, "1100", "143000")]
        [InlineData(TxnType.PreAuthorisationExtension, "1220", "183000")]
        [InlineData(TxnType.CashWithdrawal, "1200", "013000")]
        [InlineData(TxnType.GiftCardActivation, "1200", "383000")]
        public void EachCreditTypeHasItsMessageTypeAndProcessingCode(TxnType txnType, string messageType, string processingCode)
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                run.NewCredit(txnType, 100);
                run.Host.Transaction();

                // The message type is expected as the second log line, so the order of logged
                // lines matters. The transaction's result is not checked, only what was logged.
                Assert.Equal("Message Type: " + messageType, run.Log[1]);
                Assert.Contains("Bit3 - Processing Code: " + processingCode, run.Log);
            }
        }

        [Fact]
        public void TheProcessingCodeCarriesAccountAvsAndDuplicateCheck()
        {
            using (HostRun run = new HostRun())
            {
                // Duplicate checking is turned off in the terminal's driver record before Open, so
                // the driver picks it up when it opens.
                GPIEastISODriverConfig record = new GPIEastISODriverConfig();
                record.EnableDuplicateCheck = false;
                GPIEastISOHost.SetDriverConfigObject(HostRun.TerminalID, record);
                run.Host.Open();

                run.NewCredit(TxnType.Sale, 100);
                run.Set(TagsObject.Element.template_avs_postcode, "SW1A1AA");
                run.Host.Transaction();
                // With the check off and an AVS postcode set, the sale's processing code becomes
                // 173050, against 003000 for the plain sale in the theory above. The key exchange
                // and the savings debit sale that follow also end in 50.
                Assert.Contains("Bit3 - Processing Code: 173050", run.Log);

                run.NewTransaction(TxnClass.Admin, TxnType.KeyExchange);
                run.Host.Transaction();
                Assert.Contains("Message Type: 1804", run.Log);
                Assert.Contains("Bit3 - Processing Code: A90050", run.Log);

                run.NewDebitSale(100);
                run.Set(TagsObject.Element.template_account_type, (int)DebitAccountType.Savings);
                run.Host.Transaction();
                Assert.Contains("Bit3 - Processing Code: 001050", run.Log);
            }
        }
    }
}
