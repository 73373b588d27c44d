/*
 * Records tool-in-process runs in ToolProcessHistory and finds which run a tool event falls in.
 * Add copies a ToolsInProcess row under its own ID, and the completion updates close only runs
 * that are still open. Both lookups share one time-window query that picks the run by the tool
 * column or the personal tool column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using static Database.Update.DbCommandHelper;

namespace Database.Update
{
    /// <summary>
    /// ToolProcessHistory: every tool-in-process run, kept after it completes. A history row has
    /// the same id as its ToolsInProcess row.
    /// </summary>
    public class ToolProcessHistoryDb
    {
        private readonly DbConnection mDbConnection;

        public ToolProcessHistoryDb(DbConnection dbConnection)
        {
            mDbConnection = dbConnection;
        }

        /// <summary>
        /// Starts the history of the tool in process with the id, copied from its row.
        /// </summary>
        public void Add(int processId)
        {
            // The IDENTITY_INSERT statements come from DalFactory.IfSqlServer and bracket the
            // INSERT, so the copied ID can go into the identity column. If no ToolsInProcess row
            // has the id, nothing is inserted.
            Execute(mDbConnection, DalFactory.IfSqlServer("SET IDENTITY_INSERT ToolProcessHistory ON;") + @"
INSERT INTO ToolProcessHistory (ID, ToolID, PersonalToolID, StartTime, OriginatorID)
SELECT ID, ToolID, PersonalToolID, StartTime, OriginatorID FROM ToolsInProcess WHERE ID = @id;"
                + DalFactory.IfSqlServer("SET IDENTITY_INSERT ToolProcessHistory OFF;"), Param("@id", SqlDbType.Int, processId));
        }

        public void UpdateCompletionTimeByProcessIdForActiveProcesses(int processId, DateTime completionTime)
        {
            // The CompletionTime IS NULL test keeps an already completed run from getting a new
            // time.
            Execute(mDbConnection, "UPDATE ToolProcessHistory SET CompletionTime = @time WHERE ID = @id AND CompletionTime IS NULL",
                Param("@time", SqlDbType.DateTime, completionTime), Param("@id", SqlDbType.Int, processId));
        }

        public void UpdateCompletionTimeByToolIdForActiveProcesses(int toolId, DateTime completionTime)
        {
            // Closes every open run of the tool at once.
            Execute(mDbConnection, "UPDATE ToolProcessHistory SET CompletionTime = @time WHERE ToolID = @id AND CompletionTime IS NULL",
                Param("@time", SqlDbType.DateTime, completionTime), Param("@id", SqlDbType.Int, toolId));
        }

        /// <summary>
        /// The process the tool was in at the time, or null.
        /// </summary>
        public int? GetIdForToolEvent(int toolId, DateTime eventTime)
        {
            return GetIdForEvent("ToolID", toolId, eventTime);
        }

        public int? GetIdForPersonalToolEvent(int personalToolId, DateTime eventTime)
        {
            return GetIdForEvent("PersonalToolID", personalToolId, eventTime);
        }

        private int? GetIdForEvent(string column, int id, DateTime eventTime)
        {
            // The column name is spliced into the SQL; only the two callers above supply it, each
            // with a fixed name. A run matches when it started at or before the time and is either
            // open or ended at or after it. If several match, ORDER BY StartTime DESC with a top
            // of 1 returns the latest start.
            var processId = Scalar(mDbConnection, DalFactory.SelectTop($@"ID FROM ToolProcessHistory
WHERE {column} = @id AND StartTime <= @time AND (CompletionTime IS NULL OR CompletionTime >= @time)
ORDER BY StartTime DESC", "1"), Param("@id", SqlDbType.Int, id), Param("@time", SqlDbType.DateTime, eventTime));
            return processId == null ? (int?)null : Convert.ToInt32(processId);
        }
    }
}
