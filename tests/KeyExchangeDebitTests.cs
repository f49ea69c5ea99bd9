/*
 * Tests how a key exchange feeds the MACs of later messages. A watching PIN pad wraps the software
 * PIN pad: it passes every call on and records the MAC key loaded, each MAC generated and each
 * verify result. The cases show a debit sale refused before any exchange, the keys and sequence
 * number saved on Close, a reply MAC that fails to verify ending in a reversal, and a cash advance
 * following a debit sale as a 1400.
 */
using System.Collections.Generic;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using TELNOVO.PaymentTransactionEngine.PTxCore;
using Xunit;

namespace GPIEastISO.Tests
{
    public class KeyExchangeDebitTests
    {
        /// <summary>
        /// The software PIN pad, noting what the driver asks of its MAC.
        /// </summary>
        private sealed class WatchedPINPad : IPINPad
        {
            /// <summary>
            /// Every IPINPad call is forwarded to this inner pad, so its results are unchanged and
            /// only the recording is added.
            /// </summary>
            public readonly SoftwarePINPad PinPad = new SoftwarePINPad("SWPP0001");
            public readonly List<string> Macs = new List<string>();
            public readonly List<bool> Verified = new List<bool>();
            /// <summary>
            /// Stays empty until LoadSessionKeys runs, then holds the MAC key from the latest call.
            /// </summary>
            public string MacKey = "";

            public bool LoadSessionKeys(string macKey, string pinKey, string balKey)
            {
                MacKey = macKey;
                return PinPad.LoadSessionKeys(macKey, pinKey, balKey);
            }

            public string GenerateMac(string macData)
            {
                string mac = PinPad.GenerateMac(macData);
                Macs.Add(mac);
                return mac;
            }

            public bool VerifyMac(string macData, string mac)
            {
                bool verified = PinPad.VerifyMac(macData, mac);
                Verified.Add(verified);
                return verified;
            }

            public string GetSerialNumber() { return PinPad.GetSerialNumber(); }
            public PINPadBase.PINPadEvent DisplayText(Message.PINPadMessageID messageID, bool waitForKey) { return PinPad.DisplayText(messageID, waitForKey); }
            public PINPadBase.PINPadEvent DoMsrDebit(bool retry) { return PinPad.DoMsrDebit(retry); }
        }

        [Fact]
        public void KeyExchangeLoadsTheKeysThatMacTheDebitSale()
        {
            WatchedPINPad pinPad = new WatchedPINPad();
            using (HostRun run = new HostRun(null, pinPad))
            {
                run.Host.Open();

                run.NewDebitSale(500);
                // With no key exchange yet, no session keys have been loaded, and the host refuses
                // the debit sale with this message instead of sending it.
                PTxCoreException refusal = Assert.Throws<PTxCoreException>(() => run.Host.Transaction());
                Assert.Contains("MAC calculation not initialised", refusal.Message);

                run.NewTransaction(TxnClass.Admin, TxnType.KeyExchange);
                run.Set(TagsObject.Element._TCPIP_Encryption, (int)TCPIP_Encryption.On);
                Assert.True(run.Host.Transaction());
                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                // The exchange reply's MAC was verified exactly once and passed.
                Assert.Equal(new[] { true }, pinPad.Verified);
                Assert.Equal(16, pinPad.MacKey.Length);

                // The MACs from the exchange are cleared so that the next checks count only the
                // sale's.
                pinPad.Macs.Clear();
                run.NewDebitSale(500);
                Assert.True(run.Host.Transaction());
                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                Assert.Equal("000", run.ResponseCode);
                // This is the sequence number expected in the host tag data after one exchange and
                // one sale.
                Assert.Equal("000010010010", run.HostTagData.SequenceNumber);
                Assert.Single(pinPad.Macs);
                Assert.Equal(16, pinPad.Macs[0].Length);
                Assert.Single(pinPad.Verified);
                run.Host.Close();

                // After Close, the saved record holds the same MAC key the PIN pad was given, a
                // 16-character PIN key and a sequence number of 2.
                Assert.Equal(pinPad.MacKey, run.DriverRecord.MacKeyValue);
                Assert.Equal(16, run.DriverRecord.PinKeyValue.Length);
                Assert.Equal(2, run.DriverRecord.SequenceNumber);
            }
        }

        [Fact]
        public void AReplyWhoseMacDoesNotVerifyIsAMacErrorAndReversed()
        {
            WatchedPINPad pinPad = new WatchedPINPad();
            using (HostRun run = new HostRun(null, pinPad))
            {
                run.Host.Open();
                run.NewTransaction(TxnClass.Admin, TxnType.KeyExchange);
                // Keys are loaded first so that the credit sale gets past the MAC setup and
                // reaches the reply check.
                Assert.True(run.Host.Transaction());

                run.NewCredit(TxnType.Sale, 100);
                run.Set(TagsObject.Element._TCPIP_Encryption, (int)TCPIP_Encryption.On);
                // With encryption set on this credit sale, the asserts below show one verify that
                // failed. The status is MacError, and a 1400 with reason code 4007 is logged.
                Assert.False(run.Host.Transaction());

                Assert.Equal(new[] { false }, pinPad.Verified);
                Assert.Equal(TxnStatus.MacError, run.Status);
                Assert.Equal(ReversalType.AdviceNoRspDevMacErr, (ReversalType)run.Tags.GetIntValue(TagsObject.Element.template_reversal_type));
                Assert.Contains("Message Type: 1400", run.Log);
                Assert.Contains("Bit25 - Reversal Reason Code: 4007", run.Log);
            }
        }

        [Fact]
        public void ADebitCashAdvanceOfADebitSaleGoesAsA1400AndIsApprovedOn006()
        {
            using (HostRun run = new HostRun())
            {
                run.Host.Open();
                run.NewTransaction(TxnClass.Admin, TxnType.KeyExchange);
                Assert.True(run.Host.Transaction());
                run.NewDebitSale(500);
                Assert.True(run.Host.Transaction());

                // Then keeps the debit sale's tags (track 2, PIN block, account type and amount)
                // and changes only the type.
                run.Then(TxnType.CashAdvance);
                Assert.True(run.Host.IsMsrTransactionTypeAllowed(TxnType.CashAdvance, TxnClass.Debit));
                Assert.True(run.Host.Transaction());

                // The cash advance is approved on response code 006, not the 000 of the sale.
                Assert.Equal("006", run.ResponseCode);
                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                Assert.Contains("Message Type: 1400", run.Log);
                Assert.Contains("Bit25 - Reversal Reason Code: 4000", run.Log);
            }
        }
    }
}
