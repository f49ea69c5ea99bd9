// Stand-in for the payment transaction engine: its ISO 8583 message engine. Each field is packed
// and unpacked by the driver's own functions; the engine lays out the message type, the binary
// bitmap and the fields in order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TELNOVO.PaymentTransactionEngine
{
    public class HostEngineISO8583
    {
        public const int MaxField = 128;

        public enum BitMapFormat
        {
            BinaryBitMap
        }

        public delegate byte[] PackFunction();

        /// <summary>
        /// Reads one field of message starting at index and returns the number of bytes it read.
        /// </summary>
        public delegate int UnpackFunction(byte[] message, int index);

        public class BitMapFunction
        {
            public PackFunction Pack;
            public UnpackFunction Unpack;

            public BitMapFunction(PackFunction pack, UnpackFunction unpack)
            {
                Pack = pack;
                Unpack = unpack;
            }
        }

        public static class MessageType
        {
            public const string _1100_RequestAuthorisation = "1100";
            public const string _1200_RequestAuthorisation = "1200";
            public const string _1220_RequestAuthorisationAdvisoryOffline = "1220";
            public const string _1400_ReversalRequest = "1400";
            public const string _1500_RequestReconciliation = "1500";
            public const string _1520_RequestReconciliationBatchUpload = "1520";
            public const string _1804_NetworkManagementRequest = "1804";
        }

        private BitMapFunction[] _functions;

        /// <summary>
        /// The fields of the last Pack, indexed by field number; 0 is the message type.
        /// </summary>
        public byte[][] PackedFields { get; private set; }

        /// <param name="functions">Indexed by field number, 0 being the message type</param>
        public HostEngineISO8583(BitMapFormat format, params BitMapFunction[] functions)
        {
            _functions = new BitMapFunction[MaxField + 1];
            Array.Copy(functions, _functions, Math.Min(functions.Length, _functions.Length));
            PackedFields = new byte[MaxField + 1][];
        }

        /// <summary>
        /// Runs the packer of the message type and of every field whose bit is set in the hex
        /// bitmap; a packer that gives null leaves its field out.
        /// </summary>
        public void Pack(string hexBitMap)
        {
            byte[] bitMap = B2Utilities.StringToHexArray(hexBitMap);
            PackedFields = new byte[MaxField + 1][];
            PackedFields[0] = PackField(0);
            for (int field = 2; (field <= MaxField) && (field <= bitMap.Length * 8); field++)
            {
                if (IsBitSet(bitMap, field))
                    PackedFields[field] = PackField(field);
            }
        }

        /// <summary>
        /// The message type, a binary bitmap of the fields packed (16 bytes with bit 1 set when a
        /// field above 64 is present, else 8) and the fields in order.
        /// </summary>
        public byte[] Assemble()
        {
            int lastField = MaxField;
            while ((lastField > 1) && (PackedFields[lastField] == null))
                lastField--;

            byte[] bitMap = new byte[lastField > 64 ? 16 : 8];
            if (lastField > 64)
                bitMap[0] |= 0x80;

            using (MemoryStream message = new MemoryStream())
            {
                if (PackedFields[0] != null)
                    message.Write(PackedFields[0], 0, PackedFields[0].Length);
                for (int field = 2; field <= lastField; field++)
                {
                    if (PackedFields[field] != null)
                        bitMap[(field - 1) / 8] |= (byte)(0x80 >> ((field - 1) % 8));
                }
                message.Write(bitMap, 0, bitMap.Length);
                for (int field = 2; field <= lastField; field++)
                {
                    if (PackedFields[field] != null)
                        message.Write(PackedFields[field], 0, PackedFields[field].Length);
                }
                return message.ToArray();
            }
        }

        /// <summary>
        /// Reads the message type, the bitmap and every present field through its unpacker.
        /// False when a present field has no unpacker or the message runs short.
        /// </summary>
        public bool Unpack(byte[] message)
        {
            try
            {
                int index = 0;
                if ((_functions[0] == null) || (_functions[0].Unpack == null))
                    return false;
                index += _functions[0].Unpack(message, index);

                int bitMapLength = ((message[index] & 0x80) != 0) ? 16 : 8;
                if (index + bitMapLength > message.Length)
                    return false;
                byte[] bitMap = new byte[bitMapLength];
                Array.Copy(message, index, bitMap, 0, bitMapLength);
                index += bitMapLength;

                for (int field = 2; field <= bitMapLength * 8; field++)
                {
                    if (!IsBitSet(bitMap, field))
                        continue;
                    if ((_functions[field] == null) || (_functions[field].Unpack == null))
                        return false;
                    index += _functions[field].Unpack(message, index);
                    if (index > message.Length)
                        return false;
                }
                return true;
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
            {
                return false;
            }
        }

        private byte[] PackField(int field)
        {
            if ((_functions[field] == null) || (_functions[field].Pack == null))
                return null;
            return _functions[field].Pack();
        }

        private static bool IsBitSet(byte[] bitMap, int field)
        {
            return (bitMap[(field - 1) / 8] & (0x80 >> ((field - 1) % 8))) != 0;
        }
    }

    /// <summary>
    /// ISO 8583 field numbers.
    /// </summary>
    public enum ISO8583Field
    {
        ProcessingCode = 3,
        TransactionAmount = 4,
        SystemTraceAuditNumber = 11,
        LocalTransactionDateTime = 12,
        MessageAuthenticationCode = 64
    }

    /// <summary>
    /// The data elements a message's MAC covers, each in its numbered slot.
    /// </summary>
    public class ISO8583MACData
    {
        private SortedDictionary<int, string> _slots = new SortedDictionary<int, string>();

        public void Clear()
        {
            _slots.Clear();
        }

        public void Set(int slot, string text)
        {
            _slots[slot] = text;
        }

        /// <summary>
        /// The set slots in slot order, each ended by a space.
        /// </summary>
        public string GetDataElementString()
        {
            StringBuilder text = new StringBuilder();
            foreach (string value in _slots.Values)
                text.Append(value).Append(' ');
            return text.ToString();
        }
    }
}
