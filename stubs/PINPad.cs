// Stand-in for the PIN pad device the engine drives: a software PIN pad that keeps the session
// keys loaded into it and MACs with them (DES CBC-MAC).
using System;
using System.Security.Cryptography;
using System.Text;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers
{
    public interface IPINPad
    {
        bool LoadSessionKeys(string macKey, string pinKey, string balKey);
        string GenerateMac(string macData);
        bool VerifyMac(string macData, string mac);
        string GetSerialNumber();
        PINPadBase.PINPadEvent DisplayText(Message.PINPadMessageID messageID, bool waitForKey);
        PINPadBase.PINPadEvent DoMsrDebit(bool retry);
    }

    public abstract class PINPadBase
    {
        public enum PINPadEvent
        {
            CommandComplete,
            Cancelled
        }
    }

    public class SoftwarePINPad : PINPadBase, IPINPad
    {
        private string _serialNumber;
        private string _macKey = "";
        private string _pinKey = "";
        private string _balKey = "";

        public SoftwarePINPad(string serialNumber)
        {
            _serialNumber = serialNumber;
        }

        /// <summary>
        /// Keys are 16 hex digits (DES keys); an empty MAC key leaves the pad with none.
        /// </summary>
        public bool LoadSessionKeys(string macKey, string pinKey, string balKey)
        {
            _macKey = macKey ?? "";
            _pinKey = pinKey ?? "";
            _balKey = balKey ?? "";
            return true;
        }

        /// <summary>
        /// The DES CBC-MAC of the text under the loaded MAC key as 16 hex digits, or "" when no
        /// usable MAC key is loaded.
        /// </summary>
        public string GenerateMac(string macData)
        {
            if (_macKey.Length != 16)
                return "";
            try
            {
                using (DES des = DES.Create())
                {
                    des.Key = Convert.FromHexString(_macKey);
                    byte[] data = Encoding.ASCII.GetBytes(macData);
                    byte[] padded = new byte[(data.Length + 7) / 8 * 8];
                    Array.Copy(data, padded, data.Length);
                    byte[] cipher = des.EncryptCbc(padded, new byte[8], PaddingMode.None);
                    return Convert.ToHexString(cipher, cipher.Length - 8, 8);
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return "";
            }
        }

        /// <summary>
        /// True when the pad's own MAC of the text starts with the MAC given.
        /// </summary>
        public bool VerifyMac(string macData, string mac)
        {
            string ownMac = GenerateMac(macData);
            return (mac.Length > 0) && ownMac.StartsWith(mac, StringComparison.OrdinalIgnoreCase);
        }

        public string GetSerialNumber()
        {
            return _serialNumber;
        }

        /// <summary>
        /// A software pad has no display: the text is taken as shown.
        /// </summary>
        public PINPadEvent DisplayText(Message.PINPadMessageID messageID, bool waitForKey)
        {
            return PINPadEvent.CommandComplete;
        }

        /// <summary>
        /// A software pad has no card reader or keypad to take the card and PIN again.
        /// </summary>
        public PINPadEvent DoMsrDebit(bool retry)
        {
            return PINPadEvent.Cancelled;
        }
    }
}
