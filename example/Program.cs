// The start: a short program doing the payment engine's part for the GPIEastISO host driver. It
// loads the engine settings, opens one host with one tag list and a software PIN pad, runs the
// steps given on the command line and closes the host at the end.
//
//   GPIEastISOExample [--settings FILE] [--drivers DIR] [--config Section.Property=value ...]
//                     STEP [then STEP ...]
//   STEP: [same] OPERATION [tag=value ...]
//   OPERATION: transaction | adjustment | reversal:TYPE | settlement | offline | download |
//              receipt:TYPE | report | allowed
//
// A step starts from empty tags unless it begins with "same"; adjustment, reversal, receipt and
// report always carry on from the last transaction's tags. Tags are named with or without their
// "template_" prefix; enum values are given by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using TELNOVO.PaymentTransactionEngine.PTxCore;

namespace GPIEastISOExample
{
    /// <summary>
    /// Main and each step share one tags object, handed to the host at construction, so values the
    /// host writes (status, outcome, codes, totals) are read back from it after every call. The
    /// journal keeps approved transactions across steps so a later settlement can receive them.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The tags whose values are given as enum names.
        /// </summary>
        private static readonly Dictionary<TagsObject.Element, Type> EnumTags = new Dictionary<TagsObject.Element, Type>
        {
            { TagsObject.Element.template_txn_class, typeof(TxnClass) },
            { TagsObject.Element.template_txn_type, typeof(TxnType) },
            { TagsObject.Element.template_txn_status, typeof(TxnStatus) },
            { TagsObject.Element.template_txn_outcome, typeof(TxnOutcome) },
            { TagsObject.Element.template_approval_code, typeof(ApprovalCode) },
            { TagsObject.Element.template_reversal_type, typeof(ReversalType) },
            { TagsObject.Element.template_card_entry_method, typeof(CardEntryMethod) },
            { TagsObject.Element.template_card_brand, typeof(CardBrand) },
            { TagsObject.Element.template_account_type, typeof(DebitAccountType) },
            { TagsObject.Element.template_ebt_acct_type, typeof(EbtAccountType) },
            { TagsObject.Element.template_language, typeof(Language) },
            { TagsObject.Element.template_fallback_state, typeof(Fallback) },
            { TagsObject.Element.template_cvv_presence, typeof(CvvPresence) },
            { TagsObject.Element._TCPIP_Encryption, typeof(TCPIP_Encryption) }
        };

