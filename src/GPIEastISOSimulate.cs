/*
 * Simulates a payment host that speaks ISO 8583. Transmit only stores the caller's packed request
 * fields, the reversal type and a MAC key, and Receive builds a canned response from them together
 * with the shared tag store and the configuration. The constructor registers one callback for each
 * response field the simulator fills. Receive picks a bitmap string by transaction class or type
 * and asks the engine to pack it; the callbacks supply the field bytes and record values into a
 * MAC data object. If a MAC field came out, Receive computes a real MAC through the PIN pad and
 * puts it in field 64, then wraps the assembled message in an XML envelope with a two-byte length
 * prefix. Transmit must run before Receive, and amounts at or below a fixed threshold get
 * approval-style answers.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Serialization;

using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PTxCore;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

namespace TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO
{
    /// <summary>
    /// Implements the host communications interface without a network connection, so callers can
    /// drive it through the same Connect, Transmit, Receive and Disconnect sequence as a real host
    /// driver.
    /// </summary>
    public class GPIEastISOSimulate : IHostComms
    {
        /// <summary>
        /// Threshold for the transaction amount tag, which decides the simulated outcome. An amount
        /// of 1000 takes the approval paths in fields 31, 38, 39, 44, 55 and 56, and an amount of
        /// 1001 takes the decline or voice-call paths.
        /// </summary>
        private const int SimulatedApprovalMax = 1000;
        private TagsObject _tagsObj;
        private PTxCoreConfig _configObj;
        private IPINPad _pinpadObj;
        private HostEngineISO8583 _ISO8583;
        /// <summary>
        /// Collects numbered MAC input values during one Receive. It is cleared at the start of
        /// each Receive, slot 1 is seeded there, and the field callbacks fill slots 2 to 8.
        /// </summary>
        private ISO8583MACData _hostMessageMACData = new ISO8583MACData();
        /// <summary>
        /// Request fields from the last Transmit call, indexed by ISO8583Field. Several callbacks
        /// echo entries from it, so Receive before any Transmit has nothing to read.
        /// </summary>
        private byte[][] _packedRequestFields;
        private TxnClass _transactionClass;
        private TxnType _transactionType;
        private ReversalType _reversalType;
        /// <summary>
        /// MAC key passed to Transmit. Receive reloads it into the PIN pad after a sign-on response
        /// has loaded a generated session key.
        /// </summary>
        private string _originalMacKey;
        /// <summary>
        /// Set by the field 53 callback when it loads a generated key for a sign-on. Receive checks
        /// it after computing the MAC.
        /// </summary>
        private bool _restoreOriginalMACKey;
        /// <summary>
        /// Time-based code, HHmmss, produced by the message ID callback. Fields 44 and 56 reuse it,
        /// so they depend on that callback having run earlier in the same pack.
        /// </summary>
        private string _simulatedApprovalCode;

        /// <summary>
        /// Keeps the PIN pad, configuration and tag store for use by the field callbacks. The tag
        /// store supplies the class, type, amount and other transaction values for each simulated
        /// reply.
        /// </summary>
        public GPIEastISOSimulate(IPINPad pinpadObj, PTxCoreConfig configObj, TagsObject tagsObj)
        {
            _pinpadObj = pinpadObj;
            _configObj = configObj;
            _tagsObj = tagsObj;

            // The engine takes a binary bitmap format and one entry per field position from 0 to
            // 70, in that order, so each entry's position must match its field number. A null
            // entry registers no packing function for that field.
            _ISO8583 = new HostEngineISO8583
                (HostEngineISO8583.BitMapFormat.BinaryBitMap,
                new HostEngineISO8583.BitMapFunction(PackMessageID, null),                    //    0  message type ID
                null,                                                                         //    1  bit map
                null,                                                                         //    2  PAN
                new HostEngineISO8583.BitMapFunction(PackBitmap3ProcessingCode, null),        //    3  processing code
                new HostEngineISO8583.BitMapFunction(PackBitmap4TransactionAmount, null),     //    4  transaction amount
                null,                                                                         //    5
                null,                                                                         //    6
                null,                                                                         //    7  transmission date and time
                null,                                                                         //    8
                null,                                                                         //    9
                null,                                                                         //   10
                new HostEngineISO8583.BitMapFunction(PackBitmap11SystemTraceAuditNumber, null),//   11  system trace audit number 
                new HostEngineISO8583.BitMapFunction(PackBitmap12LocalTransactionDateTime, null),//12  time, local
                null,                                                                         //   13  date, effective
                null,                                                                         //   14  date, expiration
                null,                                                                         //   15  date, settlement
                null,                                                                         //   16  date, conversion
                null,                                                                         //   17  date, capture
                null,                                                                         //   18
                null,                                                                         //   19
                null,                                                                         //   20
                null,                                                                         //   21
                null,                                                                         //   22  entry mode
                null,                                                                         //   23  card sequence number
                null,                                                                         //   24  function code
                null,                                                                         //   25  message reason code
                null,                                                                         //   26
                null,                                                                         //   27
                null,                                                                         //   28
                null,                                                                         //   29
                null,                                                                         //   30
                new HostEngineISO8583.BitMapFunction(PackBitmap31AcquirerReferenceData, null),//   31  reference data
                null,                                                                         //   32
                null,                                                                         //   33
                null,                                                                         //   34
                null,                                                                         //   35
                null,                                                                         //   36
                null,                                                                         //   37  retrieval reference number
                new HostEngineISO8583.BitMapFunction(PackBitmap38ApprovalCode, null),         //   38  approval identification
                new HostEngineISO8583.BitMapFunction(PackBitmap39ActionCode, null),           //   39  response code
                null,                                                                         //   40
                null,                                                                         //   41  terminal identification
                null,                                                                         //   42  card acceptor identification
                null,                                                                         //   43
				new HostEngineISO8583.BitMapFunction(PackBitmap44AdditionalResponseData, null),     //   44  additional response data
                null,                                                                         //   45
                null,                                                                         //   46
                null,                                                                         //   47
				new HostEngineISO8583.BitMapFunction(PackBitmap48AdditionalDataPrivate, null),      //   48  additional data (private data)
				null,                                                                         //   49
                null,                                                                         //   50
                null,                                                                         //   51
                null,                                                                         //   52
                new HostEngineISO8583.BitMapFunction(PackBitmap53SecurityRelatedControlInformation, null), //   53  security related control information
                null,                                                                         //   54
                new HostEngineISO8583.BitMapFunction(PackBitmap55ChipCardData, null),         //   55  chip
                new HostEngineISO8583.BitMapFunction(PackBitmap56OriginalDataElements, null), //   56  original data elements 
                null,                                                                         //   57
                null,                                                                         //   58
                null,                                                                         //   59
                null,                                                                         //   60
                null,                                                                         //   61
                new HostEngineISO8583.BitMapFunction(PackBitmap62GlobalPaymentsData, null),   //   62  global payments data
                new HostEngineISO8583.BitMapFunction(PackBitmap63GlobalPaymentsAdditionalData, null),//63  global payments additional data
                new HostEngineISO8583.BitMapFunction(PackBitmap64MessageAuthenticationCode, null),  //   64  MAC
                null,                                                                         //   65
                null,                                                                         //   66
                null,                                                                         //   67
                null,                                                                         //   68
                null,                                                                         //   69
                null);                                                                        //   70
        }

        /// <summary>
        /// Holds no unmanaged resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Reports success without opening anything, because responses are generated locally.
        /// </summary>
        public bool Connect(params object[] connectParameters)
        {
            return true;
        }

        /// <summary>
        /// Raw byte transmission is not supported by the simulator and reports failure. Only the
        /// field-array overload feeds Receive.
        /// </summary>
        public bool Transmit(byte[] buffer)
        {
            return false;
        }

        /// <summary>
        /// Sends nothing. It stores the request fields, reversal type and original MAC key so the
        /// next Receive can echo and react to them. It always returns true.
        /// </summary>
        public bool Transmit(string originalMacKey, byte[][] packedRequestFields, ReversalType reversalType)
        {
            _originalMacKey = originalMacKey;
            _packedRequestFields = packedRequestFields;
            _reversalType = reversalType;
			
            return true;
        }

        /// <summary>
        /// Returns the length-prefixed XML envelope holding the simulated response, or null when
        /// the class is neither debit nor credit and the type is neither sign-on nor batch upload.
        /// </summary>
        public byte[] Receive()
        {
            // Class and type are read from the tag store on every call, and the callbacks use
            // these cached values during packing.
            _transactionClass = (TxnClass)_tagsObj.GetIntValue(TagsObject.Element._TxnClass);
            _transactionType = (TxnType)_tagsObj.GetIntValue(TagsObject.Element._TxnType);

            // Clearing first keeps MAC values from a previous Receive out of this response. Slot 1
            // is then seeded before the callbacks add their own slots.
            _hostMessageMACData.Clear();
            _hostMessageMACData.Set(1, "00");  // success

            // The bitmap string chosen here decides which registered fields the engine packs.
            // Debit and credit each use one fixed bitmap whatever the transaction type.
            if (_transactionClass == TxnClass.Debit)
                _ISO8583.Pack("3030000206100204");
            else if (_transactionClass == TxnClass.Credit)
                _ISO8583.Pack("3030000002110B05");
            else
            {
                // Classes other than debit and credit are only answered for sign-on and batch
                // upload. Any other type returns null without packing.
                if (_transactionType == TxnType.NetworkManagementSignOnRequest) _ISO8583.Pack("2030000002100801");
                else if (_transactionType == TxnType.NetworkManagementBatchUploadRequest) _ISO8583.Pack("2030000002100002");
                else return null;
            }

            // Field 64 is packed only when the TCP/IP encryption tag is on, because its callback
            // returns null otherwise. In that case no MAC is computed and no key is restored.
            if (_ISO8583.PackedFields[(int)ISO8583Field.MessageAuthenticationCode] != null)
            {
                string macDataString = _hostMessageMACData.GetDataElementString();

                // With no MAC data collected, the placeholder bytes from the field 64 callback
                // stay in place.
                if (macDataString.Length > 0)
                {
                    string macValue = _pinpadObj.GenerateMac(macDataString);

                    // An empty MAC from the PIN pad is treated as a failure and aborts the
                    // response with an operator message.
                    if (macValue.Length == 0) 
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.HostDriverPINPadMacFail));

                    // The MAC string is padded on the right with '0' to 16 characters before
                    // conversion. For example, "1A2B" becomes "1A2B000000000000".
                    _ISO8583.PackedFields[(int)ISO8583Field.MessageAuthenticationCode] = B2Utilities.StringToHexArray(macValue.PadRight(16, '0'));
                }

                // This runs after GenerateMac, so a sign-on MAC is computed under the key the
                // field 53 callback just loaded. The original key is reloaded only afterwards.
                if (_restoreOriginalMACKey) 
                    _pinpadObj.LoadSessionKeys(_originalMacKey, "", "");
            }

            // Assemble runs only after the MAC field has been replaced, so the real MAC ends up in
            // the output.
            return AddProtocol(_ISO8583.Assemble());
        }

        public bool Disconnect()
        {
            return true;
        }

        /// <summary>
        /// Descriptive name used wherever the connection is displayed or logged.
        /// </summary>
        public override string ToString()
        {
            return "Simulated Global Payments East ISO8583 TcpClient Connection";
        }

        /// <summary>
        /// Base64-encodes the ISO message into an envelope with client reference "000000",
        /// serializes it to XML, and prefixes a two-byte big-endian length that counts the prefix
        /// itself.
        /// </summary>
        private byte[] AddProtocol(byte[] hostMsg)
        {
            BinaryMsgResp txnResp = new BinaryMsgResp("000000", Convert.ToBase64String(hostMsg));

            string payload = SerializeData(txnResp);
            byte[] protocoledHostMsg = new byte[2 + payload.Length];

            // Example: a 300-character payload gives a total of 302, so the first byte is 302 /
            // 256 = 1 and the second is 302 % 256 = 46.
            protocoledHostMsg[0] = (byte)((payload.Length + 2) / 256);
            protocoledHostMsg[1] = (byte)((payload.Length + 2) % 256);

            // The buffer is sized from the string's character count, which matches the ASCII byte
            // count because the envelope holds base64 text and fixed values.
            Array.Copy(Encoding.ASCII.GetBytes(payload), 0, protocoledHostMsg, 2, payload.Length);

            return protocoledHostMsg;
        }

        /// <summary>
        /// Serializes any XmlSerializer-compatible object to XML without a declaration and without
        /// namespace attributes, with one element per line and CRLF line endings.
        /// </summary>
        private static string SerializeData<T>(T obj)
        {
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.OmitXmlDeclaration = true;
            writerSettings.NewLineChars = "\r\n";       // CRLF
            // Indent is on with empty indent characters, so each element starts a new CRLF line
            // with no leading spaces.
            writerSettings.NewLineHandling = NewLineHandling.Replace;
            writerSettings.IndentChars = "";
            writerSettings.Indent = true;

            // Mapping the empty prefix to the empty namespace stops the serializer from adding the
            // default xsi and xsd namespace declarations to the root.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            using (StringWriter strWriter = new StringWriter(System.Globalization.CultureInfo.InvariantCulture))
            {
                XmlWriter xw = XmlWriter.Create(strWriter, writerSettings);
                XmlSerializer ser = new XmlSerializer(typeof(T));
                ser.Serialize(xw, obj, ns);
                // Flushing pushes the writer's buffered output into the StringWriter, which would
                // otherwise be missing the end of the document when read.
                xw.Flush();

                // A trailing CRLF is appended after the last element, and AddProtocol counts it in
                // the length prefix.
                return strWriter.ToString() + "\r\n";
            }
        }

        /// <summary>
        /// Chooses the response message type. Checks run in this order: reversals first, then void
        /// and voice types, then credit with encryption on, then a general table. For example, a
        /// credit IssueRefund reversal gives "1210", and a debit Sale reversal gives "1410".
        /// </summary>
        private byte[] PackMessageID()
        {
            string messageID = "";

            if (_reversalType != ReversalType.None)
            {
                if (_transactionClass == TxnClass.Credit && _transactionType == TxnType.IssueRefund)
                    messageID = "1210";
                else
                    messageID = "1410";
            }
            else if (_transactionType == TxnType.Voice || _transactionType == TxnType.Void || _transactionType == TxnType.VoiceCompletion)
            {
                messageID = "1410";
            }
            else if (_transactionClass == TxnClass.Credit && _tagsObj.GetIntValue(TagsObject.Element._TCPIP_Encryption) == (int)TCPIP_Encryption.On)
            {
                // With encryption on, credit accepts only sale, refund, completion and voice
                // types. Voice and VoiceCompletion never reach this switch because the branch
                // above already caught them.
                switch (_transactionType)
                {
                    case TxnType.Sale:
                    case TxnType.IssueRefund:
                        messageID = "1210";
                        break;
                    case TxnType.Completion:
                        messageID = "1110";
                        break;
                    case TxnType.Voice:
                    case TxnType.VoiceCompletion:
                        messageID = "1410";
                        break;
                    default:
                        // Any type missing from the table aborts packing with the type name
                        // appended to the operator message.
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.HostDriverTransTypeInvalid) + ": " + _transactionType.ToString());
                }
            }
            else
            {
                switch (_transactionType)
                {
                    case TxnType.Sale:
                    case TxnType.IssueRefund:
                    case TxnType.PreAuth:
                    case TxnType.Return:
                    case TxnType.AddATip:
                    case TxnType.OfflineSaleCompletion:
                    case TxnType.OfflineSale:
                        messageID = "1210";
                        break;
                    case TxnType.Completion:
                    case TxnType.ReAuth:
                        messageID = "1110";
                        break;
                    case TxnType.MerchandiseReturn:
                        messageID = "1220";
                        break;
                    case TxnType.Voice:
                        messageID = "1210";
                        break;
                    // Reached by non-credit sign-on and batch-upload requests, whose bitmaps
                    // Receive chooses in its else branch.
                    case TxnType.NetworkManagementSignOnRequest:
                        messageID = "1814";
                        break;
                    case TxnType.NetworkManagementBatchUploadRequest:
                        messageID = "1510";
                        break;
                    default:
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.HostDriverTransTypeInvalid) + ": " + _transactionType.ToString());
                }
            }

            // Derived from the local time. At 14:05:09 the code is "140509", which fields 44 and
            // 56 later reuse. An unsupported type throws before this line, so the code is not
            // refreshed in that case.
            _simulatedApprovalCode = string.Format(CultureInfo.InvariantCulture, "{0:HHmmss}", DateTime.Now);
			
            return B2Utilities.StringToHexArray(messageID);
        }


        /// <summary>
        /// Echoes the request's processing code. Refund-type transactions keep the first four
        /// characters and end in "20", so "003000" becomes "003020". Those types need a request
        /// code of at least four characters, or Substring throws.
        /// </summary>
        private byte[] PackBitmap3ProcessingCode()
        {
            string processingCode = B2Utilities.HexArrayToString(_packedRequestFields[(int) ISO8583Field.ProcessingCode], 0, _packedRequestFields[(int) ISO8583Field.ProcessingCode].Length);

            if (_transactionType == TxnType.IssueRefund || _transactionType == TxnType.MerchandiseReturn)
                processingCode = processingCode.Substring(0, 4) + "20";

            return B2Utilities.StringToHexArray(processingCode);
        }


        /// <summary>
        /// Echoes the request amount. Void and voice-type responses leave the field out.
        /// </summary>
        private byte[] PackBitmap4TransactionAmount()
        {
            if (_transactionType == TxnType.Void || _transactionType == TxnType.Voice || _transactionType == TxnType.VoiceCompletion)
                return null;
            else
                return _packedRequestFields[(int) ISO8583Field.TransactionAmount];
        }


        /// <summary>
        /// The response carries the request's trace number unchanged.
        /// </summary>
        private byte[] PackBitmap11SystemTraceAuditNumber()
        {
            return _packedRequestFields[(int) ISO8583Field.SystemTraceAuditNumber];
        }


        /// <summary>
        /// Echoes the request's local date and time when present. Otherwise it uses the current
        /// time as yyMMddHHmmss.
        /// </summary>
        private byte[] PackBitmap12LocalTransactionDateTime()
        {
            if (_packedRequestFields[(int)ISO8583Field.LocalTransactionDateTime] != null)
                return _packedRequestFields[(int)ISO8583Field.LocalTransactionDateTime];

            return B2Utilities.StringToHexArray(string.Format(CultureInfo.InvariantCulture, "{0:yyMMddHHmmss}", DateTime.Now));				
        }

        /// <summary>
        /// Builds ASCII subfields behind a one-byte BCD length. Void and voice types get no field.
        /// </summary>
        private byte[] PackBitmap31AcquirerReferenceData()
        {
            if (_transactionType == TxnType.Void || _transactionType == TxnType.Voice || _transactionType == TxnType.VoiceCompletion)
                return null;

            MemoryStream referenceData = new MemoryStream();

            try
            {
                // Description              Type    Length  Data
                // Software name            aC      2       Version
                // host reference together  b0      7       time/date
                // format code              d5      1       5= added/accepted 
                // auth source code         e       1       0= terminal   5= voice call
                string software = "aC";
                referenceData.Write(Encoding.ASCII.GetBytes(software), 0, software.Length);

                // Gives "b000" followed by seconds, minutes and hours, then day, month and
                // two-digit year, for 16 characters in all.
                string hostRef = string.Format(CultureInfo.InvariantCulture, "b000{0:ssmmHH}{0:ddMMyy}", DateTime.Now);
                referenceData.Write(Encoding.ASCII.GetBytes(hostRef), 0, hostRef.Length);

                string accepted = "d5";
                referenceData.Write(Encoding.ASCII.GetBytes(accepted), 0, accepted.Length);

                string authSource = "e";
                // The threshold picks the terminal or voice-call source from the comment above, so
                // over-limit amounts are reported as voice referrals.
                if (_tagsObj.GetIntValue(TagsObject.Element._TxnAmount) <= SimulatedApprovalMax)
                    authSource += "00";     // (0=terminal)
                else
                    authSource += "05";     // (5=voice call)

                referenceData.Write(Encoding.ASCII.GetBytes(authSource), 0, authSource.Length);

                // Example: 2 + 16 + 2 + 3 = 23 bytes of data, so the length byte is BCD 0x23 and
                // the field is 24 bytes long.
                byte[] referenceDataField = new byte[1 + referenceData.Length];
                referenceDataField[0] = B2Utilities.IntToBCD((int)referenceData.Length);
                Array.Copy(referenceData.ToArray(), 0, referenceDataField, 1, referenceData.Length);

                return referenceDataField;
            }
            finally
            {
                // The finally block disposes the stream on both the return and any exception.
                if (referenceData != null) referenceData.Dispose();
            }
        }

        /// <summary>
        /// Checks run in priority order. Void and voice types get no field. Merchandise returns get
        /// a fixed code. Otherwise any processor approval code from the tag store is echoed. If
        /// there is none, amounts at or below the threshold get a fixed code, and larger ones get
        /// no field.
        /// </summary>
        private byte[] PackBitmap38ApprovalCode()
        {
            if (_transactionType == TxnType.Void || _transactionType == TxnType.Voice ||
                _transactionType == TxnType.VoiceCompletion)
                return null;

            string approvalCode = _tagsObj.GetStringValue(TagsObject.Element._ProcessorApprovalCode);

            if (_transactionType == TxnType.MerchandiseReturn)
                return Encoding.ASCII.GetBytes("000011");

            if (approvalCode.Length != 0)
                return Encoding.ASCII.GetBytes(approvalCode);

            if (_tagsObj.GetIntValue(TagsObject.Element._TxnAmount) <= SimulatedApprovalMax)
                return Encoding.ASCII.GetBytes("XX1000");

            return null;
        }

        /// <summary>
        /// Checks run in order and the first match wins. For example, a credit sale of 500 gives
        /// "0P1", the same sale of 1500 gives "005", and any prepaid transaction gives "0P1" before
        /// the amount is looked at.
        /// </summary>
        private byte[] PackBitmap39ActionCode()
        {
            if (_transactionClass == TxnClass.Prepaid)
                return Encoding.ASCII.GetBytes("0P1");
			
            if (_transactionType == TxnType.MerchandiseReturn || _transactionType == TxnType.NetworkManagementBatchUploadRequest)
                return Encoding.ASCII.GetBytes("000");

            if (_transactionType == TxnType.Void || _transactionType == TxnType.Voice || _transactionType == TxnType.VoiceCompletion)
                return Encoding.ASCII.GetBytes("006");

            if (_tagsObj.GetIntValue(TagsObject.Element._TxnAmount) > SimulatedApprovalMax)
                return Encoding.ASCII.GetBytes("005");

            if (_transactionClass == TxnClass.Credit)
                return Encoding.ASCII.GetBytes("0P1");
            else
                return Encoding.ASCII.GetBytes("000");
        }

        /// <summary>
        /// Builds response text from the class, reversal state, encryption tag and amount, appends
        /// a fixed trailer for most types, and prefixes a one-byte BCD length.
        /// </summary>
        private byte[] PackBitmap44AdditionalResponseData()
        {
            string text = "";
            // The language digit is inserted only into the encrypted credit text, with "1" for
            // French and "0" for anything else.
            string language = "0";
            if (_configObj.Merchant.Language == Language.French)
                language = "1";

            if (_transactionClass == TxnClass.Debit)
            {
                if (_reversalType != ReversalType.None)
                    text += "APPROVED";
                else if (_transactionType == TxnType.Void || _transactionType == TxnType.Voice || _transactionType == TxnType.VoiceCompletion)
                {
                    text += "REVERSED";
                }
                else if (_tagsObj.GetIntValue(TagsObject.Element._TxnAmount) <= SimulatedApprovalMax)
                    text += "AP";
                else
                    text += "TRY AGAIN";
            }
            else if (_transactionClass == TxnClass.Credit)
            {
                if (_reversalType != ReversalType.None)
                    text += "APPROVED";
                else if (_tagsObj.GetIntValue(TagsObject.Element._TCPIP_Encryption) == (int)TCPIP_Encryption.On)
                {
                    if (_tagsObj.GetIntValue(TagsObject.Element._TxnAmount) <= SimulatedApprovalMax)
                        text += "APPROVED        00" + language + "APPROVED " + _simulatedApprovalCode;
                    else
                        text += "DECLINED     06" + language + "DECLINED        B";
                }
                else
                {
                    if (_tagsObj.GetIntValue(TagsObject.Element._TxnAmount) <= SimulatedApprovalMax)
                        text += "APPROVED";
                    else
                        text += "DECLINED";
                }
            }
            else if (_transactionClass == TxnClass.Prepaid)
            {
                text += "APPROVED";
            }

            // Sign-on, void and voice types get no trailer. Batch upload and every other type get
            // the same separator-delimited trailer.
            switch (_transactionType)
            {
                case TxnType.NetworkManagementSignOnRequest: break;
                case TxnType.NetworkManagementBatchUploadRequest:
                    text += "0028?0025?14500";
                    break;
                case TxnType.Void:
                case TxnType.Voice:
                case TxnType.VoiceCompletion: break;
                default:
                    text += "0028?0025?14500";
                    break;
            }
			
            // Question marks serve as placeholders for the 0x1C field separator so the literals
            // stay readable.
            text = text.Replace('?', '\u001C');
			
            byte[] fieldData = new byte[1 + text.Length];
            // One BCD byte holds lengths 0 to 99. For example, a debit sale of 500 gives "AP" plus
            // the 15-character trailer, so the length byte is BCD 0x17.
            fieldData[0] = B2Utilities.IntToBCD(text.Length);

            Array.Copy(Encoding.ASCII.GetBytes(text), 0, fieldData, 1, text.Length);

            return fieldData;
        }


        /// <summary>
        /// Fixed text with two field separators behind a two-byte BCD length. Its 9 characters give
        /// length bytes 0x00 and 0x09.
        /// </summary>
        private byte[] PackBitmap48AdditionalDataPrivate()
        {
            string text = "00?00?001".Replace('?', '\u001C');

            // Sets MAC slot 4. The field 64 callback also writes slot 4 for sign-on, and whichever
            // callback runs later decides the value.
            _hostMessageMACData.Set(4, "001");

            byte[] fieldData = new byte[2 + text.Length];
            fieldData[0] = B2Utilities.IntToBCD(text.Length / 100);
            fieldData[1] = B2Utilities.IntToBCD(text.Length % 100);

            Array.Copy(Encoding.ASCII.GetBytes(text), 0, fieldData, 2, text.Length);

            return fieldData;
        }

        /// <summary>
        /// For sign-on, generates three 16-character key strings from the current time, the date
        /// and six digits of the tick count. It records them in MAC slots 6, 8 and 7 and loads the
        /// first into the PIN pad. For credit it returns only two separators, and any other case
        /// gets no field.
        /// </summary>
        private byte[] PackBitmap53SecurityRelatedControlInformation()
        {
            string sessionKeyControl = "";

            if (_transactionType == TxnType.NetworkManagementSignOnRequest)
            {
                string sessionTime = string.Format(CultureInfo.InvariantCulture, "{0:HHmmss}", DateTime.Now);
                string sessionDate = string.Format(CultureInfo.InvariantCulture, "{0:yyMMdd}", DateTime.Now);
                // Takes six digits starting at index 11 of the tick count's decimal string. The
                // tick count's digit string must therefore be at least 17 characters long, or
                // Substring throws.
                string seed = DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture).Substring(11, 6);
                string macKey = "A" + seed.Trim() + "BC" + sessionDate.Trim() + "D";
                string pinKey = "A" + sessionTime.Trim() + "CD" + seed.Trim() + "E";
                string txnKey = "A" + sessionDate.Trim() + "DE" + sessionTime.Trim() + "F";

                _hostMessageMACData.Set(6, pinKey);
                _hostMessageMACData.Set(8, macKey);
                _hostMessageMACData.Set(7, txnKey);

                // This replaces the PIN pad's session key before the MAC is generated in Receive.
                // The flag below makes Receive reload the Transmit key afterwards.
                _pinpadObj.LoadSessionKeys(pinKey, "", "");
                _restoreOriginalMACKey = true;

                // Three 16-character keys plus two separators give 50 characters, so the length
                // byte is BCD 0x50.
                sessionKeyControl = pinKey + '?' + macKey + '?' + txnKey;
                sessionKeyControl = sessionKeyControl.Replace('?', '\u001C');
            }
            else if (_transactionClass == TxnClass.Credit)
            {
                sessionKeyControl = "??".Replace('?', '\u001C');
            }
            else
                return null;
			
            byte[] fieldData = new byte[1 + sessionKeyControl.Length];
            fieldData[0] = B2Utilities.IntToBCD(sessionKeyControl.Length);

            Array.Copy(Encoding.ASCII.GetBytes(sessionKeyControl), 0, fieldData, 1, sessionKeyControl.Length);

            return fieldData;
        }

        /// <summary>
        /// Returns chip data only for chip-read cards whose authentication-method tag equals 1. The
        /// data is a single tag-length-value item whose two-digit value depends on the amount
        /// threshold.
        /// </summary>
        private byte[] PackBitmap55ChipCardData()
        {
            CardEntryMethod cardEntryMethod = (CardEntryMethod)_tagsObj.GetIntValue(TagsObject.Element._CardEntryMethod);

            if (cardEntryMethod != CardEntryMethod.ICC)
                return null;

            if (_tagsObj.GetIntValue(TagsObject.Element._CardApplicationAuthenticationMethod) != 1)
            {
                return null;
            }
            else
            {
                string chipData = "";

                // At or below the threshold, the item is "8A0100". Its 6 hex characters are 3
                // bytes, so the length bytes become 0x00 and 0x03.
                if (_tagsObj.GetIntValue(TagsObject.Element._TxnAmount) <= SimulatedApprovalMax)
                    chipData += AddTagLengthBcdStringValue(0x8A, "00");
                else
                    chipData += AddTagLengthBcdStringValue(0x8A, "05");

                // length
                int valueLength = chipData.Length / 2;

                byte[] fieldData = new byte[2 + valueLength];
                fieldData[0] = B2Utilities.IntToBCD((chipData.Length / 2) / 100);
                fieldData[1] = B2Utilities.IntToBCD((chipData.Length / 2) % 100);

                Array.Copy(B2Utilities.StringToHexArray(chipData), 0, fieldData, 2, valueLength);

                return fieldData;
            }
        }


        /// <summary>
        /// Builds account type, prior approval and 12 spaces, separated by 0x1C, behind a one-byte
        /// BCD length. It also records the prior approval in MAC slot 5.
        /// </summary>
        private byte[] PackBitmap56OriginalDataElements()
        {
            string typeOfAccount = "";
            DebitAccountType accountType = (DebitAccountType)_tagsObj.GetIntValue(TagsObject.Element._DebitAccountType);

            // Chequing maps to "10", savings to "20" and any other account type to "00", each
            // followed by a separator placeholder.
            if (accountType == DebitAccountType.Chequing)
                typeOfAccount += "10?";
            else if (accountType == DebitAccountType.Saving)
                typeOfAccount += "20?";
            else
                typeOfAccount += "00?";

            string priorAuth = _tagsObj.GetStringValue(TagsObject.Element._ProcessorApprovalCode);

            // A request approval code is replaced by the simulated code at or below the threshold,
            // or by six spaces above it. An empty code stays empty.
            if (priorAuth.Length != 0)
            {
                if (_tagsObj.GetIntValue(TagsObject.Element._TxnAmount) <= SimulatedApprovalMax)
                    priorAuth = _simulatedApprovalCode;
                else
                    priorAuth = "      ";
            }

            typeOfAccount += priorAuth + "?";

            // The MAC slot gets the approval padded with spaces to 8 characters, so an empty code
            // becomes eight spaces.
            _hostMessageMACData.Set(5, priorAuth.PadRight(8, ' '));

            typeOfAccount += "            ";      // unused 12
          	
            typeOfAccount = typeOfAccount.Replace('?', '\u001C');

            byte[] fieldData = new byte[1 + typeOfAccount.Length];
            // Example: "10" plus a separator, a 6-character code, a separator and 12 spaces gives
            // 22 characters, so the length byte is BCD 0x22. With an empty code it is 0x16.
            fieldData[0] = B2Utilities.IntToBCD(typeOfAccount.Length);

            Array.Copy(Encoding.ASCII.GetBytes(typeOfAccount), 0, fieldData, 1, typeOfAccount.Length);

            return fieldData;
        }

        /// <summary>
        /// Returns a time-based 6-character invoice number behind a two-byte BCD length of 0x00 and
        /// 0x06. Debit types other than sale, completion and add-a-tip get no field, and so do
        /// credit types other than sale and refund. Other classes always get the field.
        /// </summary>
        private byte[] PackBitmap62GlobalPaymentsData()
        {
            if (_transactionClass == TxnClass.Debit && 
                _transactionType != TxnType.Sale && _transactionType != TxnType.Completion && _transactionType != TxnType.AddATip)
                return null;
            else if (_transactionClass == TxnClass.Credit && 
                _transactionType != TxnType.Sale && _transactionType != TxnType.IssueRefund)
                return null;

            string invoice = string.Format(CultureInfo.InvariantCulture, "{0:ssmmHH}", DateTime.Now);

            byte[] fieldData = new byte[2 + invoice.Length];
            fieldData[0] = B2Utilities.IntToBCD(invoice.Length / 100);
            fieldData[1] = B2Utilities.IntToBCD(invoice.Length % 100);

            Array.Copy(Encoding.ASCII.GetBytes(invoice), 0, fieldData, 2, invoice.Length);

            return fieldData;
        }


        /// <summary>
        /// Batch Upload fields: 
        ///     credit purchase count, credit purchase totals,
        ///     credit return count, credit return totals,
        ///     debit purchase count, debit purchase totals,
        ///     debit return count, debit return totals
        /// </summary>
        private byte[] PackBitmap63GlobalPaymentsAdditionalData()
        {
            // Only batch upload responses carry totals. They are read from XML stored in the batch
            // totals tag.
            if (_transactionType != TxnType.NetworkManagementBatchUploadRequest)
                return null;

            GPIEastISOBatchTotals txnTotals = B2Utilities.DeserializeData<GPIEastISOBatchTotals>(_tagsObj.GetStringValue(TagsObject.Element._BatchTotals));
            // The first count/total pair has no leading separator and each later pair starts with
            // one, so four pairs are joined by seven 0x1C separators.
            string text = string.Format(CultureInfo.InvariantCulture, "{1}{0}{2}", '\u001C', txnTotals.CreditPurchaseCount, txnTotals.CreditPurchaseTotal);
            text += string.Format(CultureInfo.InvariantCulture, "{0}{1}{0}{2}", '\u001C', txnTotals.CreditReturnCount, txnTotals.CreditReturnTotal);
            text += string.Format(CultureInfo.InvariantCulture, "{0}{1}{0}{2}", '\u001C', txnTotals.DebitPurchaseCount, txnTotals.DebitPurchaseTotal);
            text += string.Format(CultureInfo.InvariantCulture, "{0}{1}{0}{2}", '\u001C', txnTotals.DebitReturnCount, txnTotals.DebitReturnTotal);
            
            byte[] fieldData = new byte[2 + text.Length];
            fieldData[0] = B2Utilities.IntToBCD(text.Length / 100);
            fieldData[1] = B2Utilities.IntToBCD(text.Length % 100);

            Array.Copy(Encoding.ASCII.GetBytes(text), 0, fieldData, 2, text.Length);

            return fieldData;
        }


        /// <summary>
        /// Packs the field only when the encryption tag is on. It records the terminal ID, padded
        /// to 16 characters, and a per-type code into MAC slots 2 and 3, then returns a
        /// placeholder. Completion and unlisted types leave slot 3 unset. Receive treats the
        /// non-null placeholder as the signal to generate a MAC and overwrites it.
        /// </summary>
        private byte[] PackBitmap64MessageAuthenticationCode()
        {
            if (_tagsObj.GetIntValue(TagsObject.Element._TCPIP_Encryption) != (int)TCPIP_Encryption.On)
                return null;

            _hostMessageMACData.Set(2, _configObj.Host.TerminalID.PadRight(16, ' '));

            switch (_transactionType)
            {
                case TxnType.Sale: _hostMessageMACData.Set(3, "00"); break;
                case TxnType.IssueRefund: _hostMessageMACData.Set(3, "04"); break;
                case TxnType.Void:
                case TxnType.Voice: _hostMessageMACData.Set(3, "11"); break;
                case TxnType.VoiceCompletion: _hostMessageMACData.Set(3, "12"); break;
                case TxnType.NetworkManagementSignOnRequest: _hostMessageMACData.Set(3, "95"); break;
                case TxnType.Completion: break;
            } // no default case

            if (_transactionType == TxnType.NetworkManagementSignOnRequest)
                _hostMessageMACData.Set(4, "007");

            return Encoding.ASCII.GetBytes("<??>");
        }

        /// <summary>
        /// Builds a hex TLV string. The tag is written in hex, the length is the value's character
        /// count divided by two as two hex digits, and the value follows. For example, 0x8A with
        /// "05" gives "8A0105". An empty value returns an empty string so no item is added.
        /// </summary>
        private static string AddTagLengthBcdStringValue(int tag, string value)
        {
            if (value.Length == 0)
                return "";
            else
                return string.Format(CultureInfo.InvariantCulture, "{0:X}{1}{2}", tag, (value.Length / 2).ToString("X", CultureInfo.InvariantCulture).PadLeft(2, '0'), value);
        }


		/// <summary>
		/// XML envelope that carries the base64 ISO response. SerializeData writes it with element
		/// names taken from the attributes below.
		/// </summary>
		[XmlRoot("BinaryMsgResp")]
		public class BinaryMsgResp
		{
			private string _version;
			private string _clientRefNumber;
			private string _statusCode;
			private string _isPayloadBase64;
			private string _payload;

			[XmlElement("Version")]
			public string Version
			{
				get { return _version; }
				set { _version = value; }
			}
			[XmlElement("ClientRefNumber")]
			public string ClientRefNumber
			{
				get { return _clientRefNumber; }
				set { _clientRefNumber = value; }
			}
			[XmlElement("StatusCode")]
			public string StatusCode
			{
				get { return _statusCode; }
				set { _statusCode = value; }
			}
			[XmlElement("IsPayloadBase64")]
			public string IsPayloadBase64
			{
				get { return _isPayloadBase64; }
				set { _isPayloadBase64 = value; }
			}
			[XmlElement("Payload")]
			public string Payload
			{
				get { return _payload; }
				set { _payload = value; }
			}
			/// <summary>
			/// XmlSerializer needs a public parameterless constructor to create this type.
			/// </summary>
			public BinaryMsgResp()
			{
			}

			/// <summary>
			/// Fixes version "2.0", status "0" and the base64 flag "1". Only the client reference
			/// and the payload come from the caller.
			/// </summary>
			public BinaryMsgResp(string clientRefNumber, string payload)
			{
				_version = "2.0";
				_statusCode = "0";
				_clientRefNumber = clientRefNumber;
				_isPayloadBase64 = "1";
				_payload = payload;
			}
		}	// BinaryMsgResp

    }
}
