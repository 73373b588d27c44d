// SQL Server stand-in (see Program.cs): what one statement of a batch gives back, in SQL Server's terms,
// between the SQLite side (SqlSession) and the TDS side (TdsConnection).
using System.Collections.Generic;

namespace SqlServerStandIn
{
    /// <summary>The SQL Server types a result column or parameter is sent as.</summary>
    public enum SqlColumnType
    {
        Int, BigInt, SmallInt, TinyInt, Bit, Float, Real, Decimal, Money, DateTime, DateTime2, Date, Time,
        DateTimeOffset, NVarChar, VarChar, NChar, Char, NText, Text, UniqueIdentifier, VarBinary, Binary, Image
    }

    public class ResultColumn
    {
        public string Name;
        public SqlColumnType Type;
        /// <summary>Characters or bytes; -1 for (max).</summary>
        public int Size = -1;
        public byte Precision;
        public byte Scale;
        public bool Nullable = true;
    }

    /// <summary>
    /// Rows hold null for NULL, else int, long, short, byte, bool, double, float, decimal, DateTime,
    /// DateTimeOffset, TimeSpan, string, Guid or byte[], matching the column's type.
    /// </summary>
    public class ResultSet
    {
        public List<ResultColumn> Columns = new List<ResultColumn>();
        public List<object[]> Rows = new List<object[]>();
    }

    public class SqlServerError
    {
        public int Number;
        public byte State = 1;
        public byte Class = 16;
        public string Message;
    }

    /// <summary>One statement's outcome: a result set, a row count (-1 when none applies) or an error.</summary>
    public class StatementResult
    {
        public ResultSet ResultSet;
        public int RowsAffected = -1;
        public SqlServerError Error;
    }

    /// <summary>A parameter of an RPC (sp_executesql), named with its "@".</summary>
    public class BatchParameter
    {
        public string Name;
        public SqlColumnType Type;
        public object Value;
    }
}
