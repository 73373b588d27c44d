/*
 * Builds and runs parameterized SQL over a caller's DbConnection for the table writers. Command
 * attaches parameters to a DalFactory command, and Execute, Scalar and Read each create one, run
 * it and dispose it. Insert, Update and Delete build their statement text from table and column
 * names and bind their values through Param. BulkInsert instead loads a DataTable and hands it to
 * DalFactory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Database.Update
{
    /// <summary>
    /// Command helpers shared by the *Db writers. Every value goes in as a parameter, and a null
    /// value is stored as NULL.
    /// </summary>
    internal static class DbCommandHelper
    {
        public static DbParameter Param(string name, SqlDbType type, object value)
        {
            return DalFactory.GetDbParameter(name, type, value ?? DBNull.Value);
        }

        private static DbCommand Command(DbConnection dbConnection, string sql, DbParameter[] parameters)
        {
            var command = DalFactory.GetDbCommand(sql, dbConnection);
            foreach (var parameter in parameters)
                command.Parameters.Add(parameter);
            return command;
        }

        /// <summary>
        /// The HomeLocationID of the row with the id in the table (Employees, Groups).
        /// </summary>
        public static int HomeLocationId(DbConnection dbConnection, string table, int id)
        {
            // Convert.ToInt32 turns the null that Scalar gives for a missing row or a NULL column
            // into 0.
            return Convert.ToInt32(Scalar(dbConnection, $"SELECT HomeLocationID FROM {table} WHERE ID = @id", Param("@id", SqlDbType.Int, id)));
        }

        public static int Execute(DbConnection dbConnection, string sql, params DbParameter[] parameters)
        {
            using (var command = Command(dbConnection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static object Scalar(DbConnection dbConnection, string sql, params DbParameter[] parameters)
        {
            using (var command = Command(dbConnection, sql, parameters))
            {
                var value = command.ExecuteScalar();
                // ExecuteScalar gives null when there is no row and DBNull when the first column
                // is NULL; both come back as null, so callers test one case.
                return value == null || Convert.IsDBNull(value) ? null : value;
            }
        }

        /// <summary>
        /// Every row is read through extract before the reader and then the command are disposed,
        /// so extract must copy what it needs and not keep the reader.
        /// </summary>
        public static List<T> Read<T>(DbConnection dbConnection, string sql, Func<DbDataReader, T> extract, params DbParameter[] parameters)
        {
            using (var command = Command(dbConnection, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                var items = new List<T>();
                while (reader.Read())
                    items.Add(extract(reader));
                return items;
            }
        }

        public static List<int> ReadInts(DbConnection dbConnection, string sql, params DbParameter[] parameters)
        {
            // Only the first column of each row is read.
            return Read(dbConnection, sql, r => Convert.ToInt32(r[0]), parameters);
        }

        public static int? NullableInt(DbDataReader reader, string column)
        {
            return Convert.IsDBNull(reader[column]) ? (int?)null : Convert.ToInt32(reader[column]);
        }

        public static string String(DbDataReader reader, string column)
        {
            return Convert.IsDBNull(reader[column]) ? null : Convert.ToString(reader[column]);
        }

        public static DateTime? NullableDateTime(DbDataReader reader, string column)
        {
            return Convert.IsDBNull(reader[column]) ? (DateTime?)null : Convert.ToDateTime(reader[column]);
        }

        /// <summary>
        /// Inserts one row. With useIdentityPK the key column is left out and the key the database
        /// made is returned; otherwise the given id is written to it and returned.
        /// </summary>
        public static int Insert(DbConnection dbConnection, string table, bool useIdentityPK, string keyColumn, int id, params (string column, SqlDbType type, object value)[] values)
        {
            // The key column is put first only when the caller supplies the key; with identity
            // keys the database fills it, so it stays out of the column list.
            var columns = values.ToList();
            if (!useIdentityPK)
                columns.Insert(0, (keyColumn, SqlDbType.Int, id));
            // Example: table T, key ID with id 7, one value Name, no identity key: INSERT INTO T
            // (ID, Name)  VALUES (@ID, @Name); runs through Execute and 7 is returned. With an
            // identity key, the DalFactory texts that return the new key are added, and the
            // statement goes through Scalar so that single value can be read.
            var sql = $"INSERT INTO {table} ({string.Join(", ", columns.Select(c => c.column))}) "
                      + (useIdentityPK ? DalFactory.OutputInsertedValue(keyColumn) : string.Empty)
                      + $" VALUES ({string.Join(", ", columns.Select(c => "@" + c.column))});"
                      + (useIdentityPK ? DalFactory.SELECT_LAST_INSERTED_ROW : string.Empty);
            var parameters = columns.Select(c => Param("@" + c.column, c.type, c.value)).ToArray();
            if (!useIdentityPK)
            {
                Execute(dbConnection, sql, parameters);
                return id;
            }
            return Convert.ToInt32(Scalar(dbConnection, sql, parameters));
        }

        /// <summary>
        /// Inserts one row into a table without an identity key.
        /// </summary>
        public static void Insert(DbConnection dbConnection, string table, params (string column, SqlDbType type, object value)[] values)
        {
            var sql = $"INSERT INTO {table} ({string.Join(", ", values.Select(c => c.column))}) VALUES ({string.Join(", ", values.Select(c => "@" + c.column))})";
            Execute(dbConnection, sql, values.Select(c => Param("@" + c.column, c.type, c.value)).ToArray());
        }

        /// <summary>
        /// Sets the given columns of the rows matching the key column.
        /// </summary>
        public static int Update(DbConnection dbConnection, string table, (string column, SqlDbType type, object value) key, params (string column, SqlDbType type, object value)[] values)
        {
            // The key's parameter is named @key_ plus its column, which keeps it apart from a SET
            // parameter for the same column. Example: table Configs, key LocationID 4 and value
            // Language give UPDATE Configs SET Language = @Language WHERE LocationID =
            // @key_LocationID. Returns the number of rows changed, 0 when no row matches.
            var sql = $"UPDATE {table} SET {string.Join(", ", values.Select(c => $"{c.column} = @{c.column}"))} WHERE {key.column} = @key_{key.column}";
            var parameters = values.Select(c => Param("@" + c.column, c.type, c.value))
                .Concat(new[] { Param("@key_" + key.column, key.type, key.value) }).ToArray();
            return Execute(dbConnection, sql, parameters);
        }

        public static int Delete(DbConnection dbConnection, string table, string keyColumn, int id)
        {
            // Returns the number of rows removed; an unknown id removes none.
            return Execute(dbConnection, $"DELETE FROM {table} WHERE {keyColumn} = @id", Param("@id", SqlDbType.Int, id));
        }

        /// <summary>
        /// Bulk-inserts the rows, each holding one value per column in column order. Null values
        /// are stored as NULL.
        /// </summary>
        public static void BulkInsert<T>(DbConnection dbConnection, string table, IEnumerable<T> items, (string column, Type type)[] columns, Func<T, object[]> row)
        {
            // An empty sequence returns before DalFactory is called, so no empty table is sent.
            if (!items.Any())
                return;
            using (var dataTable = new DataTable())
            {
                // The DataTable columns follow the order of the columns array, and each row array
                // is matched to them by position.
                foreach (var column in columns)
                    dataTable.Columns.Add(column.column, column.type);
                foreach (var item in items)
                    dataTable.Rows.Add(row(item).Select(v => v ?? DBNull.Value).ToArray());
                DalFactory.BulkInsert(dbConnection, table, dataTable);
            }
        }
    }
}
