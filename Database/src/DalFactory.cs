/*
 * Turns engine-neutral data-access requests into SQL Server or SQLite SQL text and ADO.NET
 * objects, picking the dialect from the static SQLEngine setting that every engine-dependent
 * member here reads. Callers build query strings by concatenating the fragment properties and
 * methods of DalFactory, then create the connection, command and parameters through its factory
 * methods so the same code runs on either engine. SQLEngine must be set before any of these
 * members is used, because changing it later makes new fragments and objects disagree with ones
 * already built. A static connection keeps the shared SQLite in-memory cache alive between
 * callers. DbModificationHelper uses the same factories to inspect and alter the schema, and
 * DataExtractionHelper formats reader rows for logs.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using ToolControlSystem.FileTransfer;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using System.Transactions;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Database
{

    /// <summary>
    /// Database independent SQL methods, only includes functions called from DAL
    /// </summary>
    public static class DalFactory
    {
        /// <summary>
        /// Connection held open only to keep the shared in-memory SQLite database alive;
        /// OpenInMemoryCache replaces it and ClearInMemoryCache closes it.
        /// </summary>
        private static DbConnection mSQLiteMemoryCache;

        /// <summary>
        /// Every switch in this document handles exactly these two values; any other value reaches
        /// a default branch that throws.
        /// </summary>
        public enum SQLEngineType
        {
            SQLServer,
            SQLite
        }

        /// <summary>
        /// Global dialect switch read on every call; it defaults to SQLServer because that is the
        /// first enum member (value 0).
        /// </summary>
        public static SQLEngineType SQLEngine { get; set; }

        // - SQLSERVER: Schema prefix to be included in every table query
        public static string SCHEMA
        {
            // Written directly in front of a table name, so SCHEMA + "Tools" gives "[dbo].Tools"
            // on SQL Server and just "Tools" on SQLite.
            get
            {
                switch (SQLEngine)
                {
                    case SQLEngineType.SQLServer:
                        return "[dbo].";
                    case SQLEngineType.SQLite:
                        return string.Empty;
                    default:
                        throw new NotImplementedException();
                }
            }
        }


        // - SQLSERVER: Prefix to include ahead of recursive query declaration
        public static string RECURSIVE
        {
            // Replaces the opening keyword of a recursive common table expression, so a query
            // written as RECURSIVE + " cte AS (...)" gets the keyword each engine expects.
            get
            {
                switch (SQLEngine)
                {
                    case SQLEngineType.SQLServer:
                        return "WITH";
                    case SQLEngineType.SQLite:
                        return "WITH RECURSIVE";
                    default:
                        throw new NotImplementedException();
                }
            }
        }
        
        /// <summary>
        /// The case-sensitive string types add an explicit case-sensitive collation on SQL Server
        /// and leave SQLite at its default binary, case-sensitive comparison; e.g. CHAR_CS(10)
        /// gives "char(10) COLLATE sql_latin1_general_cp1_cs_as" or "char(10)".
        /// </summary>
        public static string CHAR_CS(int length)
        {
            return MakeCaseSensitive(string.Format("char({0})", length));
        }

        public static string NVARCHAR_CS(int length)
        {
            return MakeCaseSensitive(string.Format("nvarchar({0})", length));
        }

        public static string VARCHAR_CS(int length)
        {
            return MakeCaseSensitive(string.Format("varchar({0})", length));
        }
        
        /// <summary>
        /// The case-insensitive string types rely on the database collation on SQL Server and add
        /// COLLATE NOCASE on SQLite; e.g. NVARCHAR_CI(50) gives "nvarchar(50)" or "nvarchar(50)
        /// COLLATE NOCASE".
        /// </summary>
        public static string CHAR_CI(int length)
        {
            return MakeCaseInsensitive(string.Format("char({0})", length));
        }

        public static string NVARCHAR_CI(int length)
        {
            return MakeCaseInsensitive(string.Format("nvarchar({0})", length));
        }

        public static string VARCHAR_CI(int length)
        {
            return MakeCaseInsensitive(string.Format("varchar({0})", length));
        }

        // - SQLSERVER: unlimited length variable-length string type
        public static string NVARCHAR_MAX()
        {
            // SQLite has no length-limited string types, so unlimited text maps to its text type
            // and gets the same case-insensitive collation as the other _CI types.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return "NVARCHAR(MAX)";
                case SQLEngineType.SQLite:
                    return MakeCaseInsensitive("text");
                default:
                    throw new NotImplementedException();
            }
        }

        // - SQLSERVER: 64-bit integer
        public static string LONG_INT()
        {
            // SQLite integers are stored as up to 64 bits, so "integer" there matches SQL Server's
            // bigint range.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return "bigint";
                case SQLEngineType.SQLite:
                    return "integer";
                default:
                    throw new NotImplementedException();
            }
        }

        // - SQLSERVER: string concatenation
        public static string CONCAT(List<string> strings)
        {
            // The inputs are SQL expressions, not values, and are inserted as they are:
            // ["a","b","c"] gives "CONCAT(a, b, c)" on SQL Server and "a || b || c" on SQLite. SQL
            // Server CONCAT treats NULL operands as empty, while SQLite's || yields NULL if any
            // operand is NULL.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return "CONCAT(" + string.Join(", ", strings) + ")";
                case SQLEngineType.SQLite:
                    return string.Join(" || ", strings) ?? "";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Convenience form for two expressions; it builds a two-item list and defers to the list
        /// version.
        /// </summary>
        public static string CONCAT(string string1, string string2)
        {
            return CONCAT(new List<string> { string1, string2 });
        }

        // - SQLSERVER: string query to modify table
        public static string RenameTableCommandText(string oldTableName, string newTableName)
        {
            // Table names are inserted into the text as given, not quoted or parameterised, so
            // callers must pass names already valid for the engine.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return "EXEC sp_rename '" + oldTableName + "', '" + newTableName + "'";
                case SQLEngineType.SQLite:
                    return "ALTER TABLE " + oldTableName + " RENAME TO " + newTableName + ";";
                default:
                    throw new NotImplementedException();
            }
        }

        // - SQLSERVER: generic "COLLATE" ending for case-sensitive query
        private static string MakeCaseSensitive(string type)
        {
            // Shared by the _CS type helpers; it appends the collation clause after the full type
            // text, e.g. "varchar(20)" becomes "varchar(20) COLLATE sql_latin1_general_cp1_cs_as".
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return type + " COLLATE sql_latin1_general_cp1_cs_as";
                case SQLEngineType.SQLite:
                    return type;
                default:
                    throw new NotImplementedException();
            }
        }
        
        // - SQLSERVER: generic "COLLATE" ending for non-case-sensitive query
        private static string MakeCaseInsensitive(string type)
        {
            // Shared by the _CI type helpers and NVARCHAR_MAX; it is the mirror of
            // MakeCaseSensitive, adding a clause only on SQLite.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return type;
                case SQLEngineType.SQLite:
                    return type + " COLLATE NOCASE";
                default:
                    throw new NotImplementedException();
            }
        }

        // - SQLSERVER: limit number of values returned from query
        public static string SelectTop(string body, string qty)
        {
            // body is everything after SELECT, including FROM, WHERE and ORDER BY, because SQLite
            // needs LIMIT at the very end: body "Name FROM Tools ORDER BY Id" with qty "5" gives
            // "SELECT TOP(5) Name FROM Tools ORDER BY Id" or "SELECT Name FROM Tools ORDER BY Id
            // LIMIT 5".
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return "SELECT TOP(" + qty + ") " + body;
                case SQLEngineType.SQLite:
                    return "SELECT " + body + " LIMIT " + qty;
                default:
                    throw new NotImplementedException();
            }
        }

        // - SQLSERVER: Returns current time in UTC
        public static string GETUTCDATE
        {
            get
            {
                // Both expressions give the current UTC time; SQLite's DATETIME('now') returns it
                // as text in the form YYYY-MM-DD HH:MM:SS.
                switch (SQLEngine)
                {
                    case SQLEngineType.SQLServer:
                        return "GETUTCDATE()";
                    case SQLEngineType.SQLite:
                        return "DATETIME('now')";
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        // - SQLSERVER: string that is not empty
        public static string NOTEMPTY
        {
            get
            {
                // Meant to follow a column expression, so "Name" + NOTEMPTY gives "Name<>N''"; the
                // N prefix makes the SQL Server literal Unicode.
                switch (SQLEngine)
                {
                    case SQLEngineType.SQLServer:
                        return "<>N''";
                    case SQLEngineType.SQLite:
                        return "<>''";
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        // - SQLSERVER: prefix to create temporary table
        public static string TEMP_TABLE_PREFIX
        {
            get
            {
                // On SQL Server a leading '#' makes a session-local temporary table; SQLite marks
                // temporary tables with a keyword instead, so no prefix is used there.
                switch (SQLEngine)
                {
                    case SQLEngineType.SQLServer:
                        return "#";
                    case SQLEngineType.SQLite:
                        return "";
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        // - SQLSERVER: create temporary table
        public static string CREATE_TEMP_TABLE
        {
            get
            {
                // The table name is appended right after this text, so both forms end with the
                // engine's prefix and the name follows directly, e.g. "CREATE TABLE #Work" versus
                // "CREATE TEMPORARY TABLE Work".
                switch (SQLEngine)
                {
                    case SQLEngineType.SQLServer:
                        return "CREATE TABLE " + TEMP_TABLE_PREFIX;
                    case SQLEngineType.SQLite:
                        return "CREATE TEMPORARY TABLE " + TEMP_TABLE_PREFIX;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        // - SQLSERVER: Declare number column as identity integer primary key
        public static string IDENTITY
        {
            get
            {
                // In SQLite, INTEGER PRIMARY KEY makes the column an alias of the rowid, so it is
                // assigned automatically and is already the key; SQL Server needs the separate
                // constraint from IDENTITY_PK_CONSTRAINT.
                switch (SQLEngine)
                {
                    case SQLEngineType.SQLServer:
                        return "int identity (1,1)";
                    case SQLEngineType.SQLite:
                        return "INTEGER PRIMARY KEY";
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        // - SQLSERVER: declare identity column constraint as primary key
        public static string IDENTITY_PK_CONSTRAINT(string tableName, string columnName)
        {
            // Appended after the column list, which is why the SQL Server text starts with a
            // comma; SQLite returns empty because IDENTITY already declared the primary key.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return ", CONSTRAINT PK_" + tableName + " PRIMARY KEY (" + columnName + ")";
                case SQLEngineType.SQLite:
                    return "";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Lets callers pick between a MERGE statement and a separate path, since only the SQL
        /// Server branch reports support.
        /// </summary>
        public static bool SupportsMerge
        {
            get
            {
                switch (SQLEngine)
                {
                    case SQLEngineType.SQLServer:
                        return true;
                    case SQLEngineType.SQLite:
                        return false;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Pairs with OutputInsertedValue: SQL Server returns the new key through an OUTPUT clause,
        /// while SQLite needs this separate statement after the INSERT. Each gives empty text on
        /// the other engine, so both can be appended without checking the engine.
        /// </summary>
        public static string SELECT_LAST_INSERTED_ROW
        {
            get
            {
                switch (SQLEngine)
                {
                    case SQLEngineType.SQLServer:
                        return string.Empty;
                    case SQLEngineType.SQLite:
                        return "SELECT last_insert_rowid();";
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        // - SQLSERVER: declare OUTPUT INSERTED value within body of SQL query, per column
        public static string OutputInsertedValue(string columnName)
        {
            // The returned text belongs between the INSERT column list and VALUES, e.g. "INSERT
            // INTO T (A) OUTPUT INSERTED.Id VALUES (...)".
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return "OUTPUT INSERTED." + columnName;
                case SQLEngineType.SQLite:
                    return string.Empty;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Passes SQL Server-only text through and drops it entirely on SQLite, for clauses that
        /// have no SQLite counterpart.
        /// </summary>
        public static string IfSqlServer(string sqlServerText)
        {
            return SQLEngine == SQLEngineType.SQLServer
                ? sqlServerText
                : string.Empty;
        }

        /// <summary>
        /// Returns the appropriate connection stream for a database accessor
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns>Database connection</returns>
        public static DbConnection GetDbConnection(this DbConnectionStringBuilder connectionString)
        {
            // Builds a new, unopened connection of the engine's provider type from the builder's
            // text; the caller opens and disposes it.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return new SqlConnection(connectionString.ToString());
                case SQLEngineType.SQLite:
                    return new SQLiteConnection(connectionString.ToString());
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns appropriate command generator for databse accessor
        /// </summary>
        /// <param name="cmdText"></param>
        /// <param name="connection"></param>
        /// <returns>A new command object</returns>
        public static DbCommand GetDbCommand(string cmdText, DbConnection connection)
        {
            // The connection must be of the same provider as SQLEngine; otherwise the 'as' cast
            // gives null and the command is created with no connection.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return new SqlCommand(cmdText, connection as SqlConnection);
                case SQLEngineType.SQLite:
                    return new SQLiteCommand(cmdText, connection as SQLiteConnection);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns appropriate generate parameter method for database accessor
        /// </summary>
        /// <param name="parameterName"></param>
        /// <param name="sqlType"></param>
        /// <param name="value"></param>
        /// <returns>A new parameter object</returns>
        public static DbParameter GetDbParameter(string parameterName, SqlDbType sqlType, object value)
        {
            // SQL Server keeps the SqlDbType directly, while SQLite translates it through
            // GetDbType(SqlDbType), so an unlisted type throws NotSupportedException only on
            // SQLite.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return new SqlParameter(parameterName, sqlType) { Value = value };
                case SQLEngineType.SQLite:
                    return new SQLiteParameter(parameterName, GetDbType(sqlType)) { Value = value };
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Maps the SqlDbType values used by callers of GetDbParameter onto the DbType values
        /// SQLite parameters take; every character type becomes String.
        /// </summary>
        private static DbType GetDbType(SqlDbType sqlType)
        {
            switch (sqlType)
            {
                // SQLite has no boolean type and stores flags as integers, so Bit becomes Int32.
                case SqlDbType.Bit:
                    return DbType.Int32;
                case SqlDbType.Date:
                    return DbType.Date;
                case SqlDbType.DateTime:
                    return DbType.DateTime;
                case SqlDbType.Float:
                    return DbType.Double;
                case SqlDbType.Decimal:
                    return DbType.Decimal;
                case SqlDbType.Int:
                    return DbType.Int32;
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                    return DbType.String;
                case SqlDbType.BigInt:
                    return DbType.Int64;
                default:
                    throw new NotSupportedException(string.Format("Type {0} is not supported", sqlType));
            }
        }

        /// <summary>
        /// Used by BulkInsert to type SQLite parameters from DataTable column types; Boolean
        /// becomes Int32 for the same reason as Bit above, and any other type code throws.
        /// </summary>
        private static DbType GetDbType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int32:
                    return DbType.Int32;
                case TypeCode.Boolean:
                    return DbType.Int32;
                case TypeCode.String:
                    return DbType.String;
                case TypeCode.DateTime:
                    return DbType.DateTime;
                case TypeCode.Single:
                    return DbType.Single;
                case TypeCode.Decimal:
                    return DbType.Decimal;
                case TypeCode.Double:
                    return DbType.Double;
                case TypeCode.Int64:
                    return DbType.Int64;
                default:
                    throw new NotSupportedException(string.Format("Type {0} is not supported", type));
            }
        }

        /// <summary>
        /// Executes command scalar and checks result for non-zero value
        /// </summary>
        /// <param name="command"></param>
        /// <returns>True if non-zero value returned by command execution</returns>
        public static bool CheckIfCommandReturnsNonZero(DbCommand command)
        {
            // Unboxing needs the exact runtime type: SQL Server returns an integer literal as int,
            // while System.Data.SQLite returns integers as long. A null or non-integer result
            // would throw here.
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    return (int)command.ExecuteScalar() != 0;
                case SQLEngineType.SQLite:
                    return (long)command.ExecuteScalar() != 0;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Inserts entire DataTable to database table (using SQLBulkCopy method for SQL Server)
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="tableName"></param>
        /// <param name="tableData"></param>
        public static void BulkInsert(DbConnection dbConnection, string tableName, DataTable tableData)
        {
            switch (SQLEngine)
            {
                case SQLEngineType.SQLServer:
                    // CheckConstraints makes the server enforce table constraints during the copy;
                    // the null argument means no external transaction is passed in.
                    using (var bulkCopy = new SqlBulkCopy(dbConnection as SqlConnection, SqlBulkCopyOptions.CheckConstraints, null)
                    {
                        DestinationTableName = tableName
                    })
                    {
                        foreach (DataColumn column in tableData.Columns)
                        {
                            // Columns are mapped by name, so the DataTable's column order need not
                            // match the destination table, but each name must exist there.
                            bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                        }
                        bulkCopy.WriteToServer(tableData);
                    }
                    break;
                case SQLEngineType.SQLite:
                    // Removes every '#', so a name written with the SQL Server temporary prefix,
                    // such as "#Work", becomes "Work" on SQLite.
                    var sanitizedTableName = tableName.Replace("#", "");
                    using (var bulkopy = new SQLiteBulkInsert(dbConnection as SQLiteConnection, sanitizedTableName) { AllowBulkInsert = true })
                    {
                        foreach (DataColumn column in tableData.Columns)
                        {
                            // One parameter per DataTable column, in column order, so each row's
                            // ItemArray values below line up with the parameters by position.
                            bulkopy.AddParameter(column.ColumnName, GetDbType(column.DataType));
                        }
                        foreach (DataRow row in tableData.Rows)
                        {
                            bulkopy.Insert(row.ItemArray);
                        }
                        bulkopy.Flush();
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Creates a connection string for a SQL Server database
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="initialCatalog"></param>
        /// <returns>Database connection string</returns>
        public static DbConnectionStringBuilder CreateSqlDatabaseConnectionString(string dataSource, string initialCatalog)
        {
            // No credentials given, so Windows integrated security is used.
            return CreateSqlDatabaseConnectionString(dataSource, initialCatalog, null, null, true);
        }

        /// <summary>
        /// Creates a connection string for a SQL Server database
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="initialCatalog"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns>Database connection string</returns>
        public static DbConnectionStringBuilder CreateSqlDatabaseConnectionString(string dataSource, string initialCatalog, string userId, string password)
        {
            // Explicit credentials, so SQL Server authentication is used with the given user and
            // password.
            return CreateSqlDatabaseConnectionString(dataSource, initialCatalog, userId, password, false);
        }

        private static DbConnectionStringBuilder CreateSqlDatabaseConnectionString(string dataSource, string initialCatalog, string userId, string password, bool useIntegratedSecurity)
        {
            // MultipleActiveResultSets lets several readers stay open on one connection at the
            // same time; a null user id is stored as empty text.
            var sqlBuilder = new SqlConnectionStringBuilder
            {
                DataSource = dataSource,
                InitialCatalog = initialCatalog,
                UserID = userId ?? string.Empty,
                MultipleActiveResultSets = true
            };
            // With integrated security the password is blanked so no stored credential is sent;
            // otherwise the supplied password is used as is.
            if (useIntegratedSecurity)
            {
                sqlBuilder.Password = string.Empty;
                sqlBuilder.IntegratedSecurity = true;
            }
            else
            {
                sqlBuilder.Password = password;
                sqlBuilder.IntegratedSecurity = false;
            }
            return sqlBuilder;
        }

        /// <summary>
        /// Creates a connection string for a SQLite file database
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>Database connection string</returns>
        public static DbConnectionStringBuilder CreateSqliteFileDatabaseConnectionString(string fileName)
        {
            // The file path comes from FileTypesLocator, given a database-type transfer request
            // for fileName; the third argument is true only when fileName is exactly "Device"
            // (case-sensitive).
            var fileLocator = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.DataBase, FileName = fileName },null, fileName.Equals("Device"));
            // GetFullPath turns the located path into an absolute one. ForeignKeys is set because
            // SQLite does not enforce foreign keys unless asked, BusyTimeout waits up to 2000 ms
            // for a lock instead of failing at once, and DateTimeKind marks read dates as UTC.
            var sqliteBuilder = new SQLiteConnectionStringBuilder
            {
                DataSource = Path.GetFullPath(fileLocator.FullPath),
                Version = 3,
                DateTimeKind = DateTimeKind.Utc,
                ForeignKeys = true,
                BusyTimeout = 2000
            };
            return sqliteBuilder;
        }

        /// <summary>
        /// Creates a connection string for a SQLite in-memory (volatile) cache database
        /// </summary>
        /// <returns></returns>
        public static DbConnectionStringBuilder CreateSqliteInMemoryDatabaseConnectionString()
        {
            // With cache=shared, all connections in the process that use this URI see one
            // in-memory database, which SQLite discards when its last connection closes.
            var sqliteConnectionStringBuilder = new SQLiteConnectionStringBuilder
            {
                FullUri = "file::memory:?cache=shared",
                Version = 3,
                DateTimeKind = DateTimeKind.Utc,
                ForeignKeys = true,
                BusyTimeout = 2000
            };
            // Opened before the builder is returned so the shared database already exists and
            // stays alive for the connections callers make from it.
            OpenInMemoryCache(sqliteConnectionStringBuilder);
            return sqliteConnectionStringBuilder;
        }

        /// <summary>
        /// Closes SQLite in-memory cache connection if still open
        /// </summary>
        public static void ClearInMemoryCache()
        {
            // Closing the keeper connection lets SQLite discard the shared in-memory data once no
            // other connection to it is open; the null check makes this a no-op before the first
            // open.
            mSQLiteMemoryCache?.Close();
        }

        /// <summary>
        /// Opens an in-memory (volatile) cached database connection
        /// </summary>
        /// <param name="dbConnectionString"></param>
        public static void OpenInMemoryCache(DbConnectionStringBuilder dbConnectionString)
        {
            // Closes any earlier keeper connection first, so calling this again starts a fresh
            // keeper and the old one is not left open.
            ClearInMemoryCache();
            mSQLiteMemoryCache = GetDbConnection(dbConnectionString);
            mSQLiteMemoryCache.Open();
        }

        /// <summary>
        /// Ensures that this command will not execute outside an explicit transaction block
        /// </summary>
        /// <param name="queryString"></param>
        /// <param name="commitTransaction">Include 'COMMIT TRANSACTION' if true, otherwise use 'ROLLBACK TRANSACTION'</param>
        /// <returns></returns>
        public static string WrapQueryInTransaction(string queryString, bool commitTransaction = false)
        {
            // If a transaction has already been declared, do not overlap another transaction window and just return query string
            if (Transaction.Current != null)
            {
                // Transaction.Current is non-null inside an ambient System.Transactions scope,
                // which already controls commit and rollback, so the query is returned unwrapped.
                return queryString;
            }

            var sb = new StringBuilder();
            // BEGIN IMMEDIATE makes SQLite take the write lock when the transaction starts rather
            // than at the first write.
            sb.Append("\r\n");
            // - SQLSERVER: Must declare 'BEGIN TRANSACTION'
            sb.Append((SQLEngine == SQLEngineType.SQLite ? "BEGIN IMMEDIATE" : "BEGIN TRANSACTION") + ";\r\n");
            // The query keeps its own statements; the wrapper only adds a separator after it, so
            // queryString should not end in an open statement.
            sb.Append(queryString + ";\r\n");

            // Leave transaction while also committing or rolling back
            // - SQLSERVER: Must declare 'COMMIT TRANSACTION', 'ROLLBACK TRANSACTION'
            sb.Append(commitTransaction ? "COMMIT TRANSACTION" : "ROLLBACK TRANSACTION");
            // With the default false, the changes are rolled back, e.g. "UPDATE T SET A=1" becomes
            // "\r\nBEGIN TRANSACTION;\r\nUPDATE T SET A=1;\r\nROLLBACK TRANSACTION".
            return sb.ToString();
        }
    }

    /// <summary>
    /// Provides helpful methods for debugging
    /// </summary>
    public static class DataExtractionHelper
    {
        /// <summary>
        /// Generates debug string for reading database fields into database reader
        /// </summary>
        /// <param name="dr"></param>
        /// <returns>Debug string</returns>
        public static string LogInfo(this DbDataReader dr)
        {
            // Reads every column of the current row, so Read must have returned true first; a row
            // with Id 3 and Name "Drill" gives "Id=3;Name=Drill", and DBNull values print as
            // empty.
            return string.Join(";",
                Enumerable.Range(0, dr.FieldCount).Select(idx => string.Format("{0}={1}", dr.GetName(idx), dr[idx])));
        }
    }

    /// <summary>
    /// Provides helpful methods for creating tables or editing tables
    /// </summary>
    public static class DbModificationHelper
    {
        /// <summary>
        /// Checks if database table exists
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="dbConnection"></param>
        /// <returns>True if database table exists</returns>
        public static bool DbTableExists(string tableName, DbConnection dbConnection)
        {
            // A blank name is answered with false without running any query.
            if (string.IsNullOrWhiteSpace(tableName))
            {
                return false;
            }

            switch (DalFactory.SQLEngine)
            {
                case DalFactory.SQLEngineType.SQLServer:
                    using (var cmd = DalFactory.GetDbCommand("IF EXISTS\r\n                        (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @name) SELECT 1 ELSE SELECT 0", dbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, tableName));
                        // The IF EXISTS form always returns one int row, 1 or 0, so the cast and
                        // comparison cannot meet a null.
                        return (int)cmd.ExecuteScalar() == 1;
                    }
                case DalFactory.SQLEngineType.SQLite:
                    using (var cmd = DalFactory.GetDbCommand("SELECT name FROM sqlite_master WHERE type='table' AND name=@name", dbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@name", SqlDbType.NVarChar, tableName));
                        // The SQLite query returns the name when a table matches and no row (null)
                        // when none does, so a null test is enough.
                        return cmd.ExecuteScalar() != null;
                    }
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Checks if list of columns exist within a database table
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnName"></param>
        /// <param name="dbConnection"></param>
        /// <returns>True if database table contains all columns</returns>
        public static bool DbColumnExists(string tableName, string columnName, DbConnection dbConnection)
        {
            // Either name blank means false, again without querying.
            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
            {
                return false;
            }
            switch (DalFactory.SQLEngine)
            {
                case DalFactory.SQLEngineType.SQLServer:
                    using (var cmd = DalFactory.GetDbCommand(
                        "IF EXISTS\r\n                        (select column_name from INFORMATION_SCHEMA.columns WHERE table_name = @tableName and column_name = @columnName)\r\n                        SELECT 1 ELSE SELECT 0",
                        dbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@tableName", SqlDbType.NVarChar, tableName));
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@columnName", SqlDbType.NVarChar, columnName));
                        return (int)cmd.ExecuteScalar() == 1;
                    }
                case DalFactory.SQLEngineType.SQLite:
                    using (var cmd = DalFactory.GetDbCommand($"PRAGMA table_info({tableName});", dbConnection))
                    {
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                if (Convert.ToString(dr["name"]) == columnName)
                                {
                                    return true;
                                }
                            }
                        }
                        // Reached when the reader runs out of rows without a match.
                        return false;
                    }
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Creates database table index if it does not already exist
        /// </summary>
        /// <param name="indexName"></param>
        /// <param name="indexDetails"></param>
        /// <param name="dbConnection"></param>
        public static void CreateIndexIfNotExists(string indexName, string indexDetails, DbConnection dbConnection)
        {
            // indexDetails is the text after ON, e.g. "Tools(TypeId, Name)", so the same argument
            // works for both engines.
            switch (DalFactory.SQLEngine)
            {
                case DalFactory.SQLEngineType.SQLite:
                    // - SQLSERVER: SQLite supports 'IF NOT EXISTS' for indexes; SQLServer does not
                    ExecuteSqlString($"CREATE INDEX IF NOT EXISTS {indexName} ON {indexDetails};", dbConnection);
                    break;
                case DalFactory.SQLEngineType.SQLServer:
                    // - SQLSERVER specific method, see above
                    ExecuteSqlString($"IF NOT EXISTS (SELECT name FROM sys.indexes WHERE name = N'{indexName}')\r\n                    CREATE NONCLUSTERED INDEX {indexName} ON {indexDetails}",
                        dbConnection);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Generic method for executing nonquery
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="dbConnection"></param>
        public static void ExecuteSqlString(string commandText, DbConnection dbConnection)
        {
            // Runs text that returns no rows; the command is disposed, but the connection stays
            // open and owned by the caller.
            using (var cmd = DalFactory.GetDbCommand(commandText, dbConnection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks if database database table contains a constraint
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="constraintName"></param>
        /// <param name="dbConnection"></param>
        /// <returns>True if database table contains constraint</returns>
        public static bool DbConstraintExists(string tableName, string constraintName, DbConnection dbConnection)
        {
            // Only a blank constraint name short-circuits; the table name is not checked here.
            if (string.IsNullOrWhiteSpace(constraintName))
            {
                return false;
            }
            switch (DalFactory.SQLEngine)
            {
                case DalFactory.SQLEngineType.SQLServer:
                    // The SQL Server branch looks the constraint up by name only, across all
                    // tables of the database, and returns 1 or 0 as an int.
                    using (var cmd = DalFactory.GetDbCommand(
                        "IF EXISTS\r\n                        (select * from INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE constraint_name = @constraintName)\r\n                        SELECT 1 ELSE SELECT 0",
                        dbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@constraintName", SqlDbType.NVarChar,
                            constraintName));
                        // The int 1 or 0 from the IF EXISTS form goes through the engine's
                        // unboxing rule in CheckIfCommandReturnsNonZero.
                        return DalFactory.CheckIfCommandReturnsNonZero(cmd) ? true : false;
                    }
                case DalFactory.SQLEngineType.SQLite:
                    // SQLite keeps each table's CREATE statement in sqlite_master.sql, so the test
                    // is whether the name appears with a space on each side, e.g. "CONSTRAINT FK_A
                    // FOREIGN KEY" matches '% FK_A %'; SQLite's LIKE ignores ASCII case by
                    // default.
                    using (var cmd =
                        DalFactory.GetDbCommand(
                            "select 1 from sqlite_master where type = 'table' and name = @tableName and sql LIKE '% ' || @constraintName || ' %'",
                            dbConnection))
                    {
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@tableName", SqlDbType.NVarChar, tableName));
                        cmd.Parameters.Add(DalFactory.GetDbParameter("@constraintName", SqlDbType.NVarChar, constraintName));
                        // A matching table row yields 1, and no match yields no row, so a null
                        // result means the constraint text was not found.
                        return cmd.ExecuteScalar() != null;
                    }
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