        /// <summary>
        /// Returns 2 when no step follows the options, 1 when the host refuses to open, and 0
        /// otherwise. Exceptions other than PTxCoreException are not caught here.
        /// </summary>
        public static int Main(string[] args)
        {
            // The default settings file sits beside the executable, while the drivers folder
            // defaults to the current directory.
            string settingsPath = Path.Combine(AppContext.BaseDirectory, "PTxCoreConfig.xml");
            string driversFolder = Directory.GetCurrentDirectory();
            List<string> overrides = new List<string>();
            int argIndex = 0;
            // Each option takes the next argument as its value, so the index moves by two. Only
            // --settings and --drivers are told apart; any other "--" option is taken as a config
            // override. Parsing stops at the first argument not starting with "--". For example,
            // "--config Host.TerminalID=T1 transaction" leaves one override and argIndex 2.
            for (; argIndex + 1 < args.Length && args[argIndex].StartsWith("--", StringComparison.Ordinal); argIndex += 2)
            {
                if (args[argIndex] == "--settings")
                    settingsPath = args[argIndex + 1];
                else if (args[argIndex] == "--drivers")
                    driversFolder = args[argIndex + 1];
                else
                    overrides.Add(args[argIndex + 1]);
            }
            if (argIndex >= args.Length)
            {
                Console.Error.WriteLine("usage: GPIEastISOExample [--settings FILE] [--drivers DIR] [--config Section.Property=value] STEP [then STEP ...]");
                return 2;
            }

            // Overrides are applied after deserialising, so they win over the values in the file.
            PTxCoreConfig config;
            using (FileStream stream = File.OpenRead(settingsPath))
                config = (PTxCoreConfig)new XmlSerializer(typeof(PTxCoreConfig)).Deserialize(stream);
            foreach (string setting in overrides)
                SetConfigValue(config, setting);
            // The trailing separator is needed because the message below appends "GPIEastISO.xml"
            // straight onto this folder.
            PTxCoreProperties.DriversFolder = Path.GetFullPath(driversFolder) + Path.DirectorySeparatorChar;

            TagsObject tags = new TagsObject();
            IHost host = new GPIEastISOHost(config, tags, new SoftwarePINPad("SWPP0001"));
            // Only approved transactions are added; Journal, adjustment and reversal keep it in
            // step with the host, and settlement passes the whole list.
            List<TxnRecord> journal = new List<TxnRecord>();
            host.HostEventLog += (sender, e) => Console.WriteLine("   log: " + (e.IsError ? "! " : "") + e.Text);
            host.PrinterEvent += (sender, e) => Console.WriteLine("   printed " + e.EventType + ": " + e.Html);
            // Every question is answered yes, so a run never stops for input.
            host.HostDriverCallbackEvent += (sender, e) =>
            {
                e.Answer = true;
                Console.WriteLine("   asked: " + e.Question + " yes");
            };

            Console.WriteLine("Open " + config.Host.TerminalID + " (" + (config.Host.EnableHostSimulate ? "simulator" : config.Host.HostIPAddress + ":" + config.Host.HostIPPort) + "), settings in " + PTxCoreProperties.DriversFolder + "GPIEastISO.xml");
            try
            {
                // This sits outside the try/finally below, so a refused Open exits with 1 without
                // calling Close.
                host.Open();
            }
            catch (PTxCoreException e)
            {
                // The status is the one the host left in the shared tags.
                Console.WriteLine("   refused: " + e.Message + " (status " + (TxnStatus)tags.GetIntValue(TagsObject.Element.template_txn_status) + ")");
                return 1;
            }
            try
            {
                List<string> step = new List<string>();
                // The loop runs one step past the last argument, so the final step, which has no
                // "then" after it, still runs. For example, "transaction txn_amount=100 then
                // report" runs [transaction, txn_amount=100] when it reaches "then", and [report]
                // on the extra pass.
                for (; argIndex <= args.Length; argIndex++)
                {
                    if (argIndex < args.Length && args[argIndex] != "then")
                    {
                        step.Add(args[argIndex]);
                        continue;
                    }
                    RunStep(host, tags, journal, step);
                    step.Clear();
                }
            }
            finally
            {
                // Close runs even when a step throws an exception that RunStep does not catch.
                host.Close();
                Console.WriteLine("Closed");
            }
            return 0;
        }

