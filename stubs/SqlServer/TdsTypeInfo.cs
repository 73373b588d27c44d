// SQL Server stand-in (see Program.cs): a TDS TYPE_INFO as the client sends it (RPC parameters, bulk-load columns),
// the SQL Server type it stands for and the decoding of its values.
using System;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsTypeInfo
    {
        public const byte Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, DateTim4 = 0x3A, Float4 = 0x3B, Money = 0x3C,
            DateTime = 0x3D, Float8 = 0x3E, Money4 = 0x7A, Int8 = 0x7F;
        public const byte Guid = 0x24, IntN = 0x26, Date = 0x28, Time = 0x29, DateTime2 = 0x2A, DateTimeOffset = 0x2B,
            BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FloatN = 0x6D, MoneyN = 0x6E, DateTimeN = 0x6F;
        public const byte VarBinary = 0xA5, VarChar = 0xA7, Binary = 0xAD, Char = 0xAF, NVarChar = 0xE7, NChar = 0xEF;
        public const byte Image = 0x22, Text = 0x23, NText = 0x63;

        public static readonly DateTime SqlDateTimeBase = new DateTime(1900, 1, 1);

        public byte Token;
        public int Length;
        public byte Scale;

        public bool IsUShortLength => Token == NVarChar || Token == NChar || Token == VarChar || Token == Char
            || Token == VarBinary || Token == Binary;

        public bool IsPlp => IsUShortLength && Length == 0xFFFF;

        /// <summary>Value length of the types that carry none (0 for the others).</summary>
        public static int FixedLength(byte token)
        {
            switch (token)
            {
                case Int1: case Bit: return 1;
                case Int2: return 2;
                case Int4: case DateTim4: case Float4: case Money4: return 4;
                case Money: case DateTime: case Float8: case Int8: return 8;
                default: return 0;
            }
        }

        public SqlColumnType ColumnType
        {
            get
            {
                switch (Token)
                {
                    case Int1: return SqlColumnType.TinyInt;
                    case Int2: return SqlColumnType.SmallInt;
                    case Int4: return SqlColumnType.Int;
                    case Int8: return SqlColumnType.BigInt;
                    case IntN: return Length == 8 ? SqlColumnType.BigInt : Length == 2 ? SqlColumnType.SmallInt
                        : Length == 1 ? SqlColumnType.TinyInt : SqlColumnType.Int;
                    case Bit: case BitN: return SqlColumnType.Bit;
                    case Float4: return SqlColumnType.Real;
                    case Float8: return SqlColumnType.Float;
                    case FloatN: return Length == 4 ? SqlColumnType.Real : SqlColumnType.Float;
                    case Money: case Money4: case MoneyN: return SqlColumnType.Money;
                    case DecimalN: case NumericN: return SqlColumnType.Decimal;
                    case DateTime: case DateTim4: case DateTimeN: return SqlColumnType.DateTime;
                    case Date: return SqlColumnType.Date;
                    case Time: return SqlColumnType.Time;
                    case DateTime2: return SqlColumnType.DateTime2;
                    case DateTimeOffset: return SqlColumnType.DateTimeOffset;
                    case Guid: return SqlColumnType.UniqueIdentifier;
                    case NVarChar: return SqlColumnType.NVarChar;
                    case NChar: return SqlColumnType.NChar;
                    case VarChar: return SqlColumnType.VarChar;
                    case Char: return SqlColumnType.Char;
                    case NText: return SqlColumnType.NText;
                    case Text: return SqlColumnType.Text;
                    case Binary: return SqlColumnType.Binary;
                    case Image: return SqlColumnType.Image;
                    // Any other token, such as xml or sql_variant, is taken as varbinary here,
                    // where SQL Server reads it as its own type.
                    default: return SqlColumnType.VarBinary;
                }
            }
        }

        /// <summary>The value of the (non-null) bytes, as the CLR type that <see cref="ResultSet"/> rows use.</summary>
        public object Decode(byte[] b)
        {
            switch (Token)
            {
                case Int1: case Int2: case Int4: case Int8: case IntN:
                    switch (b.Length)
                    {
                        case 1: return b[0];
                        case 2: return BitConverter.ToInt16(b, 0);
                        case 4: return BitConverter.ToInt32(b, 0);
                        default: return BitConverter.ToInt64(b, 0);
                    }
                case Bit: case BitN:
                    return b[0] != 0;
                case Float4: case Float8: case FloatN:
                    return b.Length == 4 ? (double)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case Money: case Money4: case MoneyN:
                    return (b.Length == 4 ? BitConverter.ToInt32(b, 0)
                        : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
                case DecimalN: case NumericN:
                    var magnitude = new byte[16];
                    Array.Copy(b, 1, magnitude, 0, b.Length - 1);
                    // Only the low 12 bytes of the magnitude are used, so values wider than a .NET
                    // decimal, which SQL Server allows up to 38 digits, do not come through.
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
                        BitConverter.ToInt32(magnitude, 8), b[0] == 0, Scale);
                case DateTime: case DateTimeN: case DateTim4:
                    if (b.Length == 4)
                    {
                        return SqlDateTimeBase.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    }
                    return SqlDateTimeBase.AddDays(BitConverter.ToInt32(b, 0))
                        .AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case Date:
                    return System.DateTime.MinValue.AddDays(ReadUInt(b, 0, 3));
                case Time:
                    return new TimeSpan(TimeTicks(b, b.Length));
                case DateTime2:
                    return System.DateTime.MinValue.AddDays(ReadUInt(b, b.Length - 3, 3)).AddTicks(TimeTicks(b, b.Length - 3));
                case DateTimeOffset:
                    var utc = System.DateTime.MinValue.AddDays(ReadUInt(b, b.Length - 5, 3)).AddTicks(TimeTicks(b, b.Length - 5));
                    var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(b, b.Length - 2));
                    return new DateTimeOffset(utc + offset, offset);
                case Guid:
                    return new Guid(b);
                case NVarChar: case NChar: case NText:
                    return Encoding.Unicode.GetString(b);
                case VarChar: case Char: case Text:
                    // Single-byte text is decoded as Latin-1 whatever collation the client sent,
                    // whereas SQL Server uses the code page of that collation.
                    return Encoding.Latin1.GetString(b);
                default:
                    return b;
            }
        }

        private long TimeTicks(byte[] b, int length)
        {
            var units = ReadUInt(b, 0, length);
            for (var i = Scale; i < 7; i++)
            {
                units *= 10;
            }
            return units;
        }

        private static long ReadUInt(byte[] b, int start, int length)
        {
            long value = 0;
            for (var i = length - 1; i >= 0; i--)
            {
                value = (value << 8) | b[start + i];
            }
            return value;
        }
    }
}
