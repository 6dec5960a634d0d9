using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Communication
{
    /// <summary>
    /// Byte form of the payload exchanged with the unit: the standard form of a DataPacket
    /// and the pieces of the quick form. Numbers are big-endian (the unit's Java byte order),
    /// strings are UTF-8 after their Int32 length (-1 for null), arrays follow their Int32 length.
    /// The Take* readers move one cursor through the received bytes.
    /// </summary>
    public sealed class BinaryDataFormatter
    {
        #region Fields

        /// <summary>
        /// Built-in types and their wire tags. Any type not listed goes out as enum, array or
        /// object, and also carries its type name. Reading maps a tag back to a type by searching
        /// these values, so each tag must stay unique here.
        /// </summary>
        static readonly Dictionary<Type, byte> __TypeTags = new Dictionary<Type, byte>
        {
            { typeof(String), CommunicationConstants.DATAFIELD_TYPE_STRING },
            { typeof(Char), CommunicationConstants.DATAFIELD_TYPE_CHAR },
            { typeof(Int32), CommunicationConstants.DATAFIELD_TYPE_INT32 },
            { typeof(Byte), CommunicationConstants.DATAFIELD_TYPE_BYTE },
            { typeof(SByte), CommunicationConstants.DATAFIELD_TYPE_SBYTE },
            { typeof(Int16), CommunicationConstants.DATAFIELD_TYPE_INT16 },
            { typeof(UInt16), CommunicationConstants.DATAFIELD_TYPE_UINT16 },
            { typeof(UInt32), CommunicationConstants.DATAFIELD_TYPE_UINT32 },
            { typeof(Int64), CommunicationConstants.DATAFIELD_TYPE_INT64 },
            { typeof(UInt64), CommunicationConstants.DATAFIELD_TYPE_UINT64 },
            { typeof(Boolean), CommunicationConstants.DATAFIELD_TYPE_BOOLEAN },
            { typeof(DateTime), CommunicationConstants.DATAFIELD_TYPE_DATETIME },
            { typeof(Decimal), CommunicationConstants.DATAFIELD_TYPE_DECIMAL },
            { typeof(Double), CommunicationConstants.DATAFIELD_TYPE_DOUBLE },
            { typeof(Guid), CommunicationConstants.DATAFIELD_TYPE_GUID },
            { typeof(Single), CommunicationConstants.DATAFIELD_TYPE_SINGLE },
            { typeof(TimeSpan), CommunicationConstants.DATAFIELD_TYPE_TIMESPAN }
        };

        /// <summary>
        /// One read position shared by every Take* call, so an instance decodes one buffer at a
        /// time. DeserializeBaseData sets it back to 0.
        /// </summary>
        int __Cursor;

        #endregion

        #region Standard form

        /// <summary>
        /// Standard form: base data (name, three index bytes, exception flag), then the Int32 count
        /// and the values.
        /// </summary>
        public byte[] Serialize(DataPacket dataPacket)
        {
            if (dataPacket == null) throw new ArgumentNullException("dataPacket");

            var result = new List<byte>();
            SerializeBaseData(dataPacket.CommandName, dataPacket.ControllerIndex, dataPacket.ChannelIndex, dataPacket.DeviceIndex, dataPacket.IsException, result);
            SerializeDataValues(dataPacket.DataValues, result);

            return result.ToArray();
        }

        /// <summary>
        /// DeserializeBaseData resets the cursor, so the values are read from where the base data
        /// ends.
        /// </summary>
        public DataPacket Deserialize(byte[] byteData)
        {
            string commandName;
            byte controllerIndex, channelIndex, deviceIndex;
            bool isException;
            DeserializeBaseData(byteData, out commandName, out controllerIndex, out channelIndex, out deviceIndex, out isException);

            return new DataPacket(commandName, controllerIndex, channelIndex, deviceIndex, isException, TakeDataValues(byteData));
        }

        /// <summary>
        /// Each value is written as: tag, name, Int32 reference id, type name (only for untagged
        /// types), a presence byte, then the value if present. TakeDataValues reads in the same
        /// order, so change both together.
        /// </summary>
        void SerializeDataValues(DataValue[] dataValues, List<byte> output)
        {
            output.AddRange(Serialize(dataValues.Length));
            foreach (DataValue dataValue in dataValues)
            {
                byte tag = GetTypeTag(dataValue.Type);
                output.Add(tag);
                output.AddRange(SerializeName(dataValue.Name));
                output.AddRange(Serialize(dataValue.ReferenceId));
                if (!__TypeTags.ContainsKey(dataValue.Type))
                {
                    string typeName = dataValue.Type.FullName;
                    // The mapped remote class name wins, and an unmapped type sends its own full
                    // name.
                    output.AddRange(SerializeName(CommunicationClassMapping.GetRemoteClassName(typeName) ?? typeName));
                }
                // A null value is only the presence byte 0, with nothing after it.
                output.AddRange(Serialize(dataValue.Value != null));
                if (dataValue.Value != null)
                {
                    SerializeValue(tag, dataValue.Value, output);
                }
            }
        }

        /// <summary>
        /// Object and array values are nested DataValue lists and recurse. A tag not listed here
        /// writes nothing.
        /// </summary>
        void SerializeValue(byte tag, object value, List<byte> output)
        {
            switch (tag)
            {
                case CommunicationConstants.DATAFIELD_TYPE_OBJECT:
                case CommunicationConstants.DATAFIELD_TYPE_ARRAY: SerializeDataValues((DataValue[])value, output); return;
                case CommunicationConstants.DATAFIELD_TYPE_STRING:
                case CommunicationConstants.DATAFIELD_TYPE_ENUM: output.AddRange(SerializeName(value.ToString())); return;
                case CommunicationConstants.DATAFIELD_TYPE_CHAR: output.AddRange(Serialize((Char)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_INT32: output.AddRange(Serialize((Int32)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_BYTE: output.AddRange(Serialize((Byte)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_SBYTE: output.AddRange(Serialize((SByte)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_INT16: output.AddRange(Serialize((Int16)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_UINT16: output.AddRange(Serialize((UInt16)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_UINT32: output.AddRange(Serialize((UInt32)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_INT64: output.AddRange(Serialize((Int64)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_UINT64: output.AddRange(Serialize((UInt64)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_BOOLEAN: output.AddRange(Serialize((Boolean)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_DATETIME: output.AddRange(Serialize((DateTime)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_DECIMAL: output.AddRange(Serialize((Decimal)value)); return;
                case CommunicationConstants.DATAFIELD_TYPE_DOUBLE: output.AddRange(Serialize((Double)value)); return;
                // A Guid is written in ToByteArray order rather than big-endian, as 16 bytes that
                // new Guid(bytes) reads back.
                case CommunicationConstants.DATAFIELD_TYPE_GUID: output.AddRange(((Guid)value).ToByteArray()); return;
                case CommunicationConstants.DATAFIELD_TYPE_SINGLE: output.AddRange(Serialize((Single)value)); return;
                // A TimeSpan goes as its Int64 tick count.
                case CommunicationConstants.DATAFIELD_TYPE_TIMESPAN: output.AddRange(Serialize(((TimeSpan)value).Ticks)); return;
            }
        }

        DataValue[] TakeDataValues(byte[] byteData)
        {
            // The count is read as a signed Int32, so a negative count makes the array creation
            // throw.
            var result = new DataValue[TakeIntegerBytes(byteData)];
            for (int i = 0; i < result.Length; i++)
            {
                byte tag = TakeByte(byteData);
                string name = DeserializeName(byteData);
                // The Int32 is reinterpreted as unsigned; for example, -1 becomes 4294967295.
                var referenceId = (uint)TakeIntegerBytes(byteData);
                // The type name is read only when the tag is not in the table, matching the
                // writer. An unmatched search gives a default pair with a null Key, which the ??
                // relies on.
                Type type = __TypeTags.FirstOrDefault(pair => pair.Value == tag).Key ?? GetServerType(DeserializeName(byteData));
                object value = TakeBoolean(byteData) ? TakeValue(tag, byteData) : null;
                result[i] = new DataValue(type, name, value, referenceId);
            }
            return result;
        }

        object TakeValue(byte tag, byte[] byteData)
        {
            switch (tag)
            {
                case CommunicationConstants.DATAFIELD_TYPE_OBJECT:
                case CommunicationConstants.DATAFIELD_TYPE_ARRAY: return TakeDataValues(byteData);
                case CommunicationConstants.DATAFIELD_TYPE_STRING:
                case CommunicationConstants.DATAFIELD_TYPE_ENUM: return DeserializeName(byteData);
                // The ulong holds exactly the bytes read, so the narrowing cast loses nothing.
                case CommunicationConstants.DATAFIELD_TYPE_CHAR: return (Char)TakeNumber(byteData, 2);
                case CommunicationConstants.DATAFIELD_TYPE_INT32: return TakeIntegerBytes(byteData);
                case CommunicationConstants.DATAFIELD_TYPE_BYTE: return TakeByte(byteData);
                case CommunicationConstants.DATAFIELD_TYPE_SBYTE: return (SByte)TakeByte(byteData);
                case CommunicationConstants.DATAFIELD_TYPE_INT16: return (Int16)TakeNumber(byteData, 2);
                case CommunicationConstants.DATAFIELD_TYPE_UINT16: return (UInt16)TakeNumber(byteData, 2);
                case CommunicationConstants.DATAFIELD_TYPE_UINT32: return (UInt32)TakeNumber(byteData, 4);
                case CommunicationConstants.DATAFIELD_TYPE_INT64: return TakeLongBytes(byteData);
                case CommunicationConstants.DATAFIELD_TYPE_UINT64: return TakeNumber(byteData, 8);
                case CommunicationConstants.DATAFIELD_TYPE_BOOLEAN: return TakeBoolean(byteData);
                // ToBinary and FromBinary keep the DateTime Kind along with the ticks.
                case CommunicationConstants.DATAFIELD_TYPE_DATETIME: return DateTime.FromBinary(TakeLongBytes(byteData));
                case CommunicationConstants.DATAFIELD_TYPE_DECIMAL:
                    // The four Int32 parts come in GetBits order. Array initializers evaluate left
                    // to right, so the reads match the writer.
                    return new Decimal(new[] { TakeIntegerBytes(byteData), TakeIntegerBytes(byteData), TakeIntegerBytes(byteData), TakeIntegerBytes(byteData) });
                case CommunicationConstants.DATAFIELD_TYPE_DOUBLE: return BitConverter.Int64BitsToDouble(TakeLongBytes(byteData));
                case CommunicationConstants.DATAFIELD_TYPE_GUID: return new Guid(TakeBytes(byteData, 16));
                // The Int32 holds the float bits. Passing them through native-order bytes undoes
                // the writer's conversion, so the bit pattern survives.
                case CommunicationConstants.DATAFIELD_TYPE_SINGLE: return BitConverter.ToSingle(BitConverter.GetBytes(TakeIntegerBytes(byteData)), 0);
                case CommunicationConstants.DATAFIELD_TYPE_TIMESPAN: return new TimeSpan(TakeLongBytes(byteData));
            }
            // The cursor has already moved past the header of this value.
            throw new CommunicationException("Unknown data field type " + tag);
        }

        /// <summary>
        /// The table is checked first, then enum, then array; anything else is sent as an object.
        /// </summary>
        static byte GetTypeTag(Type type)
        {
            byte tag;
            if (__TypeTags.TryGetValue(type, out tag)) return tag;
            if (type.IsEnum) return CommunicationConstants.DATAFIELD_TYPE_ENUM;
            if (type.IsArray) return CommunicationConstants.DATAFIELD_TYPE_ARRAY;
            return CommunicationConstants.DATAFIELD_TYPE_OBJECT;
        }

        /// <summary>
        /// Trailing brackets are cut off one level at a time, so a name with two bracket pairs
        /// gives an array of arrays. Type.GetType is tried before the class mapping.
        /// </summary>
        static Type GetServerType(string typeName)
        {
            if (typeName.EndsWith(CommunicationClassMapping.ARRAY_BRACKETS))
                return GetServerType(typeName.Substring(0, typeName.Length - 2)).MakeArrayType();

            return Type.GetType(typeName) ?? CommunicationClassMapping.GetServerClass(typeName);
        }

        #endregion

        #region Base data and names

        /// <summary>
        /// Layout: name, controller, channel and device bytes, then one exception byte.
        /// </summary>
        public void SerializeBaseData(string commandName, byte controllerIndex, byte channelIndex, byte deviceIndex, bool isException, List<byte> output)
        {
            output.AddRange(SerializeName(commandName));
            output.Add(controllerIndex);
            output.Add(channelIndex);
            output.Add(deviceIndex);
            output.AddRange(Serialize(isException));
        }

        public void DeserializeBaseData(byte[] byteData, out string commandName, out byte controllerIndex, out byte channelIndex, out byte deviceIndex, out bool isException)
        {
            // Every packet is decoded starting at byte 0.
            ResetCursor();
            commandName = DeserializeName(byteData);
            controllerIndex = TakeByte(byteData);
            channelIndex = TakeByte(byteData);
            deviceIndex = TakeByte(byteData);
            isException = TakeBoolean(byteData);
        }

        /// <summary>
        /// The length is the UTF-8 byte count, not the char count; for example, "é" has length 2.
        /// Null is written as -1 with no bytes, and an empty string as 0.
        /// </summary>
        public byte[] SerializeName(string name)
        {
            if (name == null) return Serialize(-1);

            return Serialize(Encoding.UTF8.GetByteCount(name)).Concat(Encoding.UTF8.GetBytes(name)).ToArray();
        }

        public string DeserializeName(byte[] byteData)
        {
            int length = TakeIntegerBytes(byteData);
            // Any negative length reads back as null.
            return length < 0 ? null : Encoding.UTF8.GetString(TakeBytes(byteData, length));
        }

        #endregion

        #region Writers

        /// <summary>
        /// Keeps the low size bytes, most significant first, and drops the higher bits. For
        /// example, 0x0102 with size 2 gives {0x01, 0x02}.
        /// </summary>
        static byte[] ToBytes(ulong value, int size)
        {
            var result = new byte[size];
            for (int i = size - 1; i >= 0; i--, value >>= 8)
                result[i] = (byte)value;
            return result;
        }

        public byte[] SerializeByteArray(byte[] value)
        {
            return Serialize(value.Length).Concat(value).ToArray();
        }

        /// <summary> An enum goes as the Int32 of its value. </summary>
        public byte[] Serialize(Enum value, Type enumType)
        {
            // A value outside the Int32 range makes Convert.ToInt32 throw OverflowException.
            return Serialize(Convert.ToInt32(value));
        }

        public byte[] Serialize(byte value) { return new[] { value }; }
        public byte[] Serialize(sbyte value) { return new[] { (byte)value }; }
        public byte[] Serialize(bool value) { return new[] { value ? (byte)1 : (byte)0 }; }
        /// <summary>
        /// A negative value sign-extends, and only its low bytes are kept; for example, -1 becomes
        /// FF FF.
        /// </summary>
        public byte[] Serialize(short value) { return ToBytes((ulong)value, 2); }
        public byte[] Serialize(ushort value) { return ToBytes(value, 2); }
        public byte[] Serialize(char value) { return ToBytes(value, 2); }
        public byte[] Serialize(int value) { return ToBytes((ulong)value, 4); }
        public byte[] Serialize(uint value) { return ToBytes(value, 4); }
        public byte[] Serialize(long value) { return ToBytes((ulong)value, 8); }
        public byte[] Serialize(ulong value) { return ToBytes(value, 8); }
        /// <summary>
        /// The float bits are taken in native order and then written big-endian as an Int32.
        /// </summary>
        public byte[] Serialize(float value) { return Serialize(BitConverter.ToInt32(BitConverter.GetBytes(value), 0)); }
        public byte[] Serialize(double value) { return Serialize(BitConverter.DoubleToInt64Bits(value)); }
        public byte[] Serialize(DateTime value) { return Serialize(value.ToBinary()); }
        /// <summary>
        /// 16 bytes: the four Int32 parts from GetBits, each big-endian.
        /// </summary>
        public byte[] Serialize(decimal value) { return Decimal.GetBits(value).SelectMany(part => Serialize(part)).ToArray(); }

        #endregion

        #region Readers

        public void ResetCursor()
        {
            __Cursor = 0;
        }

        byte[] TakeBytes(byte[] byteData, int count)
        {
            var result = new byte[count];
            // Array.Copy throws if fewer than count bytes remain, and then the cursor does not
            // move.
            Array.Copy(byteData, __Cursor, result, 0, count);
            __Cursor += count;
            return result;
        }

        ulong TakeNumber(byte[] byteData, int size)
        {
            ulong result = 0;
            // Big-endian: bytes 0x01 0x02 give 0x0102.
            foreach (byte b in TakeBytes(byteData, size))
                result = (result << 8) | b;
            return result;
        }

        /// <summary>
        /// Reading past the end throws IndexOutOfRangeException.
        /// </summary>
        public byte TakeByte(byte[] byteData) { return byteData[__Cursor++]; }
        public bool TakeBoolean(byte[] byteData) { return TakeByte(byteData) != 0; }
        /// <summary>
        /// The four bytes are reinterpreted as signed, so FF FF FF FF gives -1.
        /// </summary>
        public int TakeIntegerBytes(byte[] byteData) { return (int)TakeNumber(byteData, 4); }
        public long TakeLongBytes(byte[] byteData) { return (long)TakeNumber(byteData, 8); }

        /// <summary> The Int32 value of an enum; the caller casts it to its enum type. </summary>
        public object TakeEnum(byte[] byteData) { return TakeIntegerBytes(byteData); }

        /// <summary>
        /// An Int32 length, then that many raw bytes, as SerializeByteArray writes them.
        /// </summary>
        public byte[] TakeByteArray(byte[] byteData)
        {
            return TakeBytes(byteData, TakeIntegerBytes(byteData));
        }

        /// <summary>
        /// An Int32 count, then each element as 8 big-endian bytes.
        /// </summary>
        public long[] TakeLongArray(byte[] byteData)
        {
            var result = new long[TakeIntegerBytes(byteData)];
            for (int i = 0; i < result.Length; i++)
                result[i] = TakeLongBytes(byteData);
            return result;
        }

        #endregion
    }
}
