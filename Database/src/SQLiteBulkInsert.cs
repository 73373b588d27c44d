using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace Database
{
    /// <summary>
    /// Inserts rows into one SQLite table through a single prepared INSERT. Parameters are added
    /// first, one per column, and each Insert binds its values in the same order. With
    /// AllowBulkInsert the rows go into one transaction, committed by Flush; rows not flushed are
    /// rolled back on Dispose.
    /// </summary>
    public class SQLiteBulkInsert : IDisposable
    {
        private readonly SQLiteConnection mDbConnection;
        private readonly string mTableName;
        private readonly List<SQLiteParameter> mParameters = new List<SQLiteParameter>();
        private SQLiteCommand mCommand;
        private SQLiteTransaction mTransaction;

        public SQLiteBulkInsert(SQLiteConnection dbConnection, string tableName)
        {
            mDbConnection = dbConnection;
            mTableName = tableName;
        }

        public bool AllowBulkInsert { get; set; }

        public void AddParameter(string name, DbType dbType)
        {
            if (mCommand != null)
                throw new InvalidOperationException("Parameters must be added before the first insert.");
            mParameters.Add(new SQLiteParameter("@p" + mParameters.Count, dbType) { SourceColumn = name });
        }

        public void Insert(object[] paramValues)
        {
            if (paramValues.Length != mParameters.Count)
                throw new ArgumentException($"Expected {mParameters.Count} values, got {paramValues.Length}.");

            if (mCommand == null)
            {
                var columns = string.Join(", ", mParameters.Select(p => "[" + p.SourceColumn + "]"));
                var values = string.Join(", ", mParameters.Select(p => p.ParameterName));
                mCommand = new SQLiteCommand($"INSERT INTO [{mTableName}] ({columns}) VALUES ({values})", mDbConnection);
                mCommand.Parameters.AddRange(mParameters.ToArray());
            }

            // A connection already inside a transaction (its own or an enlisted one) keeps the rows
            // in that transaction.
            if (AllowBulkInsert && mTransaction == null && mDbConnection.AutoCommit)
            {
                mTransaction = mDbConnection.BeginTransaction();
                mCommand.Transaction = mTransaction;
            }

            for (var i = 0; i < paramValues.Length; i++)
            {
                mParameters[i].Value = paramValues[i] ?? DBNull.Value;
            }
            mCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Commits the rows inserted so far.
        /// </summary>
        public void Flush()
        {
            mTransaction?.Commit();
            mTransaction?.Dispose();
            mTransaction = null;
        }

        public void Dispose()
        {
            mTransaction?.Rollback();
            mTransaction?.Dispose();
            mTransaction = null;
            mCommand?.Dispose();
            mCommand = null;
        }
    }
}
