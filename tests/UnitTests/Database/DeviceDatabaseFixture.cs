using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using Database;

namespace UnitTests.Database
{
    /// <summary>
    /// A device database in a temp file, opened as 007's initializer opens it: SQLite engine,
    /// DalFactory's SQLite connection string (pointed at the temp file), then DbUpdater.
    /// </summary>
    public class DeviceDatabaseFixture : IDisposable
    {
        private readonly string mPath = Path.Combine(Path.GetTempPath(), "tcs-db-" + Guid.NewGuid().ToString("N") + ".db");

        public DeviceDatabaseFixture()
        {
            DalFactory.SQLEngine = DalFactory.SQLEngineType.SQLite;
            // The installer makes the empty file; the device only opens it.
            File.WriteAllBytes(mPath, new byte[0]);
            ConnectionString = DalFactory.CreateSqliteFileDatabaseConnectionString("Device");
            ConnectionString["Data Source"] = mPath;
            new DbUpdater(ConnectionString, false).DbUpdate();
        }

        public DbConnectionStringBuilder ConnectionString { get; }

        public DbConnection Open()
        {
            DalFactory.SQLEngine = DalFactory.SQLEngineType.SQLite;
            var conn = DalFactory.GetDbConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        public List<object[]> Rows(DbConnection conn, string sql)
        {
            var rows = new List<object[]>();
            using (var cmd = DalFactory.GetDbCommand(sql, conn))
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    var row = new object[dr.FieldCount];
                    dr.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            foreach (var file in new[] { mPath, mPath + "-journal", mPath + "-wal", mPath + "-shm" })
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
        }
    }
}
