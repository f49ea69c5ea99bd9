/*
 * Runs the driver against a real TCP listener on the loopback address in place of the built-in
 * simulator. It covers the request envelope, a host that never answers, a port nobody listens on,
 * a stored pending reversal and a batch upload the host asks for. LoopbackHost accepts connections
 * on a background thread, reads each length-prefixed envelope, records the decoded BinaryMsgReq
 * and passes its base64 ISO payload to a responder function. The responder's bytes go back
 * unchanged. TcpRun builds a HostRun with simulation off, pointed at the listener's port. Reply
 * builds response envelopes by hand, so a test can script a response code for each message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO;
using TELNOVO.PaymentTransactionEngine.PTxCore;
using Xunit;

namespace GPIEastISO.Tests
{
    public class TcpHostTests
    {
        /// <summary>
        /// A host on 127.0.0.1: it reads each request envelope and answers with what the responder
        /// gives for its ISO message, or not at all for null.
        /// </summary>
        private sealed class LoopbackHost : IDisposable
        {
            /// <summary>
            /// Binding to port 0 lets the operating system pick a free port; Port reads back the
            /// one actually bound.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Func<byte[], byte[]> _responder;
            /// <summary>
            /// Accepted clients are kept so that Dispose can close them. Requests is filled on the
            /// server thread and read by the test once the driver call has returned.
            /// </summary>
            private readonly List<TcpClient> _clients = new List<TcpClient>();
            public readonly List<GPIEastISOHost.BinaryMsgReq> Requests = new List<GPIEastISOHost.BinaryMsgReq>();

            public LoopbackHost(Func<byte[], byte[]> responder)
            {
                _responder = responder;
                // The listener starts before the thread does, so Port is valid and the driver can
                // connect as soon as the constructor returns.
                _listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port
            {
                get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
            }

            /// <summary>
            /// One envelope is read from each accepted connection, then the loop goes back to
            /// accepting the next connection.
            /// </summary>
            private void Serve()
            {
                // Dispose stops the listener, which makes AcceptTcpClient fail, and closed clients
                // make reads fail. The filter ends the thread quietly on those exception types
                // only.
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        _clients.Add(client);
                        NetworkStream stream = client.GetStream();
                        byte[] prefix = ReadExactly(stream, 2);
                        // The two-byte big-endian prefix counts itself, so the body is the prefix
                        // value minus 2; for example, bytes 0x01 0x2C give 300 and a 298-byte
                        // body.
                        byte[] body = ReadExactly(stream, prefix[0] * 256 + prefix[1] - 2);
                        GPIEastISOHost.BinaryMsgReq request = B2Utilities.DeserializeData<GPIEastISOHost.BinaryMsgReq>(Encoding.ASCII.GetString(body));
                        Requests.Add(request);
                        byte[] reply = _responder(Convert.FromBase64String(request.Payload));
                        // With a null reply nothing is written and the connection stays open, so
                        // the driver waits until its own timeout.
                        if (reply != null)
                            stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception e) when (e is SocketException || e is IOException || e is ObjectDisposedException)
                {
                }
            }

            /// <summary>
            /// Read may return fewer bytes than asked for, so it loops until the buffer is full. A
            /// zero read means the peer closed the connection, which becomes an IOException that
            /// ends Serve.
            /// </summary>
            private static byte[] ReadExactly(Stream stream, int length)
            {
                byte[] buffer = new byte[length];
                for (int offset = 0; offset < length; )
                {
                    int read = stream.Read(buffer, offset, length - offset);
                    if (read == 0)
                        throw new IOException("closed");
                    offset += read;
                }
                return buffer;
            }

            public void Dispose()
            {
                _listener.Stop();
                foreach (TcpClient client in _clients)
                    client.Dispose();
            }
        }

        /// <summary>
        /// The timeout goes straight into HostTimeout; the never-answering test passes 1 to keep
        /// its wait short.
        /// </summary>
        private static HostRun TcpRun(int port, int timeout = 5)
        {
            return new HostRun(config =>
            {
                config.Host.EnableHostSimulate = false;
                config.Host.HostIPPort = port;
                config.Host.HostTimeout = timeout;
            });
        }

        /// <summary>
        /// A reply envelope around an ISO message of the message type and response code given.
        /// </summary>
        private static byte[] Reply(string messageType, string responseCode)
        {
            // The ISO message has 2 bytes of message type, an 8-byte bitmap and a 3-byte field 39,
            // with no other fields.
            byte[] iso = new byte[2 + 8 + 3];
            Array.Copy(B2Utilities.StringToHexArray(messageType), iso, 2);
            // Field 39 lands in bitmap byte (39-1)/8 = 4, which is offset 2+4, with mask 0x80 >>
            // ((39-1)%8) = 0x02.
            iso[2 + 4] = 0x02;  // bit 39
            // The response code goes right after the bitmap at offset 10. A code shorter than
            // three characters makes GetBytes throw.
            Encoding.ASCII.GetBytes(responseCode, 0, 3, iso, 10);
            GPIEastISOHost.BinaryMsgResp reply = new GPIEastISOHost.BinaryMsgResp();
            reply.IsPayloadBase64 = "1";
            reply.Payload = Convert.ToBase64String(iso);
            byte[] text = Encoding.ASCII.GetBytes(B2Utilities.SerializeData(reply));
            byte[] message = new byte[2 + text.Length];
            // The prefix is the text length plus 2, matching what Serve subtracts; for example,
            // 298 bytes of text give 300, written as 0x01 0x2C.
            message[0] = (byte)((text.Length + 2) / 256);
            message[1] = (byte)((text.Length + 2) % 256);
            Array.Copy(text, 0, message, 2, text.Length);
            return message;
        }

        [Fact]
        public void ACreditSaleGoesToTheHostInAnEnvelopeAndItsReplyIsRead()
        {
            // run is declared before the listener so the responder closure can reach its PinPad,
            // Config and Tags. It is assigned in the second using, before the driver sends
            // anything.
            HostRun run = null;
            using (LoopbackHost host = new LoopbackHost(request =>
            {
                // The incoming request is ignored. A simulator is fed a fixed request with fields
                // 3, 4 and 11, and its encoded reply is sent back as the host's answer.
                GPIEastISOSimulate simulator = new GPIEastISOSimulate(run.PinPad, run.Config, run.Tags);
                byte[][] fields = new byte[65][];
                fields[3] = B2Utilities.StringToHexArray("003000");
                fields[4] = B2Utilities.StringToHexArray("000000000500");
                fields[11] = B2Utilities.StringToHexArray("000001");
                simulator.Transmit("", fields, ReversalType.None);
                return simulator.Receive();
            }))
            using (run = TcpRun(host.Port))
            {
                run.Host.Open();
                run.NewCredit(TxnType.Sale, 500);
                Assert.True(run.Host.Transaction());

                Assert.Equal(ApprovalCode.ApprovalAdvice, run.Approval);
                Assert.Equal("0P1", run.ResponseCode);
                // Exactly one envelope reaches the host for the sale.
                GPIEastISOHost.BinaryMsgReq request = Assert.Single(host.Requests);
                Assert.Equal("ISO-EAST", request.MsgSet);
                Assert.Equal("CERT1", request.ProcessMode);
                Assert.Equal("000002", request.ClientRefNumber);
                // The payload begins with the message type as packed hex, so 1200 starts with byte
                // 0x12.
                Assert.Equal(0x12, Convert.FromBase64String(request.Payload)[0]);
            }
        }

        [Fact]
        public void AHostThatNeverAnswersIsAReceiveFailureAndTheReversalWaits()
        {
            using (LoopbackHost host = new LoopbackHost(request => null))
            using (HostRun run = TcpRun(host.Port, 1))
            {
                run.Host.Open();
                run.NewCredit(TxnType.Sale, 500);
                // The host receives two requests and answers neither, so the transaction fails
                // with a receive failure.
                Assert.False(run.Host.Transaction());

                Assert.Equal(TxnStatus.HostReceiveFail, run.Status);
                Assert.Equal(ReversalType.NoResponse, (ReversalType)run.Tags.GetIntValue(TagsObject.Element.template_reversal_type));
                // After Close, the driver record still holds a non-empty pending reversal.
                Assert.Equal(2, host.Requests.Count);
                run.Host.Close();
                Assert.NotEqual("", run.DriverRecord.PendingReversal);
            }
        }

        [Fact]
        public void AHostThatCannotBeReachedIsAConnectFailure()
        {
            // Binding a port and then stopping it leaves a port with no listener, so the driver's
            // connect fails.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            using (HostRun run = TcpRun(port))
            {
                run.Host.Open();
                run.NewCredit(TxnType.Sale, 500);
                Assert.False(run.Host.Transaction());

                Assert.Equal(TxnStatus.HostConnectFail, run.Status);
            }
        }

        [Fact]
        public void APendingReversalReadBackByANewHostGoesFirstOverTcp()
        {
            List<string> answered = new List<string>();
            using (LoopbackHost host = new LoopbackHost(request =>
            {
                string messageType = B2Utilities.HexArrayToString(request, 0, 2);
                answered.Add(messageType);
                return Reply(messageType == "1400" ? "1410" : "1210", "000");
            }))
            using (HostRun run = TcpRun(host.Port))
            {
                // A pending reversal is saved in the terminal's driver record before Open. The
                // payload's first two bytes are message type 1400, which the responder reads back.
                GPIEastISODriverConfig record = new GPIEastISODriverConfig();
                record.PendingReversal = Convert.ToBase64String(B2Utilities.StringToHexArray("14002000000000000000003000"));
                GPIEastISOHost.SetDriverConfigObject(HostRun.TerminalID, record);

                run.Host.Open();
                run.NewCredit(TxnType.Sale, 500);
                Assert.True(run.Host.Transaction());
                run.Host.Close();

                // The stored reversal is sent and answered with 1410 before the sale's 1200, and
                // afterwards the record's PendingReversal is cleared to an empty string.
                Assert.Equal(new[] { "1400", "1200" }, answered);
                Assert.Equal("", run.DriverRecord.PendingReversal);
            }
        }

        [Fact]
        public void AHostAskingForTheBatchGetsItsDetailRecordsThreeAMessage()
        {
            int requests = 0;
            // requests++ counts the calls. The first reply carries response code 0NB and every
            // later one 000, all as message type 1510.
            using (LoopbackHost host = new LoopbackHost(request => Reply("1510", requests++ == 0 ? "0NB" : "000")))
            using (HostRun run = TcpRun(host.Port))
            {
                List<TxnRecord> journal = new List<TxnRecord>();
                for (int amount = 101; amount <= 104; amount++)
                {
                    run.NewCredit(TxnType.Sale, amount);
                    // The records are built before Open. Each one gets host tag data whose item
                    // number equals its amount, 101 to 104, so each upload can be traced to its
                    // record.
                    run.Set(TagsObject.Element.template_host_tag_data, B2Utilities.SerializeData(new GPIEastISOCustomHostTagData { OrigProcCode = "003000", BatchNum = "0025", ItemNum = amount.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
                    journal.Add(run.Record());
                }

                run.Host.Open();
                run.NewTransaction(TxnClass.Admin, TxnType.EndOfDay);
                Assert.True(run.Host.Settlement(journal));

                // Four exchanges take place. Their processing codes appear in the order A10000,
                // A70001, A80001, A80000, and two of the messages are 1520 uploads carrying the
                // four records.
                Assert.Equal(4, requests);
                Assert.Equal(new[] { "Bit3 - Processing Code: A10000", "Bit3 - Processing Code: A70001", "Bit3 - Processing Code: A80001", "Bit3 - Processing Code: A80000" },
                    run.Log.FindAll(line => line.StartsWith("Bit3 -", StringComparison.Ordinal)));
                Assert.Equal(2, run.Log.FindAll(line => line == "Message Type: 1520").Count);
                string[] uploads = run.Log.FindAll(line => line.StartsWith("Bit61 -", StringComparison.Ordinal)).ToArray();
                // The first Bit61 line splits into three slash-separated parts, and the second
                // carries item 104 with batch 0025.
                Assert.Equal(3, uploads[0].Split('/').Length);
                Assert.Contains(",104,0025,", uploads[1]);
            }
        }
    }
}
