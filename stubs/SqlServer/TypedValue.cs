// Stand-in for SQL Server: reads the typed parameter values SqlClient sends (TYPE_INFO and value)
// and writes result columns as int, bigint, float, datetime, nvarchar(max) or varbinary(max).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    static class TypedValue
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        public static object Read(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x1F: return null; // NULL
                case 0x30: return (int)reader.ReadByte(); // INT1
                case 0x32: return reader.ReadByte() != 0; // BIT
                case 0x34: return (int)reader.ReadInt16(); // INT2
                case 0x38: return reader.ReadInt32(); // INT4
                case 0x7F: return reader.ReadInt64(); // INT8
                case 0x3B: return (double)reader.ReadSingle(); // FLT4
                case 0x3E: return reader.ReadDouble(); // FLT8
                case 0x3D: return ToDateTime(reader.ReadInt32(), reader.ReadUInt32()); // DATETIME
                case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN, BITN, FLTN, DATETIMN
                {
                    reader.ReadByte();
                    int length = reader.ReadByte();
                    if (length == 0)
                        return null;
                    byte[] b = reader.ReadBytes(length);
                    if (type == 0x68)
                        return b[0] != 0;
                    if (type == 0x6D)
                        return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                    if (type == 0x6F)
                        return length == 4 ? Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2)) : ToDateTime(BitConverter.ToInt32(b, 0), BitConverter.ToUInt32(b, 4));
                    return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0) : length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                }
                case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF: // BIGVARBIN, BIGBINARY, BIGVARCHR, BIGCHAR, NVARCHAR, NCHAR
                {
                    ushort maximum = reader.ReadUInt16();
                    if (type != 0xA5 && type != 0xAD)
                        reader.ReadBytes(5); // collation
                    if (maximum == 0xFFFF)
                        return Decode(type, ReadPlp(reader));
                    ushort length = reader.ReadUInt16();
                    return Decode(type, length == 0xFFFF ? null : reader.ReadBytes(length));
                }
                case 0x22: case 0x23: case 0x63: // IMAGE, TEXT, NTEXT
                {
                    reader.ReadInt32();
                    if (type != 0x22)
                        reader.ReadBytes(5); // collation
                    int length = reader.ReadInt32();
                    return Decode(type, length < 0 ? null : reader.ReadBytes(length));
                }
                default:
                    throw new NotSupportedException(string.Format("The stand-in does not read parameters of TDS type 0x{0:X2}.", type));
            }
        }

        private static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
                return null;
            MemoryStream data = new MemoryStream();
            for (uint chunk; (chunk = reader.ReadUInt32()) != 0; )
                data.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
            return data.ToArray();
        }

        private static object Decode(byte type, byte[] data)
        {
            if (data == null)
                return null;
            if (type == 0xE7 || type == 0xEF || type == 0x63)
                return Encoding.Unicode.GetString(data);
            // Char, varchar and text values are always decoded as code page 1252, and their
            // collation bytes are skipped, whereas SQL Server uses the code page of the collation
            // sent.
            if (type == 0xA7 || type == 0xAF || type == 0x23)
                return Encoding.GetEncoding(1252).GetString(data);
            return data;
        }

        private static DateTime ToDateTime(int days, uint ticks)
        {
            return Epoch.AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
        }

        /// <summary>
        /// The column's kind from its values: i int, l bigint, f float, d datetime, b varbinary,
        /// s nvarchar (also for mixed values and for a column of NULLs).
        /// </summary>
        public static char ColumnKind(List<object[]> rows, int column)
        {
            // Column types here come from the values in the result rows, so bool values go out as
            // int, decimal values as float and an all-NULL column as nvarchar(max); SQL Server
            // instead sends each column's declared type.
            char kind = '\0';
            foreach (object[] row in rows)
            {
                char next = Kind(row[column]);
                if (next == '\0' || next == kind)
                    continue;
                if (kind == '\0')
                    kind = next;
                else if ("il".IndexOf(kind) >= 0 && "il".IndexOf(next) >= 0)
                    kind = 'l';
                else if ("ilf".IndexOf(kind) >= 0 && "ilf".IndexOf(next) >= 0)
                    kind = 'f';
                else
                    kind = 's';
            }
            return kind == '\0' ? 's' : kind;
        }

        private static char Kind(object value)
        {
            if (value == null || value is DBNull) return '\0';
            if (value is int || value is short || value is byte || value is bool) return 'i';
            if (value is long) return (long)value >= int.MinValue && (long)value <= int.MaxValue ? 'i' : 'l';
            if (value is double || value is float || value is decimal) return 'f';
            if (value is DateTime) return 'd';
            if (value is byte[]) return 'b';
            return 's';
        }

        public static void WriteType(BinaryWriter writer, char kind, byte[] collation)
        {
            switch (kind)
            {
                case 'i': writer.Write(new byte[] { 0x26, 4 }); break;
                case 'l': writer.Write(new byte[] { 0x26, 8 }); break;
                case 'f': writer.Write(new byte[] { 0x6D, 8 }); break;
                case 'd': writer.Write(new byte[] { 0x6F, 8 }); break;
                case 'b': writer.Write((byte)0xA5); writer.Write((ushort)0xFFFF); break;
                default: writer.Write((byte)0xE7); writer.Write((ushort)0xFFFF); writer.Write(collation); break;
            }
        }

        public static void Write(BinaryWriter writer, char kind, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (kind)
            {
                case 'i': case 'l': case 'f': case 'd':
                    if (isNull)
                    {
                        writer.Write((byte)0);
                        break;
                    }
                    writer.Write((byte)(kind == 'i' ? 4 : 8));
                    if (kind == 'i') writer.Write(Convert.ToInt32(value));
                    else if (kind == 'l') writer.Write(Convert.ToInt64(value));
                    else if (kind == 'f') writer.Write(Convert.ToDouble(value));
                    else
                    {
                        DateTime date = (DateTime)value;
                        writer.Write((date.Date - Epoch).Days);
                        writer.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                    break;
                default:
                    if (isNull)
                    {
                        writer.Write(ulong.MaxValue);
                        break;
                    }
                    byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    writer.Write((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        writer.Write(data.Length);
                        writer.Write(data);
                    }
                    writer.Write(0);
                    break;
            }
        }
    }
}
