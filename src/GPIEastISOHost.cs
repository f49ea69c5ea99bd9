/*
 * Runs transactions, adjustments, reversals, key exchange and end-of-day settlement against an ISO
 * 8583 host. Transaction, Adjustment, Reversal and Settlement each read class and type from the
 * shared tags, then loop: pack a request through HostEngineISO8583 with the per-field callbacks
 * wired in the constructor, wrap it in a length-prefixed XML envelope, send it, unwrap and unpack
 * the reply into tags, and repeat while RetryTransactionRequired asks. The callbacks share
 * _reversalType, _completedRetries, _hostMessageMACData and _hostTagData. Open must run first,
 * since it loads the driver record most fields read; Close writes keys, counters and any unsent
 * reversal back.
 */
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

namespace TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO
{
    /// <summary>
    /// Fields used here but not declared, such as _tagsObj, _configObj, _pinpadObj, _reversalType,
    /// _transactionClass, _transactionType and the three session keys, come from the base class;
    /// the explicit IHost members at the end forward to it as well.
    /// </summary>
    public class GPIEastISOHost : HostBase, IHost
    {
        public const string Name = "Global Payments East ISO Host";
        /// <summary>
        /// ShortName prefixes the event log lines this driver writes, such as the MAC, sequence and
        /// PIN retry messages and the connect and transmit errors.
        /// </summary>
        public const string ShortName = "GPIEastISO";

        /// <summary>
        /// Hex bitmap strings passed to _iso8583.Pack to choose which field callbacks make up a
        /// request; credit, debit and EBT requests each have their own, and BuildReversal reuses
        /// the debit or the credit one. A field a bitmap names can still be left out, because its
        /// pack callback may return null.
        /// </summary>
        private const string CreditBitMap = "7024448724511E2A0000000000000004";
        private const string DebitBitMap = "703004852C401E2B";
        private const string EbtBitMap = "7034440124401C2A";
        /// <summary>
        /// Used only by BuildAdminRequest: the key exchange bitmap for KeyExchange, the balance
        /// bitmap for every end-of-day request that is not an upload, and the upload bitmap once
        /// Retry.BatchUpload is set.
        /// </summary>
        private const string KeyExchangeBitMap = "2030050100400022";
        private const string BalanceBitmap = "2020000100400022";
        private const string BatchUploadBitmap = "202000010040023A0000000000000100";
        /// <summary>
        /// ISO 8583 engine built at the end of the constructor; its PackedFields array is read and
        /// patched between Pack and Assemble, and HostTransmit hands it to the simulator.
        /// </summary>
        private HostEngineISO8583 _iso8583;
        /// <summary>
        /// Numbered MAC input elements collected while fields are packed or unpacked; the builders
        /// clear it and set element 1 before Pack, the debit and reversal builders turn it into the
        /// request MAC, and ParseResponse checks the response MAC against it.
        /// </summary>
        private ISO8583MACData _hostMessageMACData;
        private GPIEastISODriverConfig _driverPropertiesRecord;
        private GPIEastISOCustomHostTagData _hostTagData;
        /// <summary>
        /// Response MAC taken from field 64 by UnpackBitmap64MessageAuthenticationCode;
        /// ParseResponse empties it before unpacking, so a reply without field 64 skips MAC
        /// verification.
        /// </summary>
        private string _hostResponseMAC;
        /// <summary>
        /// One flag per Retry member, cleared at the start of each public operation;
        /// RetryTransactionRequired sets them and several pack callbacks read them to vary the next
        /// request.
        /// </summary>
        private System.Collections.BitArray _completedRetries;

        /// <summary>
        /// Per-terminal setting read from the driver record; field 61 sends aR or aF and the
        /// settlement form of field 63 sends 2R or 2F according to it, and field 22 consults it for
        /// manual entries.
        /// </summary>
        public enum MarketIndicator
        {
            Retail = 0,
            Restaurant
        }

        /// <summary>
        /// Bit positions in _completedRetries; the Mac and Pin pairs allow two attempts each,
        /// Sequence and DuplicateTxn one, and Settlement and BatchUpload mark which end-of-day
        /// stage the next request belongs to.
        /// </summary>
        private enum Retry
        {
            DuplicateTxn,
            Mac1,
            Mac2,
            Sequence,
            Pin1,
            Pin2,
            Settlement,
            BatchUpload
        }

        /// <summary>
        /// XML envelope that AddProtocol serializes around each Base64-encoded ISO request; the
        /// element names given by the attributes are the names that go on the wire.
        /// </summary>
        [System.Xml.Serialization.XmlRoot("BinaryMsgReq")]
        public class BinaryMsgReq
        {
            private string _version;
            [System.Xml.Serialization.XmlElement("Version")]
            public string Version
            {
                get { return _version; }
                set { _version = value; }
            }

            private string _msgSet;
            [System.Xml.Serialization.XmlElement("MsgSet")]
            public string MsgSet
            {
                get { return _msgSet; }
                set { _msgSet = value; }
            }

            private string _processMode;
            [System.Xml.Serialization.XmlElement("ProcessMode")]
            public string ProcessMode
            {
                get { return _processMode; }
                set { _processMode = value; }
            }

            private string _clientRefNumber;
            [System.Xml.Serialization.XmlElement("ClientRefNumber")]
            public string ClientRefNumber
            {
                get { return _clientRefNumber; }
                set { _clientRefNumber = value; }
            }

            private string _isPayloadBase64;
            [System.Xml.Serialization.XmlElement("IsPayloadBase64")]
            public string IsPayloadBase64
            {
                get { return _isPayloadBase64; }
                set { _isPayloadBase64 = value; }
            }

            private string _payload;
            [System.Xml.Serialization.XmlElement("Payload")]
            public string Payload
            {
                get { return _payload; }
                set { _payload = value; }
            }

            /// <summary>
            /// Parameterless constructor that XmlSerializer needs to create the type.
            /// </summary>
            public BinaryMsgReq()
            {
            }

            public BinaryMsgReq(
                string processMode,
                string clientRefNumber,
                string payload
            )
            {
                // Version, message set and payload flag are fixed; the flag is 1 because
                // AddProtocol always supplies a Base64 payload.
                _version = "2.0";
                _msgSet = "ISO-EAST";
                _processMode = processMode;
                _clientRefNumber = clientRefNumber;
                _isPayloadBase64 = "1";
                _payload = payload;
            }
        }

        /// <summary>
        /// Envelope that RemoveProtocol deserializes from a reply; only IsPayloadBase64 and Payload
        /// are read, and the payload is Base64-decoded only when the flag is exactly 1.
        /// </summary>
        [System.Xml.Serialization.XmlRoot("BinaryMsgResp")]
        public class BinaryMsgResp
        {
            private string _version;
            [System.Xml.Serialization.XmlElement("Version")]
            public string Version
            {
                get { return _version; }
                set { _version = value; }
            }

            private string _clientRefNumber;
            [System.Xml.Serialization.XmlElement("ClientRefNumber")]
            public string ClientRefNumber
            {
                get { return _clientRefNumber; }
                set { _clientRefNumber = value; }
            }

            private string _statusCode;
            [System.Xml.Serialization.XmlElement("StatusCode")]
            public string StatusCode
            {
                get { return _statusCode; }
                set { _statusCode = value; }
            }

            private string _isPayloadBase64;
            [System.Xml.Serialization.XmlElement("IsPayloadBase64")]
            public string IsPayloadBase64
            {
                get { return _isPayloadBase64; }
                set { _isPayloadBase64 = value; }
            }

            private string _payload;
            [System.Xml.Serialization.XmlElement("Payload")]
            public string Payload
            {
                get { return _payload; }
                set { _payload = value; }
            }

            public BinaryMsgResp()
            {
            }
        }

        /// <summary>
        /// One upload unit built by BuildDetailRecords: DetailRecord is the comma-separated line
        /// sent in field 61, and EmvRecord the hex EMV block sent in field 55, 60 or 120 according
        /// to the record's position among the three sent in one message.
        /// </summary>
        private class BatchUploadRecord
        {
            public string DetailRecord = "";
            public string EmvRecord = "";

            public BatchUploadRecord()
            {
            }
        }

        /// <summary>
        /// Records still to upload in the current settlement; BuildAdminRequest removes up to three
        /// after each upload request is packed, and RetryTransactionRequired keeps the loop going
        /// while any remain.
        /// </summary>
        private System.Collections.Generic.List<BatchUploadRecord> _batchUploadRecordList;
        /// <summary>
        /// Counter appended to field 63 of each upload request; it starts at 1 per driver instance
        /// and is advanced after every use.
        /// </summary>
        private int _batchUploadSequenceNumber;

        /// <summary>
        /// Driver constructor
        /// </summary>
        /// <param name="configObj">PTxCore configuration object</param>
        /// <param name="tagsObj">Tag parameter list sent by application</param>
        /// <param name="pinPadObj">Attached PIN pad reference</param>
        public GPIEastISOHost(PTxCoreConfig configObj, TagsObject tagsObj, IPINPad pinPadObj)
            : base(configObj, tagsObj, pinPadObj)
        {
            // Per-instance state starts empty: no response MAC yet, no retries done, and upload
            // numbering from 1.
            _hostMessageMACData = new ISO8583MACData();
            _hostResponseMAC = "";
            // The BitArray length is the number of Retry names, so adding a Retry member gives it
            // a bit without changing this line.
            _completedRetries = new System.Collections.BitArray(System.Enum.GetNames(typeof(Retry)).Length, false);
            _batchUploadSequenceNumber = 1;
            _sslType = AcquirerSslType.BasicSsl;

            _hostTagData = new GPIEastISOCustomHostTagData();

            // Create Receipt object
            _receiptObj = new GPIEastISOReceipt(configObj);
            // Printer events raised by the receipt object, and by the report object below, are
            // routed into TriggerPrinterEvent.
            _receiptObj.PrinterEvent += new System.EventHandler<PrinterEventArgs>(TriggerPrinterEvent);

            // Create Settlement report object
            _reportsObj = new GPIEastISOSettlementReport(_configObj);
            _reportsObj.PrinterEvent += new System.EventHandler<PrinterEventArgs>(TriggerPrinterEvent);

            // Create host connection comms object
            if (_configObj.Host.EnableHostSimulate)
                _hostConnection = new GPIEastISOSimulate(_pinpadObj, _configObj, _tagsObj);
            else
                _hostConnection = new HostCommsTcpClient(_configObj.Host.HostTimeout, _configObj.Host.EnableSSL, false);

            // Create ISO8583 host interface
            HostEngineISO8583.BitMapFormat iso8583BitMapFormat = HostEngineISO8583.BitMapFormat.BinaryBitMap;
            // Slot 0 holds the message type handlers and every other slot is indexed by field
            // number, so 127 slots reach field 126; slots left null, such as 1, have no handler
            // here.
            HostEngineISO8583.BitMapFunction[] iso8583BitMapFunction = new HostEngineISO8583.BitMapFunction[127];
            // Each entry pairs a pack callback, which returns the field bytes or null to leave the
            // field out, with an unpack callback, which reads from the given response index and
            // returns the number of bytes it consumed.
            iso8583BitMapFunction[0] = new HostEngineISO8583.BitMapFunction(PackMessageID, UnpackMessageID);
            iso8583BitMapFunction[2] = new HostEngineISO8583.BitMapFunction(PackBitmap2PAN, UnpackBitmap2PAN);
            iso8583BitMapFunction[3] = new HostEngineISO8583.BitMapFunction(PackBitmap3ProcessingCode, UnpackBitmap3ProcessingCode);
            iso8583BitMapFunction[4] = new HostEngineISO8583.BitMapFunction(PackBitmap4TransactionAmount, UnpackBitmap4TransactionAmount);
            iso8583BitMapFunction[11] = new HostEngineISO8583.BitMapFunction(PackBitmap11SystemTraceAuditNumber, UnpackBitmap11SystemTraceAuditNumber);
            iso8583BitMapFunction[12] = new HostEngineISO8583.BitMapFunction(PackBitmap12LocalTransactionDateTime, UnpackBitmap12LocalTransactionDateTime);
            iso8583BitMapFunction[14] = new HostEngineISO8583.BitMapFunction(PackBitmap14CardExpiryDate, UnpackBitmap14CardExpiryDate);
            iso8583BitMapFunction[18] = new HostEngineISO8583.BitMapFunction(PackBitmap18MerchantCatagoryCode, UnpackBitmap18MerchantCatagoryCode);
            iso8583BitMapFunction[22] = new HostEngineISO8583.BitMapFunction(PackBitmap22POSEntryMode, UnpackBitmap22POSEntryMode);
            // Fields 24, 25, 30, 52, 60, 61, 120 and 126 are only ever sent, so they get no unpack
            // handler.
            iso8583BitMapFunction[24] = new HostEngineISO8583.BitMapFunction(PackBitmap24FunctionCode, null);
            iso8583BitMapFunction[25] = new HostEngineISO8583.BitMapFunction(PackBitmap25ReversalReasonCode, null);
            iso8583BitMapFunction[30] = new HostEngineISO8583.BitMapFunction(PackBitmap30OriginalAuthorizedAmount, null);
            iso8583BitMapFunction[31] = new HostEngineISO8583.BitMapFunction(PackBitmap31AcquirerReferenceData, UnpackBitmap31AcquirerReferenceData);
            iso8583BitMapFunction[32] = new HostEngineISO8583.BitMapFunction(PackBitmap32AcquirerInstitutionID, UnpackBitmap32AcquirerInstitutionID);
            iso8583BitMapFunction[35] = new HostEngineISO8583.BitMapFunction(PackBitmap35Track2Data, UnpackBitmap35Track2Data);
            iso8583BitMapFunction[37] = new HostEngineISO8583.BitMapFunction(PackBitmap37RetrievalReferenceNumber, UnpackBitmap37RetrievalReferenceNumber);
            iso8583BitMapFunction[38] = new HostEngineISO8583.BitMapFunction(PackBitmap38ApprovalCode, UnpackBitmap38ApprovalCode);
            // Fields 39, 56 and 62 are only read from replies; field 39 supplies the action code
            // that ParseResponse and RetryTransactionRequired act on.
            iso8583BitMapFunction[39] = new HostEngineISO8583.BitMapFunction(null, UnpackBitmap39ActionCode);
            iso8583BitMapFunction[42] = new HostEngineISO8583.BitMapFunction(PackBitmap42CardAcceptorIDCode, UnpackBitmap42CardAcceptorIDCode);
            iso8583BitMapFunction[44] = new HostEngineISO8583.BitMapFunction(PackBitmap44AdditionalResponseData, UnpackBitmap44AdditionalResponseData);
            iso8583BitMapFunction[48] = new HostEngineISO8583.BitMapFunction(PackBitmap48AdditionalDataPrivate, UnpackBitmap48AdditionalDataPrivate);
            iso8583BitMapFunction[52] = new HostEngineISO8583.BitMapFunction(PackBitmap52PINData, null);
            iso8583BitMapFunction[53] = new HostEngineISO8583.BitMapFunction(PackBitmap53SecurityRelatedControlInformation, UnpackBitmap53SecurityRelatedControlInformation);
            iso8583BitMapFunction[54] = new HostEngineISO8583.BitMapFunction(PackBitmap54AdditionalAmount, UnpackBitmap54AdditionalAmount);
            iso8583BitMapFunction[55] = new HostEngineISO8583.BitMapFunction(PackBitmap55ChipCardData, UnpackBitmap55ChipCardData);
            iso8583BitMapFunction[56] = new HostEngineISO8583.BitMapFunction(null, UnpackBitmap56OriginalDataElements);
            iso8583BitMapFunction[59] = new HostEngineISO8583.BitMapFunction(PackBitmap59TransportData, UnpackBitmap59TransportData);
            iso8583BitMapFunction[60] = new HostEngineISO8583.BitMapFunction(PackBitmap60IntegratedCircuitData, null);
            iso8583BitMapFunction[61] = new HostEngineISO8583.BitMapFunction(PackBitmap61GlobalPaymentsPrivateData, null);
            iso8583BitMapFunction[62] = new HostEngineISO8583.BitMapFunction(null, UnpackBitmap62GlobalPaymentsData);
            iso8583BitMapFunction[63] = new HostEngineISO8583.BitMapFunction(PackBitmap63GlobalPaymentsAdditionalData, UnpackBitmap63GlobalPaymentsAdditionalData);
            iso8583BitMapFunction[64] = new HostEngineISO8583.BitMapFunction(PackBitmap64MessageAuthenticationCode, UnpackBitmap64MessageAuthenticationCode);
            iso8583BitMapFunction[120] = new HostEngineISO8583.BitMapFunction(PackBitmap120IntegratedCircuitData, null);
            iso8583BitMapFunction[126] = new HostEngineISO8583.BitMapFunction(PackBitmap126SecurityDataElements, null);
            _iso8583 = new HostEngineISO8583(iso8583BitMapFormat, iso8583BitMapFunction);
        }