        /// <summary>
        /// "same" is removed first, so step[0] is always the operation. The part after ':' carries
        /// the reversal or receipt type. Tags are reset before the tag arguments are applied, so
        /// arguments override any carried-over values.
        /// </summary>
        private static void RunStep(IHost host, TagsObject tags, List<TxnRecord> journal, List<string> step)
        {
            bool same = step[0] == "same";
            if (same)
                step.RemoveAt(0);
            string[] operation = step[0].Split(':');
            bool carryOn = same || operation[0] == "adjustment" || operation[0] == "reversal" || operation[0] == "receipt" || operation[0] == "report";
            if (!carryOn)
                tags.FromMap(new Dictionary<TagsObject.Element, string>());
            for (int i = 1; i < step.Count; i++)
                SetTag(tags, step[i]);

            // The echoed step no longer contains "same".
            Console.WriteLine("== " + string.Join(" ", step));
            try
            {
                switch (operation[0])
                {
                    case "transaction":
                        PrintResult(host.Transaction(), tags);
                        // The transaction is journaled only after its result is printed, using the
                        // outcome it left in the tags.
                        Journal(tags, journal, same);
                        break;
                    case "adjustment":
                        PrintResult(host.Adjustment(), tags);
                        // An approved adjustment replaces only the tag map of the last journal
                        // entry. Its AuthAmount, type and class keep the values from the original
                        // transaction.
                        if (journal.Count > 0 && tags.GetIntValue(TagsObject.Element.template_txn_outcome) == (int)TxnOutcome.Approved)
                            journal[journal.Count - 1].TagsMap = tags.ToMap();
                        break;
                    case "reversal":
                        // The type after ':' must name a ReversalType member exactly, since
                        // Enum.Parse here is case-sensitive.
                        PrintResult(host.Reversal((ReversalType)Enum.Parse(typeof(ReversalType), operation[1])), tags);
                        // A Reversed outcome drops the last journal entry, which is taken to be
                        // the transaction that was reversed.
                        if (journal.Count > 0 && tags.GetIntValue(TagsObject.Element.template_txn_outcome) == (int)TxnOutcome.Reversed)
                            journal.RemoveAt(journal.Count - 1);
                        break;
                    case "settlement":
                        // These are set after the tag arguments, so any txn_class or txn_type
                        // given for a settlement is overridden.
                        tags.SetIntValue(TagsObject.Element.template_txn_class, (int)TxnClass.Admin);
                        tags.SetIntValue(TagsObject.Element.template_txn_type, (int)TxnType.EndOfDay);
                        PrintResult(host.Settlement(journal), tags);
                        Console.WriteLine("   terminal totals: " + OneLine(tags.GetStringValue(TagsObject.Element.template_initial_batch_totals)));
                        Console.WriteLine("   host totals: " + OneLine(tags.GetStringValue(TagsObject.Element.template_final_batch_totals)));
                        break;
                    case "offline":
                        Console.WriteLine("   offline approval: " + host.GetOfflineApproval() + ", authorisation code: '" + tags.GetStringValue(TagsObject.Element.template_authorization_code) + "'");
                        break;
                    case "download":
                        Console.WriteLine("   parameter download: " + host.ParameterDownload());
                        break;
                    case "receipt":
                        host.PrintReceipt((PrinterBase.PrinterEventType)Enum.Parse(typeof(PrinterBase.PrinterEventType), operation[1]));
                        break;
                    case "report":
                        host.PrintSettlementReport();
                        break;
                    case "allowed":
                        PrintAllowed(host, tags);
                        break;
                    // An unknown operation still reset the tags and applied its arguments before
                    // reaching this point.
                    default:
                        Console.WriteLine("   unknown operation " + operation[0]);
                        break;
                }
            }
            catch (PTxCoreException e)
            {
                // Catching per step lets the remaining steps run after a refusal.
                Console.WriteLine("   refused: " + e.Message + " (status " + (TxnStatus)tags.GetIntValue(TagsObject.Element.template_txn_status) + ")");
            }
        }

        /// <summary>
        /// All the values shown are read back from the tags after the call. The integer tags are
        /// cast to their enums so they print by name.
        /// </summary>
        private static void PrintResult(bool result, TagsObject tags)
        {
            Console.WriteLine("   result: " + result);
            Console.WriteLine("   approval code: " + (ApprovalCode)tags.GetIntValue(TagsObject.Element.template_approval_code) +
                ", host response code: " + tags.GetStringValue(TagsObject.Element.template_host_response_code) +
                ", authorisation code: '" + tags.GetStringValue(TagsObject.Element.template_authorization_code) + "'" +
                ", status: " + (TxnStatus)tags.GetIntValue(TagsObject.Element.template_txn_status) +
                ", outcome: " + (TxnOutcome)tags.GetIntValue(TagsObject.Element.template_txn_outcome) +
                ", reversal: " + (ReversalType)tags.GetIntValue(TagsObject.Element.template_reversal_type));
            Console.WriteLine("   host tag data: " + OneLine(tags.GetStringValue(TagsObject.Element.template_host_tag_data)));
        }

