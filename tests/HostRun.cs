using System;
using System.Collections.Generic;
using System.IO;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using TELNOVO.PaymentTransactionEngine.PTxCore;

// The drivers folder is a static of the engine, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GPIEastISO.Tests
{
    /// <summary>
    /// One host joined as the start program joins it: engine settings, one tag list, a software
    /// PIN pad and GPIEastISOHost behind IHost, with its settings file in a folder of its own.
    /// </summary>
    internal sealed class HostRun : IDisposable
    {
        public const string TerminalID = "TERM0001";

        public readonly PTxCoreConfig Config = new PTxCoreConfig();
        public readonly TagsObject Tags = new TagsObject();
        public readonly SoftwarePINPad PinPad = new SoftwarePINPad("SWPP0001");
        public readonly List<string> Log = new List<string>();
        public readonly List<PrinterEventArgs> Printed = new List<PrinterEventArgs>();
        public readonly string Folder;
        public IHost Host;

        public HostRun(Action<PTxCoreConfig> configure = null, IPINPad pinPad = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "gpieastiso-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Folder);
            PTxCoreProperties.DriversFolder = Folder;

            Config.Host.TerminalID = TerminalID;
            Config.Host.EnableHostSimulate = true;
            Config.Host.HostIPAddress = "127.0.0.1";
            Config.Host.HostTimeout = 5;
            Config.Terminal.KeyManagement = KeyManagement.MasterSession;
            Config.Merchant.MerchantName = "Corner Store";
            Config.Merchant.MerchantCatCode = "5411";
            Config.Receipt.HeaderLine1 = "1 High Street";
            if (configure != null)
                configure(Config);

            Host = new GPIEastISOHost(Config, Tags, pinPad ?? PinPad);
            Host.HostEventLog += (sender, e) => Log.Add(e.Text);
            Host.PrinterEvent += (sender, e) => Printed.Add(e);
        }

        public string DriverFile
        {
            get { return File.ReadAllText(Folder + "GPIEastISO.xml"); }
        }

        public GPIEastISODriverConfig DriverRecord
        {
            get { return GPIEastISOHost.GetDriverConfigObject(TerminalID); }
        }

        public GPIEastISOCustomHostTagData HostTagData
        {
            get { return B2Utilities.DeserializeData<GPIEastISOCustomHostTagData>(Tags.GetStringValue(TagsObject.Element.template_host_tag_data)); }
        }

        public ApprovalCode Approval
        {
            get { return (ApprovalCode)Tags.GetIntValue(TagsObject.Element.template_approval_code); }
        }

        public TxnStatus Status
        {
            get { return (TxnStatus)Tags.GetIntValue(TagsObject.Element.template_txn_status); }
        }

        public string ResponseCode
        {
            get { return Tags.GetStringValue(TagsObject.Element.template_host_response_code); }
        }

        /// <summary>
        /// Empties the tags, as the start does for a new transaction, and sets the class and type.
        /// </summary>
        public void NewTransaction(TxnClass txnClass, TxnType txnType)
        {
            Tags.FromMap(new Dictionary<TagsObject.Element, string>());
            Log.Clear();
            Set(TagsObject.Element.template_txn_class, (int)txnClass);
            Set(TagsObject.Element.template_txn_type, (int)txnType);
        }

        /// <summary>
        /// A keyed Visa credit transaction.
        /// </summary>
        public void NewCredit(TxnType txnType, int amount)
        {
            NewTransaction(TxnClass.Credit, txnType);
            Set(TagsObject.Element.template_card_entry_method, (int)CardEntryMethod.Manual);
            Set(TagsObject.Element.template_card_brand, (int)CardBrand.Visa);
            Set(TagsObject.Element.template_account_no, "4761739001010010");
            Set(TagsObject.Element.template_expiry_date, "2712");
            Set(TagsObject.Element.template_txn_amount_final, amount);
        }

        /// <summary>
        /// A swiped debit card sale with its PIN block.
        /// </summary>
        public void NewDebitSale(int amount)
        {
            NewTransaction(TxnClass.Debit, TxnType.Sale);
            Set(TagsObject.Element.template_card_entry_method, (int)CardEntryMethod.MSR);
            Set(TagsObject.Element.template_card_brand, (int)CardBrand.Debit);
            Set(TagsObject.Element.template_track_2, ";4506445006931933=27121010000012345678?");
            Set(TagsObject.Element.template_pin_block, "8AB6F0C7D5E31204");
            Set(TagsObject.Element.template_account_type, (int)DebitAccountType.Cheque);
            Set(TagsObject.Element.template_txn_amount_final, amount);
        }

        /// <summary>
        /// Carries on from the last transaction's tags with another type, as a void does.
        /// </summary>
        public void Then(TxnType txnType)
        {
            Log.Clear();
            Set(TagsObject.Element.template_txn_type, (int)txnType);
        }

        public void Set(TagsObject.Element element, object value)
        {
            Tags.SetStringValue(element, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The journal record the start keeps of the last transaction.
        /// </summary>
        public TxnRecord Record()
        {
            return new TxnRecord
            {
                TxnType = (TxnType)Tags.GetIntValue(TagsObject.Element.template_txn_type),
                TxnClass = (TxnClass)Tags.GetIntValue(TagsObject.Element.template_txn_class),
                AuthAmount = Tags.GetIntValue(TagsObject.Element.template_txn_amount_final),
                CardEntryMethod = (CardEntryMethod)Tags.GetIntValue(TagsObject.Element.template_card_entry_method),
                TagsMap = Tags.ToMap()
            };
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
