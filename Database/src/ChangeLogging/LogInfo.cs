/*
 * Bundles the context the change loggers read: the acting employee, the log time, and database
 * access as either an open connection or a connection-string builder.
 */
using System;
using System.Data.Common;

namespace Database.ChangeLogging
{
    public class LogInfo
    {
        // bundled info for the current log
        public DbConnection DbConnection;
        public DbConnectionStringBuilder DbConnectionString { get; }
        public int EmployeeId;
        public DateTime LogTime;

        /// <summary>
        /// Leaves EmployeeId at 0 and LogTime at DateTime.MinValue, and the loggers stamp these on
        /// every entry they build.
        /// </summary>
        public LogInfo(DbConnectionStringBuilder dbConnectionString)
        {
            DbConnection = null;
            DbConnectionString = dbConnectionString;
        }

        /// <summary>
        /// Only this constructor sets DbConnection. The employee and location loggers use it for
        /// shift, contact and template lookups.
        /// </summary>
        public LogInfo(DbConnection dbConnection, int responsibleEmployeeId, DateTime time)
        {
            DbConnection = dbConnection;
            DbConnectionString = null;
            EmployeeId = responsibleEmployeeId;
            LogTime = time;
        }

        public LogInfo(DbConnectionStringBuilder dbConnectionString, int responsibleEmployeeId, DateTime time)
        {
            DbConnection = null;
            DbConnectionString = dbConnectionString;
            EmployeeId = responsibleEmployeeId;
            LogTime = time;
        }
    }
}
