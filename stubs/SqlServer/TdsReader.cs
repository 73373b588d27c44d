// SQL Server stand-in (see Program.cs): reads the client's TDS messages (LOGIN7, SQL batch, RPC, transaction-manager
// requests, bulk-load rows): little-endian numbers, UCS-2 strings, TYPE_INFO and the values typed by it.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsReader
    {
        private readonly byte[] data;

        public int Position;

        public TdsReader(byte[] data)
        {
            this.data = data;
        }

        public bool AtEnd => Position >= data.Length;

        public byte ReadByte() => data[Position++];

        public ushort ReadUInt16()
        {
            var value = BitConverter.ToUInt16(data, Position);
            Position += 2;
            return value;
        }

        public int ReadInt32()
        {
            var value = BitConverter.ToInt32(data, Position);
            Position += 4;
            return value;
        }

        public long ReadInt64()
        {
            var value = BitConverter.ToInt64(data, Position);
            Position += 8;
            return value;
        }

        public byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            Array.Copy(data, Position, bytes, 0, count);
            Position += count;
            return bytes;
        }

        public string ReadUnicode(int chars)
        {
            var text = Encoding.Unicode.GetString(data, Position, chars * 2);
            Position += chars * 2;
            return text;
        }

        /// <summary>B_VARCHAR: a byte of length in characters, then UCS-2.</summary>
        public string ReadBVarChar() => ReadUnicode(ReadByte());

        /// <summary>Skips ALL_HEADERS (SQL batch, RPC, transaction manager).</summary>
        public void ReadAllHeaders()
        {
            // The headers are skipped whole, so the transaction descriptor and the outstanding
            // request count in them are ignored; SQL Server reads and checks them.
            Position += BitConverter.ToInt32(data, Position);
        }

        public TdsTypeInfo ReadTypeInfo()
        {
            var info = new TdsTypeInfo { Token = ReadByte() };
            switch (info.Token)
            {
                case TdsTypeInfo.IntN:
                case TdsTypeInfo.BitN:
                case TdsTypeInfo.FloatN:
                case TdsTypeInfo.MoneyN:
                case TdsTypeInfo.DateTimeN:
                case TdsTypeInfo.Guid:
                    info.Length = ReadByte();
                    break;
                case TdsTypeInfo.DecimalN:
                case TdsTypeInfo.NumericN:
                    info.Length = ReadByte();
                    ReadByte(); // precision
                    info.Scale = ReadByte();
                    break;
                case TdsTypeInfo.Date:
                    break;
                case TdsTypeInfo.Time:
                case TdsTypeInfo.DateTime2:
                case TdsTypeInfo.DateTimeOffset:
                    info.Scale = ReadByte();
                    break;
                case TdsTypeInfo.NVarChar:
                case TdsTypeInfo.NChar:
                case TdsTypeInfo.VarChar:
                case TdsTypeInfo.Char:
                    info.Length = ReadUInt16();
                    // The five collation bytes are skipped rather than used, so character data is
                    // not decoded by the column's collation as SQL Server would.
                    Position += 5; // collation
                    break;
                case TdsTypeInfo.VarBinary:
                case TdsTypeInfo.Binary:
                    info.Length = ReadUInt16();
                    break;
                case TdsTypeInfo.NText:
                case TdsTypeInfo.Text:
                    info.Length = ReadInt32();
                    Position += 5;
                    break;
                case TdsTypeInfo.Image:
                    info.Length = ReadInt32();
                    break;
                default:
                    // Types without a case above, such as xml, sql_variant or user-defined types,
                    // throw here when they have no fixed length, although SQL Server accepts them.
                    if (TdsTypeInfo.FixedLength(info.Token) == 0)
                    {
                        throw new NotSupportedException($"TDS type 0x{info.Token:X2} is not supported");
                    }
                    break;
            }
            return info;
        }

        /// <summary>Reads one value typed by <paramref name="info"/> (an RPC parameter or a bulk-load column).</summary>
        public object ReadValue(TdsTypeInfo info)
        {
            byte[] bytes;
            if (info.IsPlp)
            {
                bytes = ReadPlp();
            }
            else if (info.Token == TdsTypeInfo.NText || info.Token == TdsTypeInfo.Text || info.Token == TdsTypeInfo.Image)
            {
                var length = ReadInt32();
                bytes = length < 0 ? null : ReadBytes(length);
            }
            else if (info.IsUShortLength)
            {
                var length = ReadUInt16();
                bytes = length == 0xFFFF ? null : ReadBytes(length);
            }
            else
            {
                var fixedLength = TdsTypeInfo.FixedLength(info.Token);
                var length = fixedLength > 0 ? fixedLength : ReadByte();
                bytes = length == 0 ? null : ReadBytes(length);
            }
            return bytes == null ? null : info.Decode(bytes);
        }

        private byte[] ReadPlp()
        {
            if ((ulong)ReadInt64() == ulong.MaxValue)
            {
                return null;
            }
            var buffer = new MemoryStream();
            int chunk;
            while ((chunk = ReadInt32()) != 0)
            {
                buffer.Write(data, Position, chunk);
                Position += chunk;
            }
            return buffer.ToArray();
        }
    }
}
