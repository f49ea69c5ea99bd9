// Stand-in for the payment transaction engine: the tag list a transaction carries, and the
// journal record the engine keeps of each transaction.
using System.Collections.Generic;
using System.Globalization;

namespace TELNOVO.PaymentTransactionEngine
{
    public class TagsObject
    {
        /// <summary>
        /// Elements that are EMV tags carry their EMV tag numbers; every other element lies above
        /// 0xFFFF, out of reach of a one or two byte tag.
        /// </summary>
        public enum Element
        {
            template_issuer_script_template_1 = 0x71,
            template_issuer_script_template_2 = 0x72,
            template_aip = 0x82,
            template_df_name = 0x84,
            template_response_code = 0x8A,
            template_issuer_auth_data = 0x91,
            template_tvr = 0x95,
            template_txn_date = 0x9A,
            template_emv_txn_type = 0x9C,
            template_currency_code = 0x5F2A,
            template_pan_seqno = 0x5F34,
            template_txn_amount_final = 0x9F02,
            template_cashback_amount = 0x9F03,
            template_card_app_version_number = 0x9F08,
            template_app_version_number = 0x9F09,
            template_iad = 0x9F10,
            template_terminal_country = 0x9F1A,
            template_app_cryptogram = 0x9F26,
            template_cryptogram_inf_data = 0x9F27,
            template_terminal_capabilities = 0x9F33,
            template_cvm_results = 0x9F34,
            template_terminal_type = 0x9F35,
            template_atc = 0x9F36,
            template_un = 0x9F37,
            template_transaction_seq = 0x9F41,
            template_issuer_script_results = 0x9F5B,
            template_form_factor_indicator = 0x9F6E,
            template_customer_exclusive_data = 0x9F7C,

            template_txn_class = 0x10000,
            template_txn_type,
            template_txn_status,
            template_txn_outcome,
            template_approval_code,
            template_reversal_type,
            template_host_response_code,
            template_authorization_code,
            template_host_tag_data,
            template_initial_batch_totals,
            template_final_batch_totals,
            template_account_no,
            template_expiry_date,
            template_track_2,
            template_pin_block,
            template_ksn,
            template_card_brand,
            template_card_entry_method,
            template_card_label,
            template_application_label,
            template_account_type,
            template_ebt_acct_type,
            template_aid,
            template_emv_receipt_data,
            template_fallback_state,
            template_language,
            template_txn_amount_auth,
            template_txn_amount_cash,
            template_txn_amount_gratuity,
            template_avs_address,
            template_avs_postcode,
            template_avs_result,
            template_cvv,
            template_cvv_presence,
            template_cvv_result,
            template_cvv_response,
            template_cvv_response_text,
            template_vehicle_data_capture,
            template_vehicle_plate_no,
            template_fuel_volume,
            template_biller_id,
            _TCPIP_Encryption,
            _CardApplicationAuthenticationMethod,
            HDEntryMode,
            CashbackRequest,
            CashbackAmount,

            // Older names of the same tags
            _TxnClass = template_txn_class,
            _TxnType = template_txn_type,
            _TxnAmount = template_txn_amount_final,
            _CardEntryMethod = template_card_entry_method,
            _DebitAccountType = template_account_type,
            _ProcessorApprovalCode = template_authorization_code,
            _BatchTotals = template_initial_batch_totals,
            HostCustomData = template_host_tag_data,
            ElementTxnOutcome = template_txn_outcome,
            ElementHostDataTag = template_initial_batch_totals,
            ElementHostDataTag2 = template_final_batch_totals
        }

        private Dictionary<Element, string> _values = new Dictionary<Element, string>();

        /// <summary>
        /// An unset tag reads as an empty string, never null.
        /// </summary>
        public string GetStringValue(Element element)
        {
            string value;
            return _values.TryGetValue(element, out value) ? value : "";
        }

        /// <summary>
        /// An unset tag, or one that holds no whole number, reads as 0.
        /// </summary>
        public int GetIntValue(Element element)
        {
            int value;
            return int.TryParse(GetStringValue(element), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// An unset tag reads as false; "true" in any case and "1" read as true.
        /// </summary>
        public bool GetBoolValue(Element element)
        {
            string value = GetStringValue(element);
            bool result;
            return (value == "1") || (bool.TryParse(value, out result) && result);
        }

        public void SetStringValue(Element element, string value)
        {
            _values[element] = value ?? "";
        }

        public void SetIntValue(Element element, int value)
        {
            _values[element] = value.ToString(CultureInfo.InvariantCulture);
        }

        public void SetBoolValue(Element element, bool value)
        {
            _values[element] = value ? "true" : "false";
        }

        public void RemoveTag(Element element)
        {
            _values.Remove(element);
        }

        /// <summary>
        /// Replaces every value with those of a journal record's map.
        /// </summary>
        public void FromMap(Dictionary<Element, string> map)
        {
            _values = new Dictionary<Element, string>(map);
        }

        /// <summary>
        /// A copy of the values, as the journal keeps them.
        /// </summary>
        public Dictionary<Element, string> ToMap()
        {
            return new Dictionary<Element, string>(_values);
        }
    }

    public static class TagsObjectLabels
    {
        /// <summary>
        /// A short label for the log: the element's name, with its tag number in hex.
        /// </summary>
        public static string TagLabel(this TagsObject.Element element)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1:X}): ", element, (int)element);
        }
    }

    /// <summary>
    /// One transaction of the engine's journal, as settlement reads it.
    /// </summary>
    public class TxnRecord
    {
        public PTxCore.TxnType TxnType { get; set; }
        public PTxCore.TxnClass TxnClass { get; set; }
        public long AuthAmount { get; set; }
        public bool Voided { get; set; }
        public PTxCore.CardEntryMethod CardEntryMethod { get; set; }
        public Dictionary<TagsObject.Element, string> TagsMap { get; set; }
    }
}
