// Part of the SQL Server stand-in: the TDS token stream it writes (result sets, ENVCHANGE,
// ERROR, DONE) and the typed RPC parameter values it reads.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn
{
    public enum ColumnKind
    {
        Int,
        BigInt,
        Float,
        NVarChar,
        VarBinary
    }

    public class ResultSet
    {
        public List<(string Name, ColumnKind Kind)> Columns { get; } = new List<(string, ColumnKind)>();
        public List<object[]> Rows { get; } = new List<object[]>();
    }

    public class SqlOutcome
    {
        public List<ResultSet> Results { get; } = new List<ResultSet>();
        public int RecordsAffected { get; set; } = -1;
        public string Error { get; set; }
        public int ErrorNumber { get; set; } = 102;
        public string NewDatabase { get; set; }
        public string OldDatabase { get; set; }
    }

    class TokenWriter
    {
        readonly MemoryStream _buffer = new MemoryStream();

        public int Length => (int)_buffer.Length;
        public byte[] ToArray() => _buffer.ToArray();
        public void Raw(byte[] bytes) => _buffer.Write(bytes);
        public void Byte(byte value) => _buffer.WriteByte(value);

        public void UShort(ushort value)
        {
            Span<byte> bytes = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
            _buffer.Write(bytes);
        }

        public void Int(int value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
            _buffer.Write(bytes);
        }

        public void BVarChar(string text)
        {
            Byte((byte)text.Length);
            Raw(Encoding.Unicode.GetBytes(text));
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var body = new TokenWriter();
            body.Byte(type);
            body.BVarChar(newValue);
            body.BVarChar(oldValue ?? "");
            Byte(0xE3);
            UShort((ushort)body.Length);
            Raw(body.ToArray());
        }

        public void EnvChangeBytes(byte type, byte[] newValue)
        {
            Byte(0xE3);
            UShort((ushort)(3 + newValue.Length));
            Byte(type);
            Byte((byte)newValue.Length);
            Raw(newValue);
            Byte(0);
        }

        public void Error(int number, byte state, byte severity, string message)
        {
            var body = new TokenWriter();
            body.Int(number);
            body.Byte(state);
            body.Byte(severity);
            body.UShort((ushort)message.Length);
            body.Raw(Encoding.Unicode.GetBytes(message));
            body.BVarChar(StandInSettings.ServerName);
            body.BVarChar("");
            // The line number is always 1 and the procedure name is always empty, where SQL Server
            // reports the line and procedure that raised the error.
            body.Int(1);
            Byte(0xAA);
            UShort((ushort)body.Length);
            Raw(body.ToArray());
        }

        public void ResultSet(ResultSet result, byte[] collation)
        {
            Byte(0x81);
            UShort((ushort)result.Columns.Count);
            foreach (var (name, kind) in result.Columns)
            {
                Int(0);
                UShort(0x0001);
                // Every column is flagged nullable with user type 0, integers and floats go out as
                // their nullable forms, text is always nvarchar(max) and binary is always
                // varbinary(max), both sent as PLP, where SQL Server describes each column with
                // its declared type and length.
                switch (kind)
                {
                    case ColumnKind.Int:
                        Raw(new byte[] { 0x26, 4 });
                        break;
                    case ColumnKind.BigInt:
                        Raw(new byte[] { 0x26, 8 });
                        break;
                    case ColumnKind.Float:
                        Raw(new byte[] { 0x6D, 8 });
                        break;
                    case ColumnKind.NVarChar:
                        Raw(new byte[] { 0xE7, 0xFF, 0xFF });
                        Raw(collation);
                        break;
                    default:
                        Raw(new byte[] { 0xA5, 0xFF, 0xFF });
                        break;
                }
                BVarChar(name);
            }
            foreach (var row in result.Rows)
            {
                Byte(0xD1);
                for (var i = 0; i < row.Length; i++)
                    Value(result.Columns[i].Kind, row[i]);
            }
        }

        void Value(ColumnKind kind, object value)
        {
            if (kind == ColumnKind.Int || kind == ColumnKind.BigInt || kind == ColumnKind.Float)
            {
                if (value == null)
                {
                    Byte(0);
                    return;
                }
                var bytes = kind == ColumnKind.Int ? BitConverter.GetBytes(Convert.ToInt32(value))
                    : kind == ColumnKind.BigInt ? BitConverter.GetBytes(Convert.ToInt64(value))
                    : BitConverter.GetBytes(Convert.ToDouble(value));
                Byte((byte)bytes.Length);
                Raw(bytes);
                return;
            }
            // PLP: total length, one chunk, terminator.
            if (value == null)
            {
                Raw(BitConverter.GetBytes(ulong.MaxValue));
                return;
            }
            var data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            Raw(BitConverter.GetBytes((long)data.Length));
            if (data.Length > 0)
            {
                Int(data.Length);
                Raw(data);
            }
            Int(0);
        }
    }

    class TdsReader
    {
        readonly byte[] _data;
        int _at;

        public TdsReader(byte[] data, int at)
        {
            _data = data;
            _at = at;
        }

        public bool AtEnd => _at >= _data.Length;
        public byte Byte() => _data[_at++];

        public ushort UShort()
        {
            var value = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(_at));
            _at += 2;
            return value;
        }

        public byte[] Bytes(int count)
        {
            var bytes = _data.AsSpan(_at, count).ToArray();
            _at += count;
            return bytes;
        }

        public string Chars(int count) => Encoding.Unicode.GetString(Bytes(count * 2));

        /// <summary>
        /// Reads one TYPE_INFO and the value after it, as the SQLite value it is stored as.
        /// </summary>
        public object TypedValue()
        {
            // Money, datetime, date, time, GUID and decimal values come back as doubles or
            // formatted strings, where SQL Server keeps each parameter in its exact type.
            var type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6E: // MONEYN
                case 0x6F: // DATETIMN
                    {
                        Byte();
                        var length = Byte();
                        if (length == 0)
                            return null;
                        var bytes = Bytes(length);
                        if (type == 0x6D)
                            return length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes);
                        if (type == 0x6E)
                            return (length == 4 ? BitConverter.ToInt32(bytes) : (long)BitConverter.ToUInt32(bytes, 4) | ((long)BitConverter.ToInt32(bytes) << 32)) / 10000.0;
                        if (type == 0x6F)
                        {
                            var dateTime = length == 4
                                ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(bytes)).AddMinutes(BitConverter.ToUInt16(bytes, 2))
                                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0);
                            return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        }
                        return length switch { 1 => bytes[0], 2 => BitConverter.ToInt16(bytes), 4 => BitConverter.ToInt32(bytes), _ => BitConverter.ToInt64(bytes) };
                    }
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    {
                        Byte();
                        Byte();
                        var scale = Byte();
                        var length = Byte();
                        if (length == 0)
                            return null;
                        var sign = Byte();
                        var magnitude = new System.Numerics.BigInteger(Bytes(length - 1), true);
                        // DECIMAL and NUMERIC values are turned into a double, so any digits
                        // beyond a double's precision are lost, where SQL Server keeps the exact
                        // value.
                        return (double)(sign == 1 ? magnitude : -magnitude) / Math.Pow(10, scale);
                    }
                case 0x24: // GUID
                    {
                        Byte();
                        var length = Byte();
                        return length == 0 ? null : new Guid(Bytes(length)).ToString();
                    }
                case 0x28: // DATEN
                    {
                        var length = Byte();
                        if (length == 0)
                            return null;
                        var b = Bytes(3);
                        return new DateTime(1, 1, 1).AddDays(b[0] | b[1] << 8 | b[2] << 16).ToString("yyyy-MM-dd");
                    }
                case 0x29: // TIMEN
                case 0x2A: // DATETIME2N
                case 0x2B: // DATETIMEOFFSETN
                    {
                        var scale = Byte();
                        var length = Byte();
                        if (length == 0)
                            return null;
                        var bytes = Bytes(length);
                        var timeLength = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        long ticks = 0;
                        for (var i = timeLength - 1; i >= 0; i--)
                            ticks = ticks * 256 + bytes[i];
                        var time = TimeSpan.FromTicks(ticks * (long)Math.Pow(10, 7 - scale));
                        if (type == 0x29)
                            return time.ToString();
                        var days = bytes[timeLength] | bytes[timeLength + 1] << 8 | bytes[timeLength + 2] << 16;
                        return new DateTime(1, 1, 1).AddDays(days).Add(time).ToString("yyyy-MM-dd HH:mm:ss.fffffff");
                    }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // VARCHAR
                case 0xAF: // CHAR
                case 0xA5: // VARBINARY
                case 0xAD: // BINARY
                    {
                        var maxLength = UShort();
                        var text = type != 0xA5 && type != 0xAD;
                        if (text)
                            Bytes(5);
                        byte[] bytes;
                        if (maxLength == 0xFFFF)
                        {
                            var total = BitConverter.ToUInt64(Bytes(8));
                            if (total == ulong.MaxValue)
                                return null;
                            var chunks = new MemoryStream();
                            for (var chunk = BitConverter.ToInt32(Bytes(4)); chunk != 0; chunk = BitConverter.ToInt32(Bytes(4)))
                                chunks.Write(Bytes(chunk));
                            bytes = chunks.ToArray();
                        }
                        else
                        {
                            var length = UShort();
                            if (length == 0xFFFF)
                                return null;
                            bytes = Bytes(length);
                        }
                        if (!text)
                            return bytes;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                    }
                default:
                    // Other parameter types, such as XML, table-valued and sql_variant, throw
                    // here, where SQL Server accepts them.
                    throw new NotSupportedException($"TDS type 0x{type:X2} is not taken by the stand-in.");
            }
        }
    }
}