        /// <summary>
        /// Get driver custom configuration object
        /// </summary>
        /// <param name="terminalID">Terminal ID</param>
        public static GPIEastISODriverConfig GetDriverConfigObject(string terminalID)
        {
            // Opens the driver settings file on every call and returns the record keyed by
            // TerminalID; a file that cannot be opened raises a driver error.
            DriverSettings<GPIEastISODriverConfigList, GPIEastISODriverConfig> driverSettingsList = new DriverSettings<GPIEastISODriverConfigList, GPIEastISODriverConfig>();
            if (!driverSettingsList.Open(PTxCoreProperties.DriversFolder + "GPIEastISO.xml"))
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DriverError));
            return (driverSettingsList.GetRecord("TerminalID", terminalID));
        }

        /// <summary>
        /// Set driver custom configuration object
        /// </summary>
        /// <param name="terminalID">Terminal ID</param>
        /// <param name="dataObj">New driver custom configuration object</param>
        public static void SetDriverConfigObject(string terminalID, GPIEastISODriverConfig dataObj)
        {
            // The record's TerminalID is overwritten with the key before saving, so the record is
            // always stored under the terminal it was passed for.
            dataObj.TerminalID = terminalID;
            DriverSettings<GPIEastISODriverConfigList, GPIEastISODriverConfig> driverSettingsList = new DriverSettings<GPIEastISODriverConfigList, GPIEastISODriverConfig>();
            if (!driverSettingsList.Open(PTxCoreProperties.DriversFolder + "GPIEastISO.xml"))
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DriverError));
            driverSettingsList.SetRecord("TerminalID", dataObj.TerminalID, dataObj);
            // Writes the whole settings file; Close calls this once per session to persist keys
            // and counters.
            driverSettingsList.Save();
        }

        /// <summary>
        /// Open host connection
        /// </summary>
        public void Open()
        {
            // The record loaded here stays in _driverPropertiesRecord for the session; pack
            // callbacks advance its trace, sequence, invoice and client reference counters in
            // memory, and only Close saves them.
            _driverPropertiesRecord = GetDriverConfigObject(_configObj.Host.TerminalID);
            // Session keys start from the values Close last saved; field 53 in a reply can replace
            // them during the session.
            _macSessionKey = _driverPropertiesRecord.MacKeyValue;
            _pinSessionKey = _driverPropertiesRecord.PinKeyValue;
            _balSessionKey = _driverPropertiesRecord.BalKeyValue;

            // An undelivered reversal is kept in the record as Base64 text; restoring it here
            // makes the next Transaction, Adjustment, Reversal or Settlement send it before
            // anything else.
            if (_driverPropertiesRecord.PendingReversal.Length > 0)
                _pendingReversalHostMessage = System.Convert.FromBase64String(_driverPropertiesRecord.PendingReversal);

            // This check runs after the record was already looked up with the same TerminalID;
            // SetError supplies the exception that is thrown.
            if (_configObj.Host.TerminalID.Length == 0)
                throw SetError(PTxCore.TxnStatus.ConfigError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.CheckTerminalID)));
            TriggerHostTraceEvent(TraceEventArgs.Mode.Diag, "{Open}");
            _open = true;
        }

        /// <summary>
        /// Close host connection, save session keys and disconnect from host
        /// </summary>
        public void Close()
        {
            // Keys may have been replaced by field 53 during the session, so they are copied into
            // the record before it is saved.
            _driverPropertiesRecord.MacKeyValue = _macSessionKey;
            _driverPropertiesRecord.PinKeyValue = _pinSessionKey;
            _driverPropertiesRecord.BalKeyValue = _balSessionKey;
            // An unsent reversal survives a restart as Base64 text; an empty string means none is
            // pending, which matches the Length test in Open.
            if (_pendingReversalHostMessage != null)
                _driverPropertiesRecord.PendingReversal = System.Convert.ToBase64String(_pendingReversalHostMessage, 0, _pendingReversalHostMessage.Length);
            else
                _driverPropertiesRecord.PendingReversal = "";
            // The fallback state of the last transaction is stored so field 22 can report a second
            // fallback in a row in the next session.
            _driverPropertiesRecord.LastFallbackState = _tagsObj.GetIntValue(TagsObject.Element.template_fallback_state);
            SetDriverConfigObject(_configObj.Host.TerminalID, _driverPropertiesRecord);
            TriggerHostTraceEvent(TraceEventArgs.Mode.Diag, "{Close}");
            _open = false;
        }

        /// <summary>
        /// This function returns true if the passed in Administrative transaction type is permitted
        /// </summary>
        /// <param name="txnType">Type of transaction to be checked</param>
        public bool IsAdminTransactionTypeAllowed(TELNOVO.PaymentTransactionEngine.PTxCore.TxnType txnType)
        {
            // Key exchange is allowed only under master/session key management, end-of-day always,
            // and every other admin type is refused.
            switch (txnType)
            {
                case PTxCore.TxnType.KeyExchange:
                    return (_configObj.Terminal.KeyManagement == PTxCore.KeyManagement.MasterSession);
                case PTxCore.TxnType.EndOfDay:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// This function returns true if the passed in Manual transaction type is permitted
        /// </summary>
        /// <param name="txnType">Type of transaction to be checked</param>
        /// <param name="txnClass">Class of transaction to be checked</param>
        public bool IsManualTransactionTypeAllowed(TELNOVO.PaymentTransactionEngine.PTxCore.TxnType txnType, TELNOVO.PaymentTransactionEngine.PTxCore.TxnClass txnClass)
        {
            // EBT in any form requires DUKPT key management, so this test comes before the type
            // switch.
            if ((txnClass == PTxCore.TxnClass.Ebt) && (_configObj.Terminal.KeyManagement != PTxCore.KeyManagement.DUKPT))
                return false;

            switch (txnType)
            {
                case PTxCore.TxnType.Sale:
                case PTxCore.TxnType.Return:
                case PTxCore.TxnType.Void:
                case PTxCore.TxnType.VoidPreAuthorisation:
                    // Manual sale, return and both voids accept credit or EBT; the next group is
                    // credit only; balance and bill payment are EBT only; anything else is
                    // refused.
                    return ((txnClass == PTxCore.TxnClass.Credit) || (txnClass == PTxCore.TxnClass.Ebt));
                case PTxCore.TxnType.PreAuthorisation:
                case PTxCore.TxnType.CashAdvance:
                case PTxCore.TxnType.AuthorisationFinalise:
                case PTxCore.TxnType.Authorisation:
                case PTxCore.TxnType.PreAuthorisationFinalise:
                case PTxCore.TxnType.Refund:
                case PTxCore.TxnType.MerchandiseReturn:
                case PTxCore.TxnType.MerchandiseReturnLastTxn:
                case PTxCore.TxnType.PreAuthorisationExtension:
                case PTxCore.TxnType.CashWithdrawal:
                case PTxCore.TxnType.GiftCardActivation:
                    return (txnClass == PTxCore.TxnClass.Credit);
                case PTxCore.TxnType.Balance:
                case PTxCore.TxnType.BillPayment:
                    return (txnClass == PTxCore.TxnClass.Ebt);
                default:
                    return false;
            }
        }

        /// <summary>
        /// This function returns true if the passed in MSR transaction type is permitted
        /// </summary>
        /// <param name="txnType">Type of transaction to be checked</param>
        /// <param name="txnClass">Class of transaction to be checked</param>
        public bool IsMsrTransactionTypeAllowed(TELNOVO.PaymentTransactionEngine.PTxCore.TxnType txnType, TELNOVO.PaymentTransactionEngine.PTxCore.TxnClass txnClass)
        {
            // Same DUKPT rule for swiped EBT cards as for manual entry.
            if ((txnClass == PTxCore.TxnClass.Ebt) && (_configObj.Terminal.KeyManagement != PTxCore.KeyManagement.DUKPT))
                return false;

            switch (txnType)
            {
                case PTxCore.TxnType.Sale:
                case PTxCore.TxnType.Return:
                    // Swiped sale and return are allowed for every class that passed the DUKPT
                    // test.
                    return true;
                case PTxCore.TxnType.PreAuthorisation:
                case PTxCore.TxnType.AuthorisationFinalise:
                    return ((txnClass == PTxCore.TxnClass.Credit) || (txnClass == PTxCore.TxnClass.Debit));
                case PTxCore.TxnType.Void:
                case PTxCore.TxnType.VoidPreAuthorisation:
                    // Voids accept credit or EBT, and any class when the card brand tag is
                    // CardBrand.Debit.
                    if ((txnClass == PTxCore.TxnClass.Credit) || (txnClass == PTxCore.TxnClass.Ebt))
                        return true;
                    else if (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit)
                        return true;
                    else
                        return false;
                case PTxCore.TxnType.CashAdvance:
                    // Cash advance on a swiped card accepts credit, or any class with a
                    // CardBrand.Debit card.
                    if (txnClass == PTxCore.TxnClass.Credit)
                        return true;
                    else if (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit)
                        return true;
                    else
                        return false;
                case PTxCore.TxnType.Authorisation:
                case PTxCore.TxnType.PreAuthorisationFinalise:
                case PTxCore.TxnType.Refund:
                case PTxCore.TxnType.MerchandiseReturn:
                case PTxCore.TxnType.PreAuthorisationExtension:
                case PTxCore.TxnType.CashWithdrawal:
                case PTxCore.TxnType.GiftCardActivation:
                    return (txnClass == PTxCore.TxnClass.Credit);
                case PTxCore.TxnType.Balance:
                case PTxCore.TxnType.BillPayment:
                    return (txnClass == PTxCore.TxnClass.Ebt);
                default:
                    return false;
            }
        }

        /// <summary>
        /// This function returns true if the passed in EMV transaction type is permitted
        /// </summary>
        /// <param name="txnType">Type of transaction to be checked</param>
        /// <param name="txnClass">Class of transaction to be checked</param>
        /// <param name="aid">Application ID</param>
        public bool IsEmvTransactionTypeAllowed(TELNOVO.PaymentTransactionEngine.PTxCore.TxnType txnType, TELNOVO.PaymentTransactionEngine.PTxCore.TxnClass txnClass, string aid)
        {
            // A null or empty AID refuses every type, and EBT is never allowed through this path.
            if ((aid == null) || (aid.Length == 0))
                return false;

            if (txnClass == PTxCore.TxnClass.Ebt)
                return false;

            switch (txnType)
            {
                case PTxCore.TxnType.Sale:
                case PTxCore.TxnType.Return:
                    return true;
                case PTxCore.TxnType.PreAuthorisation:
                case PTxCore.TxnType.AuthorisationFinalise:
                    // Pre-authorisation and authorisation finalise are refused for this one AID
                    // and allowed for all others.
                    if (aid == "A0000000043060")
                        return false;
                    return true;
                case PTxCore.TxnType.Void:
                case PTxCore.TxnType.VoidPreAuthorisation:
                case PTxCore.TxnType.CashAdvance:
                    // Voids and cash advance pass for credit, or for this one AID whatever the
                    // class.
                    if (txnClass == PTxCore.TxnClass.Credit)
                        return true;
                    else if (aid == "A0000002771010")
                        return true;
                    else
                        return false;
                case PTxCore.TxnType.Authorisation:
                case PTxCore.TxnType.PreAuthorisationFinalise:
                case PTxCore.TxnType.Refund:
                case PTxCore.TxnType.MerchandiseReturn:
                case PTxCore.TxnType.PreAuthorisationExtension:
                    // These follow-up types are refused for the two listed AIDs and allowed for
                    // every other AID.
                    if ((aid == "A0000002771010") || (aid == "A0000000043060"))
                        return false;
                    return true;
                case PTxCore.TxnType.CashWithdrawal:
                    return (txnClass == PTxCore.TxnClass.Credit);
                default:
                    return false;
            }
        }

        /// <summary>
        /// This function returns true if an adjustment function is supported
        /// </summary>
        public bool IsAdjustmentReqd()
        {
            // Adjustment is offered only after an OK, approved credit transaction that is not a
            // pre-authorisation, and then only in one of the two cases below.
            PTxCore.CardEntryMethod cardEntryMethod = (PTxCore.CardEntryMethod)_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method);
            PTxCore.TxnStatus txnStatus = (PTxCore.TxnStatus)_tagsObj.GetIntValue(TagsObject.Element.template_txn_status);
            PTxCore.TxnOutcome txnOutcome = (PTxCore.TxnOutcome)_tagsObj.GetIntValue(TagsObject.Element.template_txn_outcome);

            if (txnStatus != PTxCore.TxnStatus.Ok)
                return false;

            if (txnOutcome != PTxCore.TxnOutcome.Approved)
                return false;

            if (_transactionClass != PTxCore.TxnClass.Credit)
                return false;

            if (_transactionType == PTxCore.TxnType.PreAuthorisation)
                return false;

            // Case one: a chip card that returned issuer script results, whose AID starts with
            // this ten-character prefix, with EMV adjustments enabled in the driver record. The
            // Substring needs an AID tag of at least ten characters.
            if ((cardEntryMethod == PTxCore.CardEntryMethod.ICC) &&
                (_tagsObj.GetStringValue(TagsObject.Element.template_issuer_script_results).Length != 0) &&
                (_tagsObj.GetStringValue(TagsObject.Element.template_aid).Substring(0, 10) == "A000000152") &&
                _driverPropertiesRecord.EnableEmvAdjustmentTxn)
                return true;

            // Case two: vehicle data capture is on and both plate number and fuel volume are
            // filled; PackBitmap3ProcessingCode then sends 40 instead of 30 and field 61 carries
            // the plate.
            if (_tagsObj.GetBoolValue(TagsObject.Element.template_vehicle_data_capture) &&
                (_tagsObj.GetStringValue(TagsObject.Element.template_vehicle_plate_no).Length > 0) &&
                (_tagsObj.GetStringValue(TagsObject.Element.template_fuel_volume).Length > 0))
                return true;

            return false;
        }

        /// <summary>
        /// This function returns true if a reversal function is available for the specified transaction type
        /// </summary>
        /// <param name="originalTxnType">Type of original transaction to be reversed</param>
        /// <param name="txnClass">Class of transaction to be checked</param>
        public bool isReversalAllowed(TELNOVO.PaymentTransactionEngine.PTxCore.TxnType originalTxnType, TELNOVO.PaymentTransactionEngine.PTxCore.TxnClass txnClass)
        {
            // Reversals are offered only for credit transactions of these original types; voids,
            // cash advance and admin types never qualify.
            switch (originalTxnType)
            {
                case PTxCore.TxnType.Sale:
                case PTxCore.TxnType.Return:
                case PTxCore.TxnType.PreAuthorisation:
                case PTxCore.TxnType.AuthorisationFinalise:
                case PTxCore.TxnType.PreAuthorisationFinalise:
                case PTxCore.TxnType.Refund:
                case PTxCore.TxnType.MerchandiseReturn:
                case PTxCore.TxnType.MerchandiseReturnLastTxn:
                case PTxCore.TxnType.PreAuthorisationExtension:
                case PTxCore.TxnType.CashWithdrawal:
                    return (txnClass == PTxCore.TxnClass.Credit);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Get Offline Approval from host
        /// </summary>
        /// <returns>True if an Offline Approval code could be retrieved from the host</returns>
        public bool GetOfflineApproval()
        {
            // Forms a local authorisation code for credit transactions; no host message is sent.
            string authorisationCode = "";

            TELNOVO.PaymentTransactionEngine.PTxCore.TxnClass txnClass = (PTxCore.TxnClass)_tagsObj.GetIntValue(TagsObject.Element.template_txn_class);
            TELNOVO.PaymentTransactionEngine.PTxCore.TxnType txnType = (PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.template_txn_type);

            try
            {
                if (txnClass != PTxCore.TxnClass.Credit)
                    return false;

                // HHmm is the zero-padded hour and minute, and s is seconds without a leading
                // zero; at 14:05:07 this gives 14057, then R for a return or L otherwise, so
                // 14057L.
                authorisationCode = System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:HHmms}", System.DateTime.Now);
                if (txnType == PTxCore.TxnType.Return)
                    authorisationCode += "R";
                else
                    authorisationCode += "L";
            }
            catch (System.Exception e)
            {
                // Any failure while forming the code is rethrown with the abort text and the
                // original exception type name.
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionAbort) + ": " + e.Message, e.GetType().Name);
            }

            // PadRight adds trailing spaces to a code shorter than six characters and leaves a
            // longer one as it is.
            _tagsObj.SetStringValue(TagsObject.Element.template_authorization_code, authorisationCode.PadRight(6, ' '));
            return true;
        }

        /// <summary>
        /// Do a transaction
        /// </summary>
        public bool Transaction()
        {
            // Class and type are copied into base-class fields because the pack and unpack
            // callbacks read them there rather than from the tags.
            _transactionClass = (PTxCore.TxnClass)_tagsObj.GetIntValue(TagsObject.Element.template_txn_class);
            _transactionType = (PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.template_txn_type);
            // -1 is the starting approval code; the end-of-day retry test expects it after a 0NB
            // reply, and every retry resets to it.
            _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, -1);
            // Retry flags belong to one operation, so limits such as the two MAC retries start
            // again with each call.
            _completedRetries.SetAll(false);

            try
            {
                // Validation failures throw and are rewrapped by the catch below with the
                // TransactionError text.
                ValidateConnectParameters();
                ValidateTransactionType();

                // Admin requests ask the PIN pad for its serial number before anything is sent.
                if (_transactionClass == PTxCore.TxnClass.Admin)
                    _pinpadObj.GetSerialNumber();

                // A reversal left over from an earlier call must be delivered first; if that
                // fails, this call returns false without sending its own request.
                if ((_pendingReversalHostMessage != null) && !ProcessPendingReversal())
                    return false;

                // Each pass builds a fresh request, so counters advanced in pack callbacks, such
                // as the trace number, move on, and retry-dependent fields follow the flags
                // RetryTransactionRequired set.
                do
                {
                    byte[] hostRequest = BuildRequest();
                    // A null request or failed send ends the call with false; HostTransmit has
                    // already set the status tags if it caught an exception.
                    if ((hostRequest == null) || !HostTransmit(hostRequest))
                        return false;

                    byte[] hostResponse = HostReceive();
                    // A null reply means HostReceive set _reversalType to NoResponse, which the
                    // reversal test below then acts on.
                    if (hostResponse != null)
                    {
                        // SaveKeys runs before parsing, which can replace the session keys from
                        // field 53; ProcessTransactionReversal later calls RestoreKeys before it
                        // sends.
                        SaveKeys();
                        // The boolean result is not used here; the outcome travels through the
                        // tags and through _reversalType.
                        ParseResponse(hostResponse);
                    }
                    // ParseResponse or HostReceive may have asked for a reversal; it is sent at
                    // once, and if it cannot be completed it stays pending and this call returns
                    // false.
                    if ((_reversalType != PTxCore.ReversalType.None) && !ProcessTransactionReversal())
                        return false;
                } while (RetryTransactionRequired());

                // Host data is serialized into the tags after the loop, so BuildDetailRecords and
                // later voids or adjustments can read the original STAN, batch, item and reference
                // values.
                _tagsObj.SetStringValue(TagsObject.Element.template_host_tag_data, B2Utilities.SerializeData<GPIEastISOCustomHostTagData>(_hostTagData));
            }
            catch (System.Exception e)
            {
                // Any exception, validation errors included, is rethrown as PTxCoreException with
                // the original message and exception type name.
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionError) + ": " + e.Message, e.GetType().Name);
            }

            return GetReturnStatus();
        }

        /// <summary>
        /// Do an adjustment
        /// </summary>
        public bool Adjustment()
        {
            // Same loop as Transaction with the type forced to Adjust: PAN, expiry and field 44
            // are then sent, Track 2 is left out, message type is 1200 and the fifth
            // processing-code digit is 5.
            _transactionClass = (PTxCore.TxnClass)_tagsObj.GetIntValue(TagsObject.Element.template_txn_class);
            _transactionType = PTxCore.TxnType.Adjust;
            _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, -1);
            _completedRetries.SetAll(false);

            try
            {
                ValidateConnectParameters();
                ValidateTransactionType();

                if ((_pendingReversalHostMessage != null) && !ProcessPendingReversal())
                    return false;

                do
                {
                    byte[] hostRequest = BuildRequest();
                    if ((hostRequest == null) || !HostTransmit(hostRequest))
                        return false;

                    byte[] hostResponse = HostReceive();
                    if (hostResponse != null)
                    {
                        SaveKeys();
                        ParseResponse(hostResponse);
                    }
                    // An adjustment reply can still call for a reversal, for instance a partial
                    // approval IsPartialAuthAllowed refuses or a MAC mismatch on an approval.
                    if ((_reversalType != PTxCore.ReversalType.None) && !ProcessTransactionReversal())
                        return false;
                } while (RetryTransactionRequired());

                _tagsObj.SetStringValue(TagsObject.Element.template_host_tag_data, B2Utilities.SerializeData<GPIEastISOCustomHostTagData>(_hostTagData));
            }
            catch (System.Exception e)
            {
                // Errors are rewrapped with the adjust text rather than the transaction text.
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UtilityAdjust) + ": " + e.Message, e.GetType().Name);
            }

            return GetReturnStatus();
        }

        /// <summary>
        /// Do a reversal
        /// </summary>
        /// <param name="reversalType">ReversalType</param>
        public bool Reversal(PTxCore.ReversalType reversalType)
        {
            // _reversalType is set before anything is built because the pack callbacks read it:
            // fields 12, 18, 52, 53 and 54 drop out, field 25 gets a reason code and PackMessageID
            // picks a reversal message type.
            _reversalType = reversalType;
            _transactionClass = (PTxCore.TxnClass)_tagsObj.GetIntValue(TagsObject.Element.template_txn_class);
            _transactionType = (PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.template_txn_type);
            _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, 5); // Reversal in progress
            _tagsObj.SetIntValue(TagsObject.Element.template_reversal_type, (int)_reversalType);
            _completedRetries.SetAll(false);

            try
            {
                ValidateConnectParameters();
                // Reversal data is validated here instead of the transaction type.
                ValidateReversalData();

                if ((_pendingReversalHostMessage != null) && !ProcessPendingReversal())
                    return false;

                // This loop uses BuildReversal and ParseReversalResponse and never starts a nested
                // reversal; a MAC, sequence or duplicate reply can still cause another pass.
                do
                {
                    byte[] hostRequest = BuildReversal();
                    if ((hostRequest == null) || !HostTransmit(hostRequest))
                        return false;

                    byte[] hostResponse = HostReceive();
                    if (hostResponse != null)
                    {
                        SaveKeys();
                        // ParseReversalResponse sets no approval code, so it stays at 5 unless a
                        // send or receive failure sets None.
                        ParseReversalResponse(hostResponse);
                    }
                } while (RetryTransactionRequired());

                _tagsObj.SetStringValue(TagsObject.Element.template_host_tag_data, B2Utilities.SerializeData<GPIEastISOCustomHostTagData>(_hostTagData));
            }
            catch (System.Exception e)
            {
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionRevRef) + ": " + e.Message, e.GetType().Name);
            }

            return GetReturnStatus();
        }

        /// <summary>
        /// Do a settlement request
        /// </summary>
        /// <param name="txnList">List of transactions</param>
        public bool Settlement(System.Collections.Generic.List<TxnRecord> txnList)
        {
            // Settlement always runs as an admin EndOfDay exchange regardless of what the tags
            // hold.
            _transactionClass = PTxCore.TxnClass.Admin;
            _transactionType = PTxCore.TxnType.EndOfDay;
            _completedRetries.SetAll(false);
            _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, -1);

            // Detail records are built from the stored transactions before validation, and an
            // empty result throws outside the try, so that error is not rewrapped with the
            // settlement text.
            _batchUploadRecordList = BuildDetailRecords(txnList);
            if ((_batchUploadRecordList == null) || (_batchUploadRecordList.Count == 0))
                throw SetError(PTxCore.TxnStatus.Unknown, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NoTxnsToBalance)));

            try
            {
                ValidateConnectParameters();
                ValidateTransactionType();

                if ((_pendingReversalHostMessage != null) && !ProcessPendingReversal())
                    return false;

                if (_transactionClass == PTxCore.TxnClass.Admin)
                    _pinpadObj.GetSerialNumber();

                // Totals computed from txnList are stored as the initial totals; field 63 sends
                // them and ParseResponse compares them with the final totals the reply builds in
                // fields 44 and 63.
                GPIEastISOBatchTotals hostBatchTotals = new GPIEastISOBatchTotals(txnList);
                _tagsObj.SetStringValue(TagsObject.Element.template_initial_batch_totals, B2Utilities.SerializeData<GPIEastISOBatchTotals>(hostBatchTotals));

                // The loop walks the settlement stages chosen by RetryTransactionRequired; no
                // reversal step runs here.
                do
                {
                    byte[] hostRequest = BuildRequest();
                    if ((hostRequest == null) || !HostTransmit(hostRequest))
                        return false;

                    byte[] hostResponse = HostReceive();
                    if (hostResponse != null)
                    {
                        SaveKeys();
                        // ParseResponse decides the approval code, including the totals comparison
                        // on an approved end-of-day reply.
                        ParseResponse(hostResponse);
                    }
                } while (RetryTransactionRequired());

                _tagsObj.SetStringValue(TagsObject.Element.template_host_tag_data, B2Utilities.SerializeData<GPIEastISOCustomHostTagData>(_hostTagData));
            }
            catch (System.Exception e)
            {
                // Errors are rewrapped with the settlement text.
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.SettlementError) + ": " + e.Message, e.GetType().Name);
            }

            return GetReturnStatus();
        }

        /// <summary>
        /// Do a parameter download
        /// </summary>
        public bool ParameterDownload()
        {
            // Parameter download is not offered by this host and always throws.
            throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.Function));
        }

        /// <summary>
        /// Determines if a retry is required after an abort or a batch release request
        /// </summary>
        private bool RetryTransactionRequired()
        {
            // Decides whether the loop sends another request and, if so, records which retry is
            // used and clears response tags. End-of-day follows its own stage logic; other types
            // retry on 094 or on the bank response code taken from field 48.
            bool retryRequired = false;

            if (_transactionType == PTxCore.TxnType.EndOfDay)
            {
                // Stage one to two: a 0NB reply to the first balance request leaves approval at
                // -1, so Settlement is set and the resend carries A7 and a final digit 1 in the
                // processing code.
                if ((_tagsObj.GetStringValue(TagsObject.Element.template_host_response_code) == "0NB") &&
                    (_tagsObj.GetIntValue(TagsObject.Element.template_approval_code) == -1) &&
                    !_completedRetries.Get((int)Retry.Settlement))
                {
                    _completedRetries.Set((int)Retry.Settlement, true);
                    retryRequired = true;
                }
                else if ((_tagsObj.GetStringValue(TagsObject.Element.template_host_response_code) == "000") &&
                        _completedRetries.Get((int)Retry.Settlement) &&
                        (_batchUploadRecordList.Count > 0))
                {
                    _completedRetries.Set((int)Retry.BatchUpload, true);
                    _completedRetries.Set((int)Retry.Settlement, false);
                    retryRequired = true;
                }
                else if ((_tagsObj.GetStringValue(TagsObject.Element.template_host_response_code) == "000") &&
                        _completedRetries.Get((int)Retry.BatchUpload) &&
                        (_batchUploadRecordList.Count > 0))
                {
                    retryRequired = true;
                }
            }
            else if (_tagsObj.GetStringValue(TagsObject.Element.template_host_response_code) == "094")
            {
                if (IsDuplicateTransactionAllowed())
                {
                    _completedRetries.Set((int)Retry.DuplicateTxn, true);
                    retryRequired = true;
                }
            }
            else if (_hostTagData.BankResponseCode != null)
            {
                switch (_hostTagData.BankResponseCode)
                {
                    // At most two MAC retries: the first 898 sets Mac1, the second sets Mac2, and
                    // a third 898 finds Mac2 set and ends the loop.
                    case "898":
                        TriggerEventLog(EventLogArgs.Level.Error, ShortName + ": MAC Error", true);
                        if (!_completedRetries.Get((int)Retry.Mac2))
                        {
                            if (!_completedRetries.Get((int)Retry.Mac1))
                                _completedRetries.Set((int)Retry.Mac1, true);
                            else
                                _completedRetries.Set((int)Retry.Mac2, true);
                            retryRequired = true;
                        }
                        break;
                    // A sequence error retries once; the resend uses the sequence number field 56
                    // of the reply set through SetNextSequenceNumber, if it carried one.
                    case "899":
                        TriggerEventLog(EventLogArgs.Level.Error, ShortName + ": Invalid Sequence Number", true);
                        if (!_completedRetries.Get((int)Retry.Sequence))
                        {
                            _completedRetries.Set((int)Retry.Sequence, true);
                            retryRequired = true;
                        }
                        break;
                    // These three codes share the PIN retry, which needs a PIN block in the tags,
                    // a debit-class swiped card, and the PIN pad both showing its message and
                    // completing DoMsrDebit; any failure ends the loop.
                    case "210":
                    case "877":
                    case "201":
                        TriggerEventLog(EventLogArgs.Level.Error, ShortName + ": Incorrect PIN", true);
                        if ((_tagsObj.GetStringValue(TagsObject.Element.template_pin_block).Length > 0) && !_completedRetries.Get((int)Retry.Pin2))
                        {
                            var cardEntryMethod = (PTxCore.CardEntryMethod)_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method);
                            if ((_transactionClass == PTxCore.TxnClass.Debit) &&
                               (cardEntryMethod == PTxCore.CardEntryMethod.MSR) &&
                               (_pinpadObj.DisplayText(Message.PINPadMessageID.HostSecurityViolation, true) == PINPadDrivers.PINPadBase.PINPadEvent.CommandComplete) &&
                               (_pinpadObj.DoMsrDebit(true) == PINPadDrivers.PINPadBase.PINPadEvent.CommandComplete))
                            {
                                // Pin1 then Pin2 give two retries; once Pin2 is set the outer test
                                // fails and no further PIN attempt is made.
                                if (!_completedRetries.Get((int)Retry.Pin1))
                                    _completedRetries.Set((int)Retry.Pin1, true);
                                else
                                    _completedRetries.Set((int)Retry.Pin2, true);
                                retryRequired = true;
                                break;
                            }
                        }
                        break;
                }
            }

            // Before a retry the approval code returns to -1 and response-derived tags are
            // removed, so EMV, CVV and label results of the rejected reply cannot carry into the
            // next one.
            if (retryRequired)
            {
                _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, -1);
                _tagsObj.RemoveTag(TagsObject.Element.template_host_response_code);
                _tagsObj.RemoveTag(TagsObject.Element.template_reversal_type);
                _tagsObj.RemoveTag(TagsObject.Element.template_issuer_script_template_1);
                _tagsObj.RemoveTag(TagsObject.Element.template_issuer_script_template_2);
                _tagsObj.RemoveTag(TagsObject.Element.template_application_label);
                _tagsObj.RemoveTag(TagsObject.Element.template_card_label);
                _tagsObj.RemoveTag(TagsObject.Element.template_cvv_response);
                _tagsObj.RemoveTag(TagsObject.Element.template_cvv_response_text);
                _tagsObj.RemoveTag(TagsObject.Element.template_issuer_auth_data);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Process the current transaction reversal
        /// <returns>True if no error occured</returns>
        /// </summary>
        private bool ProcessTransactionReversal()
        {
            // Nothing is sent when no reversal is needed or for admin exchanges, and both count as
            // success.
            if ((_reversalType == PTxCore.ReversalType.None) || (_transactionClass == PTxCore.TxnClass.Admin))
                return true;

            // The reversal becomes pending before it is sent, so a failed send or unparseable
            // reply leaves it in _pendingReversalHostMessage for Close to save and the next
            // operation to resend.
            _pendingReversalHostMessage = BuildReversal();
            // An empty build is treated as nothing to send and reports success.
            if ((_pendingReversalHostMessage == null) || (_pendingReversalHostMessage.Length == 0))
                return true;

            _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, 5); // Reversal in progress
            _tagsObj.SetIntValue(TagsObject.Element.template_reversal_type, (int)_reversalType);
            // RestoreKeys pairs with the SaveKeys call made before the reply was parsed; it runs
            // after the reversal is built and before it is sent.
            RestoreKeys();
            if (!HostTransmit(_pendingReversalHostMessage))
                return false;
            byte[] hostResponse = HostReceive();
            if ((hostResponse == null) || !ParseReversalResponse(hostResponse))
                return false;
            // Cleared only after the reply was unpacked and the PIN pad keys loaded.
            _pendingReversalHostMessage = null;
            return true;
        }

        /// <summary>
        /// Process a previously saved transaction reversal
        /// <returns>True if no error occured</returns>
        /// </summary>
        private bool ProcessPendingReversal()
        {
            // Resends the stored bytes exactly as built earlier, without rebuilding, as a Forced
            // reversal.
            if ((_pendingReversalHostMessage == null) || (_pendingReversalHostMessage.Length == 0))
                return true;
            _reversalType = PTxCore.ReversalType.Forced;
            TriggerEventLog(EventLogArgs.Level.Error, ShortName + GetEventLogTitleBuild(), true);
            _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, 5); // Reversal in progress
            _tagsObj.SetIntValue(TagsObject.Element.template_reversal_type, (int)PTxCore.ReversalType.Forced);
            if (!HostTransmit(_pendingReversalHostMessage))
                return false;
            byte[] hostResponse = HostReceive();
            if ((hostResponse == null) || !ParseReversalResponse(hostResponse))
                return false;
            _pendingReversalHostMessage = null;
            // After delivery the operation continues as a normal request, so reversal type,
            // approval code and reversal tag return to their starting values.
            _reversalType = PTxCore.ReversalType.None;
            _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, -1);
            _tagsObj.SetIntValue(TagsObject.Element.template_reversal_type, (int)PTxCore.ReversalType.None);
            return true;
        }

        /// <summary>
        /// Build a host request
        /// </summary>
        private byte[] BuildRequest()
        {
            // Runs on every pass of the loop, so host data is reloaded from the tags before each
            // build.
            TriggerEventLog(EventLogArgs.Level.Error, ShortName + GetEventLogTitleBuild());

            // When the tags carry host data from an earlier transaction, as a void or adjustment
            // does, it replaces _hostTagData so pack callbacks read the original STAN, batch, item
            // and reference values.
            string strHostTagData = _tagsObj.GetStringValue(TagsObject.Element.template_host_tag_data);
            if ((strHostTagData != null) && (strHostTagData.Length > 0))
                _hostTagData = B2Utilities.DeserializeData<GPIEastISOCustomHostTagData>(strHostTagData);

            // Class picks the builder; an unknown class throws a CommsError.
            switch (_transactionClass)
            {
                case PTxCore.TxnClass.Credit:
                    return BuildCreditRequest();
                case PTxCore.TxnClass.Debit:
                    return BuildDebitRequest();
                case PTxCore.TxnClass.Ebt:
                    return BuildEbtRequest();
                case PTxCore.TxnClass.Admin:
                    return BuildAdminRequest();
                default:
                    throw SetError(PTxCore.TxnStatus.CommsError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionInitError) + ": " + _transactionClass.ToString()));
            }
        }

        /// <summary>
        /// Build a credit request
        /// </summary>
        private byte[] BuildCreditRequest()
        {
            // Credit requests carry no request MAC, so the MAC data is not reset here;
            // ParseResponse resets it before unpacking.
            _iso8583.Pack(CreditBitMap);
            return _iso8583.Assemble();
        }

        /// <summary>
        /// Build a debit request
        /// </summary>
        private byte[] BuildDebitRequest()
        {
            // MAC elements are rebuilt for every debit request: element 1 is fixed at 00 and the
            // field callbacks fill the rest during Pack.
            _hostMessageMACData.Clear();
            _hostMessageMACData.Set(1, "00");

            _iso8583.Pack(DebitBitMap);

            // PackBitmap64MessageAuthenticationCode returns data only for CardBrand.Debit, so this
            // runs only then; the PIN pad MAC over the collected elements replaces field 64 before
            // Assemble, and an empty MAC throws.
            if (_iso8583.PackedFields[64] != null)
            {
                string hostRequestMAC = _hostMessageMACData.GetDataElementString();
                if (hostRequestMAC.Length > 0)
                {
                    string pinPadMAC = _pinpadObj.GenerateMac(hostRequestMAC);
                    if (pinPadMAC.Length == 0)
                        throw SetError(PTxCore.TxnStatus.CommsError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.MacCalcNotInitialised)));
                    _iso8583.PackedFields[64] = B2Utilities.StringToHexArray(pinPadMAC);
                }
            }

            return _iso8583.Assemble();
        }

        /// <summary>
        /// Build an EBT request
        /// </summary>
        private byte[] BuildEbtRequest()
        {
            _iso8583.Pack(EbtBitMap);
            return _iso8583.Assemble();
        }

        /// <summary>
        /// Build an administrative request
        /// </summary>
        private byte[] BuildAdminRequest()
        {
            // Admin requests cover key exchange and the end-of-day stages.
            switch (_transactionType)
            {
                case PTxCore.TxnType.KeyExchange:
                    _iso8583.Pack(KeyExchangeBitMap);
                    break;
                case PTxCore.TxnType.EndOfDay:
                    // SetEODSequenceNumber does nothing, so the sequence number carries over
                    // between batches; only the invoice number restarts at 1.
                    SetEODSequenceNumber();
                    _driverPropertiesRecord.InvoiceNumber = 1;  // Reset for next batch
                    // Pack runs while the current three records are still at the head of the list,
                    // since fields 55, 60, 61 and 120 read indexes 0 to 2 and field 3 checks
                    // whether more than three remain; only then are those three removed, so the
                    // next pass uploads the following group.
                    if (_completedRetries.Get((int)Retry.BatchUpload))
                    {
                        _iso8583.Pack(BatchUploadBitmap);
                        if (_batchUploadRecordList.Count > 0)
                            _batchUploadRecordList.RemoveAt(0);
                        if (_batchUploadRecordList.Count > 0)
                            _batchUploadRecordList.RemoveAt(0);
                        if (_batchUploadRecordList.Count > 0)
                            _batchUploadRecordList.RemoveAt(0);
                    }
                    else
                        _iso8583.Pack(BalanceBitmap);
                    break;
                case PTxCore.TxnType.Unknown:
                default:
                    // Any other admin type throws.
                    throw SetError(PTxCore.TxnStatus.CommsError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.Transaction)));
            }

            return _iso8583.Assemble();
        }

        /// <summary>
        /// Build a reversal
        /// </summary>
        private byte[] BuildReversal()
        {
            // Like BuildRequest, reloads host data from the tags first so the reversal carries the
            // original STAN, reference data and batch and item numbers.
            TriggerEventLog(EventLogArgs.Level.Error, ShortName + GetEventLogTitleBuild(), true);

            string strHostTagData = _tagsObj.GetStringValue(TagsObject.Element.template_host_tag_data);
            if ((strHostTagData != null) && (strHostTagData.Length > 0))
                _hostTagData = B2Utilities.DeserializeData<GPIEastISOCustomHostTagData>(strHostTagData);

            // Reversal MAC elements start fresh with element 1 at 00 for either class.
            _hostMessageMACData.Clear();
            _hostMessageMACData.Set(1, "00");

            // Debit-class reversals use the debit bitmap and all others, EBT included, the credit
            // bitmap.
            if (_transactionClass == PTxCore.TxnClass.Debit)
                _iso8583.Pack(DebitBitMap);
            else
                _iso8583.Pack(CreditBitMap);

            // Same MAC step as BuildDebitRequest: only a CardBrand.Debit card produces field 64,
            // which is then replaced with the PIN pad MAC.
            if (_iso8583.PackedFields[64] != null)
            {
                string hostRequestMAC = _hostMessageMACData.GetDataElementString();
                if (hostRequestMAC.Length > 0)
                {
                    string pinPadMAC = _pinpadObj.GenerateMac(hostRequestMAC);
                    if (pinPadMAC.Length == 0)
                        throw SetError(PTxCore.TxnStatus.CommsError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.MacCalcNotInitialised)));
                    _iso8583.PackedFields[64] = B2Utilities.StringToHexArray(pinPadMAC);
                }
            }

            return _iso8583.Assemble();
        }

        /// <summary>
        /// Parse a host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        private bool ParseResponse(byte[] hostResponse)
        {
            // Turns a reply into approval code, reversal type and tags, in a fixed order: approval
            // from the action code, end-of-day totals, PIN pad key loading, the chip response code
            // fallback, and the MAC check last; the later steps can demand a reversal of an
            // approval.
            TriggerEventLog(EventLogArgs.Level.Error, ShortName + GetEventLogTitleParse());

            // Reset before Unpack because the unpack callbacks for fields 48, 53, 56 and 64 add
            // the elements the response MAC is verified against.
            _hostMessageMACData.Clear();
            _hostMessageMACData.Set(1, "00");
            _hostResponseMAC = "";

            // The duplicate override therefore applies only to the one request sent right after a
            // 094.
            _completedRetries.Set((int)Retry.DuplicateTxn, false);

            // A failed unpack returns false before any approval code is set.
            if (!_iso8583.Unpack(hostResponse))
                return false;

            // Stored by UnpackBitmap39ActionCode during Unpack.
            string hostResponseCode = _tagsObj.GetStringValue(TagsObject.Element.template_host_response_code);

            switch (hostResponseCode)
            {
                // These codes count as approved; an approval also updates the current batch number
                // when _hostTagData holds a non-empty batch number, and ToInt32 throws on
                // non-numeric text.
                case "000":
                case "008":
                case "0NC":
                case "ONE":
                case "0P1":
                    _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.ApprovalAdvice);
                    if (_hostTagData.BatchNum != null)
                    {
                        if (_hostTagData.BatchNum.Length > 0)
                            _driverPropertiesRecord.CurrentBatchNumber = System.Convert.ToInt32(_hostTagData.BatchNum, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    break;
                // 010 is a partial approval; if IsPartialAuthAllowed refuses it, an Advice
                // reversal is queued and the loop sends it right after parsing.
                case "010":
                    _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.PartialApproval);
                    if (!IsPartialAuthAllowed())
                        _reversalType = PTxCore.ReversalType.Advice;
                    break;
                // 006 counts as approval only for void, cash advance and void pre-authorisation,
                // and as a decline for every other type.
                case "006":
                    if ((_transactionType == PTxCore.TxnType.Void) ||
                        (_transactionType == PTxCore.TxnType.CashAdvance) ||
                        (_transactionType == PTxCore.TxnType.VoidPreAuthorisation))
                        _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.ApprovalAdvice);
                    else
                        _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.Declined);
                    break;
                // 0NB sets no approval code and leaves -1, which is exactly what the settlement
                // retry test looks for.
                case "0NB":
                    break;
                // Any other code is a decline; for admin exchanges the status also becomes
                // CommsError.
                default:
                    _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.Declined);
                    if (_transactionClass == PTxCore.TxnClass.Admin)
                        _tagsObj.SetIntValue(TagsObject.Element.template_txn_status, (int)PTxCore.TxnStatus.CommsError);
                    break;
            }

            // An approved end-of-day reply becomes TotalsMatched or TotalsNotMatched by comparing
            // the initial totals that were sent with the final totals built from the reply.
            if (_transactionType == PTxCore.TxnType.EndOfDay)
            {
                if (_tagsObj.GetIntValue(TagsObject.Element.template_approval_code) == (int)PTxCore.ApprovalCode.ApprovalAdvice)
                {
                    GPIEastISOBatchTotals hostBatchTotals = B2Utilities.DeserializeData<GPIEastISOBatchTotals>(_tagsObj.GetStringValue(TagsObject.Element.template_initial_batch_totals));
                    GPIEastISOBatchTotals deviceBatchTotals = B2Utilities.DeserializeData<GPIEastISOBatchTotals>(_tagsObj.GetStringValue(TagsObject.Element.template_final_batch_totals));
                    if (hostBatchTotals.Equals(deviceBatchTotals))
                        _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.TotalsMatched);
                    else
                        _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.TotalsNotMatched);
                }
            }

            // If the PIN pad keys cannot be loaded, an approved non-admin transaction gets a
            // ParseError reversal and parsing stops before the MAC check.
            if (!LoadPINPadKeys(true))
            {
                if ((_tagsObj.GetIntValue(TagsObject.Element.template_approval_code) == (int)PTxCore.ApprovalCode.ApprovalAdvice) &&
                    (_transactionClass != PTxCore.TxnClass.Admin))
                    _reversalType = PTxCore.ReversalType.ParseError;
                return false;
            }

            // Chip transactions whose reply set no response code through field 31 or 55 get 00
            // when approved and 05 otherwise; BuildEmvDataBlock sends this value when a reversal
            // follows.
            if ((_tagsObj.GetStringValue(TagsObject.Element.template_response_code).Length == 0) &&
                (_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method) == (int)PTxCore.CardEntryMethod.ICC))
            {
                if (_tagsObj.GetIntValue(TagsObject.Element.template_approval_code) == (int)PTxCore.ApprovalCode.ApprovalAdvice)
                    _tagsObj.SetStringValue(TagsObject.Element.template_response_code, "00");
                else
                    _tagsObj.SetStringValue(TagsObject.Element.template_response_code, "05");
            }

            // The response MAC is checked only under master/session key management and only when
            // field 64 was present.
            if ((_hostResponseMAC.Length > 0) &&
                (_configObj.Terminal.KeyManagement == PTxCore.KeyManagement.MasterSession))
            {
                if (!_pinpadObj.VerifyMac(_hostMessageMACData.GetDataElementString(), _hostResponseMAC))
                {
                    // A mismatch on an approved non-admin reply calls for a reversal: ParseError
                    // if the status already says so, otherwise AdviceNoRspDevMacErr with status
                    // MacError. Declines and admin replies just return false.
                    if ((_tagsObj.GetIntValue(TagsObject.Element.template_approval_code) == (int)PTxCore.ApprovalCode.ApprovalAdvice) &&
                        (_transactionClass != PTxCore.TxnClass.Admin))
                    {
                        if (_tagsObj.GetIntValue(TagsObject.Element.template_txn_status) == (int)PTxCore.TxnStatus.ParseError)
                            _reversalType = PTxCore.ReversalType.ParseError;
                        else
                        {
                            _reversalType = PTxCore.ReversalType.AdviceNoRspDevMacErr;
                            _tagsObj.SetIntValue(TagsObject.Element.template_txn_status, (int)PTxCore.TxnStatus.MacError);
                        }
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Parse a host response
        /// </summary>
        /// <param name="reversalResponse">Host response</param>
        private bool ParseReversalResponse(byte[] reversalResponse)
        {
            // Reversal replies need no approval mapping; only unpacking and key loading matter,
            // and failed key loading marks a ParseError.
            TriggerEventLog(EventLogArgs.Level.Error, ShortName + GetEventLogTitleParse(), true);

            // Cleared so unpack callbacks start from no elements; reversal replies are not
            // MAC-verified here.
            _hostMessageMACData.Clear();

            if (!_iso8583.Unpack(reversalResponse))
                return false;

            if (!LoadPINPadKeys(true))
            {
                _reversalType = PTxCore.ReversalType.ParseError;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Add protocol to host request
        /// </summary>
        private byte[] AddProtocol(byte[] hostMsg)
        {
            // The client reference runs from 1 to 999999, wrapping back to 1, and lives in the
            // driver record so it continues across sessions.
            _driverPropertiesRecord.ClientRefNumber++;
            if (_driverPropertiesRecord.ClientRefNumber > 999999)
                _driverPropertiesRecord.ClientRefNumber = 1;

            // ProcessMode comes from the driver record and the reference is zero-padded to six
            // digits, so 42 becomes 000042.
            BinaryMsgReq binaryMsgReq = new BinaryMsgReq(_driverPropertiesRecord.ProcessMode,
                System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:000000}", _driverPropertiesRecord.ClientRefNumber),
                System.Convert.ToBase64String(hostMsg)
            );

            string binaryMsgReqString = SerializeData<BinaryMsgReq>(binaryMsgReq);
            // Frame layout: two length bytes, high then low, counting themselves plus the XML,
            // then the ASCII XML. A 300-character envelope gives 302, sent as 0x01 and 0x2E.
            byte[] hostProtocolMsg = new byte[2 + binaryMsgReqString.Length];
            hostProtocolMsg[0] = (byte)((binaryMsgReqString.Length + 2) / 256);
            hostProtocolMsg[1] = (byte)((binaryMsgReqString.Length + 2) % 256);
            // ASCII gives one byte per character, matching the length taken from the string.
            System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(binaryMsgReqString), 0, hostProtocolMsg, 2, binaryMsgReqString.Length);

            return hostProtocolMsg;
        }

        /// <summary>
        /// Remove protocol from host request
        /// </summary>
        private byte[] RemoveProtocol(byte[] hostMsg)
        {
            // The two length bytes are skipped rather than read; the rest is taken as ASCII XML.
            string strHostMsg = System.Text.Encoding.ASCII.GetString(hostMsg, 2, hostMsg.Length - 2);
            // XML element names are case-sensitive, so a lower-case root is renamed to match the
            // XmlRoot of BinaryMsgResp before deserializing.
            strHostMsg = strHostMsg.Replace("binarymsgresp", "BinaryMsgResp");

            BinaryMsgResp binaryMsgResp = B2Utilities.DeserializeData<BinaryMsgResp>(strHostMsg);
            // An envelope that does not deserialize yields null, which HostReceive turns into an
            // InvalidHostResponse error.
            if (binaryMsgResp == null)
                return null;

            // Only the literal 1 means Base64; any other flag treats the payload as plain ASCII
            // bytes.
            if (binaryMsgResp.IsPayloadBase64 == "1")
                return System.Convert.FromBase64String(binaryMsgResp.Payload);
            else
                return System.Text.Encoding.ASCII.GetBytes(binaryMsgResp.Payload);
        }

        /// <summary>
        /// Serialize data object into XML string
        /// </summary>
        /// <param name="obj">Object to serialize</param>
        private static string SerializeData<T>(T obj)
        {
            // Produces the envelope without an XML declaration, with one element per
            // CRLF-separated line and no indentation characters, and appends a final CRLF.
            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = System.Xml.NewLineHandling.Replace;
            settings.IndentChars = "";
            settings.Indent = true;
            System.Xml.Serialization.XmlSerializerNamespaces ns = new System.Xml.Serialization.XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer from writing its
            // default xsi and xsd namespace declarations.
            ns.Add("", "");

            using (System.IO.StringWriter stringWriter = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture))
            {
                System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(stringWriter, settings);
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                serializer.Serialize(writer, obj, ns);
                // The XmlWriter is flushed so all of its output is in the StringWriter before it
                // is read.
                writer.Flush();
                return stringWriter.ToString() + "\r\n";
            }
        }

        /// <summary>
        /// Transmit a host request and verify response
        /// </summary>
        /// <param name="hostRequest">Host request</param>
        /// <returns>True if request was transmitted and a valid response was received</returns>
        private bool HostTransmit(byte[] hostRequest)
        {
            // An empty request throws HostTransmitFail; callers test for null before calling.
            if (hostRequest.Length == 0)
                throw SetError(PTxCore.TxnStatus.HostTransmitFail, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidHostRequest)));

            try
            {
                // Connect returning false ends the send with false without touching the status
                // tags; only an exception sets HostConnectFail and clears the approval code.
                if (!_hostConnection.Connect(_configObj.Host.HostIPAddress, _configObj.Host.HostIPPort, _configObj.Host.HostSSLServer))
                    return false;
            }
            catch (System.Exception e)
            {
                TriggerEventLog(EventLogArgs.Level.Error, ShortName + " Connect Error: " + e.Message, true);
                _tagsObj.SetIntValue(TagsObject.Element.template_txn_status, (int)PTxCore.TxnStatus.HostConnectFail);
                _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.None);
                return false;
            }
            TriggerEventLog(EventLogArgs.Level.Diag, _hostConnection.ToString());

            // The bare ISO message is always traced; the framed envelope only when
            // HostTraceWithProtocol is set.
            TriggerHostTraceEvent(TraceEventArgs.Mode.Data, "[Payload]" + GetHostTraceTitleSend());
            TriggerHostTraceEvent(TraceEventArgs.Mode.Data, hostRequest, hostRequest.Length);

            // AddProtocol advances the client reference counter even if the send then fails.
            byte[] protocolRequest = AddProtocol(hostRequest);
            if (PTxCoreProperties.HostTraceWithProtocol)
            {
                TriggerHostTraceEvent(TraceEventArgs.Mode.Data, GetHostTraceTitleSend());
                TriggerHostTraceEvent(TraceEventArgs.Mode.Data, protocolRequest, protocolRequest.Length);
            }
            // The unframed request is kept in _savedHostRequest before sending.
            _savedHostRequest = hostRequest;

            try
            {
                // In simulation the framed bytes are not used; the simulator gets the MAC key, the
                // packed fields and the reversal type directly.
                if (_configObj.Host.EnableHostSimulate)
                    return ((GPIEastISOSimulate)_hostConnection).Transmit(_macSessionKey, _iso8583.PackedFields, _reversalType);
                else
                    return _hostConnection.Transmit(protocolRequest);
            }
            catch (System.Exception e)
            {
                // Send exceptions set HostTransmitFail and approval None and return false;
                // _reversalType is not changed here.
                TriggerEventLog(EventLogArgs.Level.Error, ShortName + " Transmit Error: " + e.Message, true);
                _tagsObj.SetIntValue(TagsObject.Element.template_txn_status, (int)PTxCore.TxnStatus.HostTransmitFail);
                _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.None);
                return false;
            }
        }

        /// <summary>
        /// Receive a host response
        /// </summary>
        /// <returns>Host response</returns>
        private byte[] HostReceive()
        {
            // Cleared first so a failed receive leaves no earlier response behind.
            _savedHostResponse = null;

            byte[] hostResponse;
            try
            {
                // Receive exceptions count as no response: status HostReceiveFail, approval None
                // and a NoResponse reversal, which Transaction then sends.
                hostResponse = _hostConnection.Receive();
            }
            catch (System.Exception e)
            {
                TriggerHostTraceEvent(TraceEventArgs.Mode.Error, "Host Receive Error: " + e.Message);
                _tagsObj.SetIntValue(TagsObject.Element.template_txn_status, (int)PTxCore.TxnStatus.HostReceiveFail);
                _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.None);
                _reversalType = PTxCore.ReversalType.NoResponse;
                return null;
            }
            // Test switch that discards a real reply for non-admin requests not already in a
            // NoResponse reversal; the reversal this forces gets through because _reversalType is
            // NoResponse by then.
            if (PTxCoreProperties.HostTimeoutTesting)
            {
                if ((_reversalType != PTxCore.ReversalType.NoResponse) && (_transactionClass != PTxCore.TxnClass.Admin))
                {
                    TriggerHostTraceEvent(TraceEventArgs.Mode.Error, GetHostTraceTitleReceive("Host Timeout Testing"));
                    _tagsObj.SetIntValue(TagsObject.Element.template_txn_status, (int)PTxCore.TxnStatus.HostReceiveFail);
                    _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.None);
                    _reversalType = PTxCore.ReversalType.NoResponse;
                    return null;
                }
            }
            // A null or empty reply is handled exactly like a receive exception.
            if ((hostResponse == null) || (hostResponse.Length == 0))
            {
                TriggerHostTraceEvent(TraceEventArgs.Mode.Error, GetHostTraceTitleReceive("Host Receive Error"));
                _tagsObj.SetIntValue(TagsObject.Element.template_txn_status, (int)PTxCore.TxnStatus.HostReceiveFail);
                _tagsObj.SetIntValue(TagsObject.Element.template_approval_code, (int)PTxCore.ApprovalCode.None);
                _reversalType = PTxCore.ReversalType.NoResponse;
                return null;
            }

            if (PTxCoreProperties.HostTraceWithProtocol)
            {
                TriggerHostTraceEvent(TraceEventArgs.Mode.DiagData, GetHostTraceTitleReceive());
                TriggerHostTraceEvent(TraceEventArgs.Mode.DiagData, hostResponse, hostResponse.Length);
            }

            // The envelope is removed and the ISO payload kept in _savedHostResponse; an envelope
            // that does not parse throws, and the public operation rewraps it.
            _savedHostResponse = RemoveProtocol(hostResponse);

            if (_savedHostResponse == null)
                throw SetError(PTxCore.TxnStatus.HostReceiveFail, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidHostResponse)));

            TriggerHostTraceEvent(TraceEventArgs.Mode.DiagData, "[Payload]" + GetHostTraceTitleReceive());
            TriggerHostTraceEvent(TraceEventArgs.Mode.DiagData, _savedHostResponse, _savedHostResponse.Length);

            // Disconnect happens only on this success path; the error paths above return without
            // it.
            _hostConnection.Disconnect();
            return _savedHostResponse;
        }

        /// <summary>
        /// Set the transaction sequence number
        /// </summary>
        private void SetNextSequenceNumber(string newSequenceNumber)
        {
            // Expects the 12-character field 37 layout and takes the three sequence digits at
            // index 8, so 000010010420 gives 42; any other length restarts the sequence at 1.
            if (newSequenceNumber.Length == 12)
                _driverPropertiesRecord.SequenceNumber = System.Convert.ToInt32(newSequenceNumber.Substring(8, 3), System.Globalization.CultureInfo.InvariantCulture);
            else
                _driverPropertiesRecord.SequenceNumber = 1;
        }

        /// <summary>
        /// Increment the transaction sequence number
        /// </summary>
        private void IncrementSequenceNumber()
        {
            // Admin exchanges never advance the sequence.
            if (_transactionClass == PTxCore.TxnClass.Admin)
                return;

            // WrappedInt is given the range 1 to 999 and the current value, the same three digits
            // field 37 reserves; the incremented Val is written back to the driver record.
            WrappedInt sequenceNumber = new WrappedInt(1, 999, _driverPropertiesRecord.SequenceNumber);
            sequenceNumber.Val += 1;
            _driverPropertiesRecord.SequenceNumber = sequenceNumber.Val;
        }

        /// <summary>
        /// The transaction sequence number is kept after settlement
        /// </summary>
        private void SetEODSequenceNumber()
        {
        }

        /// <summary>
        /// Packs the Message ID value into the host request
        /// </summary>
        private byte[] PackMessageID()
        {
            // Chooses the message type from reversal state, class, card brand and type, and
            // returns its digits packed two per byte.
            string messageTypeIdentifier = "";

            if (_reversalType != PTxCore.ReversalType.None)
            {
                // A reversal of a debit-class return goes out as 1200 rather than 1400.
                if ((_transactionClass == PTxCore.TxnClass.Debit) && (_transactionType == PTxCore.TxnType.Return))
                    messageTypeIdentifier = HostEngineISO8583.MessageType._1200_RequestAuthorisation;
                else
                    messageTypeIdentifier = HostEngineISO8583.MessageType._1400_ReversalRequest;
            }
            else if ((_transactionClass == PTxCore.TxnClass.Debit) && (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit))
            {
                switch (_transactionType)
                {
                    case PTxCore.TxnType.Sale:
                    case PTxCore.TxnType.Return:
                        messageTypeIdentifier = HostEngineISO8583.MessageType._1200_RequestAuthorisation;
                        break;
                    case PTxCore.TxnType.PreAuthorisation:
                        messageTypeIdentifier = HostEngineISO8583.MessageType._1100_RequestAuthorisation;
                        break;
                    case PTxCore.TxnType.Void:
                    case PTxCore.TxnType.CashAdvance:
                    case PTxCore.TxnType.VoidPreAuthorisation:
                        messageTypeIdentifier = HostEngineISO8583.MessageType._1400_ReversalRequest;
                        break;
                    default:
                        // Any other type with a debit card throws NotSupported.
                        throw SetError(PTxCore.TxnStatus.CommsError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NotSupported) + ": " + _transactionType.ToString()));
                }
            }
            else
            {
                switch (_transactionType)
                {
                    case PTxCore.TxnType.Sale:
                    case PTxCore.TxnType.Return:
                    case PTxCore.TxnType.MerchandiseReturn:
                    case PTxCore.TxnType.MerchandiseReturnLastTxn:
                    case PTxCore.TxnType.Adjust:
                    case PTxCore.TxnType.CashWithdrawal:
                    case PTxCore.TxnType.Balance:
                    case PTxCore.TxnType.GiftCardActivation:
                    case PTxCore.TxnType.BillPayment:
                        messageTypeIdentifier = HostEngineISO8583.MessageType._1200_RequestAuthorisation;
                        break;
                    case PTxCore.TxnType.PreAuthorisation:
                    case PTxCore.TxnType.Authorisation:
                        messageTypeIdentifier = HostEngineISO8583.MessageType._1100_RequestAuthorisation;
                        break;
                    case PTxCore.TxnType.AuthorisationFinalise:
                    case PTxCore.TxnType.PreAuthorisationFinalise:
                    case PTxCore.TxnType.Refund:
                    case PTxCore.TxnType.PreAuthorisationExtension:
                        // Follow-up types travel as 1220.
                        messageTypeIdentifier = HostEngineISO8583.MessageType._1220_RequestAuthorisationAdvisoryOffline;
                        break;
                    case PTxCore.TxnType.Void:
                    case PTxCore.TxnType.CashAdvance:
                    case PTxCore.TxnType.VoidPreAuthorisation:
                        messageTypeIdentifier = HostEngineISO8583.MessageType._1200_RequestAuthorisation;
                        break;
                    case PTxCore.TxnType.KeyExchange:
                        messageTypeIdentifier = HostEngineISO8583.MessageType._1804_NetworkManagementRequest;
                        break;
                    case PTxCore.TxnType.EndOfDay:
                        // The upload stage sends 1520 and every other end-of-day pass 1500.
                        if (_completedRetries.Get((int)Retry.BatchUpload))
                            messageTypeIdentifier = HostEngineISO8583.MessageType._1520_RequestReconciliationBatchUpload;
                        else
                            messageTypeIdentifier = HostEngineISO8583.MessageType._1500_RequestReconciliation;
                        break;
                    default:
                        throw SetError(PTxCore.TxnStatus.CommsError, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NotSupported) + ": " + _transactionType.ToString()));
                }
            }

            TriggerEventLog(EventLogArgs.Level.Diag, "Message Type: " + messageTypeIdentifier);
            // Message type constants are digit strings, so four digits become two bytes.
            return B2Utilities.StringToHexArray(messageTypeIdentifier);
        }

        /// <summary>
        /// Unpacks the Message ID value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackMessageID(byte[] hostResponse, int hostResponseIndex)
        {
            // Every debit non-reversal reply advances the stored sequence number;
            // IncrementSequenceNumber itself skips admin exchanges.
            if ((_transactionClass == PTxCore.TxnClass.Debit) && (_reversalType == PTxCore.ReversalType.None))
                IncrementSequenceNumber();

            // The reply's message type is only logged, not compared with the request.
            string messageTypeIdentifier = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, 2);
            TriggerEventLog(EventLogArgs.Level.Diag, "Message Type: " + messageTypeIdentifier);
            return 2;
        }

        /// <summary>
        /// Packs the PAN (Primary Account Number) value into the host request
        /// </summary>
        private byte[] PackBitmap2PAN()
        {
            // PAN is sent for manual entry, for advice, no-response and MAC-error reversals, and
            // for credit finalise, adjust, void, cash advance and void pre-authorisation;
            // otherwise the field is left out.
            bool includeInRequest = false;
            if (_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method) == (int)PTxCore.CardEntryMethod.Manual)
                includeInRequest = true;
            else if ((_reversalType == PTxCore.ReversalType.Advice) ||
                (_reversalType == PTxCore.ReversalType.NoResponse) ||
                (_reversalType == PTxCore.ReversalType.AdviceNoRspDevMacErr) ||
                (_reversalType == PTxCore.ReversalType.AdviceRspDevMacErr))
                includeInRequest = true;
            else if ((_transactionClass == PTxCore.TxnClass.Credit) &&
                ((_transactionType == PTxCore.TxnType.AuthorisationFinalise) ||
                (_transactionType == PTxCore.TxnType.Adjust) ||
                (_transactionType == PTxCore.TxnType.Void) ||
                (_transactionType == PTxCore.TxnType.CashAdvance) ||
                (_transactionType == PTxCore.TxnType.VoidPreAuthorisation)))
                includeInRequest = true;

            if (!includeInRequest)
                return null;

            string pan = _tagsObj.GetStringValue(TagsObject.Element.template_account_no);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit2 - PAN: " + PciDss.MaskPan(pan));

            // One BCD length byte holds the digit count, then the digits are packed two per byte
            // with an F nibble padding an odd count; a 15-digit PAN gives length byte 0x15 and
            // eight data bytes, nine in all.
            byte[] hostMsg = new byte[1 + (pan.Length / 2) + (pan.Length % 2)];
            hostMsg[0] = B2Utilities.IntToBCD(pan.Length);
            if (pan.Length % 2 == 1)
                pan += "F";
            System.Array.Copy(B2Utilities.StringToHexArray(pan), 0, hostMsg, 1, pan.Length / 2);

            return hostMsg;
        }

        /// <summary>
        /// Unpacks the PAN (Primary Account Number) value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap2PAN(byte[] hostResponse, int hostResponseIndex)
        {
            // The length byte counts digits, so the byte count is half of it rounded up; 15 digits
            // occupy 8 bytes and the callback reports 9 consumed.
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            fldArrayLen = fldArrayLen / 2 + fldArrayLen % 2;

            string pan = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, fldArrayLen);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit2 - PAN: " + PciDss.MaskPan(pan));
            return 1 + fldArrayLen;
        }

        /// <summary>
        /// Packs the ProcessingCode value into the host request
        /// </summary>
        private byte[] PackBitmap3ProcessingCode()
        {
            // Builds the six-digit processing code: two digits from the type, two from class or
            // account, one for duplicate checking or reversal, one for settlement or further
            // upload groups. A credit sale with no cash, AVS or vehicle data and duplicate
            // checking on gives 003000, three bytes.
            string binField3 = "";

            switch (_transactionType)
            {
                case PTxCore.TxnType.Sale:
                case PTxCore.TxnType.MerchandiseReturnLastTxn:
                    // A cash amount wins over AVS data in choosing the first two digits.
                    if (_tagsObj.GetIntValue(TagsObject.Element.template_txn_amount_cash) > 0)
                        binField3 = "09";
                    else if ((_tagsObj.GetStringValue(TagsObject.Element.template_avs_postcode).Length != 0) ||
                            (_tagsObj.GetStringValue(TagsObject.Element.template_avs_address).Length != 0))
                        binField3 = "17";
                    else
                        binField3 = "00";
                    _hostMessageMACData.Set(3, "00"); // Process Code
                    break;
                case PTxCore.TxnType.MerchandiseReturn:
                    if ((_tagsObj.GetStringValue(TagsObject.Element.template_avs_postcode).Length != 0) ||
                            (_tagsObj.GetStringValue(TagsObject.Element.template_avs_address).Length != 0))
                        binField3 = "17";
                    else
                        binField3 = "00";
                    break;
                case PTxCore.TxnType.PreAuthorisation:
                case PTxCore.TxnType.Authorisation:
                    binField3 = "14";
                    break;
                case PTxCore.TxnType.AuthorisationFinalise:
                    binField3 = "15";
                    break;
                case PTxCore.TxnType.Return:
                    binField3 = "20";
                    _hostMessageMACData.Set(3, "04"); // Process Code
                    break;
                case PTxCore.TxnType.PreAuthorisationFinalise:
                case PTxCore.TxnType.Refund:
                case PTxCore.TxnType.PreAuthorisationExtension:
                    binField3 = "18";
                    break;
                case PTxCore.TxnType.Adjust:
                    // 02 (adjustment)
                    binField3 = "02";
                    break;
                case PTxCore.TxnType.CashWithdrawal:
                    binField3 = "01";
                    break;
                case PTxCore.TxnType.BillPayment:
                    binField3 = "21";
                    break;
                case PTxCore.TxnType.Balance:
                    // 31 (balance enquiry)
                    binField3 = "31";
                    break;
                case PTxCore.TxnType.GiftCardActivation:
                    binField3 = "38";
                    break;
                case PTxCore.TxnType.KeyExchange:
                    // A9 (key exchange)
                    binField3 = "A9";
                    break;
                case PTxCore.TxnType.EndOfDay:
                    // The end-of-day stage sets the first two digits: A1 for the first balance
                    // request, A7 for the resend after 0NB, A8 during upload.
                    if (_completedRetries.Get((int)Retry.BatchUpload))
                        binField3 = "A8";
                    else if (_completedRetries.Get((int)Retry.Settlement))
                        binField3 = "A7";
                    else
                        binField3 = "A1";
                    break;
                case PTxCore.TxnType.Void:
                case PTxCore.TxnType.CashAdvance:
                    // Debit-brand void and cash advance send 00 on the wire while MAC element 3
                    // gets 11; other cards send A4.
                    if (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit)
                    {
                        binField3 = "00";
                        _hostMessageMACData.Set(3, "11"); // Process Code
                    }
                    else
                        binField3 = "A4";
                    break;
                case PTxCore.TxnType.VoidPreAuthorisation:
                    if (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit)
                    {
                        binField3 = "20";
                        _hostMessageMACData.Set(3, "12"); // Process Code
                    }
                    else
                        binField3 = "A4";
                    break;
                default:
                    // Types with no processing code throw.
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NotSupportedForKey) + ": " + _transactionType.ToString());
            }

            // Second pair: credit sends 40 with complete vehicle data and 30 otherwise, EBT
            // follows the benefit account type, debit-class debit cards the account type, and
            // everything else 00.
            if (_transactionClass == PTxCore.TxnClass.Credit)
            {
                if ((_tagsObj.GetBoolValue(TagsObject.Element.template_vehicle_data_capture)) &&
                    (_tagsObj.GetStringValue(TagsObject.Element.template_vehicle_plate_no).Length > 0) &&
                    (_tagsObj.GetStringValue(TagsObject.Element.template_fuel_volume).Length > 0))
                    binField3 += "40";
                else
                    binField3 += "30";
            }
            else if (_transactionClass == PTxCore.TxnClass.Ebt)
            {
                PTxCore.EbtAccountType hostAccountType = (PTxCore.EbtAccountType)_tagsObj.GetIntValue(TagsObject.Element.template_ebt_acct_type);
                if (hostAccountType == PTxCore.EbtAccountType.Voucher)
                    binField3 += "96";
                else if (hostAccountType == PTxCore.EbtAccountType.Savings)
                    binField3 += "98";
                else
                    binField3 += "??";
            }
            else if ((_transactionClass == PTxCore.TxnClass.Debit) && (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit))
            {
                PTxCore.DebitAccountType accountType = (PTxCore.DebitAccountType)_tagsObj.GetIntValue(TagsObject.Element.template_account_type);
                if (accountType == PTxCore.DebitAccountType.Savings)
                    binField3 += "10";
                else if (accountType == PTxCore.DebitAccountType.Cheque)
                    binField3 += "20";
                else
                    binField3 += "00"; // Default Account
            }
            else
                binField3 += "00";

            // Fifth digit, first match wins: 3 for any reversal or a debit-brand void or cash
            // advance; 5 for adjustments or with duplicate checking disabled; 1 right after a 094
            // retry; 0 otherwise.
            if (_reversalType != PTxCore.ReversalType.None)
                binField3 += "3";
            else if ((_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit) &&
                    ((_transactionType == PTxCore.TxnType.Void) ||
                    (_transactionType == PTxCore.TxnType.CashAdvance) ||
                    (_transactionType == PTxCore.TxnType.VoidPreAuthorisation)))
                binField3 += "3";
            else if ((_transactionType == PTxCore.TxnType.Adjust) || !_driverPropertiesRecord.EnableDuplicateCheck)
                binField3 += "5"; // Disable duplicate check
            else if (_completedRetries.Get((int)Retry.DuplicateTxn))
                binField3 += "1";
            else
                binField3 += "0"; // Enable duplicate check

            // Last digit is 1 during the Settlement resend, or during an upload while more than
            // three records are queued at packing time, so an upload of seven records ends in 1, 1
            // and then 0.
            if (_completedRetries.Get((int)Retry.Settlement))
                binField3 += "1";
            else if (_completedRetries.Get((int)Retry.BatchUpload) && (_batchUploadRecordList.Count > 3))
                binField3 += "1";
            else
                binField3 += "0";

            // Store for reversals, refunds and post-settlements
            if ((_transactionType == PTxCore.TxnType.Adjust) && _tagsObj.GetBoolValue(TagsObject.Element.template_vehicle_data_capture) && (_hostTagData.OrigProcCode.Length == 6))
                _hostTagData.OrigProcCode = _hostTagData.OrigProcCode.Substring(0, 2) + "40" + _hostTagData.OrigProcCode.Substring(4, 2);
            else
                _hostTagData.OrigProcCode = binField3;

            // OrigProcCode, set just before this, is what BuildDetailRecords later sends for the
            // transaction; an adjustment with vehicle data keeps the stored code and only swaps
            // its middle pair to 40, so 003000 becomes 004000.
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit3 - Processing Code: " + binField3);
            return B2Utilities.StringToHexArray(binField3);
        }

        /// <summary>
        /// Unpacks the ProcessingCode value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap3ProcessingCode(byte[] hostResponse, int hostResponseIndex)
        {
            // The echoed processing code is three bytes and is only logged.
            string strProcessingCode = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, 3);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit3 - Processing Code: " + strProcessingCode);
            return 3;
        }

        /// <summary>
        /// Packs the Transaction Amount value into the host request
        /// </summary>
        private byte[] PackBitmap4TransactionAmount()
        {
            // Amount in minor units as 12 zero-padded digits, six bytes, so 1234 becomes
            // 000000001234; the MAC element takes the tag's string form with leading zeros
            // removed.
            string strTxnAmount = _tagsObj.GetIntValue(TagsObject.Element.template_txn_amount_final).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(12, '0');
            _hostMessageMACData.Set(4, _tagsObj.GetStringValue(TagsObject.Element.template_txn_amount_final).TrimStart('0'));
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit4 - Transaction Amount: " + strTxnAmount);
            return B2Utilities.StringToHexArray(strTxnAmount);
        }

        /// <summary>
        /// Unpacks the Transaction Amount value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap4TransactionAmount(byte[] hostResponse, int hostResponseIndex)
        {
            // A positive echoed amount overwrites the final amount tag; zero leaves the request
            // amount in place.
            string strTxnAmount = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, 6);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit4 - Transaction Amount: " + strTxnAmount);
            // Convert.ToInt32 throws if the six bytes do not give decimal digits.
            int intTxnAmount = System.Convert.ToInt32(strTxnAmount, System.Globalization.CultureInfo.InvariantCulture);
            if (intTxnAmount > 0)
                _tagsObj.SetIntValue(TagsObject.Element.template_txn_amount_final, intTxnAmount);
            return 6;
        }

        /// <summary>
        /// Packs the SystemTraceAuditNumber value into the host request
        /// </summary>
        private byte[] PackBitmap11SystemTraceAuditNumber()
        {
            // Void, cash advance and void pre-authorisation resend the STAN stored with the
            // original transaction; every other request takes the next counter value, which is
            // then advanced and wraps from 999999 to 1.
            string strField11;

            if ((_transactionType == PTxCore.TxnType.Void) ||
                (_transactionType == PTxCore.TxnType.CashAdvance) ||
                (_transactionType == PTxCore.TxnType.VoidPreAuthorisation))
                strField11 = System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:000000}", _hostTagData.OrigStan);
            else
            {
                strField11 = System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:000000}", _driverPropertiesRecord.SystemTraceAuditNumber);
                _driverPropertiesRecord.SystemTraceAuditNumber++;
                if (_driverPropertiesRecord.SystemTraceAuditNumber > 999999)
                    _driverPropertiesRecord.SystemTraceAuditNumber = 1;
            }

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit11 - System Trace Audit Number: " + strField11);
            return B2Utilities.StringToHexArray(strField11);
        }

        /// <summary>
        /// Unpacks the SystemTraceAuditNumber value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap11SystemTraceAuditNumber(byte[] hostResponse, int hostResponseIndex)
        {
            string strField11 = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, 3);

            // The reply's STAN is saved as OrigStan except for the three types that reuse it, so
            // later voids and detail records quote the original.
            if ((_transactionType != PTxCore.TxnType.Void) &&
                (_transactionType != PTxCore.TxnType.CashAdvance) &&
                (_transactionType != PTxCore.TxnType.VoidPreAuthorisation))
                _hostTagData.OrigStan = System.Convert.ToInt32(strField11, System.Globalization.CultureInfo.InvariantCulture);

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit11 - System Trace Audit Number: " + strField11);
            return 3;
        }

        /// <summary>
        /// Packs the Local Transaction Date Time value into the host request
        /// </summary>
        private byte[] PackBitmap12LocalTransactionDateTime()
        {
            // Reversals omit date and time, leaving the original request's OrigDateTime for detail
            // records.
            if (_reversalType != PTxCore.ReversalType.None)
                return null;

            // Twelve digits yyMMddHHmmss, six bytes; the same string is kept as OrigDateTime.
            _hostTagData.OrigDateTime = System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyMMddHHmmss}", System.DateTime.Now);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit12 - Local Transaction Date & Time (YYMMDDHHMMSS): " + _hostTagData.OrigDateTime);
            return B2Utilities.StringToHexArray(_hostTagData.OrigDateTime);
        }

        /// <summary>
        /// Unpacks the Local Transaction Date Time value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap12LocalTransactionDateTime(byte[] hostResponse, int hostResponseIndex)
        {
            // The echoed date and time overwrites OrigDateTime.
            _hostTagData.OrigDateTime = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, 6);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit12 - Local Transaction Date & Time  (YYMMDDHHMMSS): " + _hostTagData.OrigDateTime);
            return 6;
        }

        /// <summary>
        /// Packs the CardExpiryDate value into the host request
        /// </summary>
        private byte[] PackBitmap14CardExpiryDate()
        {
            // Expiry follows the PAN's inclusion rules, except that finalise, adjust, void, cash
            // advance and void pre-authorisation include it for every class, not only credit.
            bool includeInRequest = false;
            if (_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method) == (int)PTxCore.CardEntryMethod.Manual)
                includeInRequest = true;
            else if ((_reversalType == PTxCore.ReversalType.Advice) ||
                    (_reversalType == PTxCore.ReversalType.NoResponse) ||
                    (_reversalType == PTxCore.ReversalType.AdviceNoRspDevMacErr) ||
                    (_reversalType == PTxCore.ReversalType.AdviceRspDevMacErr))
                includeInRequest = true;
            else if ((_transactionType == PTxCore.TxnType.AuthorisationFinalise) ||
                    (_transactionType == PTxCore.TxnType.Adjust) ||
                    (_transactionType == PTxCore.TxnType.Void) ||
                    (_transactionType == PTxCore.TxnType.CashAdvance) ||
                    (_transactionType == PTxCore.TxnType.VoidPreAuthorisation))
                includeInRequest = true;

            if (!includeInRequest)
                return null;

            string strExpiryDate = _tagsObj.GetStringValue(TagsObject.Element.template_expiry_date);

            // Only the first four characters are sent, as two bytes.
            if (strExpiryDate.Length > 4)
                strExpiryDate = strExpiryDate.Substring(0, 4);

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit14 - Expiry Date: " + strExpiryDate);
            return B2Utilities.StringToHexArray(strExpiryDate);
        }

        /// <summary>
        /// Unpacks the CardExpiryDate value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap14CardExpiryDate(byte[] hostResponse, int hostResponseIndex)
        {
            string strExpiryDate = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, 2);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit14 - Expiry Date: " + strExpiryDate);
            return 2;
        }

        /// <summary>
        /// Packs the Merchant Category Code value into the host request
        /// </summary>
        private byte[] PackBitmap18MerchantCatagoryCode()
        {
            // Left out of reversals and when no merchant category code is configured.
            if (_reversalType != PTxCore.ReversalType.None)
                return null;

            if (_configObj.Merchant.MerchantCatCode.Length == 0)
                return null;

            // Forced to exactly four digits: 742 becomes 0742 and a longer code is cut to its
            // first four.
            string mcc = _configObj.Merchant.MerchantCatCode.PadLeft(4, '0').Substring(0, 4);

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit18 - Merchant Catagory Code: " + mcc);
            return B2Utilities.StringToHexArray(mcc);
        }

        /// <summary>
        /// Unpacks the Merchant Category Code value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap18MerchantCatagoryCode(byte[] hostResponse, int hostResponseIndex)
        {
            string mcc = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, 2);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit18 - Merchant Catagory Code: " + mcc);
            return 2;
        }

        /// <summary>
        /// Packs the POS Entry Mode value into the host request
        /// </summary>
        private byte[] PackBitmap22POSEntryMode()
        {
            // Builds 12 ASCII characters one position at a time. EMV on and contactless off for
            // the brand, a sale, English, chip entry, partial auths enabled and no fallback give
            // 510100501000.
            string strPOSEntryMode = "";

            // Card data
            PTxCore.CardBrand brand = (PTxCore.CardBrand)_tagsObj.GetIntValue(TagsObject.Element.template_card_brand);
            // First position reflects terminal support for this brand: 7 when EMV and contactless
            // both support it, 5 for EMV only, 2 otherwise.
            if (_configObj.EMV.EnableEMV && _configObj.EMV.IsCardBrandSupported(brand) &&
                _configObj.Contactless.EnableContactless && _configObj.Contactless.IsCardBrandSupported(brand))
            {
                strPOSEntryMode += '7';
            }
            else if (_configObj.EMV.EnableEMV && _configObj.EMV.IsCardBrandSupported(brand))
            {
                strPOSEntryMode += '5';
            }
            else
            {
                strPOSEntryMode += '2';
            }
            // Positions two to four are always 1, 0 and 1.
            strPOSEntryMode += '1';
            strPOSEntryMode += '0';
            strPOSEntryMode += '1';

            // Authorisation type indicator
            if (_transactionType == PTxCore.TxnType.MerchandiseReturn)
                strPOSEntryMode += '1';
            else if (_transactionType == PTxCore.TxnType.MerchandiseReturnLastTxn)
                strPOSEntryMode += '4';
            else
                strPOSEntryMode += '0';

            // Language position is 1 only for Chinese; English and anything else send 0.
            PTxCore.Language language = (PTxCore.Language)_tagsObj.GetIntValue(TagsObject.Element.template_language);
            if (language == PTxCore.Language.English)
                strPOSEntryMode += '0'; // English Language
            else if (language == PTxCore.Language.Chinese)
                strPOSEntryMode += '1'; // Chinese Language
            else
                strPOSEntryMode += '0';

            // Card Entry Mode
            switch ((PTxCore.CardEntryMethod)_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method))
            {
                case PTxCore.CardEntryMethod.Manual:
                    // Manual entry sends 7 for a CardBrand.Visa card under either market indicator
                    // outside merchandise returns, else 6.
                    if ((_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Visa) &&
                        ((_driverPropertiesRecord.MarketIndicator == MarketIndicator.Retail) ||
                        (_driverPropertiesRecord.MarketIndicator == MarketIndicator.Restaurant)) &&
                       (_transactionType != PTxCore.TxnType.MerchandiseReturn))
                        strPOSEntryMode += '7';
                    else
                        strPOSEntryMode += '6';
                    break;
                case PTxCore.CardEntryMethod.MSR:
                    PTxCore.Fallback fallback = (PTxCore.Fallback)_tagsObj.GetIntValue(TagsObject.Element.template_fallback_state);
                    // Swipes in state Fallback or None send B; any other fallback state sends 2.
                    if ((fallback == PTxCore.Fallback.Fallback) || (fallback == PTxCore.Fallback.None))
                        strPOSEntryMode += 'B';
                    else
                        strPOSEntryMode += '2';
                    break;
                case PTxCore.CardEntryMethod.ICC:
                    strPOSEntryMode += '5';
                    break;
                case PTxCore.CardEntryMethod.SecureCard:
                    strPOSEntryMode += '9'; // SecureCard
                    break;
                case PTxCore.CardEntryMethod.ProximityECTLS:
                    strPOSEntryMode += 'A';
                    break;
                default:
                    strPOSEntryMode += '0';
                    break;
            }

            // The next two positions mark merchandise returns (1 or 2, else 0) and partial
            // authorisation: 2 for merchandise returns, 0 for returns, pre-authorisation finalise
            // and bill payment, otherwise 1 or 2 by the host's partial-auth setting.
            if (_transactionType == PTxCore.TxnType.MerchandiseReturn)
                strPOSEntryMode += '1';
            else if (_transactionType == PTxCore.TxnType.MerchandiseReturnLastTxn)
                strPOSEntryMode += '2';
            else
                strPOSEntryMode += '0';

            // Partial authorization indicator
            if (_transactionType == PTxCore.TxnType.MerchandiseReturn)
                strPOSEntryMode += '2';
            else if ((_transactionType == PTxCore.TxnType.Return) ||
                (_transactionType == PTxCore.TxnType.PreAuthorisationFinalise) ||
                (_transactionType == PTxCore.TxnType.BillPayment))
                strPOSEntryMode += '0';
            else if (_configObj.Host.EnablePartialAuths)
                strPOSEntryMode += '1';
            else
                strPOSEntryMode += '2';

            // Fallback position: 2 when this transaction and the last one saved by Close both fell
            // back, 1 for a first fallback, 0 otherwise; two fixed zeros finish the field.
            if ((_tagsObj.GetIntValue(TagsObject.Element.template_fallback_state) == (int)PTxCore.Fallback.Fallback) && (_driverPropertiesRecord.LastFallbackState == (int)PTxCore.Fallback.Fallback))
                strPOSEntryMode += '2';
            else if (_tagsObj.GetIntValue(TagsObject.Element.template_fallback_state) == (int)PTxCore.Fallback.Fallback)
                strPOSEntryMode += '1';
            else
                strPOSEntryMode += '0';
            strPOSEntryMode += "00";

            // Saved as OrigPosEntryMode for the detail records.
            _hostTagData.OrigPosEntryMode = strPOSEntryMode;
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit22 - POS Entry Mode: " + strPOSEntryMode);
            // Sent as ASCII, twelve bytes, not packed.
            return System.Text.Encoding.ASCII.GetBytes(strPOSEntryMode);
        }

        /// <summary>
        /// Unpacks the POS Entry Mode value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap22POSEntryMode(byte[] hostResponse, int hostResponseIndex)
        {
            // The echoed entry mode is read as 12 ASCII bytes and only logged.
            string strPOSEntryMode = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, 12);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit22 - POS Entry Mode: " + strPOSEntryMode);
            return 12;
        }

        /// <summary>
        /// Packs the FunctionCode value into the host request
        /// </summary>
        private byte[] PackBitmap24FunctionCode()
        {
            // Fixed function code, packed as two bytes.
            string strFunctionCode = "0811";
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit24 - Function Code: " + strFunctionCode);
            return B2Utilities.StringToHexArray(strFunctionCode);
        }

        /// <summary>
        /// Packs the ReversalReasonCode value into the host request
        /// </summary>
        private byte[] PackBitmap25ReversalReasonCode()
        {
            // Debit-brand void, void pre-authorisation and cash advance always send 4000;
            // otherwise the reason follows _reversalType, and a type not listed leaves the field
            // out.
            string reversalReasonCode = "";

            if ((_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit) &&
                ((_transactionType == PTxCore.TxnType.Void) ||
                (_transactionType == PTxCore.TxnType.VoidPreAuthorisation) ||
                (_transactionType == PTxCore.TxnType.CashAdvance)))
                reversalReasonCode = "4000";
            else
            {
                switch (_reversalType)
                {
                    case PTxCore.ReversalType.Advice:
                        reversalReasonCode = "4000";
                        break;
                    case PTxCore.ReversalType.ParseError:
                    case PTxCore.ReversalType.HandleResponse:
                    case PTxCore.ReversalType.Manual:
                        // Parse-error, handle-response and manual reversals differ only by class.
                        if (_transactionClass == PTxCore.TxnClass.Debit)
                            reversalReasonCode = "4013";
                        else
                            reversalReasonCode = "4002";
                        break;
                    case PTxCore.ReversalType.NoResponse:
                        reversalReasonCode = "4021";
                        break;
                    case PTxCore.ReversalType.AdviceNoRspDevMacErr:
                        reversalReasonCode = "4007";
                        break;
                    default:
                        return null;
                }
            }

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit25 - Reversal Reason Code: " + reversalReasonCode);
            // Four-digit reason packed as two bytes.
            return B2Utilities.StringToHexArray(reversalReasonCode);
        }

        /// <summary>
        /// Packs the Original Authorized Amount value into the host request
        /// </summary>
        private byte[] PackBitmap30OriginalAuthorizedAmount()
        {
            // Sent only for authorisation finalise when the final amount differs from the
            // authorised one.
            if (_transactionType != PTxCore.TxnType.AuthorisationFinalise)
                return null;

            int originalFinalAmount = _tagsObj.GetIntValue(TagsObject.Element.template_txn_amount_auth);
            int adjustedFinalAmount = _tagsObj.GetIntValue(TagsObject.Element.template_txn_amount_final);

            if (adjustedFinalAmount == originalFinalAmount)
                return null;

            // Authorised amount as 12 digits followed by 12 zeros, 24 digits or 12 bytes; 5000
            // gives 000000005000000000000000.
            string originalAmount = originalFinalAmount.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(12, '0') + "000000000000";

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit30 - Original Authorized Amount: " + originalAmount);
            return B2Utilities.StringToHexArray(originalAmount);
        }

        /// <summary>
        /// Packs the AcquirerReferenceData value into the host request
        /// </summary>
        private byte[] PackBitmap31AcquirerReferenceData()
        {
            string acquirerReferenceData = "";

            // Follow-up types and all reversals resend the reference data stored from the original
            // reply; a new request builds its own.
            if ((_transactionType == PTxCore.TxnType.Void) ||
                (_transactionType == PTxCore.TxnType.CashAdvance) ||
                (_transactionType == PTxCore.TxnType.VoidPreAuthorisation) ||
                (_transactionType == PTxCore.TxnType.AuthorisationFinalise) ||
                (_transactionType == PTxCore.TxnType.Adjust) ||
                (_reversalType != PTxCore.ReversalType.None))
                acquirerReferenceData = _hostTagData.OrigAcqRefData;
            else
            {
                // New requests send aY for CardBrand.Visa on these types, with fB appended for
                // sales and pre-authorisation finalise when bill pay is enabled; other brands send
                // nothing.
                if (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Visa)
                {
                    if ((_transactionType == PTxCore.TxnType.Sale) ||
                        (_transactionType == PTxCore.TxnType.PreAuthorisation) ||
                        (_transactionType == PTxCore.TxnType.Authorisation) ||
                        (_transactionType == PTxCore.TxnType.CashWithdrawal) ||
                        (_transactionType == PTxCore.TxnType.MerchandiseReturn) ||
                        (_transactionType == PTxCore.TxnType.GiftCardActivation))
                    {
                        acquirerReferenceData = "aY";
                    }
                    if (_driverPropertiesRecord.EnableBillPay &&
                        ((_transactionType == PTxCore.TxnType.Sale) || (_transactionType == PTxCore.TxnType.PreAuthorisationFinalise)))
                        acquirerReferenceData += "fB";
                }
            }

            // Empty reference data leaves the field out.
            if ((acquirerReferenceData == null) || (acquirerReferenceData.Length == 0))
                return null;

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit31 - Acquirer Reference Data: " + acquirerReferenceData);

            // One BCD length byte counting characters, then the ASCII text; aYfB gives 0x04 and
            // four bytes.
            byte[] hostMsg = new byte[1 + acquirerReferenceData.Length];
            hostMsg[0] = B2Utilities.IntToBCD(acquirerReferenceData.Length);
            System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(acquirerReferenceData), 0, hostMsg, 1, acquirerReferenceData.Length);
            return hostMsg;
        }

        /// <summary>
        /// Unpacks the Acquirer Reference Data value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap31AcquirerReferenceData(byte[] hostResponse, int hostResponseIndex)
        {
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit31 - Acquirer Reference Data:");
            // The raw field is saved as OrigAcqRefData unless this request was itself a follow-up
            // that reused the stored value.
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);

            if ((_transactionType != PTxCore.TxnType.Void) &&
                (_transactionType != PTxCore.TxnType.CashAdvance) &&
                (_transactionType != PTxCore.TxnType.VoidPreAuthorisation) &&
                (_transactionType != PTxCore.TxnType.Adjust))
                _hostTagData.OrigAcqRefData = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, fldArrayLen);

            int hostResponseEnd = hostResponseIndex + fldArrayLen;
            // Subfields are a lower-case identifier letter followed by data that runs to the next
            // lower-case byte or the field end, so data cannot contain lower-case letters. aYe00
            // gives a = Y and e = 00, and e sets the response code tag.
            while (hostResponseIndex < hostResponseEnd)
            {
                char subfield = (char)hostResponse[hostResponseIndex++];
                string data = "";
                while ((hostResponseIndex < hostResponseEnd) && !System.Char.IsLower((char)hostResponse[hostResponseIndex]))
                    data += ((char)hostResponse[hostResponseIndex++]);
                switch (subfield)
                {
                    case 'a':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield a - Authorization Characteristic Indicator: " + data);
                        break;
                    case 'b':
                        _hostTagData.TransactionID = data;
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield b - Transaction ID: " + _hostTagData.TransactionID);
                        break;
                    case 'c':
                        _hostTagData.ValidationCode = data;
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield c - Validation Code/Magnetic Stripe Compliance Indicator: " + data);
                        break;
                    case 'd':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield d - Authorization Source Code: " + data);
                        break;
                    case 'e':
                        _tagsObj.SetStringValue(TagsObject.Element.template_response_code, data);
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield e - Response Code: " + data);
                        break;
                    case 'f':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield f - Market Specific Data Identifier: " + data);
                        break;
                    case 'g':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield g - Duration: " + data);
                        break;
                    case 'h':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield h - Prestigious Property Indicator: " + data);
                        break;
                    case 'i':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield i - Existing Debit Indicator: " + data);
                        break;
                    case 'j':
                        _hostTagData.SystemAddress = data;
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield j - System Address: " + _hostTagData.SystemAddress);
                        break;
                    case 'k':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield k - Balance Information: " + data);
                        break;
                    case 'l':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield l - Product Identifier: " + data);
                        // A commercial product identifier turns on vehicle data capture, which
                        // then affects processing code, field 54 and field 61 for this
                        // transaction.
                        if (IsCommercialCard(data))
                            _tagsObj.SetBoolValue(TagsObject.Element.template_vehicle_data_capture, true);
                        break;
                    case 'm':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield m - Program Identifier: " + data);
                        break;
                    case 'n':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield n - Merchant Advice Code: " + data);
                        break;
                    case 'o':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield o - Commercial Card Type: " + data);
                        break;
                    case 'q':
                        TriggerEventLog(EventLogArgs.Level.Full, "Subfield q - Wallet Identifier: " + data);
                        break;
                    default:
                        TriggerEventLog(EventLogArgs.Level.Full, "Unhandled Bitmap31 Subfield - " + subfield, true);
                        break;
                }
            }
            // Reports the length byte plus the field as consumed.
            return 1 + fldArrayLen;
        }

        /// <summary>
        /// Packs the BankID value into the host request
        /// </summary>
        private byte[] PackBitmap32AcquirerInstitutionID()
        {
            // Bank ID digits packed two per byte after a BCD length byte holding the digit count;
            // six digits give 0x06 and three bytes.
            string bankID = _driverPropertiesRecord.BankID;

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit32 - Acquirer Institution ID (BankID): " + bankID);

            byte[] hostMsg = new byte[1 + (bankID.Length / 2)];
            hostMsg[0] = B2Utilities.IntToBCD(bankID.Length);
            System.Array.Copy(B2Utilities.StringToHexArray(bankID), 0, hostMsg, 1, bankID.Length / 2);
            return hostMsg;
        }

        /// <summary>
        /// Unpacks the BankID value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap32AcquirerInstitutionID(byte[] hostResponse, int hostResponseIndex)
        {
            // Reads the length byte and logs that many bytes as hex.
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            string strBankID = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, fldArrayLen);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit32 - Acquirer Institution ID (BankID): " + strBankID);
            return 1 + fldArrayLen;
        }

        /// <summary>
        /// Packs the Track2Data value into the host request
        /// </summary>
        private byte[] PackBitmap35Track2Data()
        {
            // Track 2 is left out of reversals except handle-response and manual ones, out of
            // manual entries, finalise and adjust, and out of voids and cash advance on non-debit
            // cards.
            if ((_reversalType != PTxCore.ReversalType.None) &&
                (_reversalType != PTxCore.ReversalType.HandleResponse) &&
                (_reversalType != PTxCore.ReversalType.Manual))
                return null;

            if (_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method) == (int)PTxCore.CardEntryMethod.Manual)
                return null;

            if ((_transactionType == PTxCore.TxnType.AuthorisationFinalise) ||
                (_transactionType == PTxCore.TxnType.Adjust))
                return null;

            if ((_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) != (int)PTxCore.CardBrand.Debit) &&
                ((_transactionType == PTxCore.TxnType.Void) ||
                (_transactionType == PTxCore.TxnType.VoidPreAuthorisation) ||
                (_transactionType == PTxCore.TxnType.CashAdvance)))
                return null;

            // Sentinels are removed and the separator becomes D so the track packs as hex digits;
            // the MAC element gets the track back in its ;...=...? form.
            string strTrack2 = _tagsObj.GetStringValue(TagsObject.Element.template_track_2).Replace(";", "").Replace("?", "").Replace("=", "D");
            byte[] hostMsgTrack2 = B2Utilities.StringToHexArray(strTrack2);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit35 - Track2 Data: " + PciDss.MaskTrack2(strTrack2));
            _hostMessageMACData.Set(6, ';' + strTrack2.Replace("D", "=") + '?');

            byte[] hostMsg = new byte[1 + hostMsgTrack2.Length];
            // The length byte counts characters, not bytes; a 36-character track gives 0x36 and 18
            // bytes.
            hostMsg[0] = B2Utilities.IntToBCD(strTrack2.Length);
            System.Array.Copy(hostMsgTrack2, 0, hostMsg, 1, hostMsgTrack2.Length);
            return hostMsg;
        }

        /// <summary>
        /// Unpacks the Track2Data value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap35Track2Data(byte[] hostResponse, int hostResponseIndex)
        {
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            fldArrayLen = fldArrayLen / 2 + fldArrayLen % 2;

            // Length handling mirrors field 2: digits in the length byte, half of them rounded up
            // as bytes.
            string strTrack2 = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, fldArrayLen);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit35 - AdditionalResponseData: " + PciDss.MaskTrack2(strTrack2));
            return fldArrayLen + 1;
        }

        /// <summary>
        /// Packs the Retrieval Reference Number value into the host request
        /// </summary>
        private byte[] PackBitmap37RetrievalReferenceNumber()
        {
            // Sent only for CardBrand.Debit cards.
            if (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) != (int)PTxCore.CardBrand.Debit)
                return null;

            // Twelve ASCII characters: fixed 00001001, the three-digit sequence number, then 0.
            // Sequence 42 gives 000010010420; MAC element 5 becomes 001 plus the last ten
            // characters, 0010010010420, and the value is kept as SequenceNumber in the host data.
            string binField37 = System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "00001001{0:000}0", _driverPropertiesRecord.SequenceNumber);
            _hostTagData.SequenceNumber = binField37;
            _hostMessageMACData.Set(5, "001" + binField37.Substring(binField37.Length - 10, 10));
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit37 - Retrieval Reference Number (Sequence Number): " + binField37);
            return System.Text.Encoding.ASCII.GetBytes(binField37);
        }

        /// <summary>
        /// Unpacks the Retrieval Reference Number value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap37RetrievalReferenceNumber(byte[] hostResponse, int hostResponseIndex)
        {
            // The echoed reference is 12 ASCII bytes and only logged.
            string binField37 = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, 12);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit37 - Retrieval Reference Number: " + binField37);
            return 12;
        }

        /// <summary>
        /// Packs the ApprovalCode value into the host request
        /// </summary>
        private byte[] PackBitmap38ApprovalCode()
        {
            // No-response reversals never send an approval code; other reversals, follow-up types
            // and debit-brand voids and cash advance do.
            if (_reversalType == PTxCore.ReversalType.NoResponse)
                return null;

            bool includeInRequest = false;
            if ((_transactionType == PTxCore.TxnType.AuthorisationFinalise) ||
                (_transactionType == PTxCore.TxnType.PreAuthorisationFinalise) ||
                (_transactionType == PTxCore.TxnType.Refund) ||
                (_transactionType == PTxCore.TxnType.PreAuthorisationExtension) ||
                (_transactionType == PTxCore.TxnType.BillPayment) ||
                (_reversalType != PTxCore.ReversalType.None))
                includeInRequest = true;
            else if ((_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit) &&
                    ((_transactionType == PTxCore.TxnType.Void) ||
                    (_transactionType == PTxCore.TxnType.VoidPreAuthorisation) ||
                    (_transactionType == PTxCore.TxnType.CashAdvance)))
                includeInRequest = true;

            if (!includeInRequest)
                return null;

            // Left-padded with spaces to six, cut to six, sent as ASCII.
            string approvalCode = _tagsObj.GetStringValue(TagsObject.Element.template_authorization_code).PadLeft(6, ' ').Substring(0, 6);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit38 - Approval Code: " + approvalCode);
            return System.Text.Encoding.ASCII.GetBytes(approvalCode);
        }

        /// <summary>
        /// Unpacks the ApprovalCode value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap38ApprovalCode(byte[] hostResponse, int hostResponseIndex)
        {
            string approvalCode = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, 6);

            // A blank approval code in the reply keeps the existing one.
            if (approvalCode.Trim().Length > 0)
                _tagsObj.SetStringValue(TagsObject.Element.template_authorization_code, approvalCode);

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit38 - Approval Code: " + approvalCode);
            return 6;
        }

        /// <summary>
        /// Unpacks the AuthorisationIdentificationResp value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap39ActionCode(byte[] hostResponse, int hostResponseIndex)
        {
            // The three-character action code is stored for ParseResponse and
            // RetryTransactionRequired; codes outside the expected set are logged with the flag
            // argument set.
            string actionCode = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, 3);
            _tagsObj.SetStringValue(TagsObject.Element.template_host_response_code, actionCode);

            switch (actionCode)
            {
                case "000":
                case "008":
                case "0NC":
                case "ONE":
                case "0P1":
                case "010":
                    TriggerEventLog(EventLogArgs.Level.Diag, "Bit39 - Action Code: " + actionCode);
                    break;
                // 006 is logged plainly only for a non-reversal request that is not a void, cash
                // advance or void pre-authorisation.
                case "006":
                    if ((_reversalType == PTxCore.ReversalType.None) &&
                        (_transactionType != PTxCore.TxnType.Void) &&
                        (_transactionType != PTxCore.TxnType.CashAdvance) &&
                        (_transactionType != PTxCore.TxnType.VoidPreAuthorisation))
                        TriggerEventLog(EventLogArgs.Level.Diag, "Bit39 - Action Code: " + actionCode);
                    else
                        TriggerEventLog(EventLogArgs.Level.Diag, "Bit39 - Action Code: " + actionCode, true);
                    break;
                default:
                    TriggerEventLog(EventLogArgs.Level.Diag, "Bit39 - Action Code: " + actionCode, true);
                    break;
            }

            return 3;
        }

        /// <summary>
        /// Packs the CardAcceptorIDCode value into the host request
        /// </summary>
        private byte[] PackBitmap42CardAcceptorIDCode()
        {
            // Terminal ID is the card acceptor ID, space-padded to 15 for the wire and to 16 for
            // MAC element 2.
            string strMerchantID = _configObj.Host.TerminalID.PadRight(15, ' ');
            _hostMessageMACData.Set(2, _configObj.Host.TerminalID.PadRight(16, ' '));
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit42 - CardAcceptorIDCode: " + strMerchantID);
            return System.Text.Encoding.ASCII.GetBytes(strMerchantID);
        }

        /// <summary>
        /// Unpacks the CardAcceptorIDCode value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap42CardAcceptorIDCode(byte[] hostResponse, int hostResponseIndex)
        {
            string strMerchantID = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, 15);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit42 - CardAcceptorIDCode: " + strMerchantID);

            // A mismatched ID only records an error through SetError; the exception it returns is
            // not thrown, so parsing goes on.
            if (strMerchantID != _configObj.Host.TerminalID.PadRight(15, ' '))
                SetError(PTxCore.TxnStatus.HostReceiveFail, new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.TransactionFail) + ": Merchant ID received from host does not match Merchant ID sent to host"));
            return 15;
        }

        /// <summary>
        /// Packs the AdditionalData value into the host request
        /// </summary>
        private byte[] PackBitmap44AdditionalResponseData()
        {
            // Follow-up types send the original batch and item numbers joined by a 0x1C separator,
            // with a one-byte BCD length.
            if ((_transactionType == PTxCore.TxnType.Void) ||
                (_transactionType == PTxCore.TxnType.CashAdvance) ||
                (_transactionType == PTxCore.TxnType.VoidPreAuthorisation) ||
                (_transactionType == PTxCore.TxnType.Adjust))
            {
                string field44 = _hostTagData.BatchNum + '\u001C' + _hostTagData.ItemNum;
                TriggerEventLog(EventLogArgs.Level.Diag, "Bit44 - AdditionalResponseData: " + field44.Replace('\u001C', '/'));
                byte[] hostMsg = new byte[1 + field44.Length];
                hostMsg[0] = B2Utilities.IntToBCD(field44.Length);
                System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(field44), 0, hostMsg, 1, field44.Length);
                return hostMsg;
            }
            return null;
        }

        /// <summary>
        /// Unpacks the AdditionalData value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap44AdditionalResponseData(byte[] hostResponse, int hostResponseIndex)
        {
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            // One BCD length byte, then ASCII subfields split on 0x1C.
            string strField44 = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, fldArrayLen);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit44 - AdditionalResponseData: " + strField44.Replace('\u001C', '/'));

            // Subfield 0 is the card label; outside end-of-day, 1 and 2 are batch and item
            // numbers; during end-of-day subfield 2 is the host batch count.
            string[] subFields = strField44.Split('\u001C');

            if (subFields.Length >= 1)
            {
                // For a debit-brand non-reversal with at least 20 characters, the first 16 are the
                // card label and everything from index 19 the application label; characters 16 to
                // 18 are skipped.
                if ((_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit) &&
                    (subFields[0].Length >= 20) &&
                    (_reversalType == PTxCore.ReversalType.None))
                {
                    string cardLabel = subFields[0].Substring(0, 16);
                    string applicationLabel = subFields[0].Substring(19);
                    _tagsObj.SetStringValue(TagsObject.Element.template_card_label, cardLabel);
                    _tagsObj.SetStringValue(TagsObject.Element.template_application_label, applicationLabel);
                }
                else
                    _tagsObj.SetStringValue(TagsObject.Element.template_card_label, subFields[0]);
            }

            if ((_transactionClass == PTxCore.TxnClass.Ebt) && (_transactionType == PTxCore.TxnType.Balance))
            {
                // For an EBT balance enquiry, subfields 4 and 5 are logged as the two benefit
                // balances.
                if (subFields.Length > 4)
                    TriggerEventLog(EventLogArgs.Level.Full, "Food Stamp Balance: " + subFields[4]);
                if (subFields.Length > 5)
                    TriggerEventLog(EventLogArgs.Level.Full, "Cash Benefit Balance: " + subFields[5]);
            }

            if (_transactionType == PTxCore.TxnType.EndOfDay)
            {
                // Only the first balance request of a settlement, before either retry flag is set,
                // starts the final totals with the host batch count; UnpackBitmap63 adds to the
                // same tag.
                if (!_completedRetries.Get((int)Retry.Settlement) && !_completedRetries.Get((int)Retry.BatchUpload) && (subFields.Length >= 3))
                {
                    GPIEastISOBatchTotals hostBatchTotals = new GPIEastISOBatchTotals();
                    if (subFields[2].Length > 0)
                        hostBatchTotals.BatchCount = System.Convert.ToInt16(subFields[2], System.Globalization.CultureInfo.InvariantCulture);
                    _tagsObj.SetStringValue(TagsObject.Element.template_final_batch_totals, B2Utilities.SerializeData<GPIEastISOBatchTotals>(hostBatchTotals));
                }
            }
            else
            {
                // Batch and item numbers are kept for approvals, follow-ups and detail records.
                if (subFields.Length >= 2)
                    _hostTagData.BatchNum = subFields[1];
                if (subFields.Length >= 3)
                    _hostTagData.ItemNum = subFields[2];
            }

            return 1 + fldArrayLen;
        }

        /// <summary>
        /// Packs the AdditionalDataPrivate value into the host request
        /// </summary>
        private byte[] PackBitmap48AdditionalDataPrivate()
        {
            // Three forms: nothing for reversals and adjustments, the stored AVS, CVV and CAVV
            // results for a manual finalise, or postcode and address for other requests when AVS
            // checking is on.
            string additionalDataPrivate = "";

            if ((_reversalType == PTxCore.ReversalType.None) && (_transactionType != PTxCore.TxnType.Adjust))
            {
                if (_transactionType == PTxCore.TxnType.AuthorisationFinalise)
                {
                    if (_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method) == (int)PTxCore.CardEntryMethod.Manual)
                    {
                        additionalDataPrivate += _hostTagData.AvsResultCode;
                        additionalDataPrivate += '\u001C';
                        additionalDataPrivate += _hostTagData.CvvResultCode;
                        additionalDataPrivate += '\u001C';
                        additionalDataPrivate += _hostTagData.CavvResultCode;
                    }
                }
                else
                {
                    string postcode = _tagsObj.GetStringValue(TagsObject.Element.template_avs_postcode);
                    // Without AVS checking or a postcode the field is left out.
                    if (!_configObj.Terminal.EnableAVSCheck || (postcode.Length == 0))
                        return null;
                    // Postcode is cut to 9 characters, upper-cased and space-padded to 9, so a
                    // 5-character postcode gets 4 trailing spaces; the address is cut to 20 and
                    // upper-cased, then a separator closes it.
                    if (postcode.Length > 9)
                        postcode = postcode.Substring(0, 9);
                    additionalDataPrivate += postcode.ToUpper(System.Globalization.CultureInfo.InvariantCulture).PadRight(9, ' ');
                    string address = _tagsObj.GetStringValue(TagsObject.Element.template_avs_address);
                    if (address.Length > 20)
                        address = address.Substring(0, 20);
                    additionalDataPrivate += address.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                    additionalDataPrivate += '\u001C';
                }
            }

            if (additionalDataPrivate.Length == 0)
                return null;

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit48 - Additional Data (Private): " + additionalDataPrivate.Replace('\u001C', '/'));

            // Two BCD length bytes, hundreds then the rest, followed by ASCII; 125 characters give
            // 0x01 and 0x25.
            byte[] hostMsg = new byte[2 + additionalDataPrivate.Length];
            hostMsg[0] = B2Utilities.IntToBCD(additionalDataPrivate.Length / 100);
            hostMsg[1] = B2Utilities.IntToBCD(additionalDataPrivate.Length % 100);
            System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(additionalDataPrivate), 0, hostMsg, 2, additionalDataPrivate.Length);

            return hostMsg;
        }

        /// <summary>
        /// Unpacks the AdditionalDataPrivate value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap48AdditionalDataPrivate(byte[] hostResponse, int hostResponseIndex)
        {
            // Two BCD length bytes, hundreds then remainder, give the character count; subfields
            // are split on 0x1C.
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]) * 100 + B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            string strField48 = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, fldArrayLen);
            string[] subFields = strField48.Split('\u001C');

            // Subfield 0 is the AVS code for credit when AVS checking is on; it is stored for
            // detail records and mapped to an AvsResult, some letters mapping differently by
            // brand.
            if ((_transactionClass == PTxCore.TxnClass.Credit) &&
                (subFields.Length >= 0) && (subFields[0].Length > 0) &&
                _configObj.Terminal.EnableAVSCheck)
            {
                _hostTagData.AvsResultCode = subFields[0];
                PTxCore.CardBrand cardBrand = (PTxCore.CardBrand)_tagsObj.GetIntValue(TagsObject.Element.template_card_brand);
                switch (subFields[0])
                {
                    case "A":
                        if (cardBrand == PTxCore.CardBrand.Amex)
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.PartialMatch);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.AddressMatch);
                        break;
                    case "B":
                        if (cardBrand == PTxCore.CardBrand.Amex)
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.PartialMatch);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.NoPostcode);
                        break;
                    case "C":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.BadData);
                        break;
                    case "D":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.PartialMatch);
                        break;
                    case "G":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.BadData);
                        break;
                    case "I":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.BadData);
                        break;
                    case "M":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.PartialMatch);
                        break;
                    case "N":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.NoMatch);
                        break;
                    case "P":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.Unsupported);
                        break;
                    case "R":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.Unavailable);
                        break;
                    case "S":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.NotSupported);
                        break;
                    case "T":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.NoAddress);
                        break;
                    case "U":
                        if (cardBrand == PTxCore.CardBrand.Amex)
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.Unavailable);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.BadData);
                        break;
                    case "W":
                        if ((cardBrand == PTxCore.CardBrand.MasterCard) || (cardBrand == PTxCore.CardBrand.Maestro))
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.NoAddress);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.BadData);
                        break;
                    case "X":
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.PartialMatch);
                        break;
                    case "Y":
                        if (cardBrand == PTxCore.CardBrand.Amex)
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.AddressMatch);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.PartialMatch);
                        break;
                    case "Z":
                        if ((cardBrand == PTxCore.CardBrand.Visa) || (cardBrand == PTxCore.CardBrand.VisaElectron))
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.PartialMatch);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.NoAddress);
                        break;
                    default:
                        _tagsObj.SetIntValue(TagsObject.Element.template_avs_result, (int)PTxCore.AvsResult.Unknown);
                        break;
                }
                TriggerEventLog(EventLogArgs.Level.Full, "AVS Result Code: " + subFields[0] + " - " + ((PTxCore.AvsResult)_tagsObj.GetIntValue(TagsObject.Element.template_avs_result)).ToDescription());
            }

            // Subfield 1 is the CVV code unless CVV was overridden; it is always stored but mapped
            // only for four brands, and S maps only for two of them, otherwise leaving the earlier
            // result.
            if ((_tagsObj.GetIntValue(TagsObject.Element.template_cvv_presence) != (int)PTxCore.CvvPresence.Override) &&
                (subFields.Length >= 2))
            {
                _hostTagData.CvvResultCode = subFields[1];
                PTxCore.CardBrand cardBrand = (PTxCore.CardBrand)_tagsObj.GetIntValue(TagsObject.Element.template_card_brand);
                switch (cardBrand)
                {
                    case PTxCore.CardBrand.Visa:
                    case PTxCore.CardBrand.MasterCard:
                    case PTxCore.CardBrand.Diners:
                    case PTxCore.CardBrand.Amex:
                        switch (subFields[1])
                        {
                            case "M":
                                _tagsObj.SetIntValue(TagsObject.Element.template_cvv_result, (int)PTxCore.CvvResult.Ok);
                                break;
                            case "N":
                                _tagsObj.SetIntValue(TagsObject.Element.template_cvv_result, (int)PTxCore.CvvResult.NotMatched);
                                break;
                            case "P":
                                _tagsObj.SetIntValue(TagsObject.Element.template_cvv_result, (int)PTxCore.CvvResult.NotProcessed);
                                break;
                            case "S":
                                if ((cardBrand == PTxCore.CardBrand.Visa) || (cardBrand == PTxCore.CardBrand.Amex))
                                    _tagsObj.SetIntValue(TagsObject.Element.template_cvv_result, (int)PTxCore.CvvResult.NotProcessed);
                                break;
                            case "U":
                                if (cardBrand == PTxCore.CardBrand.Diners)
                                    _tagsObj.SetIntValue(TagsObject.Element.template_cvv_result, (int)PTxCore.CvvResult.NotProcessed);
                                else
                                    _tagsObj.SetIntValue(TagsObject.Element.template_cvv_result, (int)PTxCore.CvvResult.NotPresent);
                                break;
                            default:
                                _tagsObj.SetIntValue(TagsObject.Element.template_cvv_result, (int)PTxCore.CvvResult.Unknown);
                                break;
                        }
                        TriggerEventLog(EventLogArgs.Level.Full, "CVV Result Code: " + subFields[1] + " - " + ((PTxCore.CvvResult)_tagsObj.GetIntValue(TagsObject.Element.template_cvv_result)).ToDescription());
                        break;
                }
            }

            if ((_transactionClass == PTxCore.TxnClass.Credit) &&
                (subFields.Length >= 3))
            {
                // Subfield 2 is kept as the CAVV result for credit.
                _hostTagData.CavvResultCode = subFields[2];
            }

            // For debit the same subfield is the bank response code, which drives
            // RetryTransactionRequired and becomes MAC element 4.
            if ((_transactionClass == PTxCore.TxnClass.Debit) &&
                (subFields.Length >= 3))
            {
                _hostTagData.BankResponseCode = subFields[2];
                _hostMessageMACData.Set(4, subFields[2]);
            }
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit48 - Additional Data (Private): " + strField48.Replace('\u001C', '/'));
            // Reports the two length bytes plus the field as consumed.
            return 2 + fldArrayLen;
        }

        /// <summary>
        /// Packs the PinData value into the host request
        /// </summary>
        private byte[] PackBitmap52PINData()
        {
            // No PIN block in reversals or when the tag is empty; the block is sent as packed hex
            // and logged masked.
            if (_reversalType != PTxCore.ReversalType.None)
                return null;

            string pinData = _tagsObj.GetStringValue(TagsObject.Element.template_pin_block);
            if (pinData.Length == 0)
                return null;

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit52 - PIN Block: " + new string('*', pinData.Length));
            return B2Utilities.StringToHexArray(pinData);
        }

        /// <summary>
        /// Packs the SecurityRelatedControlInformation value into the host request
        /// </summary>
        private byte[] PackBitmap53SecurityRelatedControlInformation()
        {
            // Sends the KSN from the tags as ASCII with a one-byte BCD length, except in
            // reversals.
            if (_reversalType != PTxCore.ReversalType.None)
                return null;

            string securityControlInfo = _tagsObj.GetStringValue(TagsObject.Element.template_ksn);
            if ((securityControlInfo == null) || (securityControlInfo.Length == 0))
                return null;

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit53 - Security Related Control Information (DUKPT KSN): " + securityControlInfo);

            byte[] hostMsg = new byte[1 + securityControlInfo.Length];
            hostMsg[0] = B2Utilities.IntToBCD(securityControlInfo.Length);
            System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(securityControlInfo), 0, hostMsg, 1, securityControlInfo.Length);
            return hostMsg;
        }

        /// <summary>
        /// Unpacks the SecurityRelatedControlInformation value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap53SecurityRelatedControlInformation(byte[] hostResponse, int hostResponseIndex)
        {
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit53 - Security Related Control Information:");
            // Carries up to three keys separated by 0x1C (byte 28): MAC, PIN and balance, in that
            // order; each replaces its session key and becomes MAC element 6, 8 or 7.
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);

            int hostResponseEnd = hostResponseIndex;

            _macSessionKey = "";
            while ((hostResponseEnd < (hostResponseIndex + fldArrayLen)) && (hostResponse[hostResponseEnd] != 28))
                _macSessionKey += ((char)hostResponse[hostResponseEnd++]);
            // Skips the separator; if it was missing, the index passes the field end and the later
            // loops yield empty keys.
            hostResponseEnd++;
            _hostMessageMACData.Set(6, _macSessionKey);
            TriggerEventLog(EventLogArgs.Level.Full, "MAC Key: " + new string('*', _macSessionKey.Length));

            _pinSessionKey = "";
            while ((hostResponseEnd < (hostResponseIndex + fldArrayLen)) && (hostResponse[hostResponseEnd] != 28))
                _pinSessionKey += ((char)hostResponse[hostResponseEnd++]);
            hostResponseEnd++;
            _hostMessageMACData.Set(8, _pinSessionKey);
            TriggerEventLog(EventLogArgs.Level.Full, "PIN Key: " + new string('*', _pinSessionKey.Length));

            _balSessionKey = "";
            while ((hostResponseEnd < (hostResponseIndex + fldArrayLen)) && (hostResponse[hostResponseEnd] != 28))
                _balSessionKey += ((char)hostResponse[hostResponseEnd++]);
            _hostMessageMACData.Set(7, _balSessionKey);
            TriggerEventLog(EventLogArgs.Level.Full, "Field Key: " + new string('*', _balSessionKey.Length));

            return 1 + fldArrayLen;
        }

        /// <summary>
        /// Packs the AdditionalAmount value into the host request
        /// </summary>
        private byte[] PackBitmap54AdditionalAmount()
        {
            // Not for CardBrand.Debit cards or reversals; the first positive value of cash,
            // gratuity or, with vehicle data, fuel volume is sent as ASCII digits.
            if (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) == (int)PTxCore.CardBrand.Debit)
                return null;

            if (_reversalType != PTxCore.ReversalType.None)
                return null;

            string cashBackAmount;
            if (_tagsObj.GetIntValue(TagsObject.Element.template_txn_amount_cash) > 0)
                cashBackAmount = _tagsObj.GetIntValue(TagsObject.Element.template_txn_amount_cash).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (_tagsObj.GetIntValue(TagsObject.Element.template_txn_amount_gratuity) > 0)
                cashBackAmount = _tagsObj.GetIntValue(TagsObject.Element.template_txn_amount_gratuity).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (_tagsObj.GetBoolValue(TagsObject.Element.template_vehicle_data_capture))
            {
                int fuelFiguresQty = _tagsObj.GetIntValue(TagsObject.Element.template_fuel_volume);
                // A negative fuel volume is sent as 0.
                if (fuelFiguresQty < 0) fuelFiguresQty = 0;
                cashBackAmount = fuelFiguresQty.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
                return null;

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit54 - Additional Amount: " + cashBackAmount);

            // Two BCD length bytes, hundreds then the rest, then the digits.
            byte[] hostMsg = new byte[2 + cashBackAmount.Length];
            hostMsg[0] = B2Utilities.IntToBCD(cashBackAmount.Length / 100);
            hostMsg[1] = B2Utilities.IntToBCD(cashBackAmount.Length % 100);
            System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(cashBackAmount), 0, hostMsg, 2, cashBackAmount.Length);
            return hostMsg;
        }

        /// <summary>
        /// Unpacks the AdditionalAmount value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap54AdditionalAmount(byte[] hostResponse, int hostResponseIndex)
        {
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]) * 100 + B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            string strAdditionalData = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, fldArrayLen);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit54 - Additional Amount: " + strAdditionalData);
            // The reply's additional amount is only logged.
            return 2 + fldArrayLen;
        }

        /// <summary>
        /// Packs the AdditionalData value into the host request
        /// </summary>
        private byte[] PackBitmap55ChipCardData()
        {
            string outputString = "";

            // During upload, field 55 carries the EMV block of the first queued record, or nothing
            // if it has none.
            if (_completedRetries.Get((int)Retry.BatchUpload))
            {
                if ((_batchUploadRecordList != null) && (_batchUploadRecordList.Count > 0) && (_batchUploadRecordList[0].EmvRecord.Length > 0))
                {
                    outputString = _batchUploadRecordList[0].EmvRecord;
                    TriggerEventLog(EventLogArgs.Level.Diag, "Bit55 - ChipCardData (Batch Upload):" + outputString);
                    int outputStringLength = outputString.Length / 2;

                    byte[] hostMsg = new byte[2 + outputStringLength];
                    hostMsg[0] = B2Utilities.IntToBCD((outputString.Length / 2) / 100);
                    hostMsg[1] = B2Utilities.IntToBCD((outputString.Length / 2) % 100);
                    System.Array.Copy(B2Utilities.StringToHexArray(outputString), 0, hostMsg, 2, outputStringLength);
                    return hostMsg;
                }
                return null;
            }

            // Outside upload only chip and contactless entries send EMV data, and only when the
            // receipt-data tag is 1 or a stored block exists.
            if ((_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method) != (int)PTxCore.CardEntryMethod.ICC) &&
                (_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method) != (int)PTxCore.CardEntryMethod.ProximityECTLS))
                return null;
            if ((_tagsObj.GetIntValue(TagsObject.Element.template_emv_receipt_data) != 1) && string.IsNullOrEmpty(_hostTagData.EmvDataBlock))
                return null;

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit55 - ChipCardData:");

            PTxCore.CardEntryMethod cardEntryMethod = (PTxCore.CardEntryMethod)_tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method);
            string aid = _tagsObj.GetStringValue(TagsObject.Element.template_aid);

            // Voids with this AID prefix and every authorisation finalise resend the block stored
            // with the original; other requests build a new one and store it for that prefix and
            // for pre-authorisations, so their follow-ups can reuse it.
            if ((aid.Substring(0, 10) == "A000000152") && (_transactionType == PTxCore.TxnType.Void))
            {
                outputString = _hostTagData.EmvDataBlock;
            }
            else if (_transactionType == PTxCore.TxnType.AuthorisationFinalise)
            {
                outputString = _hostTagData.EmvDataBlock;
            }
            else
            {
                // The current reversal type decides whether the response code goes into the block.
                outputString = BuildEmvDataBlock(_tagsObj, _transactionType, _reversalType);

                if ((aid.Substring(0, 10) == "A000000152") || (_transactionType == PTxCore.TxnType.PreAuthorisation))
                    _hostTagData.EmvDataBlock = outputString;
            }

            TriggerEventLog(EventLogArgs.Level.Full, "Formatted: " + outputString);

            // Two BCD length bytes count bytes, half the hex length; a 212-character block gives
            // 106 bytes and length bytes 0x01 and 0x06.
            int outputStringLen = outputString.Length / 2;
            byte[] Msg = new byte[2 + outputStringLen];
            Msg[0] = B2Utilities.IntToBCD((outputString.Length / 2) / 100);
            Msg[1] = B2Utilities.IntToBCD((outputString.Length / 2) % 100);
            System.Array.Copy(B2Utilities.StringToHexArray(outputString), 0, Msg, 2, outputStringLen);
            return Msg;
        }

        /// <summary>
        /// Unpacks the AdditionalData value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap55ChipCardData(byte[] hostResponse, int hostResponseIndex)
        {
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit55 - ChipCardData:");
            // Walks TLV items: a first tag byte with all five low bits set means a two-byte tag,
            // so 9F 27 becomes 0x9F27 while 91 stays 0x91. Length is one byte; a tag at the end or
            // a length past the field stops the walk, yet the whole field is still reported
            // consumed.
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]) * 100 + B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            int hostResponseEnd = hostResponseIndex + fldArrayLen;
            while (hostResponseIndex < hostResponseEnd)
            {
                int emvTag;
                if ((hostResponse[hostResponseIndex] & 0x1f) == 0x1f)
                    emvTag = (hostResponse[hostResponseIndex++] << 8) + hostResponse[hostResponseIndex++];
                else
                    emvTag = hostResponse[hostResponseIndex++];
                if (hostResponseIndex >= hostResponseEnd)
                    break;
                int emvTagLength = hostResponse[hostResponseIndex++];
                if (emvTagLength > (hostResponseEnd - hostResponseIndex))
                    break;
                string emvTagValue = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, emvTagLength);
                TriggerEventLog(EventLogArgs.Level.Full, ((TagsObject.Element)emvTag).TagLabel() + emvTagValue);
                // Element values double as EMV tag numbers, so only issuer authentication data,
                // response code and the two issuer script templates are copied into the tags.
                switch (emvTag)
                {
                    case (int)TagsObject.Element.template_issuer_auth_data:
                        _tagsObj.SetStringValue(TagsObject.Element.template_issuer_auth_data, emvTagValue);
                        break;
                    case (int)TagsObject.Element.template_response_code:
                        _tagsObj.SetStringValue(TagsObject.Element.template_response_code, emvTagValue);
                        break;
                    case (int)TagsObject.Element.template_issuer_script_template_1:
                        _tagsObj.SetStringValue(TagsObject.Element.template_issuer_script_template_1, emvTagValue);
                        break;
                    case (int)TagsObject.Element.template_issuer_script_template_2:
                        _tagsObj.SetStringValue(TagsObject.Element.template_issuer_script_template_2, emvTagValue);
                        break;
                }
                hostResponseIndex += emvTagLength;
            }
            return 2 + fldArrayLen;
        }

        /// <summary>
        /// Unpacks the OriginalDataElements value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap56OriginalDataElements(byte[] hostResponse, int hostResponseIndex)
        {
            // Subfields split on 0x1C: index 2, unless blank, resets the sequence number, and
            // index 1 becomes the authorisation code and MAC element 5, space-padded to 8, for
            // debit and EBT.
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            string strField56 = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, fldArrayLen);

            string[] subFields = strField56.Split('\u001C');

            if ((subFields.Length > 2) && (subFields[2].Replace(" ", "").Length != 0))
                SetNextSequenceNumber(subFields[2]);

            if ((subFields.Length > 1) && ((_transactionClass == PTxCore.TxnClass.Debit) || (_transactionClass == PTxCore.TxnClass.Ebt)))
            {
                _tagsObj.SetStringValue(TagsObject.Element.template_authorization_code, subFields[1]);
                _hostMessageMACData.Set(5, subFields[1].PadRight(8, ' '));
            }

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit56 - Original Data Elements: " + strField56.Replace('\u001C', '/'));
            return 1 + fldArrayLen;
        }

        /// <summary>
        /// Packs the TransportData value into the host request
        /// </summary>
        private byte[] PackBitmap59TransportData()
        {
            // Field 59 is never sent.
            return null;
        }

        /// <summary>
        /// Unpacks the TransportData value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap59TransportData(byte[] hostResponse, int hostResponseIndex)
        {
            // Two BCD length bytes, then bytes logged as hex.
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]) * 100 + B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            string strTransportData = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, fldArrayLen);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit59 - Transport Data: " + strTransportData);
            return 2 + fldArrayLen;
        }

        /// <summary>
        /// Packs the IntegratedCircuitData value into the host request
        /// </summary>
        private byte[] PackBitmap60IntegratedCircuitData()
        {
            // Upload only: the EMV block of the second queued record.
            if (_completedRetries.Get((int)Retry.BatchUpload) && (_batchUploadRecordList != null) && (_batchUploadRecordList.Count > 1) && (_batchUploadRecordList[1].EmvRecord.Length > 0))
            {
                string outputString = _batchUploadRecordList[1].EmvRecord;
                TriggerEventLog(EventLogArgs.Level.Diag, "Bit60 - Integrated Circuit Data (Batch Upload): " + outputString);
                int outputStringLength = outputString.Length / 2;

                byte[] hostMsg = new byte[2 + outputStringLength];
                hostMsg[0] = B2Utilities.IntToBCD((outputString.Length / 2) / 100);
                hostMsg[1] = B2Utilities.IntToBCD((outputString.Length / 2) % 100);
                System.Array.Copy(B2Utilities.StringToHexArray(outputString), 0, hostMsg, 2, outputStringLength);
                return hostMsg;
            }
            return null;
        }

        /// <summary>
        /// Packs the GlobalPaymentsPrivateData value into the host request
        /// </summary>
        private byte[] PackBitmap61GlobalPaymentsPrivateData()
        {
            string globalPaymentsPrivateData = "";

            // Upload: the detail records of up to three queued records joined by 0x1C, matching
            // the EMV blocks in fields 55, 60 and 120.
            if (_completedRetries.Get((int)Retry.BatchUpload))
            {
                if (_batchUploadRecordList.Count > 0)
                    globalPaymentsPrivateData += _batchUploadRecordList[0].DetailRecord;
                if (_batchUploadRecordList.Count > 1)
                {
                    globalPaymentsPrivateData += '\u001C';
                    globalPaymentsPrivateData += _batchUploadRecordList[1].DetailRecord;
                }
                if (_batchUploadRecordList.Count > 2)
                {
                    globalPaymentsPrivateData += '\u001C';
                    globalPaymentsPrivateData += _batchUploadRecordList[2].DetailRecord;
                }
            }
            else
            {
                PTxCore.CardBrand cardBrand = (PTxCore.CardBrand)_tagsObj.GetIntValue(TagsObject.Element.template_card_brand);

                // Otherwise market data: a D, R or F indicator, then invoice or biller data, an
                // invoice for CardBrand.Diners cards, the final amount for some merchandise
                // returns, and the plate number with vehicle data.
                if (_transactionType == PTxCore.TxnType.MerchandiseReturn)
                    globalPaymentsPrivateData += "aD";
                else if (_driverPropertiesRecord.MarketIndicator == MarketIndicator.Retail)
                    globalPaymentsPrivateData += "aR"; // Retail
                else if (_driverPropertiesRecord.MarketIndicator == MarketIndicator.Restaurant)
                    globalPaymentsPrivateData += "aF"; // Restaurant

                if ((_transactionType == PTxCore.TxnType.MerchandiseReturn) &&
                    ((cardBrand == PTxCore.CardBrand.Visa) || (cardBrand == PTxCore.CardBrand.Amex)))
                    globalPaymentsPrivateData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "c{0:00000}", _driverPropertiesRecord.InvoiceNumber++);

                else if ((_transactionClass == PTxCore.TxnClass.Ebt) && (_transactionType == PTxCore.TxnType.BillPayment))
                    globalPaymentsPrivateData += "c" + _tagsObj.GetStringValue(TagsObject.Element.template_biller_id);

                // A restaurant sale on a CardBrand.Diners card with invoice 7 sends aFd00007 and
                // leaves 8 stored.
                if (cardBrand == PTxCore.CardBrand.Diners)
                    globalPaymentsPrivateData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "d{0:00000}", _driverPropertiesRecord.InvoiceNumber++);
                if ((_transactionType == PTxCore.TxnType.MerchandiseReturn) &&
                    ((cardBrand == PTxCore.CardBrand.Visa) || (cardBrand == PTxCore.CardBrand.Amex) || (cardBrand == PTxCore.CardBrand.MasterCard)))
                    globalPaymentsPrivateData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "k{0:00000000}", _tagsObj.GetIntValue(TagsObject.Element.template_txn_amount_final));
                if (_tagsObj.GetBoolValue(TagsObject.Element.template_vehicle_data_capture))
                    globalPaymentsPrivateData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "m{0}", _tagsObj.GetStringValue(TagsObject.Element.template_vehicle_plate_no));

                // Kept as OrigMarketData for the detail records.
                _hostTagData.OrigMarketData = globalPaymentsPrivateData;
            }

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit61 - Market Data: " + globalPaymentsPrivateData.Replace('\u001C', '/'));

            // Two BCD length bytes, hundreds then the rest, then ASCII.
            byte[] hostMsg = new byte[2 + globalPaymentsPrivateData.Length];
            hostMsg[0] = B2Utilities.IntToBCD(globalPaymentsPrivateData.Length / 100);
            hostMsg[1] = B2Utilities.IntToBCD(globalPaymentsPrivateData.Length % 100);
            System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(globalPaymentsPrivateData), 0, hostMsg, 2, globalPaymentsPrivateData.Length);
            return hostMsg;
        }

        /// <summary>
        /// Unpacks the GlobalPaymentsData value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap62GlobalPaymentsData(byte[] hostResponse, int hostResponseIndex)
        {
            int fldArrayLen = (B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]) * 100) + B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            // Field 62 is stored whole as the reversal queue number.
            _hostTagData.ReversalQueueNumber = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, fldArrayLen);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit62 - Reversal Queue Number: " + _hostTagData.ReversalQueueNumber);
            return 2 + fldArrayLen;
        }

        /// <summary>
        /// Packs the GlobalPaymentsAdditionalData value into the host request
        /// </summary>
        private byte[] PackBitmap63GlobalPaymentsAdditionalData()
        {
            // Always starts with 02, a separator and the terminal type from the driver record.
            string globalPaymentsAdditionalData = "02";
            globalPaymentsAdditionalData += '\u001C';
            globalPaymentsAdditionalData += _driverPropertiesRecord.GlobalTerminalType;

            if (_completedRetries.Get((int)Retry.BatchUpload))
            {
                // Upload messages add the running upload sequence number.
                globalPaymentsAdditionalData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", '\u001C', _batchUploadSequenceNumber++);
            }
            else if (_transactionType == PTxCore.TxnType.EndOfDay)
            {
                // Settlement adds two empty subfields, the market code, the cleaned version text,
                // four count and total pairs, the batch count and the four-digit current batch
                // number, in that order.
                globalPaymentsAdditionalData += '\u001C';
                globalPaymentsAdditionalData += '\u001C';
                // Totals come from the initial totals tag written by Settlement.
                GPIEastISOBatchTotals hostBatchTotals = B2Utilities.DeserializeData<GPIEastISOBatchTotals>(_tagsObj.GetStringValue(TagsObject.Element.template_initial_batch_totals));
                globalPaymentsAdditionalData += '\u001C';
                if (_driverPropertiesRecord.MarketIndicator == MarketIndicator.Retail)
                    globalPaymentsAdditionalData += "2R******";
                else if (_driverPropertiesRecord.MarketIndicator == MarketIndicator.Restaurant)
                    globalPaymentsAdditionalData += "2F******";
                globalPaymentsAdditionalData += '\u001C';
                // Dots become spaces, anything but letters, digits, space and underscore is
                // removed, and the result is cut to 15 characters.
                string terminalVersion = System.Text.RegularExpressions.Regex.Replace(PTxCoreProperties.Version.Replace('.', ' '), "[^A-Za-z0-9 _]", string.Empty);
                if (terminalVersion.Length > 15)
                    terminalVersion = terminalVersion.Substring(0, 15);
                globalPaymentsAdditionalData += terminalVersion;
                globalPaymentsAdditionalData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}{0}{2}", '\u001C', hostBatchTotals.CreditPurchaseCount, hostBatchTotals.CreditPurchaseTotal);
                globalPaymentsAdditionalData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}{0}{2}", '\u001C', hostBatchTotals.CreditReturnCount, hostBatchTotals.CreditReturnTotal);
                globalPaymentsAdditionalData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}{0}{2}", '\u001C', hostBatchTotals.DebitPurchaseCount, hostBatchTotals.DebitPurchaseTotal);
                globalPaymentsAdditionalData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}{0}{2}", '\u001C', hostBatchTotals.DebitReturnCount, hostBatchTotals.DebitReturnTotal);
                globalPaymentsAdditionalData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", '\u001C', hostBatchTotals.BatchCount);
                // Current batch number zero-padded to four digits, so 7 gives 0007; ParseResponse
                // updates it from approved replies.
                globalPaymentsAdditionalData += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1:0000}", '\u001C', _driverPropertiesRecord.CurrentBatchNumber);
            }

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit63 - Global Payments Additional Data: " + globalPaymentsAdditionalData.Replace('\u001C', '/'));

            byte[] hostMsg = new byte[2 + globalPaymentsAdditionalData.Length];
            hostMsg[0] = B2Utilities.IntToBCD(globalPaymentsAdditionalData.Length / 100);
            hostMsg[1] = B2Utilities.IntToBCD(globalPaymentsAdditionalData.Length % 100);
            System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(globalPaymentsAdditionalData), 0, hostMsg, 2, globalPaymentsAdditionalData.Length);
            return hostMsg;
        }

        /// <summary>
        /// Unpacks the GlobalPaymentsAdditionalData value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap63GlobalPaymentsAdditionalData(byte[] hostResponse, int hostResponseIndex)
        {
            int fldArrayLen = B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]) * 100 + B2Utilities.BCDToInt(hostResponse[hostResponseIndex++]);
            string strField63 = System.Text.Encoding.ASCII.GetString(hostResponse, hostResponseIndex, fldArrayLen);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bit63 - Global Payments Additional Data: " + strField63.Replace('\u001C', '/'));
            string[] subFields = strField63.Split('\u001C');

            // Exactly eight subfields, outside the Settlement resend, are read as credit and debit
            // purchase and return counts and totals; only positive values overwrite those already
            // in the final totals tag.
            if ((System.Linq.Enumerable.Count(subFields) == 8) &&
                (!_completedRetries.Get((int)Retry.Settlement)))
            {
                GPIEastISOBatchTotals hostBatchTotals = B2Utilities.DeserializeData<GPIEastISOBatchTotals>(_tagsObj.GetStringValue(TagsObject.Element.template_final_batch_totals));

                // Counts parse as Int16 and totals as Int32; out-of-range or non-numeric text
                // throws.
                if ((subFields[0].Length > 0) && (System.Convert.ToInt16(subFields[0], System.Globalization.CultureInfo.InvariantCulture) > 0))
                    hostBatchTotals.CreditPurchaseCount = System.Convert.ToInt16(subFields[0], System.Globalization.CultureInfo.InvariantCulture);

                if ((subFields[1].Length > 0) && (System.Convert.ToInt32(subFields[1], System.Globalization.CultureInfo.InvariantCulture) > 0))
                    hostBatchTotals.CreditPurchaseTotal = System.Convert.ToInt32(subFields[1], System.Globalization.CultureInfo.InvariantCulture);

                if ((subFields[2].Length > 0) && (System.Convert.ToInt16(subFields[2], System.Globalization.CultureInfo.InvariantCulture) > 0))
                    hostBatchTotals.CreditReturnCount = System.Convert.ToInt16(subFields[2], System.Globalization.CultureInfo.InvariantCulture);

                if ((subFields[3].Length > 0) && (System.Convert.ToInt32(subFields[3], System.Globalization.CultureInfo.InvariantCulture) > 0))
                    hostBatchTotals.CreditReturnTotal = System.Convert.ToInt32(subFields[3], System.Globalization.CultureInfo.InvariantCulture);

                if ((subFields[4].Length > 0) && (System.Convert.ToInt16(subFields[4], System.Globalization.CultureInfo.InvariantCulture) > 0))
                    hostBatchTotals.DebitPurchaseCount = System.Convert.ToInt16(subFields[4], System.Globalization.CultureInfo.InvariantCulture);

                if ((subFields[5].Length > 0) && (System.Convert.ToInt32(subFields[5], System.Globalization.CultureInfo.InvariantCulture) > 0))
                    hostBatchTotals.DebitPurchaseTotal = System.Convert.ToInt32(subFields[5], System.Globalization.CultureInfo.InvariantCulture);

                if ((subFields[6].Length > 0) && (System.Convert.ToInt16(subFields[6], System.Globalization.CultureInfo.InvariantCulture) > 0))
                    hostBatchTotals.DebitReturnCount = System.Convert.ToInt16(subFields[6], System.Globalization.CultureInfo.InvariantCulture);

                if ((subFields[7].Length > 0) && (System.Convert.ToInt32(subFields[7], System.Globalization.CultureInfo.InvariantCulture) > 0))
                    hostBatchTotals.DebitReturnTotal = System.Convert.ToInt32(subFields[7], System.Globalization.CultureInfo.InvariantCulture);

                // The updated totals go back into the tag that ParseResponse compares on approval.
                _tagsObj.SetStringValue(TagsObject.Element.template_final_batch_totals, B2Utilities.SerializeData<GPIEastISOBatchTotals>(hostBatchTotals));
            }
            return 2 + fldArrayLen;
        }

        /// <summary>
        /// Packs the MessageAuthenticationCode value into the host request
        /// </summary>
        private byte[] PackBitmap64MessageAuthenticationCode()
        {
            // Only CardBrand.Debit requests get field 64; BuildDebitRequest and BuildReversal
            // replace whatever this returns with the PIN pad MAC before Assemble.
            if (_tagsObj.GetIntValue(TagsObject.Element.template_card_brand) != (int)PTxCore.CardBrand.Debit)
                return null;

            TriggerEventLog(EventLogArgs.Level.Diag, "Bit64 - MAC: <??????>");
            return System.Text.Encoding.ASCII.GetBytes("<??>");
        }

        /// <summary>
        /// Unpacks the MessageAuthenticationCode value from the host response
        /// </summary>
        /// <param name="hostResponse">Host response</param>
        /// <param name="hostResponseIndex">Host response index</param>
        private int UnpackBitmap64MessageAuthenticationCode(byte[] hostResponse, int hostResponseIndex)
        {
            // Response MAC elements are set from the request side: terminal ID as element 2, a
            // per-type process code as element 3, and 007 as element 4 for key exchange; other
            // types leave element 3 unset.
            _hostMessageMACData.Set(2, _configObj.Host.TerminalID.PadRight(16, ' '));

            switch (_transactionType)
            {
                case PTxCore.TxnType.Sale:
                    _hostMessageMACData.Set(3, "00"); // Process Code
                    break;
                case PTxCore.TxnType.Return:
                    _hostMessageMACData.Set(3, "04"); // Process Code
                    break;
                case PTxCore.TxnType.Void:
                case PTxCore.TxnType.CashAdvance:
                    _hostMessageMACData.Set(3, "11"); // Process Code
                    break;
                case PTxCore.TxnType.VoidPreAuthorisation:
                    _hostMessageMACData.Set(3, "12"); // Process Code
                    break;
                case PTxCore.TxnType.KeyExchange:
                    _hostMessageMACData.Set(3, "95"); // Process Code
                    break;
            }
            if (_transactionType == PTxCore.TxnType.KeyExchange)
                _hostMessageMACData.Set(4, "007");

            // Reads eight bytes as 16 hex characters and keeps the first 8 as the response MAC
            // that ParseResponse verifies.
            string receivedMAC = B2Utilities.HexArrayToString(hostResponse, hostResponseIndex, 8);
            TriggerEventLog(EventLogArgs.Level.Diag, "Bitmap64 - MAC: " + receivedMAC);
            _hostResponseMAC = receivedMAC.Substring(0, 8);
            return 8;
        }

        /// <summary>
        /// Packs the IntegratedCircuitData2 value into the host request
        /// </summary>
        private byte[] PackBitmap120IntegratedCircuitData()
        {
            // Upload only: the EMV block of the third queued record.
            if (_completedRetries.Get((int)Retry.BatchUpload) && (_batchUploadRecordList != null) && (_batchUploadRecordList.Count > 2) && (_batchUploadRecordList[2].EmvRecord.Length > 0))
            {
                string outputString = _batchUploadRecordList[2].EmvRecord;
                TriggerEventLog(EventLogArgs.Level.Diag, "Bit120 - Integrated Circuit Data (Batch Upload): " + outputString);
                int outputStringLength = outputString.Length / 2;

                byte[] hostMsg = new byte[2 + outputStringLength];
                hostMsg[0] = B2Utilities.IntToBCD((outputString.Length / 2) / 100);
                hostMsg[1] = B2Utilities.IntToBCD((outputString.Length / 2) % 100);
                System.Array.Copy(B2Utilities.StringToHexArray(outputString), 0, hostMsg, 2, outputStringLength);
                return hostMsg;
            }
            return null;
        }

        /// <summary>
        /// Packs the SecurityDataElements value into the host request
        /// </summary>
        private byte[] PackBitmap126SecurityDataElements()
        {
            // Field 126 is its own 8-byte bitmap followed by ASCII data; the CVV element is the
            // only one built, and it sets the 0x08 bit of the first bitmap byte.
            byte[] binBitMap2 = new byte[8];
            string outputString = "";

            // CVV data goes only with CVV checking on, no reversal and one of these five types.
            if (_configObj.Terminal.EnableCVVCheck && (_reversalType == PTxCore.ReversalType.None) &&
                ((_transactionType == PTxCore.TxnType.Authorisation) || (_transactionType == PTxCore.TxnType.PreAuthorisation) || (_transactionType == PTxCore.TxnType.Sale) || (_transactionType == PTxCore.TxnType.MerchandiseReturn) || (_transactionType == PTxCore.TxnType.GiftCardActivation)))
            {
                PTxCore.CardBrand cardBrand = (PTxCore.CardBrand)_tagsObj.GetIntValue(TagsObject.Element.template_card_brand);
                PTxCore.CvvPresence cvvPresence = (PTxCore.CvvPresence)_tagsObj.GetIntValue(TagsObject.Element.template_cvv_presence);
                string cvv = _tagsObj.GetStringValue(TagsObject.Element.template_cvv);
                string cvvDataField = "";

                // With a CVV present: two indicator characters chosen by brand, then the CVV
                // right-aligned in four. A CardBrand.Visa card with CVV 123 gives 11, a space and
                // 123, six characters; with the 8-byte bitmap the length is 14, sent as 0x00 0x14.
                if ((cvvPresence == PTxCore.CvvPresence.Present) && (cvv.Length > 0))
                {
                    if ((cardBrand == PTxCore.CardBrand.Visa) || (cardBrand == PTxCore.CardBrand.Amex) || (cardBrand == PTxCore.CardBrand.Jcb) || (cardBrand == PTxCore.CardBrand.Discover) || (cardBrand == PTxCore.CardBrand.Unknown))
                        cvvDataField += '1';
                    else
                        cvvDataField += ' ';
                    if (cardBrand == PTxCore.CardBrand.Visa)
                        cvvDataField += '1';
                    else
                        cvvDataField += ' ';
                    cvvDataField += cvv.PadLeft(4).Substring(0, 4);
                }
                else
                {
                    // Without a CVV only the listed brands send a single presence digit, 0, 2 or
                    // 9; every other case builds nothing and the field is left out.
                    if ((cardBrand == PTxCore.CardBrand.Visa) || (cardBrand == PTxCore.CardBrand.Amex) || (cardBrand == PTxCore.CardBrand.Jcb) || (cardBrand == PTxCore.CardBrand.Discover) || (cardBrand == PTxCore.CardBrand.Unknown))
                    {
                        if (cvvPresence == PTxCore.CvvPresence.NotPresent)
                            cvvDataField += '0';
                        else if (cvvPresence == PTxCore.CvvPresence.Illegible)
                            cvvDataField += '2';
                        else if (cvvPresence == PTxCore.CvvPresence.NoCardID)
                            cvvDataField += '9';
                    }
                }
                if (cvvDataField.Length == 0)
                    return null;

                TriggerEventLog(EventLogArgs.Level.Diag, "Bit126 - Security Data Elements - CVV Data: " + (cvvDataField.Length > 2 ? cvvDataField.Substring(0, 2) + "****" : cvvDataField));

                binBitMap2[0] |= 0x08;
                outputString += cvvDataField;
            }

            if (outputString.Length == 0)
                return null;

            // Length covers the bitmap and the data, as two BCD bytes.
            byte[] hostMsg = new byte[2 + binBitMap2.Length + outputString.Length];
            hostMsg[0] = B2Utilities.IntToBCD((binBitMap2.Length + outputString.Length) / 100);
            hostMsg[1] = B2Utilities.IntToBCD((binBitMap2.Length + outputString.Length) % 100);
            System.Array.Copy(binBitMap2, 0, hostMsg, 2, binBitMap2.Length);
            System.Array.Copy(System.Text.Encoding.ASCII.GetBytes(outputString), 0, hostMsg, 2 + binBitMap2.Length, outputString.Length);
            return hostMsg;
        }

        /// <summary>
        /// Add EMV tag length and value
        /// </summary>
        /// <param name="tag">Tag to be added</param>
        /// <param name="value">Value string for tag</param>
        private string AddTagLengthBcdStringValue(int tag, string value)
        {
            // Empty values are skipped, so optional EMV tags are omitted rather than sent with
            // zero length.
            if (value.Length == 0)
                return "";
            TriggerEventLog(EventLogArgs.Level.Full, ((TagsObject.Element)tag).TagLabel() + value);
            // Tag in hex, value length in bytes as two hex digits, then the value: tag 0x9F27 with
            // value 80 gives 9F270180.
            return System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X}{1}{2}", tag, (value.Length / 2).ToString("X").PadLeft(2, '0'), value);
        }

        /// <summary>
        /// Determines if we have a commercial credit card whose issuing organization wants to capture detailed level III data
        /// </summary>
        /// <param name="productIdentifier">Product identifier name</param>
        private bool IsCommercialCard(string productIdentifier)
        {
            // Recognises commercial products by brand: CardBrand.Visa by the first two characters
            // of the identifier, CardBrand.MasterCard by the whole string; other brands never
            // qualify.
            PTxCore.CardBrand cardBrand = (PTxCore.CardBrand)_tagsObj.GetIntValue(TagsObject.Element.template_card_brand);
            if (cardBrand == PTxCore.CardBrand.Visa)
            {
                // Substring needs an identifier of at least two characters.
                switch (productIdentifier.Substring(0, 2))
                {
                    case "G ":
                    case "G1":
                    case "G2":
                    case "I ":
                    case "J4":
                    case "K ":
                    case "K1":
                    case "S ":
                    case "S1":
                    case "S2":
                    case "S3":
                        return true;
                    default:
                        return false;
                }
            }
            else if (cardBrand == PTxCore.CardBrand.MasterCard)
            {
                switch (productIdentifier)
                {
                    case "MBE":
                    case "MCB":
                    case "MCO":
                    case "MCP":
                    case "MDB":
                    case "MEB":
                    case "MEC":
                    case "MEO":
                    case "MPC":
                    case "MWB":
                    case "MWO":
                    case "MAB":
                    case "MCM":
                        return true;
                    case "MRB":
                    case "MPW":
                    case "MRW":
                    case "MBD":
                    case "MRL":
                        return true;
                    default:
                        return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the EMV data block
        /// </summary>
        private string BuildEmvDataBlock(TagsObject tagsObj, PTxCore.TxnType txnType, PTxCore.ReversalType reversalType)
        {
            // Builds the hex TLV string for field 55 and for batch uploads from whichever tags it
            // is given, so it serves both the live transaction and stored ones; several tags
            // depend on the AID's first ten characters and on chip versus contactless entry.
            PTxCore.CardEntryMethod cardEntryMethod = (PTxCore.CardEntryMethod)tagsObj.GetIntValue(TagsObject.Element.template_card_entry_method);
            string aid = tagsObj.GetStringValue(TagsObject.Element.template_aid);

            // Build EMV data
            string outputString = "";
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_aip, tagsObj.GetStringValue(TagsObject.Element.template_aip));
            // The DF name is included unless the AID has this prefix and entry is not by chip; the
            // same rule governs the transaction sequence counter further down.
            if ((aid.Substring(0, 10) != "A000000003") || (cardEntryMethod == PTxCore.CardEntryMethod.ICC))
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_df_name, tagsObj.GetStringValue(TagsObject.Element.template_df_name));

            // Response code is included for online-approved transactions that are neither finalise
            // nor contactless, and for every reversal; its two ASCII characters go as hex, so 00
            // becomes 3030.
            if (((txnType != PTxCore.TxnType.AuthorisationFinalise) &&
                (cardEntryMethod != PTxCore.CardEntryMethod.ProximityECTLS) &&
                (tagsObj.GetIntValue(TagsObject.Element.template_txn_outcome) == (int)PTxCore.TxnOutcome.OnlineApproved)) ||
                (reversalType != PTxCore.ReversalType.None))
            {
                byte[] responseCodeBytes = System.Text.Encoding.ASCII.GetBytes(tagsObj.GetStringValue(TagsObject.Element.template_response_code));
                if ((responseCodeBytes != null) && (responseCodeBytes.Length >= 2))
                {
                    string responseCodeHex = System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:X2}{1:X2}", responseCodeBytes[0], responseCodeBytes[1]);
                    outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_response_code, responseCodeHex);
                }
            }

            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_tvr, tagsObj.GetStringValue(TagsObject.Element.template_tvr));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_txn_date, tagsObj.GetStringValue(TagsObject.Element.template_txn_date));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_emv_txn_type, tagsObj.GetStringValue(TagsObject.Element.template_emv_txn_type));
            // Currency and terminal country are padded to four digits and amounts to twelve.
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_currency_code, tagsObj.GetStringValue(TagsObject.Element.template_currency_code).PadLeft(4, '0'));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_pan_seqno, tagsObj.GetStringValue(TagsObject.Element.template_pan_seqno));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_txn_amount_final, tagsObj.GetStringValue(TagsObject.Element.template_txn_amount_final).PadLeft(12, '0'));
            // Cashback is left out for AIDs with this prefix.
            if (aid.Substring(0, 10) != "A000000277")
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_cashback_amount, tagsObj.GetStringValue(TagsObject.Element.template_cashback_amount).PadLeft(12, '0'));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_card_app_version_number, tagsObj.GetStringValue(TagsObject.Element.template_card_app_version_number));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_app_version_number, tagsObj.GetStringValue(TagsObject.Element.template_app_version_number));
            string appVersionNumber = tagsObj.GetStringValue(TagsObject.Element.template_app_version_number);
            // A contactless card with this exact AID and no app version tag takes the version from
            // the contactless AID configuration.
            if ((appVersionNumber.Length == 0) && (cardEntryMethod == PTxCore.CardEntryMethod.ProximityECTLS) && (aid == "A0000002771010"))
            {
                PTxCoreConfigContactlessAid contactlessAid = _configObj.Contactless.RetrieveAid("A0000002771010");
                if (contactlessAid != null)
                    outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_app_version_number, contactlessAid.AppVersion);
            }
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_iad, tagsObj.GetStringValue(TagsObject.Element.template_iad));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_terminal_country, tagsObj.GetStringValue(TagsObject.Element.template_terminal_country).PadLeft(4, '0'));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_app_cryptogram, tagsObj.GetStringValue(TagsObject.Element.template_app_cryptogram));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_cryptogram_inf_data, tagsObj.GetStringValue(TagsObject.Element.template_cryptogram_inf_data));
            // Terminal capabilities and terminal type fall back to the EMV configuration when the
            // tags are empty.
            if (tagsObj.GetStringValue(TagsObject.Element.template_terminal_capabilities).Length > 0)
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_terminal_capabilities, tagsObj.GetStringValue(TagsObject.Element.template_terminal_capabilities));
            else
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_terminal_capabilities, _configObj.EMV.TerminalCapabilities);
            // CVM results are left out for this AID prefix.
            if (aid.Substring(0, 10) != "A000000003")
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_cvm_results, tagsObj.GetStringValue(TagsObject.Element.template_cvm_results));
            string terminalType = tagsObj.GetStringValue(TagsObject.Element.template_terminal_type);
            if (terminalType.Length != 0)
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_terminal_type, tagsObj.GetStringValue(TagsObject.Element.template_terminal_type));
            else
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_terminal_type, _configObj.EMV.TerminalType);
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_atc, tagsObj.GetStringValue(TagsObject.Element.template_atc));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_un, tagsObj.GetStringValue(TagsObject.Element.template_un));
            if ((aid.Substring(0, 10) != "A000000003") || (cardEntryMethod == PTxCore.CardEntryMethod.ICC))
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_transaction_seq, tagsObj.GetStringValue(TagsObject.Element.template_transaction_seq).PadLeft(8, '0'));
            outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_issuer_script_results, tagsObj.GetStringValue(TagsObject.Element.template_issuer_script_results));
            // Form factor and customer exclusive data are added only for contactless cards with
            // this prefix.
            if ((aid.Substring(0, 10) == "A000000003") && (cardEntryMethod == PTxCore.CardEntryMethod.ProximityECTLS))
            {
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_form_factor_indicator, tagsObj.GetStringValue(TagsObject.Element.template_form_factor_indicator));
                outputString += AddTagLengthBcdStringValue((int)TagsObject.Element.template_customer_exclusive_data, tagsObj.GetStringValue(TagsObject.Element.template_customer_exclusive_data));
            }

            return outputString;
        }

        /// <summary>
        /// Builds the batch upload details records from the transaction records
        /// </summary>
        private System.Collections.Generic.List<BatchUploadRecord> BuildDetailRecords(System.Collections.Generic.List<TxnRecord> txnList)
        {
            // Builds one upload record per eligible stored transaction, in list order, from each
            // transaction's saved tags and host data.
            System.Collections.Generic.List<BatchUploadRecord> batchUploadRecordList = new System.Collections.Generic.List<BatchUploadRecord>();

            foreach (TxnRecord txnItem in txnList)
            {
                // Voids, void pre-authorisations, cash advance, pre-authorisations and voided
                // transactions are not uploaded.
                if ((txnItem.TxnType == PTxCore.TxnType.Void) ||
                    (txnItem.TxnType == PTxCore.TxnType.VoidPreAuthorisation) ||
                    (txnItem.TxnType == PTxCore.TxnType.CashAdvance) ||
                    (txnItem.TxnType == PTxCore.TxnType.PreAuthorisation))
                    continue;
                if (txnItem.Voided)
                    continue;
                BatchUploadRecord detailItem = new BatchUploadRecord();

                TagsObject txnTagsObj = new TagsObject();
                txnTagsObj.FromMap(txnItem.TagsMap);
                // The host data saved at the end of each transaction supplies original processing
                // code, entry mode, STAN, batch, item and reference values.
                GPIEastISOCustomHostTagData txnHostTagData = B2Utilities.DeserializeData<GPIEastISOCustomHostTagData>(txnTagsObj.GetStringValue(TagsObject.Element.template_host_tag_data));

                // Debit and EBT layout: processing code, entry mode, PAN, expiry, amount,
                // cashback, item, batch, action code, date-time, STAN, authorisation code, two
                // empty fields and market data, comma-separated with no trailing comma.
                if ((txnItem.TxnClass == PTxCore.TxnClass.Debit) || (txnItem.TxnClass == PTxCore.TxnClass.Ebt))
                {
                    detailItem.DetailRecord += txnHostTagData.OrigProcCode + ',';
                    detailItem.DetailRecord += txnHostTagData.OrigPosEntryMode + ',';
                    detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_account_no) + ',';
                    // A missing or short expiry leaves an empty position so later fields keep
                    // their places.
                    if (txnTagsObj.GetStringValue(TagsObject.Element.template_expiry_date).Length >= 4)
                        detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_expiry_date).Substring(0, 4) + ',';
                    else
                        detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_txn_amount_final) + ',';
                    if (txnTagsObj.GetIntValue(TagsObject.Element.template_cashback_amount) > 0)
                        detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_cashback_amount) + ',';
                    else
                        detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += txnHostTagData.ItemNum + ',';
                    detailItem.DetailRecord += txnHostTagData.BatchNum + ',';
                    detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_host_response_code) + ',';
                    detailItem.DetailRecord += txnHostTagData.OrigDateTime + ',';
                    detailItem.DetailRecord += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:000000},", txnHostTagData.OrigStan);
                    detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_authorization_code) + ',';
                    detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += txnHostTagData.OrigMarketData;
                }
                else
                {
                    // Credit records use a longer layout that puts the authorisation code after
                    // the action code and adds reference, market, AVS, STAN, category, CVV and
                    // CAVV values, ending with a comma.
                    detailItem.DetailRecord += txnHostTagData.OrigProcCode + ',';
                    detailItem.DetailRecord += txnHostTagData.OrigPosEntryMode + ',';
                    detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_account_no) + ',';
                    if (txnTagsObj.GetStringValue(TagsObject.Element.template_expiry_date).Length >= 4)
                        detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_expiry_date).Substring(0, 4) + ',';
                    else
                        detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_txn_amount_final) + ',';
                    // The extra-amount position holds cashback, fuel volume with vehicle data, or
                    // gratuity, the first positive one winning.
                    if (txnTagsObj.GetIntValue(TagsObject.Element.template_cashback_amount) > 0)
                        detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_cashback_amount) + ',';
                    else if (txnTagsObj.GetBoolValue(TagsObject.Element.template_vehicle_data_capture) && (txnTagsObj.GetIntValue(TagsObject.Element.template_fuel_volume) > 0))
                        detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_fuel_volume) + ',';
                    else if (txnTagsObj.GetIntValue(TagsObject.Element.template_txn_amount_gratuity) > 0)
                        detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_txn_amount_gratuity) + ',';
                    else
                        detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += txnHostTagData.ItemNum + ',';
                    detailItem.DetailRecord += txnHostTagData.BatchNum + ',';
                    detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_host_response_code) + ',';
                    detailItem.DetailRecord += txnTagsObj.GetStringValue(TagsObject.Element.template_authorization_code) + ',';
                    detailItem.DetailRecord += txnHostTagData.OrigDateTime + ',';
                    detailItem.DetailRecord += ',';   // PosDataCode
                    detailItem.DetailRecord += txnHostTagData.OrigAcqRefData + ',';
                    detailItem.DetailRecord += txnHostTagData.OrigMarketData + ',';
                    detailItem.DetailRecord += txnHostTagData.AvsResultCode + ',';
                    detailItem.DetailRecord += System.String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:000000},", txnHostTagData.OrigStan);
                    if (_configObj.Merchant.MerchantCatCode.Length > 0)
                        detailItem.DetailRecord += _configObj.Merchant.MerchantCatCode.PadLeft(4, '0').Substring(0, 4) + ',';
                    else
                        detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += ',';
                    detailItem.DetailRecord += txnHostTagData.CvvResultCode + ',';
                    detailItem.DetailRecord += txnHostTagData.CavvResultCode + ',';
                    detailItem.DetailRecord += ',';
                }

                // Chip and contactless transactions also get an EMV block, built without reversal
                // data.
                if ((txnItem.CardEntryMethod == PTxCore.CardEntryMethod.ICC) || (txnItem.CardEntryMethod == PTxCore.CardEntryMethod.ProximityECTLS))
                    detailItem.EmvRecord = BuildEmvDataBlock(txnTagsObj, txnItem.TxnType, PTxCore.ReversalType.None);

                batchUploadRecordList.Add(detailItem);
            }
            return batchUploadRecordList;
        }

		#region Explicit interface implementation ----------------------------------

		/// <summary>
		/// Explicit interface implementation of IHost.PrintReceipt()
		/// </summary>
		void IHost.PrintReceipt(PrinterBase.PrinterEventType txnType)
		{
			// The explicit IHost members from here on forward straight to the base class.
			base.PrintReceipt(txnType);
		}

		/// <summary>
		/// Explicit interface implementation of IHost.PrintSettlementReport()
		/// </summary>
		void IHost.PrintSettlementReport()
		{
			base.PrintSettlementReport();
		}

		/// <summary>
		/// Explicit interface implementation of IHost.IsOpen, defers to base class
		/// </summary>
		bool IHost.IsOpen
		{
			get { return base.IsOpen; }
		}

		/// <summary>
		/// Explicit interface implementation of IHost.HostDriverCallbackEvent, defers to base class
		/// </summary>
		event System.EventHandler<HostDriverCallbackEventArgs> IHost.HostDriverCallbackEvent
		{
			add { base.HostDriverCallbackEvent += value; }
			remove { base.HostDriverCallbackEvent -= value; }
		}

		/// <summary>
		/// Explicit interface implementation of IHost.PrinterEvent, defers to base class
		/// </summary>
		event System.EventHandler<PrinterEventArgs> IHost.PrinterEvent
		{
			add { base.PrinterEvent += value; }
			remove { base.PrinterEvent -= value; }
		}

		/// <summary>
		/// Explicit interface implementation of IHost.HostEventLog, defers to base class
		/// </summary>
		event System.EventHandler<EventLogArgs> IHost.HostEventLog
		{
			add { base.HostEventLog += value; }
			remove { base.HostEventLog -= value; }
		}

		/// <summary>
		/// Explicit interface implementation of IHost.HostTraceEvent, defers to base class
		/// </summary>
		event System.EventHandler<TraceEventArgs> IHost.HostTraceEvent
		{
			add { base.HostTraceEvent += value; }
			remove { base.HostTraceEvent -= value; }
		}
		#endregion
	}
}
