// SQL Server stand-in (see Program.cs): writes the server's TDS tokens (LOGINACK, ENVCHANGE, COLMETADATA, ROW,
// DONE/DONEINPROC/DONEPROC, RETURNSTATUS, ERROR) with the values typed per SqlColumnType.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsWriter
    {
        public const ushort DoneFinal = 0, DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttention = 0x20;
        public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3;
        public const byte EnvDatabase = 1, EnvLanguage = 2, EnvPacketSize = 4, EnvCollation = 7,
            EnvBeginTransaction = 8, EnvCommitTransaction = 9, EnvRollbackTransaction = 10;

        /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream stream = new MemoryStream();

        public byte[] ToArray() => stream.ToArray();

        public void WriteByte(byte value) => stream.WriteByte(value);

        public void WriteBytes(byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

        public void WriteUInt16(int value) => WriteBytes(BitConverter.GetBytes((ushort)value));

        public void WriteInt32(int value) => WriteBytes(BitConverter.GetBytes(value));

        public void WriteInt64(long value) => WriteBytes(BitConverter.GetBytes(value));

        public void WriteBVarChar(string text)
        {
            WriteByte((byte)text.Length);
            WriteBytes(Encoding.Unicode.GetBytes(text));
        }

        public void WriteUsVarChar(string text)
        {
            WriteUInt16(text.Length);
            WriteBytes(Encoding.Unicode.GetBytes(text));
        }

        public void WriteEnvChange(byte type, string newValue, string oldValue)
        {
            WriteByte(0xE3);
            WriteUInt16(3 + 2 * (newValue.Length + oldValue.Length));
            WriteByte(type);
            WriteBVarChar(newValue);
            WriteBVarChar(oldValue);
        }

        public void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            WriteByte(0xE3);
            WriteUInt16(3 + newValue.Length + oldValue.Length);
            WriteByte(type);
            WriteByte((byte)newValue.Length);
            WriteBytes(newValue);
            WriteByte((byte)oldValue.Length);
            WriteBytes(oldValue);
        }

        public void WriteLoginAck(string programName)
        {
            WriteByte(0xAD);
            WriteUInt16(1 + 4 + 1 + 2 * programName.Length + 4);
            WriteByte(1); // SQL_TSQL
            // The reply always names TDS 7.4 and version 14.0.3100, whereas SQL Server answers
            // with the TDS version agreed from the client's login request.
            WriteBytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            WriteBVarChar(programName);
            WriteBytes(new byte[] { 14, 0, 0x0C, 0x1C }); // 14.0.3100
        }

        public void WriteDone(byte token, ushort status, ushort command, long rowCount)
        {
            WriteByte(token);
            WriteUInt16(status);
            WriteUInt16(command);
            WriteInt64(rowCount);
        }

        public void WriteReturnStatus(int value)
        {
            WriteByte(0x79);
            WriteInt32(value);
        }

        public void WriteError(SqlServerError error, string serverName)
        {
            var message = error.Message ?? string.Empty;
            WriteByte(0xAA);
            WriteUInt16(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * serverName.Length + 1 + 4);
            WriteInt32(error.Number);
            WriteByte(error.State);
            WriteByte(error.Class);
            WriteUsVarChar(message);
            WriteBVarChar(serverName);
            // The procedure name is always empty and the line number always 1, where SQL Server
            // reports the procedure and line that raised the error.
            WriteBVarChar(string.Empty);
            WriteInt32(1);
        }

        public void WriteColumnMetadata(ResultSet resultSet)
        {
            WriteByte(0x81);
            WriteUInt16(resultSet.Columns.Count);
            foreach (var column in resultSet.Columns)
            {
                WriteInt32(0); // user type
                // nullable, updatable unknown; the client reads the values of a column not nullable as the fixed-length
                // type (INT4 for INTN...), so those sent as INTN/BITN/FLTN/MONEYN/DATETIMN are always marked nullable
                WriteUInt16(column.Nullable || FixedWhenNotNull(column.Type) ? 0x9 : 0x8);
                WriteTypeInfo(column);
                WriteBVarChar(column.Name ?? string.Empty);
            }
        }

        public void WriteRow(ResultSet resultSet, object[] row)
        {
            WriteByte(0xD1);
            for (var i = 0; i < resultSet.Columns.Count; i++)
            {
                WriteValue(resultSet.Columns[i], row[i]);
            }
        }

        private static bool FixedWhenNotNull(SqlColumnType type) => type == SqlColumnType.Int || type == SqlColumnType.BigInt
            || type == SqlColumnType.SmallInt || type == SqlColumnType.TinyInt || type == SqlColumnType.Bit || type == SqlColumnType.Float
            || type == SqlColumnType.Real || type == SqlColumnType.Money || type == SqlColumnType.DateTime;

        private static bool IsMax(ResultColumn column, int limit) => column.Size <= 0 || column.Size > limit;

        private void WriteTypeInfo(ResultColumn column)
        {
            switch (column.Type)
            {
                case SqlColumnType.Int: WriteByte(TdsTypeInfo.IntN); WriteByte(4); break;
                case SqlColumnType.BigInt: WriteByte(TdsTypeInfo.IntN); WriteByte(8); break;
                case SqlColumnType.SmallInt: WriteByte(TdsTypeInfo.IntN); WriteByte(2); break;
                case SqlColumnType.TinyInt: WriteByte(TdsTypeInfo.IntN); WriteByte(1); break;
                case SqlColumnType.Bit: WriteByte(TdsTypeInfo.BitN); WriteByte(1); break;
                case SqlColumnType.Float: WriteByte(TdsTypeInfo.FloatN); WriteByte(8); break;
                case SqlColumnType.Real: WriteByte(TdsTypeInfo.FloatN); WriteByte(4); break;
                case SqlColumnType.Money: WriteByte(TdsTypeInfo.MoneyN); WriteByte(8); break;
                case SqlColumnType.DateTime: WriteByte(TdsTypeInfo.DateTimeN); WriteByte(8); break;
                case SqlColumnType.Date: WriteByte(TdsTypeInfo.Date); break;
                // Time, datetime2 and datetimeoffset columns are always declared with scale 7,
                // whereas SQL Server sends each column's own scale.
                case SqlColumnType.Time: WriteByte(TdsTypeInfo.Time); WriteByte(7); break;
                case SqlColumnType.DateTime2: WriteByte(TdsTypeInfo.DateTime2); WriteByte(7); break;
                case SqlColumnType.DateTimeOffset: WriteByte(TdsTypeInfo.DateTimeOffset); WriteByte(7); break;
                case SqlColumnType.UniqueIdentifier: WriteByte(TdsTypeInfo.Guid); WriteByte(16); break;
                case SqlColumnType.Decimal:
                    WriteByte(TdsTypeInfo.DecimalN);
                    // Decimal values always take 17 bytes, while SQL Server uses 5, 9, 13 or 17 by
                    // precision; a precision of 0 is sent as 18.
                    WriteByte(17);
                    WriteByte(column.Precision == 0 ? (byte)18 : column.Precision);
                    WriteByte(column.Scale);
                    break;
                case SqlColumnType.NChar:
                case SqlColumnType.NVarChar:
                case SqlColumnType.NText:
                    // ntext, text and image columns go out as nvarchar(max), varchar(max) and
                    // varbinary(max) with PLP values, whereas SQL Server sends the legacy text
                    // types with a text pointer.
                    WriteByte(column.Type == SqlColumnType.NChar && !IsMax(column, 4000) ? TdsTypeInfo.NChar : TdsTypeInfo.NVarChar);
                    WriteUInt16(IsMax(column, 4000) || column.Type == SqlColumnType.NText ? 0xFFFF : column.Size * 2);
                    // Every character column carries the same fixed collation, whereas SQL Server
                    // sends each column's own collation.
                    WriteBytes(Collation);
                    break;
                case SqlColumnType.Char:
                case SqlColumnType.VarChar:
                case SqlColumnType.Text:
                    WriteByte(column.Type == SqlColumnType.Char && !IsMax(column, 8000) ? TdsTypeInfo.Char : TdsTypeInfo.VarChar);
                    WriteUInt16(IsMax(column, 8000) || column.Type == SqlColumnType.Text ? 0xFFFF : column.Size);
                    WriteBytes(Collation);
                    break;
                default: // VarBinary, Binary, Image
                    WriteByte(column.Type == SqlColumnType.Binary && !IsMax(column, 8000) ? TdsTypeInfo.Binary : TdsTypeInfo.VarBinary);
                    WriteUInt16(IsMax(column, 8000) || column.Type == SqlColumnType.Image ? 0xFFFF : column.Size);
                    break;
            }
        }

        private void WriteValue(ResultColumn column, object value)
        {
            var isNull = value == null || value is DBNull;
            switch (column.Type)
            {
                case SqlColumnType.NChar:
                case SqlColumnType.NVarChar:
                case SqlColumnType.NText:
                    WriteVariable(column, isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value)), 4000);
                    return;
                case SqlColumnType.Char:
                case SqlColumnType.VarChar:
                case SqlColumnType.Text:
                    // Encoding uses Latin-1 although the collation sent names code page 1252, so
                    // characters such as the euro sign, which differ between the two, are not
                    // written as SQL Server writes them.
                    WriteVariable(column, isNull ? null : Encoding.Latin1.GetBytes(Convert.ToString(value)), 8000);
                    return;
                case SqlColumnType.VarBinary:
                case SqlColumnType.Binary:
                case SqlColumnType.Image:
                    WriteVariable(column, isNull ? null : value as byte[] ?? (value is Guid g ? g.ToByteArray()
                        : Encoding.UTF8.GetBytes(Convert.ToString(value))), 8000);
                    return;
            }
            if (isNull)
            {
                WriteByte(0);
                return;
            }
            var bytes = FixedBytes(column, value);
            WriteByte((byte)bytes.Length);
            WriteBytes(bytes);
        }

        private void WriteVariable(ResultColumn column, byte[] bytes, int limit)
        {
            var plp = IsMax(column, limit) || column.Type == SqlColumnType.NText || column.Type == SqlColumnType.Text
                || column.Type == SqlColumnType.Image;
            if (!plp)
            {
                if (bytes != null && (column.Type == SqlColumnType.NChar || column.Type == SqlColumnType.Char
                    || column.Type == SqlColumnType.Binary))
                {
                    var width = column.Type == SqlColumnType.NChar ? column.Size * 2 : column.Size;
                    var padded = new byte[Math.Max(width, bytes.Length)];
                    for (var i = bytes.Length; i < padded.Length; i++)
                    {
                        padded[i] = column.Type == SqlColumnType.Binary ? (byte)0 : (byte)(column.Type == SqlColumnType.NChar && i % 2 == 1 ? 0 : ' ');
                    }
                    Array.Copy(bytes, padded, bytes.Length);
                    bytes = padded;
                }
                WriteUInt16(bytes == null ? 0xFFFF : bytes.Length);
                if (bytes != null)
                {
                    WriteBytes(bytes);
                }
                return;
            }
            if (bytes == null)
            {
                WriteInt64(-1);
                return;
            }
            WriteInt64(bytes.Length);
            if (bytes.Length > 0)
            {
                WriteInt32(bytes.Length);
                WriteBytes(bytes);
            }
            WriteInt32(0);
        }

        private static byte[] FixedBytes(ResultColumn column, object value)
        {
            switch (column.Type)
            {
                case SqlColumnType.Int: return BitConverter.GetBytes(Convert.ToInt32(value));
                case SqlColumnType.BigInt: return BitConverter.GetBytes(Convert.ToInt64(value));
                case SqlColumnType.SmallInt: return BitConverter.GetBytes(Convert.ToInt16(value));
                case SqlColumnType.TinyInt: return new[] { Convert.ToByte(value) };
                case SqlColumnType.Bit: return new[] { Convert.ToBoolean(value) ? (byte)1 : (byte)0 };
                case SqlColumnType.Float: return BitConverter.GetBytes(Convert.ToDouble(value));
                case SqlColumnType.Real: return BitConverter.GetBytes(Convert.ToSingle(value));
                case SqlColumnType.Money:
                    var money = (long)decimal.Round(Convert.ToDecimal(value) * 10000m);
                    var moneyBytes = new byte[8];
                    BitConverter.GetBytes((int)(money >> 32)).CopyTo(moneyBytes, 0);
                    BitConverter.GetBytes((int)money).CopyTo(moneyBytes, 4);
                    return moneyBytes;
                case SqlColumnType.Decimal:
                    var scaled = decimal.Truncate(decimal.Round(Convert.ToDecimal(value), column.Scale) * Pow10(column.Scale));
                    var bits = decimal.GetBits(scaled);
                    var decimalBytes = new byte[17];
                    decimalBytes[0] = scaled < 0 ? (byte)0 : (byte)1;
                    for (var i = 0; i < 3; i++)
                    {
                        BitConverter.GetBytes(bits[i]).CopyTo(decimalBytes, 1 + 4 * i);
                    }
                    return decimalBytes;
                case SqlColumnType.DateTime:
                    var dateTime = ToDateTime(value);
                    var days = (int)Math.Floor((dateTime - TdsTypeInfo.SqlDateTimeBase).TotalDays);
                    var ticks300 = (long)Math.Round(dateTime.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks300 >= 300L * 86400)
                    {
                        days++;
                        ticks300 = 0;
                    }
                    var dateTimeBytes = new byte[8];
                    BitConverter.GetBytes(days).CopyTo(dateTimeBytes, 0);
                    BitConverter.GetBytes((uint)ticks300).CopyTo(dateTimeBytes, 4);
                    return dateTimeBytes;
                case SqlColumnType.Date:
                    return UIntBytes(ToDateTime(value).Date.Ticks / TimeSpan.TicksPerDay, 3);
                case SqlColumnType.Time:
                    return UIntBytes(value is TimeSpan span ? span.Ticks : ToDateTime(value).TimeOfDay.Ticks, 5);
                case SqlColumnType.DateTime2:
                    return DateTime2Bytes(ToDateTime(value), 8);
                case SqlColumnType.DateTimeOffset:
                    var offsetValue = value is DateTimeOffset dto ? dto : new DateTimeOffset(DateTime.SpecifyKind(ToDateTime(value), DateTimeKind.Utc));
                    var offsetBytes = DateTime2Bytes(offsetValue.UtcDateTime, 10);
                    BitConverter.GetBytes((short)offsetValue.Offset.TotalMinutes).CopyTo(offsetBytes, 8);
                    return offsetBytes;
                case SqlColumnType.UniqueIdentifier:
                    return (value is Guid guid ? guid : value is byte[] raw ? new Guid(raw) : Guid.Parse(Convert.ToString(value))).ToByteArray();
                default:
                    throw new NotSupportedException(column.Type.ToString());
            }
        }

        private static DateTime ToDateTime(object value) =>
            value is DateTimeOffset offset ? offset.DateTime : Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);

        private static byte[] DateTime2Bytes(DateTime value, int size)
        {
            var bytes = new byte[size];
            UIntBytes(value.TimeOfDay.Ticks, 5).CopyTo(bytes, 0);
            UIntBytes(value.Date.Ticks / TimeSpan.TicksPerDay, 3).CopyTo(bytes, 5);
            return bytes;
        }

        private static byte[] UIntBytes(long value, int length)
        {
            var bytes = new byte[length];
            for (var i = 0; i < length; i++)
            {
                bytes[i] = (byte)(value >> (8 * i));
            }
            return bytes;
        }

        private static decimal Pow10(int scale)
        {
            var result = 1m;
            for (var i = 0; i < scale; i++)
            {
                result *= 10;
            }
            return result;
        }
    }
}
