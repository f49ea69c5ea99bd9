// Stand-in for the payment transaction engine: the host connection the drivers send through,
// and its TCP client.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace TELNOVO.PaymentTransactionEngine
{
    public interface IHostComms : IDisposable
    {
        bool Connect(params object[] connectParameters);
        bool Transmit(byte[] buffer);
        byte[] Receive();
        bool Disconnect();
    }

    /// <summary>
    /// A TCP connection to the host, through SSL when enabled. Every message in either direction
    /// starts with a two-byte big-endian length that counts itself.
    /// </summary>
    public class HostCommsTcpClient : IHostComms
    {
        private int _timeout;
        private bool _enableSsl;
        private bool _acceptAnyCertificate;
        private TcpClient _client;
        private Stream _stream;

        /// <param name="timeout">Seconds to wait to connect and for a reply</param>
        /// <param name="enableSsl">Wrap the connection in SSL</param>
        /// <param name="acceptAnyCertificate">Skip the check of the host's certificate</param>
        public HostCommsTcpClient(int timeout, bool enableSsl, bool acceptAnyCertificate)
        {
            _timeout = timeout;
            _enableSsl = enableSsl;
            _acceptAnyCertificate = acceptAnyCertificate;
        }

        /// <param name="connectParameters">Host address, port and the SSL server name</param>
        public bool Connect(params object[] connectParameters)
        {
            Disconnect();
            string address = (string)connectParameters[0];
            int port = System.Convert.ToInt32(connectParameters[1], System.Globalization.CultureInfo.InvariantCulture);

            _client = new TcpClient();
            try
            {
                if (!_client.ConnectAsync(address, port).Wait(_timeout * 1000))
                    throw new IOException("Timed out connecting to " + address + ":" + port);
            }
            catch (AggregateException e)
            {
                throw e.InnerException;
            }
            _client.ReceiveTimeout = _timeout * 1000;
            _client.SendTimeout = _timeout * 1000;
            _stream = _client.GetStream();

            if (_enableSsl)
            {
                SslStream sslStream = _acceptAnyCertificate
                    ? new SslStream(_stream, false, (sender, certificate, chain, errors) => true)
                    : new SslStream(_stream, false);
                string sslServer = (connectParameters.Length > 2) ? (string)connectParameters[2] : "";
                sslStream.AuthenticateAsClient(string.IsNullOrEmpty(sslServer) ? address : sslServer);
                _stream = sslStream;
            }
            return true;
        }

        public bool Transmit(byte[] buffer)
        {
            _stream.Write(buffer, 0, buffer.Length);
            _stream.Flush();
            return true;
        }

        /// <summary>
        /// One whole message, its length prefix included.
        /// </summary>
        public byte[] Receive()
        {
            byte[] prefix = ReadExactly(2, 0, null);
            int length = (prefix[0] << 8) + prefix[1];
            if (length < 2)
                throw new IOException("Invalid message length " + length);
            return ReadExactly(length, 2, prefix);
        }

        public bool Disconnect()
        {
            if (_stream != null)
                _stream.Dispose();
            if (_client != null)
                _client.Dispose();
            _stream = null;
            _client = null;
            return true;
        }

        public void Dispose()
        {
            Disconnect();
        }

        public override string ToString()
        {
            return "TcpClient Connection" + (_enableSsl ? " (SSL)" : "");
        }

        private byte[] ReadExactly(int length, int offset, byte[] start)
        {
            byte[] buffer = new byte[length];
            if (start != null)
                Array.Copy(start, buffer, offset);
            while (offset < length)
            {
                int read = _stream.Read(buffer, offset, length - offset);
                if (read == 0)
                    throw new IOException("Host closed the connection");
                offset += read;
            }
            return buffer;
        }
    }
}
