// Stand-in for the payment transaction engine: its settings, its global properties and its
// exception type.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// The engine's settings, loaded from an XML settings file.
    /// </summary>
    [XmlRoot("PTxCoreConfig")]
    public class PTxCoreConfig
    {
        public PTxCoreConfigHost Host { get; set; } = new PTxCoreConfigHost();
        public PTxCoreConfigTerminal Terminal { get; set; } = new PTxCoreConfigTerminal();
        public PTxCoreConfigMerchant Merchant { get; set; } = new PTxCoreConfigMerchant();
        public PTxCoreConfigReceipt Receipt { get; set; } = new PTxCoreConfigReceipt();
        public PTxCoreConfigEMV EMV { get; set; } = new PTxCoreConfigEMV();
        public PTxCoreConfigContactless Contactless { get; set; } = new PTxCoreConfigContactless();
    }

    public class PTxCoreConfigHost
    {
        public string TerminalID { get; set; } = "";
        public bool EnableHostSimulate { get; set; }
        public string HostIPAddress { get; set; } = "";
        public int HostIPPort { get; set; }
        public bool EnableSSL { get; set; }
        public string HostSSLServer { get; set; } = "";
        /// <summary>
        /// Seconds to wait for the host's reply.
        /// </summary>
        public int HostTimeout { get; set; } = 30;
        public bool EnablePartialAuths { get; set; }
    }

    public class PTxCoreConfigTerminal
    {
        public PTxCore.KeyManagement KeyManagement { get; set; }
        public bool EnableAVSCheck { get; set; }
        public bool EnableCVVCheck { get; set; }
    }

    public class PTxCoreConfigMerchant
    {
        public string MerchantName { get; set; } = "";
        public string MerchantCatCode { get; set; } = "";
        public PTxCore.Language Language { get; set; }
    }

    public class PTxCoreConfigReceipt
    {
        public string HeaderLine1 { get; set; } = "";
        public string HeaderLine2 { get; set; } = "";
        public string HeaderLine3 { get; set; } = "";
        public string HeaderLine4 { get; set; } = "";
    }

    public class PTxCoreConfigEMV
    {
        public bool EnableEMV { get; set; }
        public string TerminalCapabilities { get; set; } = "";
        public string TerminalType { get; set; } = "";
        [XmlArrayItem("CardBrand")]
        public List<PTxCore.CardBrand> CardBrands { get; set; } = new List<PTxCore.CardBrand>();

        public bool IsCardBrandSupported(PTxCore.CardBrand cardBrand)
        {
            return CardBrands.Contains(cardBrand);
        }
    }

    public class PTxCoreConfigContactless
    {
        public bool EnableContactless { get; set; }
        [XmlArrayItem("CardBrand")]
        public List<PTxCore.CardBrand> CardBrands { get; set; } = new List<PTxCore.CardBrand>();
        [XmlArrayItem("Aid")]
        public List<PTxCoreConfigContactlessAid> Aids { get; set; } = new List<PTxCoreConfigContactlessAid>();

        public bool IsCardBrandSupported(PTxCore.CardBrand cardBrand)
        {
            return CardBrands.Contains(cardBrand);
        }

        /// <summary>
        /// The settings of one contactless AID, or null when it is not configured.
        /// </summary>
        public PTxCoreConfigContactlessAid RetrieveAid(string aid)
        {
            return Aids.Find(a => a.Aid == aid);
        }
    }

    public class PTxCoreConfigContactlessAid
    {
        public string Aid { get; set; } = "";
        public string AppVersion { get; set; } = "";
    }

    /// <summary>
    /// The engine's global properties, set by the program that loads the drivers.
    /// </summary>
    public static class PTxCoreProperties
    {
        /// <summary>
        /// The folder of the drivers' settings files, ending in a path separator.
        /// </summary>
        public static string DriversFolder { get; set; } = "";
        public static string Version { get; set; } = "1.0.0";
        public static bool HostTraceWithProtocol { get; set; }
        public static bool HostTimeoutTesting { get; set; }
    }

    public class PTxCoreException : System.Exception
    {
        public PTxCoreException(string message)
            : base(message)
        {
        }

        public PTxCoreException(string message, string source)
            : base(message)
        {
            Source = source;
        }
    }
}
