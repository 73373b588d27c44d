/*
 * Writes local file server records to the LocalFileServers table, one at a time or in bulk, and
 * repoints every configuration from one server to another. Each query runs on the connection given
 * at construction. The constructor used decides whether IDs come from the database and whether
 * repointing writes event-log rows. With logging on, SwapLocalFileServersAllConfigurations runs
 * four statements in order: create a temp table, update Configs while capturing the affected
 * location IDs into it, insert one event per location and read it back, then drop the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Database.ChangeLogging;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;

namespace Database.Update
{
    public class LocalFileServerDb : IDbUpdaterFull<WcfLocalFileServer>, IDbUpdaterBulk<WcfLocalFileServer>, IDbDelete<WcfLocalFileServer>
    {
        private readonly DbConnection mDbConnection;
        private readonly bool mSuppressLogs;
        /// <summary>
        /// Employee written to each event-log row; -1 when built without log information.
        /// </summary>
        private readonly int mResponsibleEmployeeId;
        /// <summary>
        /// Timestamp shared by every event row this instance writes; it stays at the default
        /// DateTime when logs are suppressed, and is then never read.
        /// </summary>
        private readonly DateTime mLogTime;
        /// <summary>
        /// When true the database assigns IDs and the single-row Add reads the new one back; when
        /// false the caller's Id is inserted.
        /// </summary>
        private readonly bool mUseIdentityPK;

        /// <summary>
        /// Builds an instance that never writes event-log rows; the caller picks the ID mode.
        /// </summary>
        public LocalFileServerDb(DbConnection dbConnection, bool useIdentityPK)
        {
            mSuppressLogs = true;
            mResponsibleEmployeeId = -1;
            mDbConnection = dbConnection;
            mUseIdentityPK = useIdentityPK;
        }

        /// <summary>
        /// Builds a logging instance; here IDs are always left to the database.
        /// </summary>
        public LocalFileServerDb(LogInfo logInformation)
        {
            mSuppressLogs = false;
            mDbConnection = logInformation.DbConnection;
            mResponsibleEmployeeId = logInformation.EmployeeId;
            mLogTime = logInformation.LogTime;
            mUseIdentityPK = true;
        }

        public void Add(WcfLocalFileServer lfs)
        {
            // The ID column and @id appear only in caller-ID mode. In identity mode, OUTPUT
            // INSERTED.ID makes the insert return the new key as a one-row result.
            using (DbCommand command = DalFactory.GetDbCommand(
            @"INSERT INTO LocalFileServers
            (
                " + (mUseIdentityPK ? String.Empty : @"ID, ") + @"
                ServerPath,
                Notes
            )
            " + (mUseIdentityPK ? @"OUTPUT INSERTED.ID" : String.Empty) + @"
            VALUES
            (
                " + (mUseIdentityPK ? String.Empty : @"@id, ") + @"
                @serverPath,
                @notes
            )", mDbConnection)
            )
            {
                this.AddParameters(command, lfs);
                if (!mUseIdentityPK)
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, lfs.Id));
                    command.ExecuteNonQuery();
                }
                else
                {
                    // ExecuteScalar reads that returned key, and writing it back gives the caller
                    // the saved row's real Id.
                    lfs.Id = (int)command.ExecuteScalar();
                }
            }
        }

        public void Add(List<WcfLocalFileServer> lfsList)
        {
            // Column names and order mirror the LocalFileServers table. The ID column is filled
            // from each item's Id whatever the ID mode, so items need their Ids set beforehand; an
            // empty list still sends an empty table.
            using (DataTable dt = new DataTable())
            {
                dt.Columns.Add("ID", typeof(int));
                dt.Columns.Add("ServerPath", typeof(string));
                dt.Columns.Add("Notes", typeof(string));

                for (int i = 0; i < lfsList.Count; i++)
                {
                    dt.Rows.Add(lfsList[i].Id, lfsList[i].ServerPath, lfsList[i].Notes);
                }

                DalFactory.BulkInsert(mDbConnection, "LocalFileServers", dt);
            }
        }

        public void Update(WcfLocalFileServer lfs)
        {
            using (DbCommand command = DalFactory.GetDbCommand(
                            @"UPDATE LocalFileServers
            SET
                ServerPath = @serverPath,
                Notes = @notes
            WHERE ID = @targetId", mDbConnection))
            {
                this.AddParameters(command, lfs);
                // Only the row whose ID equals lfs.Id changes; if none matches, zero rows are
                // affected and nothing signals it.
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, lfs.Id));
                command.ExecuteNonQuery();
            }
        }

        public void Delete(WcfLocalFileServer lfs)
        {
            using (DbCommand command = DalFactory.GetDbCommand(
            @"DELETE FROM LocalFileServers WHERE ID = @targetId", mDbConnection)
            )
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@targetId", SqlDbType.Int, lfs.Id));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Points every configuration that uses oldLocalFileServerId at newLocalFileServerId, or at
        /// NULL when that is null. Returns the event-log rows written, which is an empty list when
        /// logs are suppressed.
        /// </summary>
        public List<WcfEventLog> SwapLocalFileServersAllConfigurations(int oldLocalFileServerId, int? newLocalFileServerId)
        {
            List<WcfEventLog> result;
            int r;

            if (!mSuppressLogs)
            {
                // The UPDATE below outputs into #TempLog, so this table must exist before it runs;
                // it is created only when logging, matching the conditional OUTPUT clause.
                using (DbCommand resetTempLogTable = DalFactory.GetDbCommand(DalFactory.CREATE_TEMP_TABLE + "TempLog ( LocationID  int);", mDbConnection))
                {
                    resetTempLogTable.ExecuteNonQuery();
                }
            }

            using (DbCommand command = DalFactory.GetDbCommand(
            @"UPDATE Configs SET LocalFileServerId = @newLFSId
                " + (!mSuppressLogs ? @"
                OUTPUT DELETED.LocationID LocationID INTO #TempLog
                " : String.Empty) + @"
                WHERE Configs.LocalFileServerId = @oldLFSId", mDbConnection)
            )
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@oldLFSId", SqlDbType.Int, oldLocalFileServerId));
                command.Parameters.Add(DalFactory.GetDbParameter("@newLFSId", SqlDbType.Int, newLocalFileServerId.HasValue ? (object)newLocalFileServerId.GetValueOrDefault() : DBNull.Value));
                // r, the count of updated configurations, is used only to size the result list;
                // captured locations with no matching Locations row yield no event.
                r = command.ExecuteNonQuery();
            }

            if (!mSuppressLogs)
            {
                result = new List<WcfEventLog>(r);
                // Writes one event per captured location. ParentSourceId is the location itself
                // for non-moveable types, otherwise its depth-1 ancestor from LocationsClosure.
                // Data joins the old server's path, the change symbol and the new server's path,
                // or the empty symbol when the new server is null or missing; for example, moving
                // from id 3 to null gives server 3's path + change symbol + empty symbol. OUTPUT
                // INSERTED.* streams the new rows back for reading.
                using (DbCommand resolveHistory = DalFactory.GetDbCommand(
        @"INSERT INTO EventLog (
   EventTime
  ,ActionId
  ,EmployeeId
  ,LocationSourceId
  ,ParentSourceId
  ,DataType
  ,DataIdWas
  ,DataIdIs
  ,Data
)
OUTPUT
  INSERTED.*
SELECT
   @time
  ,@logActionId
  ,@employeeId
  ,loc.Id
  ,CASE
     WHEN " + LocationTreeDb.GenerateNonMoveableLocationTypesSqlFilter("loc") + @" THEN loc.Id
     ELSE tree.Ancestor
     END
  ,@dataType
  ,@oldLFSId
  ,@newLFSId
  ,ServersWas.ServerPath + @changeSymbol + COALESCE(ServersIs.ServerPath, @emptySymbol)
FROM #TempLog temp
INNER JOIN Locations loc ON loc.Id = temp.LocationID
LEFT JOIN LocalFileServers ServersWas ON ServersWas.Id = @oldLFSId
LEFT JOIN LocalFileServers ServersIs ON ServersIs.Id = @newLFSId
LEFT JOIN LocationsClosure tree ON tree.Descendant = loc.Id AND tree.Depth = 1", mDbConnection)
                )
                {
                    resolveHistory.Parameters.Add(DalFactory.GetDbParameter("@time", SqlDbType.DateTime, mLogTime));
                    resolveHistory.Parameters.Add(DalFactory.GetDbParameter("@logActionId", SqlDbType.Int, (int)LogActions.DeviceLocalFileServerChange));
                    resolveHistory.Parameters.Add(DalFactory.GetDbParameter("@employeeId", SqlDbType.Int, mResponsibleEmployeeId));
                    resolveHistory.Parameters.Add(DalFactory.GetDbParameter("@dataType", SqlDbType.Int, EventLogDataTypes.String));
                    resolveHistory.Parameters.Add(DalFactory.GetDbParameter("@oldLFSId", SqlDbType.Int, oldLocalFileServerId));
                    resolveHistory.Parameters.Add(DalFactory.GetDbParameter("@newLFSId", SqlDbType.Int, newLocalFileServerId.HasValue ? (object)newLocalFileServerId.GetValueOrDefault() : DBNull.Value));
                    resolveHistory.Parameters.Add(DalFactory.GetDbParameter("@changeSymbol", SqlDbType.NVarChar, EventLog.CHANGE_SYMBOL));
                    resolveHistory.Parameters.Add(DalFactory.GetDbParameter("@emptySymbol", SqlDbType.NVarChar, EventLog.EMPTY_SYMBOL));
                    using (DbDataReader dr = resolveHistory.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            result.Add(EventLogDb.ReadEventLogFromSqlDataReader(dr));
                        }
                    }
                }
            }
            else
            {
                result = new List<WcfEventLog>(0);
            }

            if (!mSuppressLogs)
            {
                // Dropped only after the event insert has read #TempLog, so the next call can
                // create it again.
                using (DbCommand cleanUpTempTableCommand = DalFactory.GetDbCommand("DROP TABLE " + DalFactory.TEMP_TABLE_PREFIX + "TempLog;", mDbConnection))
                {
                    cleanUpTempTableCommand.ExecuteNonQuery();
                }
            }

            return result;
        }

        private void AddParameters(DbCommand command, WcfLocalFileServer lfs)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@serverPath", SqlDbType.NVarChar, lfs.ServerPath));
            // Null Notes are stored as an empty string, while ServerPath is passed as given.
            command.Parameters.Add(DalFactory.GetDbParameter("@notes", SqlDbType.NVarChar, lfs.Notes ?? string.Empty));
        }
    }
}
