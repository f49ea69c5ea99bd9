/*
 * Checks that the driver settings record for the terminal ID is read on Open and written on Close,
 * and how one sale moves its counters. Also checks that an empty terminal ID stops Open.
 */
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO;
using TELNOVO.PaymentTransactionEngine.PTxCore;
using Xunit;

namespace GPIEastISO.Tests
{
    public class OpenCloseTests
    {
        [Fact]
        public void CloseSavesTheCountersAndKeysOpenRead()
        {
            using (HostRun run = new HostRun())
            {
                GPIEastISODriverConfig saved = new GPIEastISODriverConfig();
                saved.SystemTraceAuditNumber = 41;
                saved.MacKeyValue = "A123456BC261213D";
                saved.PinKeyValue = "A215747CD201296E";
                // The record is written before Open so that Open reads these values from the XML
                // file in the run's own folder.
                GPIEastISOHost.SetDriverConfigObject(HostRun.TerminalID, saved);

                run.Host.Open();
                Assert.True(run.Host.IsOpen);
                run.Host.Close();

                Assert.False(run.Host.IsOpen);
                // The saved file keys the record by a TerminalID attribute.
                Assert.Contains("TerminalID=\"TERM0001\"", run.DriverFile);
                Assert.Equal("A215747CD201296E", run.DriverRecord.PinKeyValue);
                Assert.Equal(41, run.DriverRecord.SystemTraceAuditNumber);

                run.Host.Open();
                run.NewCredit(TxnType.Sale, 500);
                Assert.True(run.Host.Transaction());
                run.Host.Close();

                GPIEastISODriverConfig record = run.DriverRecord;
                // One sale takes the trace audit number from 41 to 42. A batch of 25 matches the
                // "0025" batch number in the credit sale's host tag data.
                Assert.Equal(42, record.SystemTraceAuditNumber);
                Assert.Equal(2, record.ClientRefNumber);
                Assert.Equal(25, record.CurrentBatchNumber);
            }
        }

        [Fact]
        public void AnEmptyTerminalIdIsRefused()
        {
            using (HostRun run = new HostRun(config => config.Host.TerminalID = ""))
            {
                // Open throws, writes ConfigError into the status tag and leaves the host closed.
                PTxCoreException refusal = Assert.Throws<PTxCoreException>(() => run.Host.Open());

                Assert.Equal("Check terminal ID", refusal.Message);
                Assert.Equal(TxnStatus.ConfigError, run.Status);
                Assert.False(run.Host.IsOpen);
            }
        }
    }
}
