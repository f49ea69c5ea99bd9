/*
 * Checks which transaction types the host allows on each entry path (keyed, swiped, chip and
 * admin) and when it allows a reversal. Each case builds its own HostRun and only asks the host,
 * except the last one, which opens the host and runs a refused debit sale to show that the refusal
 * comes before anything is sent.
 */
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PTxCore;
using Xunit;

namespace GPIEastISO.Tests
{
    public class AllowedTypesTests
    {
        /// <summary>
        /// Each row gives the key management to set, the class and the type, then the expected
        /// keyed and swiped answers. The rows show EBT allowed only under DUKPT, debit allowed only
        /// when swiped, and EndOfDay refused on both paths.
        /// </summary>
        [Theory]
        [InlineData(KeyManagement.MasterSession, TxnClass.Credit, TxnType.Sale, true, true)]
        [InlineData(KeyManagement.MasterSession, TxnClass.Debit, TxnType.Sale, false, true)]
        [InlineData(KeyManagement.MasterSession, TxnClass.Debit, TxnType.PreAuthorisation, false, true)]
        [InlineData(KeyManagement.MasterSession, TxnClass.Credit, TxnType.Refund, true, true)]
        [InlineData(KeyManagement.MasterSession, TxnClass.Ebt, TxnType.Sale, false, false)]
        [InlineData(KeyManagement.DUKPT, TxnClass.Ebt, TxnType.Sale, true, true)]
        [InlineData(KeyManagement.DUKPT, TxnClass.Ebt, TxnType.Balance, true, true)]
        [InlineData(KeyManagement.DUKPT, TxnClass.Credit, TxnType.Balance, false, false)]
        [InlineData(KeyManagement.MasterSession, TxnClass.Credit, TxnType.EndOfDay, false, false)]
        public void ManualAndSwipedTypesFollowTheClassAndKeyManagement(KeyManagement keyManagement, TxnClass txnClass, TxnType txnType, bool manual, bool msr)
        {
            // The configure callback runs inside HostRun before the host is built, so the host
            // gets a config that already holds this key management.
            using (HostRun run = new HostRun(config => config.Terminal.KeyManagement = keyManagement))
            {
                Assert.Equal(manual, run.Host.IsManualTransactionTypeAllowed(txnType, txnClass));
                Assert.Equal(msr, run.Host.IsMsrTransactionTypeAllowed(txnType, txnClass));
            }
        }

        [Fact]
        public void AdminTypesNeedMasterSessionKeysForAKeyExchange()
        {
            // A default MasterSession run and a DUKPT run side by side, so the same admin type can
            // be asked of both.
            using (HostRun master = new HostRun())
            using (HostRun dukpt = new HostRun(config => config.Terminal.KeyManagement = KeyManagement.DUKPT))
            {
                Assert.True(master.Host.IsAdminTransactionTypeAllowed(TxnType.KeyExchange));
                Assert.False(dukpt.Host.IsAdminTransactionTypeAllowed(TxnType.KeyExchange));
                Assert.True(dukpt.Host.IsAdminTransactionTypeAllowed(TxnType.EndOfDay));
                // The answer also depends on the type: a Sale is refused as an admin type even
                // under MasterSession.
                Assert.False(master.Host.IsAdminTransactionTypeAllowed(TxnType.Sale));
            }
        }

        [Fact]
        public void ChipTypesDependOnTheAid()
        {
            using (HostRun run = new HostRun())
            {
                // With no AID, even a credit sale is refused on the chip path.
                Assert.False(run.Host.IsEmvTransactionTypeAllowed(TxnType.Sale, TxnClass.Credit, ""));
                Assert.True(run.Host.IsEmvTransactionTypeAllowed(TxnType.Sale, TxnClass.Debit, "A0000000031010"));
                Assert.False(run.Host.IsEmvTransactionTypeAllowed(TxnType.PreAuthorisation, TxnClass.Credit, "A0000000043060"));
                // The same debit void is refused under this AID and allowed under the next one, so
                // the AID decides it and not only the type and class.
                Assert.False(run.Host.IsEmvTransactionTypeAllowed(TxnType.Void, TxnClass.Debit, "A0000000031010"));
                Assert.True(run.Host.IsEmvTransactionTypeAllowed(TxnType.Void, TxnClass.Debit, "A0000002771010"));
                Assert.False(run.Host.IsEmvTransactionTypeAllowed(TxnType.Refund, TxnClass.Credit, "A0000002771010"));
            }
        }

        [Fact]
        public void OnlyCreditSalesAndReturnsCanBeReversed()
        {
            using (HostRun run = new HostRun())
            {
                Assert.True(run.Host.isReversalAllowed(TxnType.Sale, TxnClass.Credit));
                Assert.True(run.Host.isReversalAllowed(TxnType.MerchandiseReturnLastTxn, TxnClass.Credit));
                Assert.False(run.Host.isReversalAllowed(TxnType.Sale, TxnClass.Debit));
                Assert.False(run.Host.isReversalAllowed(TxnType.Void, TxnClass.Credit));
            }
        }

        [Fact]
        public void ATypeTheDriverDoesNotAllowIsRefusedBeforeItIsSent()
        {
            using (HostRun run = new HostRun())
            {
                // The host is opened first so that the refusal comes from the allowed-type check
                // and not from a closed host.
                run.Host.Open();
                run.NewDebitSale(100);
                // Switching the debit sale to keyed entry gives debit manual, which the theory
                // rows show as refused under MasterSession.
                run.Set(TagsObject.Element.template_card_entry_method, (int)CardEntryMethod.Manual);

                Assert.Throws<PTxCoreException>(() => run.Host.Transaction());

                Assert.Equal(TxnStatus.NotAllowed, run.Status);
                // No logged line starts with "Message Type", so no request was logged for the
                // refused sale.
                Assert.DoesNotContain(run.Log, line => line.StartsWith("Message Type", System.StringComparison.Ordinal));
            }
        }
    }
}
