// Stand-in for the payment transaction engine: its conversion helpers, card data masking,
// wrapping counters and the drivers' XML settings files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TELNOVO.PaymentTransactionEngine
{
    public static class B2Utilities
    {
        /// <summary>
        /// "12AB" gives { 0x12, 0xAB }; an odd last digit fills the high half of a last byte.
        /// </summary>
        public static byte[] StringToHexArray(string hex)
        {
            if (hex.Length % 2 == 1)
                hex += "0";
            return Convert.FromHexString(hex);
        }

        public static string HexArrayToString(byte[] data, int index, int length)
        {
            return Convert.ToHexString(data, index, length);
        }

        /// <summary>
        /// 0 to 99 as one packed BCD byte: 25 gives 0x25.
        /// </summary>
        public static byte IntToBCD(int value)
        {
            return (byte)(((value / 10) % 10 << 4) | (value % 10));
        }

        public static int BCDToInt(byte value)
        {
            return (value >> 4) * 10 + (value & 0x0F);
        }

        public static string SerializeData<T>(T obj)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Null for empty or unreadable text.
        /// </summary>
        public static T DeserializeData<T>(string xml) where T : class
        {
            if (string.IsNullOrEmpty(xml))
                return null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (StringReader reader = new StringReader(xml))
                    return (T)serializer.Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    public static class PciDss
    {
        /// <summary>
        /// Keeps the first six and last four digits.
        /// </summary>
        public static string MaskPan(string pan)
        {
            if (pan.Length <= 10)
                return new string('*', pan.Length);
            return pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4);
        }

        /// <summary>
        /// Masks the account number before the separator and everything after it.
        /// </summary>
        public static string MaskTrack2(string track2)
        {
            int separator = track2.IndexOfAny(new char[] { '=', 'D' });
            if (separator < 0)
                return MaskPan(track2);
            return MaskPan(track2.Substring(0, separator)) + track2[separator] + new string('*', track2.Length - separator - 1);
        }
    }

    /// <summary>
    /// A counter kept between min and max: a value past max wraps to min.
    /// </summary>
    public class WrappedInt
    {
        private int _min;
        private int _max;
        private int _value;

        public WrappedInt(int min, int max, int value)
        {
            _min = min;
            _max = max;
            Val = value;
        }

        public int Val
        {
            get { return _value; }
            set { _value = ((value < _min) || (value > _max)) ? _min : value; }
        }
    }

    /// <summary>
    /// A driver's settings file: a list object holding one record per key value, kept as XML.
    /// </summary>
    public class DriverSettings<TList, TRecord>
        where TList : new()
        where TRecord : new()
    {
        private string _path;
        private TList _list;

        /// <summary>
        /// A missing file opens as an empty list; an unreadable one gives false.
        /// </summary>
        public bool Open(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                _list = new TList();
                return true;
            }
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(TList));
                using (FileStream stream = File.OpenRead(path))
                    _list = (TList)serializer.Deserialize(stream);
                return _list != null;
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// The record whose keyName property holds keyValue, or a new default record.
        /// </summary>
        public TRecord GetRecord(string keyName, string keyValue)
        {
            int index = FindRecord(keyName, keyValue);
            return (index >= 0) ? Records[index] : new TRecord();
        }

        public void SetRecord(string keyName, string keyValue, TRecord record)
        {
            int index = FindRecord(keyName, keyValue);
            if (index >= 0)
                Records[index] = record;
            else
                Records.Add(record);
        }

        public void Save()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(TList));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);
            using (XmlWriter writer = XmlWriter.Create(_path, settings))
                serializer.Serialize(writer, _list);
        }

        private List<TRecord> Records
        {
            get
            {
                foreach (PropertyInfo property in typeof(TList).GetProperties())
                {
                    if (property.PropertyType == typeof(List<TRecord>))
                        return (List<TRecord>)property.GetValue(_list);
                }
                throw new InvalidOperationException(typeof(TList).Name + " holds no list of " + typeof(TRecord).Name);
            }
        }

        private int FindRecord(string keyName, string keyValue)
        {
            PropertyInfo key = typeof(TRecord).GetProperty(keyName);
            return Records.FindIndex(r => (string)key.GetValue(r) == keyValue);
        }
    }
}
