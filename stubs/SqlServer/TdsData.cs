// SQL Server stand-in (not a real SQL Server): reading and writing the TDS data types and tokens
// that the library's client (System.Data.SqlClient) sends and expects.
using System.Buffers.Binary;
using System.Data.Common;
using System.Globalization;
using System.Numerics;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn;

public record TypeInfo(byte Type, int MaxLength, byte Precision, byte Scale);

public enum ColumnKind { Int2, Int4, Int8, Bit, Float, Decimal, DateTime, Text, Binary }

public record Column(ColumnKind Kind, byte Scale);

/// <summary>Reads the parts of a client message.</summary>
public class Reader
{
    readonly byte[] data;
    public int Position;
    public Reader(byte[] data, int position) { this.data = data; Position = position; }

    public byte U8() => data[Position++];
    public int U16() { int v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position)); Position += 2; return v; }
    public void Skip(int n) => Position += n;
    public byte[] Bytes(int n) { var b = data.AsSpan(Position, n).ToArray(); Position += n; return b; }
    public string Utf16(int bytes) { var s = Encoding.Unicode.GetString(data, Position, bytes); Position += bytes; return s; }
    public string BVarchar() => Utf16(U8() * 2);

    public TypeInfo TypeInfo()
    {
        byte type = U8();
        switch (type)
        {
            case 0x30: case 0x32: return new TypeInfo(type, 1, 0, 0);
            case 0x34: return new TypeInfo(type, 2, 0, 0);
            case 0x38: case 0x3A: case 0x3B: case 0x7A: return new TypeInfo(type, 4, 0, 0);
            case 0x3C: case 0x3D: case 0x3E: case 0x7F: return new TypeInfo(type, 8, 0, 0);
            case 0x28: return new TypeInfo(type, 3, 0, 0);
            case 0x29: case 0x2A: case 0x2B: return new TypeInfo(type, 0, 0, U8());
            case 0x6A: case 0x6C: { int len = U8(); byte p = U8(); byte s = U8(); return new TypeInfo(type, len, p, s); }
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: return new TypeInfo(type, U8(), 0, 0);
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: { int len = U16(); Skip(5); return new TypeInfo(type, len, 0, 0); }
            case 0xA5: case 0xAD: return new TypeInfo(type, U16(), 0, 0);
            case 0x23: case 0x63: { int len = (int)Integer(4); Skip(5); return new TypeInfo(type, len, 0, 0); }
            case 0x22: return new TypeInfo(type, (int)Integer(4), 0, 0);
            // Types not listed here, such as sql_variant or xml, throw NotSupportedException in
            // this stub, while SQL Server accepts them.
            default: throw new NotSupportedException($"TDS type 0x{type:X2}");
        }
    }

    public object Value(TypeInfo info)
    {
        switch (info.Type)
        {
            case 0x30: return (long)U8();
            case 0x32: return U8() != 0;
            case 0x34: case 0x38: case 0x7F: return Integer(info.MaxLength);
            case 0x3B: case 0x3E: return Float(info.MaxLength);
            case 0x3C: case 0x7A: return Money(info.MaxLength);
            case 0x3A: case 0x3D: return DateTimeValue(info.MaxLength);
        }
        if (info.Type is 0x22 or 0x23 or 0x63)
        {
            // TEXT, NTEXT, IMAGE: a 4-byte length (all ones for NULL), then the bytes.
            int len = (int)Integer(4);
            if (len == -1) return null;
            var bytes = Bytes(len);
            // TEXT data is decoded as Latin-1 whatever collation the client declared, whereas SQL
            // Server uses that collation's code page.
            return info.Type == 0x22 ? bytes : info.Type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
        }
        if (info.Type is 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD)
        {
            byte[] raw;
            if (info.MaxLength == 0xFFFF)
            {
                ulong total = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(Position)); Position += 8;
                if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                while (true)
                {
                    int chunk = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(Position)); Position += 4;
                    if (chunk == 0) break;
                    ms.Write(Bytes(chunk));
                }
                raw = ms.ToArray();
            }
            else
            {
                int len = U16();
                if (len == 0xFFFF) return null;
                raw = Bytes(len);
            }
            if (info.Type is 0xA5 or 0xAD) return raw;
            // VARCHAR and CHAR values likewise become Latin-1 text here, regardless of their
            // collation.
            return info.Type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
        }

        int length = U8();
        if (length == 0) return null;
        switch (info.Type)
        {
            case 0x26: return Integer(length);
            case 0x68: return U8() != 0;
            case 0x6D: return Float(length);
            case 0x6E: return Money(length);
            case 0x6F: return DateTimeValue(length);
            case 0x24: return new Guid(Bytes(16)).ToString();
            case 0x6A: case 0x6C:
                {
                    bool positive = U8() == 1;
                    var magnitude = new BigInteger(Bytes(length - 1), isUnsigned: true);
                    decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, info.Scale);
                    return positive ? value : -value;
                }
            case 0x28: return Date();
            case 0x29: return TimeSpan.FromTicks(Time(length, info.Scale));
            case 0x2A: { long ticks = Time(length - 3, info.Scale); return Date().AddTicks(ticks); }
            case 0x2B: { long ticks = Time(length - 5, info.Scale); var d = Date().AddTicks(ticks); Skip(2); return d; }
        }
        throw new NotSupportedException($"TDS type 0x{info.Type:X2}");
    }

    long Integer(int length)
    {
        var span = data.AsSpan(Position, length); Position += length;
        return length switch { 1 => span[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(span), 4 => BinaryPrimitives.ReadInt32LittleEndian(span), _ => BinaryPrimitives.ReadInt64LittleEndian(span) };
    }

    double Float(int length)
    {
        var span = data.AsSpan(Position, length); Position += length;
        return length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(span) : BinaryPrimitives.ReadDoubleLittleEndian(span);
    }

    decimal Money(int length)
    {
        if (length == 4) return (int)Integer(4) / 10000m;
        long high = (int)Integer(4); long low = (uint)(int)Integer(4);
        return ((high << 32) | low) / 10000m;
    }

    DateTime DateTimeValue(int length)
    {
        if (length == 4) { int days = (ushort)Integer(2); int minutes = (ushort)Integer(2); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
        int d = (int)Integer(4); uint t = (uint)(int)Integer(4);
        return new DateTime(1900, 1, 1).AddDays(d).AddMilliseconds(Math.Round(t * 10 / 3.0));
    }

    DateTime Date() { var b = Bytes(3); return new DateTime(1, 1, 1).AddDays(b[0] | (b[1] << 8) | (b[2] << 16)); }

    long Time(int length, int scale)
    {
        long units = 0;
        for (int i = 0; i < length; i++) units |= (long)U8() << (8 * i);
        return units * (long)Math.Pow(10, 7 - scale);
    }
}

/// <summary>Builds the tokens of a server answer.</summary>
public class Writer
{
    readonly MemoryStream ms = new();
    public int Length => (int)ms.Length;
    public byte[] ToArray() => ms.ToArray();
    public void U8(byte v) => ms.WriteByte(v);
    public void U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); ms.Write(b); }
    public void U16BE(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, v); ms.Write(b); }
    public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); ms.Write(b); }
    public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); ms.Write(b); }
    public void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); ms.Write(b); }
    public void Bytes(byte[] v) => ms.Write(v);
    public static byte[] BVarchar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
    static byte[] UsVarchar(string s) { var b = Encoding.Unicode.GetBytes(s); return new[] { (byte)(s.Length & 0xFF), (byte)(s.Length >> 8) }.Concat(b).ToArray(); }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        U8(0xE3); U16((ushort)(1 + newValue.Length + oldValue.Length)); U8(type); Bytes(newValue); Bytes(oldValue);
    }

    public void Done(byte token, ushort status, ushort command, long count)
    {
        U8(token); U16(status); U16(command); I64(count);
    }

    public void Error(int number, string message)
    {
        var body = new Writer();
        body.I32(number); body.U8(1); body.U8(16);
        body.Bytes(UsVarchar(message)); body.Bytes(BVarchar("standin")); body.Bytes(BVarchar("")); body.I32(1);
        U8(0xAA); U16((ushort)body.Length); Bytes(body.ToArray());
    }

    public List<Column> ColMetadata(MySqlDataReader reader)
    {
        var schema = reader.GetColumnSchema();
        var columns = new List<Column>();
        U8(0x81); U16((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            Type t = reader.GetFieldType(i);
            var kind = t == typeof(bool) ? ColumnKind.Bit
                : t == typeof(sbyte) || t == typeof(byte) || t == typeof(short) ? ColumnKind.Int2
                : t == typeof(int) || t == typeof(ushort) ? ColumnKind.Int4
                : t == typeof(long) || t == typeof(uint) ? ColumnKind.Int8
                : t == typeof(float) || t == typeof(double) ? ColumnKind.Float
                : t == typeof(decimal) || t == typeof(ulong) ? ColumnKind.Decimal
                : t == typeof(DateTime) || t == typeof(DateOnly) ? ColumnKind.DateTime
                : t == typeof(byte[]) ? ColumnKind.Binary : ColumnKind.Text;
            // Decimal scale is capped at 20, and every decimal column is announced as DECIMAL(38,
            // scale), unlike SQL Server, which reports each column's declared precision.
            byte scale = (byte)Math.Min(schema[i].NumericScale ?? 0, 20);
            if (t == typeof(ulong)) scale = 0;
            columns.Add(new Column(kind, scale));
            U32(0); U16(0x0001);
            switch (kind)
            {
                case ColumnKind.Bit: U8(0x68); U8(1); break;
                case ColumnKind.Int2: U8(0x26); U8(2); break;
                case ColumnKind.Int4: U8(0x26); U8(4); break;
                case ColumnKind.Int8: U8(0x26); U8(8); break;
                // FLOAT and REAL columns both go out as 8-byte FLOAT, where SQL Server sends REAL
                // as 4 bytes.
                case ColumnKind.Float: U8(0x6D); U8(8); break;
                case ColumnKind.Decimal: U8(0x6A); U8(17); U8(38); U8(scale); break;
                // DATE columns are sent as 8-byte DATETIME too, while SQL Server sends its own
                // DATE type.
                case ColumnKind.DateTime: U8(0x6F); U8(8); break;
                case ColumnKind.Binary: U8(0xA5); U16(0xFFFF); break;
                // Every other column type is announced as NVARCHAR(MAX) with one fixed collation,
                // whereas SQL Server sends each column's own type, length and collation.
                default: U8(0xE7); U16(0xFFFF); Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
            Bytes(BVarchar(reader.GetName(i)));
        }
        return columns;
    }

    public void Row(MySqlDataReader reader, List<Column> columns)
    {
        U8(0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            object v = reader.IsDBNull(i) ? null : reader.GetValue(i);
            var kind = columns[i].Kind;
            if (v == null)
            {
                if (kind is ColumnKind.Text or ColumnKind.Binary) I64(-1); else U8(0);
                continue;
            }
            switch (kind)
            {
                case ColumnKind.Bit: U8(1); U8((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
                case ColumnKind.Int2: U8(2); U16(unchecked((ushort)Convert.ToInt16(v))); break;
                case ColumnKind.Int4: U8(4); I32(Convert.ToInt32(v)); break;
                case ColumnKind.Int8: U8(8); I64(Convert.ToInt64(v)); break;
                case ColumnKind.Float: U8(8); I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v))); break;
                case ColumnKind.Decimal:
                    {
                        decimal d = Convert.ToDecimal(v);
                        var magnitude = BigInteger.Parse(Math.Abs(d).ToString("F" + columns[i].Scale, CultureInfo.InvariantCulture).Replace(".", ""));
                        var bytes = new byte[16];
                        magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
                        U8(17); U8((byte)(d >= 0 ? 1 : 0)); Bytes(bytes);
                        break;
                    }
                case ColumnKind.DateTime:
                    {
                        DateTime dt = v is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : (DateTime)v;
                        U8(8); I32((int)(dt.Date - new DateTime(1900, 1, 1)).TotalDays); U32((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 3 / 10));
                        break;
                    }
                default:
                    {
                        byte[] bytes = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        I64(bytes.Length);
                        if (bytes.Length > 0) { U32((uint)bytes.Length); Bytes(bytes); }
                        U32(0);
                        break;
                    }
            }
        }
    }
}