        /// <summary>
        /// Keeps each approved transaction for settlement; an approved void marks the voided
        /// transaction it carries on from.
        /// </summary>
        private static void Journal(TagsObject tags, List<TxnRecord> journal, bool same)
        {
            // Declined, reversed or other outcomes are not journaled.
            if (tags.GetIntValue(TagsObject.Element.template_txn_outcome) != (int)TxnOutcome.Approved)
                return;
            TxnType txnType = (TxnType)tags.GetIntValue(TagsObject.Element.template_txn_type);
            // A void given with "same" marks the previous entry as Voided, and is then journaled
            // itself. For example, "transaction ... then same transaction txn_type=Void" leaves
            // two entries, the first with Voided true.
            if (same && txnType == TxnType.Void && journal.Count > 0)
                journal[journal.Count - 1].Voided = true;
            // The amount recorded is the final amount, read as an integer.
            journal.Add(new TxnRecord
            {
                TxnType = txnType,
                TxnClass = (TxnClass)tags.GetIntValue(TagsObject.Element.template_txn_class),
                AuthAmount = tags.GetIntValue(TagsObject.Element.template_txn_amount_final),
                CardEntryMethod = (CardEntryMethod)tags.GetIntValue(TagsObject.Element.template_card_entry_method),
                TagsMap = tags.ToMap()
            });
        }

        /// <summary>
        /// Runs each check against the type and class currently in the tags, without sending
        /// anything. It is useful after "same", or with txn_class and txn_type given as arguments.
        /// </summary>
        private static void PrintAllowed(IHost host, TagsObject tags)
        {
            TxnType txnType = (TxnType)tags.GetIntValue(TagsObject.Element.template_txn_type);
            TxnClass txnClass = (TxnClass)tags.GetIntValue(TagsObject.Element.template_txn_class);
            Console.WriteLine("   " + txnClass + " " + txnType +
                ": admin " + host.IsAdminTransactionTypeAllowed(txnType) +
                ", manual " + host.IsManualTransactionTypeAllowed(txnType, txnClass) +
                ", msr " + host.IsMsrTransactionTypeAllowed(txnType, txnClass) +
                ", emv " + host.IsEmvTransactionTypeAllowed(txnType, txnClass, tags.GetStringValue(TagsObject.Element.template_aid)) +
                ", reversal " + host.isReversalAllowed(txnType, txnClass) +
                ", adjustment required " + host.IsAdjustmentReqd());
        }

        private static void SetTag(TagsObject tags, string assignment)
        {
            // The split is at the first '=', so a value may itself contain '='.
            int equals = assignment.IndexOf('=');
            string name = assignment.Substring(0, equals);
            string value = assignment.Substring(equals + 1);
            TagsObject.Element element;
            // The prefixed name is tried first, so "txn_amount" resolves to template_txn_amount.
            // An element without the prefix, such as _TCPIP_Encryption, needs its full name.
            // Enum.TryParse also accepts a number here and takes it as the element's value.
            if (!Enum.TryParse("template_" + name, out element) && !Enum.TryParse(name, out element))
                throw new ArgumentException("unknown tag " + name);
            Type enumType;
            // Enum-valued tags are parsed by member name (case-sensitive) and stored as integers.
            // Every other tag is stored as the literal string.
            if (EnumTags.TryGetValue(element, out enumType))
                tags.SetIntValue(element, (int)Enum.Parse(enumType, value));
            else
                tags.SetStringValue(element, value);
        }

        /// <summary>
        /// A setting names a section property of the config, then a property of that section. For
        /// example, "Host.EnableHostSimulate=true" reads config.Host and sets its
        /// EnableHostSimulate to the bool true. Splitting into at most two parts keeps any further
        /// '=' in the value, and any path parts past the second are ignored.
        /// </summary>
        private static void SetConfigValue(PTxCoreConfig config, string setting)
        {
            string[] parts = setting.Split('=', 2);
            string[] path = parts[0].Split('.');
            object section = config.GetType().GetProperty(path[0]).GetValue(config);
            PropertyInfo property = section.GetType().GetProperty(path[1]);
            // Enum properties are parsed by name. All other types go through Convert.ChangeType
            // with the invariant culture, so numbers parse the same on any machine locale.
            object value = property.PropertyType.IsEnum
                ? Enum.Parse(property.PropertyType, parts[1])
                : Convert.ChangeType(parts[1], property.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
            property.SetValue(section, value);
        }

        private static string OneLine(string xml)
        {
            // Carriage returns are dropped and line feeds become spaces, so multi-line totals and
            // tag data print on one console line.
            return xml.Replace("\r", "").Replace("\n", " ");
        }
    }
}
